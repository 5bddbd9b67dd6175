/*
 * Code-behind for a DevExpress window that shows the advanced settings. It sizes itself to the
 * primary screen and resizes again whenever display settings change. Closing it hides it instead,
 * stops preview capturing in several view models, and shows the main window again. A sidebar
 * toggle switches the menu column between two widths with matching storyboards, and two buttons
 * scroll the main area in steps of 140.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using PellaRen.Common.ViewModels;
using Microsoft.Win32;

namespace PellaRen.Views.AdvancedWindow {
  /// <summary>
  /// Interaction logic for AdvancedSettingsWindow.xaml
  /// </summary>
  public partial class AdvancedSettingsWindow : DXWindow {
    /// <summary>
    /// Window shown again on close. It is null after the parameterless constructor, so closing that
    /// instance goes ahead normally.
    /// </summary>
    private readonly MainWindow    _mainWindow;
    /// <summary>
    /// Starts true, meaning the 70-wide menu column. Each toggle click flips it.
    /// </summary>
    private bool          SidebarCollapsed  = true;
    public  UserControl   CurrentView       { get; set; }

    public AdvancedSettingsWindow() {
      InitializeComponent();
    }

    public AdvancedSettingsWindow(MainWindow mainWindow, INotifyPropertyChanged viewModel) {
      // Subscribing here makes the window resize whenever the screen resolution changes. The
      // direct call after InitializeComponent sets the size once at startup.
      SystemEvents.DisplaySettingsChanged += new EventHandler(EvaluateResolution);
      DataContext = viewModel;
      _mainWindow = mainWindow;
      InitializeComponent();
      EvaluateResolution(null, null);
    }

    public void EvaluateResolution(object sender, EventArgs e) {
      // A primary screen at least 900 high and above MinHeight gets a fixed, bordered 1440x900
      // window. For example, a 1080-high screen takes this branch, while a 768-high screen falls
      // to the borderless, maximized full-screen branch.
      if (SystemParameters.PrimaryScreenHeight > MinHeight && SystemParameters.PrimaryScreenHeight >= 900) {
        Height = 900;
        Width = 1440;
        WindowStyle = WindowStyle.SingleBorderWindow;
        WindowState = System.Windows.WindowState.Normal;
      } else {
        Height = SystemParameters.PrimaryScreenHeight;
        Width = SystemParameters.PrimaryScreenWidth;
        double widthRatio = Width / 1440; //Screen resolution, where the program was optimized for.
        double heightRatio = Height / 900;
        WindowStyle = WindowStyle.None;
        WindowState = System.Windows.WindowState.Maximized;
      }
    }

    private void AdvancedSettingsWindow_OnClosing(object sender, CancelEventArgs e) {
      // Only while the main window is not closing itself is the close cancelled and the window
      // hidden for reuse. Before hiding, sphere measurement and all three capture streams are
      // stopped, the previous view is restored, and the freeze ROI is turned off.
      if (_mainWindow != null && !_mainWindow.IsClosing) {
        _mainWindow.Show();
        MainViewModel.Current.AdvancedSettingsViewModel.TrackerViewPreviewViewModel.CancelSphereMeasurement(true);
        MainViewModel.Current.AdvancedSettingsViewModel.TrackerViewPreviewViewModel.StopCapturing();
        MainViewModel.Current.AdvancedSettingsViewModel.WheelTGSetupContainerViewModel.StopCapturing();
        MainViewModel.Current.AdvancedSettingsViewModel.CloudTrackerContainerViewModel.StopCapturing();

        MainViewModel.Current.ChangeToPrevView();
        MainViewModel.Current.VerifyViewModel.TurnOffFreezeRoi();
        Hide();
        e.Cancel = true;
      }
    }

    /// <summary>
    /// Handles the Click event of the ToggleExpand control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
    private void ToggleExpand_Click(object sender, RoutedEventArgs e) {
      // The width comes from the state before the flip: collapsed goes to 250 and expanded goes to
      // 70. The storyboard is chosen from the state after the flip.
      MenuColumn.Width = SidebarCollapsed ? new GridLength(250) : new GridLength(70);
      SidebarCollapsed = !SidebarCollapsed;
      var storyboard = SidebarCollapsed ? MainGrid.FindResource("TogglePanelStoryboardReverse") as Storyboard : MainGrid.FindResource("TogglePanelStoryboard") as Storyboard;
      storyboard.Begin();
    }

    private void BtnScrollUp_Click(object sender, RoutedEventArgs e) {
      double currentScroll = MainScroller.VerticalOffset;
      // One click moves the view 140 units up.
      double newScroll = currentScroll-140;
      MainScroller.ScrollToVerticalOffset(newScroll);
    }

    private void DXWindow_Loaded(object sender, RoutedEventArgs e) {
      CheckScrollVisibility();
    }

    private void MainScroller_ScrollChanged(object sender, ScrollChangedEventArgs e) {
      CheckScrollVisibility();
    }

    private void CheckScrollVisibility() {
      // Returns early when the named scroller has not been set yet.
      if (MainScroller == null)
        return;

      // The scroll buttons appear only when the viewport is shorter than 1080, for example 900.
      // Hidden keeps their layout space.
      if (MainScroller.ViewportHeight < 1080) {
        btnScrollUp.Visibility = btnScrollDown.Visibility = Visibility.Visible;
      } else {
        btnScrollUp.Visibility = btnScrollDown.Visibility = Visibility.Hidden;
      }
    }

    private void BtnScrollDown_Click(object sender, RoutedEventArgs e) {
      double currentScroll = MainScroller.VerticalOffset;
      // One click moves the view 140 units down.
      double newScroll = currentScroll + 140;
      MainScroller.ScrollToVerticalOffset(newScroll);
    }

    // The Trackers page's layout fields (dot distance, dot diameter, targets, width, height) of the
    // selected tracker: an edit the user makes rebuilds the tracker preview.
    private void SelectedTracker_SourceUpdated(object sender, DataTransferEventArgs e) {
      MainViewModel.Current.AdvancedSettingsViewModel.TrackerViewPreviewViewModel.OnSelTrackerPropChanged(sender, e);
    }

    private void LicensingWindowForward_Click(object sender, RoutedEventArgs e) {
      // The blur stays on while LaunchSAWindow runs and is cleared once that call returns.
      Effect = new BlurEffect();
      // This cast requires DataContext to be an AdvancedSettingsViewModel.
      AdvancedSettingsViewModel _viewModel = (AdvancedSettingsViewModel)DataContext;
      _viewModel.LaunchSAWindow();
      Effect = null;
    }
  }
}
