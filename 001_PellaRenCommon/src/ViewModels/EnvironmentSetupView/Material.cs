/*
 * Two material kinds, reflective or paper, for environment setup.
 */
namespace PellaRen.Common.ViewModels.EnvironmentSetupView
{
    public enum Material
    {
        Reflective,
        Paper
    }
}
