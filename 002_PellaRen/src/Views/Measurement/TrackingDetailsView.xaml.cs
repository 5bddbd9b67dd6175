using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Settings;
using PellaRen.Common.ViewModels;
using PellaRen.Views.Measurement;

namespace PellaRen.Views.Measurement
{
    /// <summary>
    /// Interaction logic for TrackingDetailsView.xaml.
    /// </summary>
    public partial class TrackingDetailsView : UserControl
    {
        public TrackingDetailsView()
        {
            // Builds the tracking details layout from XAML; no other setup happens here.
            InitializeComponent();
        }
    }
}
