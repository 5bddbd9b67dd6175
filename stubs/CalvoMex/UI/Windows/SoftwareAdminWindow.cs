// Stand-in for CalvoMex's software administration window (outside library, not available):
// a plain window that shows the enabled features (none) and refuses every key entered.
using System.Windows;
using System.Windows.Controls;
using CalvoMex.DRM;

namespace CalvoMex.UI.Windows
{
    public class SoftwareAdminWindow : Window
    {
        public SoftwareAdminWindow(Window owner, ProductChecker productChecker)
        {
            Owner = owner;
            Title = "Software Administration";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var status = new TextBlock { Text = $"Enabled features: {productChecker.EnabledFeatures.Count}", Margin = new Thickness(0, 0, 0, 8) };
            var key = new TextBox { Width = 300 };
            var activate = new Button { Content = "Activate", Width = 75, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            activate.Click += (s, e) => status.Text = "The licence server refused the key.";
            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(status);
            panel.Children.Add(new TextBlock { Text = "Licence key:" });
            panel.Children.Add(key);
            panel.Children.Add(activate);
            Content = panel;
        }
    }
}
