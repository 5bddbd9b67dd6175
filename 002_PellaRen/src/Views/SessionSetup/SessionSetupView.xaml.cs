using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels;
using PellaRen.Common.ViewModels.SessionSetup;

namespace PellaRen.Views.SessionSetup
{
    public partial class SessionSetupView : UserControl
    {
        public SessionSetupView()
        {
            InitializeComponent();
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            SessionViewModel session = (SessionViewModel)((FrameworkElement)sender).DataContext;
            SessionRenameWindowViewModel renameVM = new(session.Name, PellaRen.Common.Models.App.Sessions.Select(s => s.Name).ToList());
            if (new SessionRenameWindow(renameVM) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
                session.Name = NameUtilities.CleanName(renameVM.CurrentName);
        }
    }
}
