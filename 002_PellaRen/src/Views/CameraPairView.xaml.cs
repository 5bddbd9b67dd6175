/*
 * Lets the user drag a region of interest on each of two camera preview overlays and passes it to
 * the camera hardware. A mouse-down on overlay A or B records a start point in bitmap pixels and
 * starts a 60 ms timer. Each timer tick redraws the live rectangle on the view model's overlay
 * bitmap through the UI dispatcher, while mouse-move updates the current corner and a coordinates
 * popup. Mouse-up orders the corners, snaps them to a camera-legal rectangle with
 * GetMinValidROIRect, sets that ROI on the camera with capture stopped, and outlines the result.
 * The apply and cancel buttons then send a rectangle built from the stored points to the view
 * model, or clear them.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PellaRen.Common.Models;
using PellaRen.Common.Models.Utilites;
using PellaRen.Common.ViewModels;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using UserControl = System.Windows.Controls.UserControl;

namespace PellaRen.Views
{
    /// <summary>
    /// Interaction logic for CameraPairView.xaml
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public partial class CameraPairView : UserControl
    {
        /// <summary>
        /// Current (moving) corner of the box on overlay A, in overlay bitmap pixels: mouse
        /// positions are scaled by PixelWidth/ActualWidth before they are stored here.
        /// </summary>
        private Point currentPointA;
        private Point currentPointB;
        /// <summary>
        /// Tells TimerOnElapsed and the mouse handlers which overlay the current drag belongs to; a
        /// mouse-down on one overlay sets its flag and clears the other.
        /// </summary>
        private bool drawingA;
        private bool drawingB;
        /// <summary>
        /// Set on mouse-down and cleared on mouse-up; while false, each timer tick returns without
        /// drawing.
        /// </summary>
        private bool isMouseDown;
        /// <summary>
        /// Start corner of the box on overlay A, in bitmap pixels. After mouse-up it holds the
        /// top-left corner, and the apply button reads it again.
        /// </summary>
        private Point startPointA;
        private Point startPointB;

        public CameraPairView()
        {
            InitializeComponent();

            // The timers are wired here but only started by a mouse-down; calibrateTimer is never
            // started anywhere in this class.
            this.timer.Elapsed += TimerOnElapsed;
            this.calibrateTimer.Elapsed += CalibrateTimerOnElapsed;

            SetupClickEvents();

            // The cursor is picked once, from the value Type holds while the constructor runs. The
            // pen cursor goes with the two Type values for which the drawing handlers act.
            RoiOverlayA.Cursor = Type == CameraPairViewType.CameraVerify || Type == CameraPairViewType.None ? Cursors.Pen : Cursors.Arrow;
            RoiOverlayB.Cursor = Type == CameraPairViewType.CameraVerify || Type == CameraPairViewType.None ? Cursors.Pen : Cursors.Arrow;
        }

        

        #region Properties

        /// <summary>
        /// Backed by TypeProperty. Every ROI mouse handler does its work only when this is
        /// CameraVerify or None, which is also the default.
        /// </summary>
        public CameraPairViewType Type
        {
            get => (CameraPairViewType) GetValue(TypeProperty);
            set => SetValue(TypeProperty, value);
        }

        /// <summary>
        /// Reads the data context of CameraPairGrid, not of the control itself. The hard cast
        /// throws if that context is some other type, and every handler that uses it needs it to be
        /// set.
        /// </summary>
        private PellaRen.Common.ViewModels.CameraPairPreviewViewModel ViewModel => (PellaRen.Common.ViewModels.CameraPairPreviewViewModel)this.CameraPairGrid.DataContext;

        #endregion


        

        private static void TypeChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if(!(obj is CameraPairView d)) return;
            d.Type = (CameraPairViewType) e.NewValue;
        }
        /// <summary>
        /// The default None means a view whose Type is never set still allows ROI drawing.
        /// </summary>
        public static readonly DependencyProperty TypeProperty = DependencyProperty.Register("Type",
                                                                typeof(CameraPairViewType), typeof(CameraPairView),
                                                                new PropertyMetadata(CameraPairViewType.None, TypeChangedCallback));




        
        
        /// <summary>
        /// Only the four ROI apply and cancel buttons are subscribed in code.
        /// </summary>
        private void SetupClickEvents()
        {
            this.ROIAApplyButton.Click += ROIAApplyButton_Click;
            this.ROIACancelButton.Click += ROIACancelButton_Click;
            this.ROIBApplyButton.Click += ROIBApplyButton_Click;
            this.ROIBCancelButton.Click += ROIBCancelButton_Click;
        }









        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread every 60 ms, which is why the
        /// tick handler marshals its drawing onto the UI dispatcher.
        /// </summary>
        private readonly Timer timer = new Timer(60);
        private readonly Timer calibrateTimer = new Timer(60); 
        /// <summary>
        /// Redraws the drag rectangle for the overlay in use. The corners are first ordered so that
        /// topLeft holds the smaller X and Y. For example, start (100, 50) and current (40, 200)
        /// give topLeft (40, 50) and bottomRight (100, 200).
        /// </summary>
        private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            if (!this.isMouseDown)
            {
                return;
            }
            // Invoke blocks the timer thread until the UI thread has drawn, because the overlay
            // bitmaps and the point fields are used on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Any tick with isMouseDown set and drawingA clear draws on overlay B.
                if (this.drawingA)
                {
                    Point topLeft = new Point();
                    Point bottomRight = new Point();
                    if (this.startPointA.X <= this.currentPointA.X)
                    {
                        topLeft.X = this.startPointA.X;
                        bottomRight.X = this.currentPointA.X;
                    }
                    else
                    {
                        topLeft.X = this.currentPointA.X;
                        bottomRight.X = this.startPointA.X;
                    }

                    if (this.startPointA.Y <= this.currentPointA.Y)
                    {
                        topLeft.Y = this.startPointA.Y;
                        bottomRight.Y = this.currentPointA.Y;
                    }
                    else
                    {
                        topLeft.Y = this.currentPointA.Y;
                        bottomRight.Y = this.startPointA.Y;
                    }

                    // FillRectangle is given two corners here. In the example above, the magenta
                    // fill covers (28, 38) to (112, 212), and the inner fill with a zero-alpha
                    // color then covers (40, 50) to (100, 200), leaving a 12-pixel band.
                    ViewModel.RoiOverlayA.Clear();
                    ViewModel.RoiOverlayA.FillRectangle(
                        (int) topLeft.X - 12,
                        (int) topLeft.Y - 12,
                        (int) bottomRight.X + 12,
                        (int) bottomRight.Y + 12,
                        Colors.Magenta);

                    ViewModel.RoiOverlayA.FillRectangle((int) topLeft.X,
                                                        (int) topLeft.Y,
                                                        (int) bottomRight.X,
                                                        (int) bottomRight.Y,
                                                        Color.FromArgb(0, 0, 0, 0));
                }
                else
                {
                    Point topLeft = new Point();
                    Point bottomRight = new Point();
                    if (this.startPointB.X <= this.currentPointB.X)
                    {
                        topLeft.X = this.startPointB.X;
                        bottomRight.X = this.currentPointB.X;
                    }
                    else
                    {
                        topLeft.X = this.currentPointB.X;
                        bottomRight.X = this.startPointB.X;
                    }

                    if (this.startPointB.Y <= this.currentPointB.Y)
                    {
                        topLeft.Y = this.startPointB.Y;
                        bottomRight.Y = this.currentPointB.Y;
                    }
                    else
                    {
                        topLeft.Y = this.currentPointB.Y;
                        bottomRight.Y = this.startPointB.Y;
                    }

                    // Same drawing as for A, on B's bitmap and with B's points.
                    ViewModel.RoiOverlayB.Clear();

                    ViewModel.RoiOverlayB.FillRectangle(
                        (int) topLeft.X - 12,
                        (int) topLeft.Y - 12,
                        (int) bottomRight.X + 12,
                        (int) bottomRight.Y + 12,
                        Colors.Magenta);

                    ViewModel.RoiOverlayB.FillRectangle((int) topLeft.X,
                                                        (int) topLeft.Y,
                                                        (int) bottomRight.X,
                                                        (int) bottomRight.Y,
                                                        Color.FromArgb(0, 0, 0, 0));
                }

            });
        }

        #region ROI Overlay Mouse Events

        #region ROI Overlay Mouse Events

        /// <summary>
        /// Starts a drag on overlay A unless the view model is frozen or A's ROI is already
        /// applied. The ratios convert element units to bitmap pixels: with a 1920-pixel bitmap
        /// shown 960 units wide, a click at X 100 is stored as 200.
        /// </summary>
        private void CameraARoiOverlay_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel.Freeze)
                return;
            if(this.Type == CameraPairViewType.CameraVerify || this.Type == CameraPairViewType.None)
            {
                if (ViewModel.ROIAApplied)
                {
                    return;
                }
                double ratioA = ViewModel.RoiOverlayA.PixelWidth / RoiOverlayA.ActualWidth;
                double ratioYA = ViewModel.RoiOverlayA.PixelHeight / RoiOverlayA.ActualHeight;
                this.drawingA = true;
                this.drawingB = false;
                this.isMouseDown = true;
                this.startPointA = e.GetPosition(RoiOverlayA);
                this.startPointA = new Point(this.startPointA.X * ratioA, this.startPointA.Y * ratioYA);
                // Start and current are set equal, so a tick that comes before any mouse-move
                // draws a zero-size box.
                this.currentPointA = this.startPointA;
                CoordsPopup.IsOpen = true;
                this.timer.Start();
                this.RoiOverlayA.ReleaseMouseCapture();
            }
            
        }

        /// <summary>
        /// Runs only during a drag that began on A with the left button still held, so moving over
        /// A without a prior mouse-down there does nothing.
        /// </summary>
        private void CameraARoiOverlay_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (this.Type == CameraPairViewType.CameraVerify || this.Type == CameraPairViewType.None)
            {
                if (this.isMouseDown && this.drawingA && e.MouseDevice.LeftButton == MouseButtonState.Pressed)
                {
                    if (ViewModel.ROIAApplied)
                        return;
                    double ratioA = ViewModel.RoiOverlayA.PixelWidth / RoiOverlayA.ActualWidth;
                    double ratioYA = ViewModel.RoiOverlayA.PixelHeight / RoiOverlayA.ActualHeight;
                    this.currentPointA = e.GetPosition(RoiOverlayA);
                    this.currentPointA = new Point(this.currentPointA.X * ratioA, this.currentPointA.Y * ratioYA);

                    double width = this.currentPointA.X - this.startPointA.X;

                    if (width < 0)
                        width *= -1;

                    int maxROIWidth = ViewModel.CameraPair.CameraA.CameraSettings.MaxImageSize.Width;

                    if (width > maxROIWidth)
                        this.currentPointA.X = maxROIWidth - this.startPointA.X;

                    // The popup shows the start corner and a signed width and height, which are
                    // negative while the drag goes left or up of the start point; the popup sits
                    // 45 and 25 units right of and below the pointer in grid coordinates.
                    this.CoordsText.Text = "X: " + this.startPointA.X.ToString("0.00") + " Y: " + this.startPointA.Y.ToString("0.00") +
                                           "\nW: " + (this.currentPointA.X - this.startPointA.X).ToString("0.00") + " H: " +
                                           (this.currentPointA.Y - this.startPointA.Y).ToString("0.00");
                    this.CoordsPopup.HorizontalOffset = e.GetPosition(this.CameraPairGrid).X + 45;
                    this.CoordsPopup.VerticalOffset = e.GetPosition(this.CameraPairGrid).Y + 25;


                }
            }
            
        }

        /// <summary>
        /// Ends a drag on A. It needs drawingA, so releasing over A after a press on B leaves A
        /// alone. Stopping the timer first keeps a late tick from redrawing over the final box.
        /// </summary>
        private async void CameraARoiOverlay_OnMouseUp(object sender, MouseEventArgs e)
        {
            if ((Type == CameraPairViewType.CameraVerify || Type == CameraPairViewType.None) && drawingA)
            {
                if (ViewModel.ROIAApplied)
                    return;
                this.drawingA = false;
                this.drawingB = false;
                this.isMouseDown = false;
                this.timer.Stop();
                // Point is a struct, so temp is a copy and this swaps only X. For example, start
                // (300, 80) and current (100, 200) become start (100, 80) and current (300, 200)
                // after both swaps.
                if (this.currentPointA.X < this.startPointA.X)
                {

                    Point temp = this.currentPointA;
                    this.currentPointA.X = this.startPointA.X;
                    this.startPointA.X = temp.X;

                }

                if (this.currentPointA.Y < this.startPointA.Y)
                {
                    Point temp = this.currentPointA;
                    this.currentPointA.Y = this.startPointA.Y;
                    this.startPointA.Y = temp.Y;

                }

                // Camera A's sensor width is used as maxWidth, and camera B's sensor height as
                // maxHeight. The apply handlers below use the same pair.
                int maxWidth = ViewModel.CameraPair.CameraA.CameraSettings.MaxImageSize.Width;  //same cameras right?
                int maxHeight = ViewModel.CameraPair.CameraB.CameraSettings.MaxImageSize.Height; //same cameras right?

                // After the swaps the width and height passed here are never negative, so only a
                // negative start coordinate can reach the exception in GetMinValidROIRect.
                var minCircRect = GetMinValidROIRect(this.startPointA.X, this.startPointA.Y,
                                                     this.currentPointA.X - this.startPointA.X, this.currentPointA.Y - this.startPointA.Y, maxWidth, maxHeight);

                // The dimmed background, the box and the enabled apply and clear buttons appear
                // only when the lower-right corner is past the origin. Otherwise the coordinates
                // popup is left open.
                if (this.currentPointA.X > 0 && this.currentPointA.Y > 0)
                {
                    ViewModel.RoiOverlayA.FillRectangle(
                            0,
                            0,
                                maxWidth,
                                maxHeight,
                            Color.FromArgb(128, 0, 0, 0));
                    ViewModel.RoiOverlayA.FillRectangle(
                        (int)this.startPointA.X - 12,
                        (int)this.startPointA.Y - 12,
                            (int)this.currentPointA.X + 12,
                            (int)this.currentPointA.Y + 12,
                        Colors.DarkMagenta);

                    ViewModel.RoiOverlayA.FillRectangle((int)this.startPointA.X,
                            (int)this.startPointA.Y,
                            (int)this.currentPointA.X,
                            (int)this.currentPointA.Y,
                            Color.FromArgb(0, 0, 0, 0));
                    ViewModel.RoiAApplyButtonEnabled = true;
                    ViewModel.RoiAClearButtonEnabled = true;
                    this.CoordsPopup.IsOpen = false;

                }

                // Capture is stopped while the camera ROI is changed and restarted once the full
                // sensor size is set back, so the live preview ends on the full frame.
                PellaRen.Common.Models.App.HardwareInterface.StopCapture();
                PellaRen.Common.Models.App.HardwareInterface.SetCamROI(ViewModel.CameraPair.CameraA.CameraSettings, minCircRect);

                // The outline below is taken from the settings' Roi as read after SetCamROI, not
                // from minCircRect.
                var cropA = ViewModel.CameraPair.CameraA.CameraSettings.Roi;
                Rectangle correctedFrameSizeA = new Rectangle(cropA.X, cropA.Y, cropA.Width, cropA.Height);

                // Restores the full sensor window before capture resumes; only the outline records
                // the snapped rectangle.
                PellaRen.Common.Models.App.HardwareInterface.SetCamROI(ViewModel.CameraPair.CameraA.CameraSettings, ViewModel.CameraPair.CameraA.CameraSettings.MaxImageSize);
                PellaRen.Common.Models.App.HardwareInterface.StartCapture();
                // The second corner is X + Width. For Roi (96, 100, 864, 200) the 6-pixel frame
                // spans (90, 94) to (966, 306), and the inner zero-alpha fill spans (96, 100) to
                // (960, 300).
                ViewModel.RoiOverlayA.FillRectangle(
                correctedFrameSizeA.X - 6,
                correctedFrameSizeA.Y - 6,
                correctedFrameSizeA.X + correctedFrameSizeA.Width + 6,
                correctedFrameSizeA.Y + correctedFrameSizeA.Height + 6,
                Color.FromArgb(255, 202, 219, 62));
                ViewModel.RoiOverlayA.FillRectangle(
                    correctedFrameSizeA.X,
                    correctedFrameSizeA.Y,
                    correctedFrameSizeA.X + correctedFrameSizeA.Width,
                    correctedFrameSizeA.Y + correctedFrameSizeA.Height,
                    Color.FromArgb(0, 0, 0, 0));


            }
        }

        /// <summary>
        /// Mirror of the A mouse-down for overlay B, with its own freeze and applied checks and its
        /// own scaling ratios.
        /// </summary>
        private void CameraBRoiOverlay_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel.Freeze)
                return;
            if(this.Type == CameraPairViewType.CameraVerify || this.Type == CameraPairViewType.None)
            {
                if (ViewModel.ROIBApplied)
                {
                    return;
                }
                double ratio = ViewModel.RoiOverlayB.PixelWidth / RoiOverlayB.ActualWidth;
                double ratioY = ViewModel.RoiOverlayB.PixelHeight / RoiOverlayB.ActualHeight;
                this.drawingB = true;
                this.drawingA = false;
                this.isMouseDown = true;
                this.startPointB = e.GetPosition(RoiOverlayB);
                this.startPointB = new Point(this.startPointB.X * ratio, this.startPointB.Y * ratioY);
                this.currentPointB = this.startPointB;
                CoordsPopup.IsOpen = true;
                this.timer.Start();
                this.RoiOverlayB.ReleaseMouseCapture();
            }
            
        }

        /// <summary>
        /// Mirror of the A mouse-move, using camera B's maximum image width.
        /// </summary>
        private void CameraBRoiOverlay_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (this.Type == CameraPairViewType.CameraVerify || this.Type == CameraPairViewType.None)
            {
                if (this.isMouseDown && this.drawingB && e.MouseDevice.LeftButton == MouseButtonState.Pressed)
                {
                    if (ViewModel.ROIBApplied)
                        return;
                    double ratio = ViewModel.RoiOverlayB.PixelWidth / RoiOverlayB.ActualWidth;
                    double ratioY = ViewModel.RoiOverlayB.PixelHeight / RoiOverlayB.ActualHeight;
                    this.currentPointB = e.GetPosition(RoiOverlayB);
                    this.currentPointB = new Point(this.currentPointB.X * ratio, this.currentPointB.Y * ratioY);

                    double width = this.currentPointB.X - this.startPointB.X;

                    if (width < 0)
                        width *= -1;

                    int maxROIWidth = ViewModel.CameraPair.CameraB.CameraSettings.MaxImageSize.Width;

                    if (width > maxROIWidth)
                        this.currentPointB.X = maxROIWidth - this.startPointB.X;

                    this.CoordsText.Text = "X: " + this.startPointB.X.ToString("0.00") + " Y: " + this.startPointB.Y.ToString("0.00") +
                                           "\nW: " + (this.currentPointB.X - this.startPointB.X).ToString("0.00") + " H: " +
                                           (this.currentPointB.Y - this.startPointB.Y).ToString("0.00");
                    this.CoordsPopup.HorizontalOffset = e.GetPosition(this.CameraPairGrid).X + 45;
                    this.CoordsPopup.VerticalOffset = e.GetPosition(this.CameraPairGrid).Y + 25;
                }
            }
            
        }

        /// <summary>
        /// Mirror of the A mouse-up. As on A, the limits are camera A's width and camera B's
        /// height. Unlike on A, capture is restarted only after the outline has been drawn.
        /// </summary>
        private async void CameraBRoiOverlay_OnMouseUp(object sender, MouseEventArgs e)
        {
            if((Type == CameraPairViewType.CameraVerify || Type == CameraPairViewType.None)  && drawingB)
            {
                if (ViewModel.ROIBApplied)
                    return;
                this.drawingB = false;
                this.drawingA = false;
                this.isMouseDown = false;
                this.timer.Stop();
                if (this.currentPointB.X < this.startPointB.X)
                {

                    Point temp = this.currentPointB;
                    this.currentPointB.X = this.startPointB.X;
                    this.startPointB.X = temp.X;

                }

                if (this.currentPointB.Y < this.startPointB.Y)
                {
                    Point temp = this.currentPointB;
                    this.currentPointB.Y = this.startPointB.Y;
                    this.startPointB.Y = temp.Y;

                }

                int maxWidth = ViewModel.CameraPair.CameraA.CameraSettings.MaxImageSize.Width; //same cameras right?
                int maxHeight = ViewModel.CameraPair.CameraB.CameraSettings.MaxImageSize.Height; //same cameras right?
                var minCircRect = GetMinValidROIRect(this.startPointB.X, this.startPointB.Y,
                                                    this.currentPointB.X - this.startPointB.X, this.currentPointB.Y - this.startPointB.Y, maxWidth, maxHeight);

                if (this.currentPointB.X > 0 && this.currentPointB.Y > 0)
                {
                    ViewModel.RoiOverlayB.FillRectangle(
                        0,
                        0,
                            maxWidth,
                            maxHeight,
                        Color.FromArgb(128, 0, 0, 0));
                    ViewModel.RoiOverlayB.FillRectangle(
                        (int)this.startPointB.X - 12,
                        (int)this.startPointB.Y - 12,
                            (int)this.currentPointB.X + 12,
                            (int)this.currentPointB.Y + 12,
                        Colors.Magenta);
                    ViewModel.RoiOverlayB.FillRectangle((int)this.startPointB.X,
                            (int)this.startPointB.Y,
                            (int)this.currentPointB.X,
                            (int)this.currentPointB.Y,
                            Color.FromArgb(0, 0, 0, 0));
                    ViewModel.RoiBApplyButtonEnabled = true;
                    ViewModel.RoiBClearButtonEnabled = true;
                    this.CoordsPopup.IsOpen = false;

                }


                // Same stop, set, read back and restore sequence as for camera A, applied to
                // camera B's settings.
                PellaRen.Common.Models.App.HardwareInterface.StopCapture();
                PellaRen.Common.Models.App.HardwareInterface.SetCamROI(ViewModel.CameraPair.CameraB.CameraSettings, minCircRect);

                var cropB = ViewModel.CameraPair.CameraB.CameraSettings.Roi;
                Rectangle correctedFrameSizeB = new Rectangle(cropB.X, cropB.Y, cropB.Width, cropB.Height);

                PellaRen.Common.Models.App.HardwareInterface.SetCamROI(ViewModel.CameraPair.CameraB.CameraSettings, ViewModel.CameraPair.CameraB.CameraSettings.MaxImageSize);
                ViewModel.RoiOverlayB.FillRectangle(
                correctedFrameSizeB.X - 6,
                correctedFrameSizeB.Y - 6,
                correctedFrameSizeB.X + correctedFrameSizeB.Width + 6,
                correctedFrameSizeB.Y + correctedFrameSizeB.Height + 6,
                Color.FromArgb(255, 202, 219, 62));
                ViewModel.RoiOverlayB.FillRectangle(
                    correctedFrameSizeB.X,
                    correctedFrameSizeB.Y,
                    correctedFrameSizeB.X + correctedFrameSizeB.Width,
                    correctedFrameSizeB.Y + correctedFrameSizeB.Height,
                    Color.FromArgb(0, 0, 0, 0));
                PellaRen.Common.Models.App.HardwareInterface.StartCapture();




            }
        }
        #endregion

        /// <summary>
        /// Set while an apply handler runs; both apply and cancel handlers return at once while it
        /// is set.
        /// </summary>
        private bool adjustringROI = false;
        /// <summary>
        /// Clears Freeze and sends a rectangle rebuilt from A's stored points, which mouse-up left
        /// ordered. After a cancel both points are (0, 0); with a 1280 by 1024 sensor that gives x
        /// 0, y 0, width 960 and height 2.
        /// </summary>
        private async void ROIAApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (adjustringROI)
                return;
            adjustringROI = true;

            ViewModel.Freeze = false;
            // FindResource throws when no resource with this key is found, and the cast needs the
            // resource to be a SolidColorBrush.
            var newEZMColor = (SolidColorBrush)this.FindResource("NewEZMColor");
            int maxWidth = ViewModel.CameraPair.CameraA.CameraSettings.MaxImageSize.Width;  //same cameras right?
            int maxHeight = ViewModel.CameraPair.CameraB.CameraSettings.MaxImageSize.Height; //same cameras right?
            Rectangle newRoi = GetMinValidROIRect(this.startPointA.X, this.startPointA.Y, this.currentPointA.X - this.startPointA.X, this.currentPointA.Y - this.startPointA.Y, maxWidth, maxHeight);
            ViewModel.ApplyUserROI("A", newRoi, newEZMColor.Color);
            adjustringROI = false;
        }

        /// <summary>
        /// Resets A's points to (0, 0) and asks the view model to clear ROI A. Unlike apply, it
        /// does not set the guard flag itself.
        /// </summary>
        private async void ROIACancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (adjustringROI) 
                return;
            ViewModel.Freeze = false;
            this.startPointA = default;
            this.currentPointA = default;
            ViewModel.ClearROI("A");
            adjustringROI = false;
        }

        /// <summary>
        /// Same as the A apply handler, built from B's stored points and sent under the "B" key.
        /// </summary>
        private async void ROIBApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (adjustringROI)
                return;
            adjustringROI = true;

            ViewModel.Freeze = false;
            var newEZMColor = (SolidColorBrush)this.FindResource("NewEZMColor");
            
            int maxWidth = ViewModel.CameraPair.CameraA.CameraSettings.MaxImageSize.Width;  //same cameras right?
            int maxHeight = ViewModel.CameraPair.CameraB.CameraSettings.MaxImageSize.Height; //same cameras right?
            Rectangle newRoi = GetMinValidROIRect(this.startPointB.X, this.startPointB.Y, this.currentPointB.X - this.startPointB.X, this.currentPointB.Y - this.startPointB.Y, maxWidth, maxHeight);
            ViewModel.ApplyUserROI("B", newRoi, newEZMColor.Color);
            adjustringROI = false;
        }

        /// <summary>
        /// Same as the A cancel handler, for B's points and the "B" key.
        /// </summary>
        private async void ROIBCancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (adjustringROI)
                return;
            ViewModel.Freeze = false;
            this.startPointB = default;
            this.currentPointB = default;
            ViewModel.ClearROI("B");
            adjustringROI = false;
        }


        #endregion

        public bool ROIBoxDrawn = false;
        #region Calibrate Overlay


        private void CameraACalibrationOverlay_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            
        }

        private void CameraACalibrationOverlay_OnMouseMove(object sender, MouseEventArgs e)
        {

        }
        private void CameraACalibrationOverlay_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            

        }

        private void CameraBCalibrationOverlay_OnMouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void CameraBCalibrationOverlay_OnMouseMove(object sender, MouseEventArgs e)
        {

        }
        private void CameraBCalibrationOverlay_OnMouseUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void CalibrateTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {

        }

        #endregion

        // The preview draws frames only while a view is registered in its Observers.
        private void CameraPairView_OnLoaded(object sender, RoutedEventArgs e)
        {
            (DataContext as CameraPairPreviewViewModel)?.Observers.Add(this);
        }

        /// <summary>
        /// Undoes the registration made in Loaded, so the preview view model no longer holds this
        /// view once it leaves the visual tree.
        /// </summary>
        private void CameraPairView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            (DataContext as CameraPairPreviewViewModel)?.Observers.Remove(this);
        }

        // A tab control reuses this view for each tab, so the registration follows the data context.
        private void CameraPairView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            (e.OldValue as CameraPairPreviewViewModel)?.Observers.Remove(this);
            // The add waits for IsLoaded because Loaded adds the view itself; adding here as well
            // would register it twice.
            if (IsLoaded) (e.NewValue as CameraPairPreviewViewModel)?.Observers.Add(this);
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }

        private void ExposureA_OnClick(object sender, RoutedEventArgs e)
        {

        }
        private void ExposureB_OnClick(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Turns a drawn box in bitmap pixels into a rectangle on the camera's step grid. Any
        /// negative input throws; fractions widen the box outward, since X and Y are floored and
        /// the width and height are rounded up.
        /// </summary>
        Rectangle GetMinValidROIRect(double xDouble, double yDouble, double widthDouble, double heightDouble, int maxWidth, int maxHeight)
        {

            if (xDouble < 0 || yDouble < 0 || widthDouble < 0 || heightDouble < 0)
                throw new ArgumentOutOfRangeException();

            int x = (int)Math.Floor(xDouble);
            int y = (int)Math.Floor(yDouble);
            int width = (int)Math.Ceiling(widthDouble);
            int height = (int)Math.Ceiling(heightDouble);

            
            // Despite their names, top and right are horizontal values: the left column and the
            // right edge, both held within maxWidth.
            int top = Math.Min(x, maxWidth);
            int desiredtop = Math.Min(y,maxHeight);
            int right = Math.Min(top + width, maxWidth);
            int desiredbottom = Math.Min(desiredtop + height, maxHeight);

            //height cannot be less than 2
            //desired bottom must be at least 1 below desired top
            desiredtop = Math.Min(desiredtop,  maxHeight - 1);
            // Together with the clamp above, this keeps the top row at most maxHeight - 1 and
            // makes the height at least 1. For example, y 1023.6 with height 0 and maxHeight 1024
            // gives y 1023 and height 1.
            desiredbottom = Math.Max(desiredbottom, desiredtop + 1);
            y = desiredtop;
            height = desiredbottom - desiredtop;


            //the camera works in 96x2 pixel steps minimum: the width is rounded up to a multiple of 96 and x is aligned to 32

            top = Math.Min(top, 416);
            // The right edge reaches at least maxWidth - 384, and the left edge is held to at most
            // 416 and at least 480 left of right. So the width before rounding is never below 480,
            // with any drawn box narrower than that widened.
            right = Math.Max(right, maxWidth - 384);
            top = Math.Min(top, right - 480);
            // X is aligned down from top, and the width is measured from the aligned x. In the
            // example, x = 96 and width = 896 - 96 = 800, which rounds up to 864.
            x = top / 32 * 32;
            // x is only moved left by the alignment, so this width is never less than right - top.
            width = right - x;
            // Integer division rounds down, and one more step of 96 is added when there is a
            // remainder. For example, 800 gives 8 * 96 + 96 = 864.
            width = width / 96 * 96 + (width % 96 != 0 ? 96 : 0);
            // Rounding up can pass the sensor edge: the width is then held to the sensor and x
            // moved left on the 32 grid, so the window ends inside the image.
            width = Math.Min(width, maxWidth / 96 * 96);
            x = Math.Min(x, (maxWidth - width) / 32 * 32);
            // Raises a height of 1 to the camera's minimum of 2 without moving y.
            if (height <= 1)
            {
                height = 2;
            }


            // The rectangle is in sensor pixels. The callers pass it to SetCamROI or to the view
            // model's ApplyUserROI.
            return new Rectangle(x,y,width,height);
        }

        

        /// <summary>
        /// Reads an offset and a stride from two text boxes and stores them in shared ImageUtiliies
        /// fields.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            
            // int.Parse throws on text that is not an integer or is out of range. Both boxes are
            // parsed before the lock, so a failure leaves both stored values unchanged.
            int offset = int.Parse(this.ImgOffsBox.Text);
            int s = int.Parse(this.StrideBox.Text);

            // Both values are written inside one lock on DIM_LOCK, so code that takes the same
            // lock sees the offset and stride change together.
            lock (ImageUtiliies.DIM_LOCK)
            {
                ImageUtiliies.IMG_PTR_OFFS = offset;
                ImageUtiliies.IMG_PTR_STRIDE = s;
            }
        }
    }
}
