/*
 * Drives a DevExpress chart window for wheel alignment: the constructor binds the given view model
 * as DataContext, and helper methods redraw tolerance-direction lines, color the position and
 * Rx/Rz series against tolerances, and rescale the layout by horizontal and vertical factors. The
 * tolerances come from MainViewModel.Current.App, which is application-wide state rather than the
 * dialog's own view model. The accept button runs the view model's accept command and then closes
 * the window. The Closing handler runs the cancel command whenever the view model is not marked
 * Accepted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using PellaRen.Common.ViewModels;
using PellaRen.Common.ViewModels.WheelSetup;

using DevExpress.Xpf.Core;
using DevExpress.Xpf.Charts;
using EZMetrology.MVVM;

using System.ComponentModel;

namespace PellaRen.Views.TargetConfig
{
    /// <summary>
    /// Interaction logic for WheelAlignmentDialog.xaml
    /// </summary>
    public partial class WheelAlignmentDialog : DXWindow
    {
        public WheelAlignmentDialog(BindableBase vm)
        {
            InitializeComponent();
            // The view model is typed only as BindableBase here. AcceptButton_Click casts it to
            // WheelAlignmentDialogViewModel, so any other type throws InvalidCastException there.
            DataContext = vm;
        }

        #region Private Void 

        /// <summary>
        /// Rebuilds three two-point line series that each run from a start point to the origin. The
        /// position chart starts at (startPosX, startPosY), the Rz chart starts on its X axis at
        /// startRz, and the Rx chart starts on its Y axis at startRx. Clearing first keeps each
        /// series at exactly two points across repeated calls.
        /// </summary>
        private void DrawTolDirectionArrow(double startPosX, double startPosY, double startRx, double startRz)
        {
            PosTolDirLine.Points.Clear();
            PosTolDirLine.Points.Add(new SeriesPoint(startPosX, startPosY));
            PosTolDirLine.Points.Add(new SeriesPoint(0, 0));

            RzTolDirLine.Points.Clear();
            RzTolDirLine.Points.Add(new SeriesPoint(startRz, 0));
            RzTolDirLine.Points.Add(new SeriesPoint(0, 0));

            RxTolDirLine.Points.Clear();
            RxTolDirLine.Points.Add(new SeriesPoint(0, startRx));
            RxTolDirLine.Points.Add(new SeriesPoint(0, 0));
        }

        private void FindPointColor(double X, double Z, double Rz, double Rx)
        {
            // The position is green when the (X, Z) offset lies within OriginTol of the origin,
            // with the boundary counted as inside. For example, X=3 and Z=4 give distance 5, which
            // is green for OriginTol 5 and red for 4.9.
            if (Math.Sqrt(X * X + Z * Z) <= MainViewModel.Current.App.OriginTol)
                PositionSeries.Brush = new SolidColorBrush(Color.FromRgb(0, 255, 0));
            else
                PositionSeries.Brush = new SolidColorBrush(Color.FromRgb(255, 0, 0));

            // Rx is red only when its magnitude strictly exceeds ImbalanceTol. With tolerance 0.5,
            // Rx -0.6 is red and Rx 0.5 is green. The max and min series always share one color.
            if (Rx > MainViewModel.Current.App.ImbalanceTol || Rx < -MainViewModel.Current.App.ImbalanceTol)
            {
                RxMax.Brush = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                RxMin.Brush = new SolidColorBrush(Color.FromRgb(255, 0, 0));
            }
            else
            {
                RxMax.Brush = new SolidColorBrush(Color.FromRgb(0, 255, 0));
                RxMin.Brush = new SolidColorBrush(Color.FromRgb(0, 255, 0));
            }
            // Rz follows the same rule, independently of the Rx result.
            if (Rz > MainViewModel.Current.App.ImbalanceTol || Rz < -MainViewModel.Current.App.ImbalanceTol)
            {
                RzMax.Brush = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                RzMin.Brush = new SolidColorBrush(Color.FromRgb(255, 0, 0));
            }
            else
            {
                RzMax.Brush = new SolidColorBrush(Color.FromRgb(0, 255, 0));
                RzMin.Brush = new SolidColorBrush(Color.FromRgb(0, 255, 0));
            }
        }

        /// <summary>
        /// Scales the layout by xdiff horizontally and ydiff vertically. Text sizes are set from a
        /// fixed 12, so they do not compound; image sizes, one chart height, marker sizes and axis
        /// fonts multiply their current values, so a second call scales them again. The index-based
        /// casts rely on each panel's child order, and a child of another type throws
        /// InvalidCastException.
        /// </summary>
        private void ResizeWindow(double xdiff, double ydiff)
        {
            foreach (FrameworkElement item in WheelGrid.Children)
            {
            }

            ((TextBlock)TopBox.Children[0]).FontSize = 12 * xdiff;
            ((TextBlock)TopBox.Children[1]).FontSize = 12 * xdiff;
            ((TextBlock)TopBox.Children[2]).FontSize = 12 * xdiff;
            ((TextBlock)TopBox.Children[3]).FontSize = 12 * xdiff;
            ((TextBlock)TopBox.Children[4]).FontSize = 12 * xdiff;
            ((TextBlock)TopBox.Children[5]).FontSize = 12 * xdiff;
            ((Image)TopBox.Children[6]).Width = ((Image)TopBox.Children[6]).Width * xdiff;
            ((Image)TopBox.Children[6]).Height = ((Image)TopBox.Children[6]).Height * ydiff;

            // Widths and margins for the three boxes are fixed values, not scaled.
            TopBox.Margin = new Thickness(0, 5, 85, 25);
            TopBox.Width = 110;

            ((TextBlock)LeftBox.Children[1]).FontSize = 12 * xdiff;
            ((TextBlock)LeftBox.Children[2]).FontSize = 12 * xdiff;
            ((TextBlock)LeftBox.Children[3]).FontSize = 12 * xdiff;
            ((TextBlock)LeftBox.Children[4]).FontSize = 12 * xdiff;
            ((TextBlock)LeftBox.Children[5]).FontSize = 12 * xdiff;
            ((TextBlock)LeftBox.Children[6]).FontSize = 12 * xdiff;
            ((Image)LeftBox.Children[7]).Width = ((Image)LeftBox.Children[7]).Width * xdiff;
            ((Image)LeftBox.Children[7]).Height = ((Image)LeftBox.Children[7]).Height * ydiff;

            LeftBox.Width = 110;
            LeftBox.Margin = new Thickness(-20, 10, 0, 0);


            ((TextBlock)RightBox.Children[1]).FontSize = 12 * xdiff;
            ((TextBlock)RightBox.Children[2]).FontSize = 12 * xdiff;
            ((TextBlock)RightBox.Children[3]).FontSize = 12 * xdiff;
            ((TextBlock)RightBox.Children[4]).FontSize = 12 * xdiff;
            ((TextBlock)RightBox.Children[5]).FontSize = 12 * xdiff;
            ((TextBlock)RightBox.Children[0]).FontSize = 12 * xdiff;
            ((Image)RightBox.Children[6]).Width = ((Image)RightBox.Children[6]).Width * xdiff;
            ((Image)RightBox.Children[6]).Height = ((Image)RightBox.Children[6]).Height * ydiff;

            RightBox.Width = 110;
            RightBox.Margin = new Thickness(80, 10, 0, 0);

            // The first chart gets a fixed 420 square, and its top margin is nudged up by 2.5
            // rather than scaled.
            chartControl1.Height = 420;
            chartControl1.Width = 420;
            chartControl1.VerticalAlignment = VerticalAlignment.Top;
            chartControl1.Margin = new Thickness(chartControl1.Margin.Left, chartControl1.Margin.Top - 2.5, chartControl1.Margin.Right, chartControl1.Margin.Bottom);

            // For example, a height of 300 with ydiff 1.2 becomes 300 * 1.2 - 5 = 355.
            chartControl2.Height = chartControl2.Height * ydiff - 5;
            chartControl2.Width = 312;

            chartControl3.Height = 322;
            chartControl3.VerticalAlignment = VerticalAlignment.Top;
            chartControl3.Margin = new Thickness(chartControl3.Margin.Left - 20, chartControl3.Margin.Top + 1, chartControl3.Margin.Right, chartControl3.Margin.Bottom - 1);

            chartControl2.Margin = new Thickness(chartControl2.Margin.Left - 12, chartControl2.Margin.Top, chartControl2.Margin.Right, chartControl2.Margin.Bottom);

            AcceptButton.Height = AcceptButton.Height * ydiff;
            AcceptButton.Width = AcceptButton.Width * xdiff;
            AcceptButton.Margin = new Thickness(AcceptButton.Margin.Left, AcceptButton.Margin.Top, AcceptButton.Margin.Right, AcceptButton.Margin.Bottom);
            AcceptButton.FontSize = 8;
            AcceptButton.Padding = new Thickness(1);

            // Convert.ToInt16 rounds to the nearest whole number, with ties going to even. So
            // marker size 7 scaled by 1.5 (10.5) gives 10.
            RxPoint.MarkerSize = Convert.ToInt16(RxPoint.MarkerSize * xdiff);
            RzPoint.MarkerSize = Convert.ToInt16(RzPoint.MarkerSize * ydiff);

            RxDiagram.AxisY.Title.FontSize = RxDiagram.AxisY.Title.FontSize * xdiff;

            RzDiagram.AxisX.Title.FontSize = RzDiagram.AxisX.Title.FontSize * xdiff;
            RxDiagram.AxisY.ActualLabel.FontSize = RxDiagram.AxisY.ActualLabel.FontSize * xdiff;
            RzDiagram.AxisX.ActualLabel.FontSize = RzDiagram.AxisX.ActualLabel.FontSize * xdiff;

            RxDiagram.AxisY.Title.Padding = new Thickness(RxDiagram.AxisY.Title.Padding.Left, RxDiagram.AxisY.Title.Padding.Top * ydiff, RxDiagram.AxisY.Title.Padding.Right * xdiff, RxDiagram.AxisY.Title.Padding.Bottom * ydiff);
            RzDiagram.AxisX.Title.Padding = new Thickness(RzDiagram.AxisX.Title.Padding.Left * xdiff, RzDiagram.AxisX.Title.Padding.Top * ydiff, RzDiagram.AxisX.Title.Padding.Right * xdiff, RzDiagram.AxisX.Title.Padding.Bottom * ydiff);

            // The new sizes are computed from the Actual axis titles but written to AxisY and
            // AxisX.
            Diagram.AxisY.Title.FontSize = Diagram.ActualAxisY.Title.FontSize * xdiff;
            Diagram.AxisX.Title.FontSize = Diagram.ActualAxisX.Title.FontSize * xdiff;

            // The left padding is divided by xdiff while the other sides are multiplied.
            Diagram.AxisY.Title.Padding = new Thickness(Diagram.AxisY.Title.Padding.Left / xdiff, Diagram.AxisY.Title.Padding.Top * ydiff, Diagram.AxisY.Title.Padding.Right * xdiff, Diagram.AxisY.Title.Padding.Bottom * ydiff);
            Diagram.AxisX.Title.Padding = new Thickness(Diagram.AxisX.Title.Padding.Left * xdiff, Diagram.AxisX.Title.Padding.Top * ydiff, Diagram.AxisX.Title.Padding.Right * xdiff, Diagram.AxisX.Title.Padding.Bottom * ydiff);

            Diagram.AxisY.ActualLabel.FontSize = Diagram.AxisY.ActualLabel.FontSize * xdiff;
            Diagram.AxisX.ActualLabel.FontSize = Diagram.AxisX.ActualLabel.FontSize * xdiff;

            InstructionBox.FontSize = InstructionBox.FontSize * ydiff;
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            ((WheelAlignmentDialogViewModel)DataContext).AcceptResultsCommand.Execute(null);
            // Close raises Closing, so DXWindow_Closing still runs after accepting. It skips the
            // cancel command only if Accepted is true by then.
            Close();
        }

        private void DXWindow_Closing(object sender, CancelEventArgs e)
        {
            // Reads the view model through WheelGrid, which inherits the window's DataContext
            // unless it sets its own. If the view model is missing, the handler calls
            // Debugger.Break and does nothing else, so the close goes ahead.
            var viewModel = WheelGrid.DataContext as WheelAlignmentDialogViewModel;
            if (viewModel == null)
            {
                System.Diagnostics.Debugger.Break();
            }
            else
            {
                if (viewModel.Accepted == false)
                {
                    // The cancel command runs only when its CanExecute allows it. The close itself
                    // is never cancelled here, because e.Cancel is left untouched.
                    if (viewModel.CancelResultsCommand.CanExecute(null))
                    {
                        viewModel.CancelResultsCommand.Execute(null);
                    }
                }
            }
        }
        #endregion
    }
}
