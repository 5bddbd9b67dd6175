/*
 * Carries no data; raising an instance only signals that a connection status changed.
 */
namespace PellaRen.Common.Managers
{
    public class IOConnStatChangedEventArgs
    {
        public IOConnStatChangedEventArgs()
        {
        }
    }
}
