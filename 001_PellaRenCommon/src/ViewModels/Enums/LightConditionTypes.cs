/*
 * Three light condition kinds: DC, AC, and solar.
 */
namespace PellaRen.Common.ViewModels.Enums
{
    public enum LightConditionTypes
    {
        DC,

        AC,

        Solar
    }
}
