/*
 * Wraps a ProcMeasTemplate so its procedure and measurement names can be bound in a view. Both
 * getters read straight from the wrapped template, which is fixed when the object is built.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;

namespace PellaRen.Common.ViewModels
{
    public class ProcMeasTemplateViewModel : BindableBase
    {
        private string _procedureName;
        private string _measurementName;

        public ProcMeasTemplate ProcMeasTemplate { get; }

        public string ProcedureName
        {
            get => ProcMeasTemplate.ProcedureName;
            set => SetValue(ref _procedureName, value);
        }

        public string MeasurementName
        {
            get => ProcMeasTemplate.MeasurementName;
            set => SetValue(ref _measurementName, value);
        }

        /// <summary>
        /// The template is required, because both name getters dereference it.
        /// </summary>
        public ProcMeasTemplateViewModel(ProcMeasTemplate procMeasTemplate)
        {
            ProcMeasTemplate = procMeasTemplate;
        }
    }
}
