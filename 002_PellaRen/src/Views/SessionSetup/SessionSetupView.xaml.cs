using System.Windows.Controls;

namespace PellaRen.Views.SessionSetup
{
    public partial class SessionSetupView : UserControl
    {
        public SessionSetupView()
        {
            InitializeComponent();
        }
    }
}
