/*
 * Two export format choices, XML or CSV.
 */
namespace PellaRen.Common.Models
{
    public enum ExportType
    {
        Xml,
        Csv
    }
}
