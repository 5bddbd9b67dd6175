using System.Windows;

namespace PellaRen.Views
{
    public partial class SplashScreenView : Window
    {
        public SplashScreenView()
        {
            InitializeComponent();
        }
    }
}
