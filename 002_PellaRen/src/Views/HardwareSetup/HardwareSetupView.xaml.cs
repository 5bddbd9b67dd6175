/*
 * Code-behind for the hardware setup view, which only loads its XAML content.
 */
using System.Windows.Controls;

namespace PellaRen.Views.HardwareSetup
{
    public partial class HardwareSetupView : UserControl
    {
        public HardwareSetupView()
        {
            InitializeComponent();
        }
    }
}
