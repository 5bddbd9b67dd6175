using System.Windows.Controls;

namespace PellaRen.Views.Verify
{
    public partial class VerifyView : UserControl
    {
        public VerifyView()
        {
            InitializeComponent();
        }
    }
}
