/*
 * Code-behind for a user control whose constructor only loads its XAML layout; it holds no logic
 * of its own.
 */
using System.Windows;
using System.Windows.Controls;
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
            InitializeComponent();
        }
    }
}
