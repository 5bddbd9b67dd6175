/*
 * Applies and removes a blur effect on the application's active window. The work runs
 * synchronously on the UI dispatcher, so either method can be called from any thread.
 */
using System.Windows.Media.Effects;

namespace PellaRen.Common.Utilities
{
    public class WindowsBlurringEffects
    {
        public static void Blurr()
        {
            System.Windows.Window blurredWindow = null;
            System.Windows.Application.Current.Dispatcher.Invoke((System.Action)(() =>
            {
                foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
                {
                    if (w?.IsActive == true)
                    {
                        blurredWindow = w;
                        w.Effect = new BlurEffect();
                    }
                }
            }
            ));
        }

        public static void UnBlurr()
        {
            System.Windows.Application.Current.Dispatcher.Invoke((System.Action)(() =>
            {
                foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
                {
                    // Only the currently active window is cleared, so a blurred window that lost
                    // focus in between keeps its blur.
                    if (w?.IsActive == true)
                    {
                        w.Effect = null;
                    }
                }
            }
            ));
        }
    }
}
