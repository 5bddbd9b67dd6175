/*
 * Six tracker group kinds, from free-form and structured to cloud and dual reference.
 */
namespace PellaRen.Common
{
    public enum TrackerGroupType
    {
        FreeForm,
        Structured,
        Reference,
        Cloud,
        StructuredStarburst,
        DualReference
    }
}
