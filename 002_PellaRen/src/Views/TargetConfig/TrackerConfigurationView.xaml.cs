using System.Windows.Controls;

namespace PellaRen.Views.TargetConfig
{
    public partial class TrackerConfigurationView : UserControl
    {
        public TrackerConfigurationView()
        {
            InitializeComponent();
        }
    }
}
