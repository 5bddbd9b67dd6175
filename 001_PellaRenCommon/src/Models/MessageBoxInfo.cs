/*
 * Holds a message box's title, text and owning window, and a procedure and measurement name pair
 * that can be joined into one combined name.
 */
using System;
using System.Windows;

namespace PellaRen.Common.Models
{
    public class MessageBoxInfo
    {
        public String Title { get; set; }
        public String Content { get; set; }
        public Window Window { get; set; }
    }
    public class ProcMeasTemplate
    {
        public String ProcedureName { get; set; }
        public String MeasurementName { get; set; }
        public ProcMeasTemplate() { }
        public ProcMeasTemplate(String procedureName, String measurementName)
        {
            this.ProcedureName = procedureName;
            this.MeasurementName = measurementName;
        }
        public String GetCombinedName(String separator)
        {
            // A null separator adds nothing, so ("P", null, "M") gives "PM" while "-" gives "P-M".
            return this.ProcedureName + (separator == null ? "" : separator) + this.MeasurementName;

        }
        
        public String GetCombinedName(Char separator)
        {
            // The char is appended as text, e.g. '/' gives "P/M".
            return this.ProcedureName + separator + this.MeasurementName;

        }
    }
}
