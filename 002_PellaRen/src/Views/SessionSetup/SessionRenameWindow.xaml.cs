using System;
using System.Windows;
using PellaRen.Common.ViewModels.SessionSetup;

namespace PellaRen.Views.SessionSetup
{
    public partial class SessionRenameWindow : Window
    {
        public SessionRenameWindow(SessionRenameWindowViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            SessionRenameWindowViewModel vm = (SessionRenameWindowViewModel)DataContext;
            Tuple<bool, string> validation = vm.ValidateName();
            vm.InvalidReason = validation.Item2;
            if (validation.Item1) DialogResult = true;
        }
    }
}
