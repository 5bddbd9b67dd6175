using System.Windows.Controls;

namespace PellaRen.Views.Results
{
    public partial class ResultsView : UserControl
    {
        public ResultsView()
        {
            InitializeComponent();
        }
    }
}
