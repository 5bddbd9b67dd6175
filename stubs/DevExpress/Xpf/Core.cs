// Stand-in for DevExpress WPF core (outside library, not available): DXWindow is a plain WPF
// Window, DXMessageBox shows WPF's MessageBox, DXSplashScreen shows a plain WPF window as the
// splash and tracks whether it is shown.
using System;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]

namespace DevExpress.Xpf.Core
{
    public class DXWindow : Window
    {
    }

    public static class DXMessageBox
    {
        public static MessageBoxResult Show(string text, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            return MessageBox.Show(text, caption, button, icon);
        }

        public static MessageBoxResult Show(Window owner, string text, string caption)
        {
            return owner == null ? MessageBox.Show(text, caption) : MessageBox.Show(owner, text, caption);
        }
    }

    public static class DXSplashScreen
    {
        private static Window splash;

        public static bool IsActive { get; private set; }

        public static void Show<T>(object dataContext = null) where T : Window, new()
        {
            Close();
            splash = new T { DataContext = dataContext, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            splash.Show();
            IsActive = true;
        }

        public static void Close()
        {
            var window = splash;
            splash = null;
            IsActive = false;
            if (window != null)
            {
                window.Dispatcher.Invoke(new Action(window.Close));
            }
        }
    }
}
