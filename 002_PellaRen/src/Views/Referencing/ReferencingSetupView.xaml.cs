/*
 * Code-behind for the referencing setup view, which only loads its XAML content.
 */
using System.Windows.Controls;

namespace PellaRen.Views.Referencing
{
    public partial class ReferencingSetupView : UserControl
    {
        public ReferencingSetupView()
        {
            InitializeComponent();
        }
    }
}
