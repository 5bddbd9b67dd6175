using System.Windows.Controls;
using System.Diagnostics.CodeAnalysis;
using PellaRen.Common.ViewModels;
using PellaRen.Views.Measurement;
using PellaRen.Views.Verify;

namespace PellaRen.Views.Measurement
{
    /// <summary>
    /// Interaction logic for DriveView.xaml.
    /// </summary>
    public partial class DriveView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DriveView"/> class.
        /// </summary>
        public DriveView()
        {
            // Builds the drive view's layout from XAML; named elements exist only after this call.
            InitializeComponent();
        }

        private void ResizeStackPanel()
        {
        }
    }
}
