/*
 * A single-method contract through which an implementer reports validity as a bool.
 */
namespace PellaRen.Common.Abstract
{
    public interface IValidated
    {
        bool IsValid();
    }
}
