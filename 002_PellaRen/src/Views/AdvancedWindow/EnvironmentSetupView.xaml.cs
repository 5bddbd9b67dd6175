/*
 * Code-behind for the environment setup page. The Calculate button awaits the calculation task of
 * the view model held in DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using PellaRen.Common.ViewModels.EnvironmentSetupView;

namespace PellaRen.Views.AdvancedWindow
{
    public partial class EnvironmentSetupView : UserControl
    {
        public EnvironmentSetupView()
        {
            InitializeComponent();
        }

        private async void Calculate_Click(object sender, RoutedEventArgs e)
        {
            await ((EnvironmentSetupViewModel)DataContext).getCalculations();
        }
    }
}
