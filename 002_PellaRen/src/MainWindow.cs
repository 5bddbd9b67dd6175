/*
 * Hosts the application's main window: it sizes itself to the primary screen, confirms before
 * closing, drives the collapsible side menu and its scroll buttons, and switches views when a tab
 * button is disabled. The constructor subscribes EvaluateResolution to display setting changes, so
 * the layout is recomputed whenever the screen changes. The tab handler works with
 * MainViewModel.Current, reading its view visibility flags and executing its ChangeViewCommand.
 * Closing waits for the verify view model to stop capturing before the application manager shuts
 * down.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DevExpress.Xpf.Core;
using PellaRen.Common.ViewModels;
using Microsoft.Win32;
using RadioButton = System.Windows.Controls.RadioButton;
namespace PellaRen
{
    public partial class MainWindow : DXWindow
    {
        /// <summary>
        /// Tracks the side menu state; ToggleExpand_Click flips it after resizing the menu column,
        /// so its value always describes the state just applied.
        /// </summary>
        private bool sidebarCollapsed = true;
        /// <summary>
        /// Set only after the user confirms closing and the application manager has been told to
        /// close.
        /// </summary>
        public bool IsClosing;
        public UserControl CurrentView { get; set; }

        public MainWindow(INotifyPropertyChanged viewModel)
        {
            if (DXSplashScreen.IsActive) DXSplashScreen.Close();
            CurrentView = SessionView;
            FontSize = 26;

            // Later display changes re-run the same sizing logic as the startup call below.
            SystemEvents.DisplaySettingsChanged += EvaluateResolution;
            DataContext = viewModel;

            Show();
            InitializeComponent();

            EvaluateResolution(null, null);
        }

        /// <summary>
        /// e.Cancel is set in the No branch before any await, so WPF sees the cancellation; after
        /// the first await the handler has already returned to WPF.
        /// </summary>
        private async void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            var result = DXMessageBox.Show("Are you sure you want to close the application?", "Exit",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                ((MainViewModel) DataContext).VerifyViewModel.StopCapturing();
                // Polls every 100 ms until capturing has actually stopped, so the application is
                // not closed while a capture is still running.
                while (((MainViewModel)DataContext).VerifyViewModel.IsCapturing)
                {
                    await Task.Delay(100);
                }
                ((App) Application.Current).AppManager.CloseApplication();
                IsClosing = true;
            }
            else
            {
                e.Cancel = true;
            }
        }

        public void EvaluateResolution(object sender, EventArgs e)
        {
            // Screens at least 900 high (and above MinHeight) get a fixed 1440x900 bordered
            // window; a 768-high screen falls to the borderless maximized branch instead.
            if (SystemParameters.PrimaryScreenHeight > MinHeight && SystemParameters.PrimaryScreenHeight >= 900)
            {
                Height = 900;
                Width = 1440;
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = WindowState.Normal;
                // The bordered window has its own title-bar close button, so the side panel exit
                // button is hidden.
                ExitButtonSidepanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                Height = SystemParameters.PrimaryScreenHeight;
                Width = SystemParameters.PrimaryScreenWidth;

                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                // WindowStyle.None removes the title bar, so the side panel exit button becomes
                // the way to close.
                ExitButtonSidepanel.Visibility = Visibility.Visible;
            }
        }

        private void ToggleExpand_Click(object sender, RoutedEventArgs e)
        {
            // 250 is the expanded width and 70 the collapsed width; the flag is flipped
            // afterwards, so the storyboard chosen below matches the new state.
            MenuColumn.Width = sidebarCollapsed ? new GridLength(250) : new GridLength(70);
            sidebarCollapsed = !sidebarCollapsed;

            var animation = sidebarCollapsed ?
                    MainGrid.FindResource("TogglePanelStoryboardReverse") as Storyboard
                :   MainGrid.FindResource("TogglePanelStoryboard") as Storyboard;

            // The as-casts give null if a resource is not a Storyboard, and ?. then skips the
            // animation.
            animation?.Begin();
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            ((RadioButton) sender).IsEnabled = false;
            // Keeps the radio button disabled for 1.5 seconds, so repeated clicks during that time
            // are ignored.
            await Task.Delay(1500);
            ((RadioButton) sender).IsEnabled = true;
        }

        private void TabButton_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Acts only when a button becomes disabled; re-enabling never changes the view.
            if((bool) e.NewValue) return;
			var button = sender as RadioButton;
			
            if (button != null)
            {
                string requestedView = null;
                var fallThrough = false;

                // If the disabled tab's view is showing, the next view in the order Results,
                // Measure, Reference, Tracker, Verify, Hardware, Session is requested. If that tab
                // is also disabled, goto continues down the chain with fallThrough set. For
                // example, if Results is showing and both Results and Measure are disabled,
                // requestedView becomes Measure and then Reference.
                switch (button.Name)
                {
                    case "ResultsTabButton":
                        if (MainViewModel.Current.ResultsViewVisible || fallThrough)
                        {
                            requestedView = "Measure";
                            fallThrough = true;
                            if (!MeasureTabButton.IsEnabled) goto case "MeasureTabButton";
                        }
                        break;
                    case "MeasureTabButton":
                        if (MainViewModel.Current.DriveViewVisible || fallThrough)
                        {
                            requestedView = "Reference";
                            fallThrough = true;
                            if (!ReferenceTabButton.IsEnabled) goto case "ReferenceTabButton";
                        }
                        break;
                    case "ReferenceTabButton":
                        if (MainViewModel.Current.ReferenceViewVisible || fallThrough)
                        {
                            requestedView = "Tracker";
                            fallThrough = true;
                            if (!TrackerTabButton.IsEnabled) goto case "TrackerTabButton";
                        }
                        break;
                    case "TrackerTabButton":
                        if (MainViewModel.Current.TrackerViewVisible || fallThrough)
                        {
                            requestedView = "Verify";
                            fallThrough = true;
                            if (!VerifyTabButton.IsEnabled) goto case "VerifyTabButton";
                        }
                        break;
                    case "VerifyTabButton":
                        if (MainViewModel.Current.VerifyViewVisible || fallThrough)
                        {
                            requestedView = "Hardware";
                            fallThrough = true;
                            if (!HardwareTabButton.IsEnabled) goto case "HardwareTabButton";
                        }
                        break;
                    case "HardwareTabButton":
                        if (MainViewModel.Current.HardwareViewVisible || fallThrough)
                        {
                            requestedView = "Session";
                        }
                        break;
                }
                if(requestedView != null) MainViewModel.Current.ChangeViewCommand.Execute(requestedView);
            }
        }

        private void DXWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue){
                // Shrinking and then growing Height and Width by one pixel makes the window size
                // change again whenever it becomes visible.
                Height = ActualHeight - 1;
                Width = ActualWidth - 1;

                Height = ActualHeight + 1;
                Width = ActualWidth + 1;
            }
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CheckScrollButtonVisibility();
        }

        private void BtnScroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged also fires when the viewport size changes, so the button visibility
            // follows window resizes.
            CheckScrollButtonVisibility();
        }

        private void CheckScrollButtonVisibility()
        {
            // Below a 600-unit viewport the menu may not fit, so the up and down scroll buttons
            // are shown.
            if (MainScroller.ViewportHeight < 600)
            {
                btnScrollUp.Visibility = Visibility.Visible;
                btnScrollDown.Visibility = Visibility.Visible;
            }
            else
            {
                btnScrollUp.Visibility = Visibility.Collapsed;
                btnScrollDown.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnScrollUp_Click(object sender, RoutedEventArgs e)
        {
            // Each click scrolls the menu by 140 units; ScrollViewer clamps the offset, so 100 -
            // 140 ends at 0.
            var newPosition = MainScroller.VerticalOffset - 140;

            MainScroller.ScrollToVerticalOffset(newPosition);
        }

        private void BtnScrollDown_Click(object sender, RoutedEventArgs e)
        {
            var newPosition = MainScroller.VerticalOffset + 140;

            MainScroller.ScrollToVerticalOffset(newPosition);
        }
    }
}
