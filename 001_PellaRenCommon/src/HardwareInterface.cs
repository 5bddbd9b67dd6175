/*
 * Connects the app to a frame grabber board and its cameras, and turns their frame batches into a
 * FrameAvailable event raised on a background thread. The static factory builds the instance,
 * Initialize opens ports and drivers and starts the processing thread, and
 * StartCapture/StopCapture switch capture on and off. CaptureController's FramesReady handler
 * appends per-frame dictionaries of camera index to buffer pointer to a queue of at most two
 * entries. The processing thread raises FrameAvailable while the oldest entry is still at the
 * front, so subscribers read it through GetCameraBufferPtr; only then does the thread remove it
 * and add a frame-time sample.
 */
using PellaRen.Common.Models;
using PellaRen.Common.Utilites;
using EZMetrology.Debugging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace PellaRen.Common
{
    public sealed class HardwareInterface : IDisposable
    {
        /// <summary>
        /// Guards the pointer queue and the reset of the start signal, so the processing thread's
        /// re-check cannot interleave with StopCapture.
        /// </summary>
        private readonly object _IMG_PTRS_LOCK = new object();

        private readonly ExponentialMovingAverage _frametime;
        private readonly Thread _frameProcessingThread;
        /// <summary>
        /// Starts signaled, so StopCapture's wait returns at once if no iteration has run; each
        /// iteration resets it and sets it again in its finally block.
        /// </summary>
        private readonly ManualResetEvent _frameProcIterComplete = new ManualResetEvent(true);
        private readonly Stopwatch _frameTimer;
        /// <summary>
        /// Manual-reset, so it stays open for every loop pass while capture runs.
        /// </summary>
        private readonly ManualResetEvent _startProcSignal = new ManualResetEvent(false);

        /// <summary>
        /// Written by the processing thread before each FrameAvailable; the ms getter returns it
        /// unchanged and the µs getter multiplies it by 1000.
        /// </summary>
        private double _elapsedAcquisitionTime;

        // first item in linkedlist is oldest, index within dictionary corresponds to array index of cameras
        private LinkedList<Dictionary<int, nint>> _capturedImgPointers = new LinkedList<Dictionary<int, nint>>();

        private readonly CaptureController _captureController;

        /// <summary>
        /// Counted in the FramesReady handler each time a queued entry is discarded to make room.
        /// </summary>
        public int DroppedFrames { get; set; } = 0;
        private IFrameGrabber Board { get; }
        public bool IsCapturing
        {
            get { return _captureController.Capturing; }
        }
        private ICameraInterface Camera { get; }

        public double Framerate
        {
            // The average is in Stopwatch ticks per processed frame, so ticks per second divided
            // by it gives frames per second, e.g. 10,000,000 / 50,000 = 200. Before the first
            // sample the average is 0 and the double division yields positive infinity.
            get { return Stopwatch.Frequency / _frametime.Accumulator; }
        }

        public bool IsTriggerPressed
        {
            get => Board.IsTriggerPressed;
            set => Board.IsTriggerPressed = value;
        }

        public ICameraSettings[] Cameras
        {
            get { return Camera.Cameras; }
        }

        public int HorizontalResolution
        {
            get { return Board.HorizontalResolution; }
        }

        public int VerticalResolution
        {
            get { return Board.VerticalResolution; }
        }

        public IFrameBuffer[] Frame
        {
            get
            {
                return Board.Frame;
            }
        }

        public event EventHandler FrameAvailable;

        public event EventHandler TriggerPressed
        {
            add { Board.TriggerPressed += value; }
            remove { Board.TriggerPressed -= value; }
        }

        /// <summary>
        /// Gives the average a smoothing factor of 2 / (1 + 10), about 0.18.
        /// </summary>
        private static readonly int NumFramerateSamples = 10;

        #region Initialization & Static Help

        /// <summary>
        ///     Create the HardwareInterface by setting all required parameters and objects.
        ///     Because of the static field definitions this must happen first,
        ///     and no where else in the app should the HardwareInterface constructor be called.
        /// </summary>
        public static HardwareInterface CreateAndReturnHWInterface(int xRez, int yRez)
        {
            // If Coaxlink's type initializer throws, the filter below returns offline singletons
            // instead of real hardware.
            try
            {
                Coaxlink.CreateHWInterfaceConfigScripts();

                // A non-positive size or one with no script falls back to 2592x2048, e.g. 0x0
                // loads "2592x2048.js".
                if (yRez <= 0 || xRez <= 0 || !Coaxlink.ConfigScriptExists(xRez, yRez))
                {
                    xRez = 2592;
                    yRez = 2048;
                }

                var path = Path.Combine(App.APP_FULL_PATH, $"{xRez}x{yRez}.js");
                var connection = new Coaxlink { ConfigScriptPath = path };

                return new HardwareInterface(new Coaxlink.FrameGrabber(connection), new Coaxlink.CameraInterface(connection));
            }
            catch (TypeInitializationException e) when (e.TypeName == typeof(Coaxlink).FullName)
            {
                return new HardwareInterface(Offline.FrameGrabber.Instance, Offline.CameraInterface.Instance);
            }
        }
        #endregion

        /// <summary>
        /// Private, so instances come only from the factory.
        /// </summary>
        private HardwareInterface(IFrameGrabber board, ICameraInterface camera)
        {
            Board = board ?? throw new ArgumentNullException(nameof(board));
            Camera = camera ?? throw new ArgumentNullException(nameof(camera));

            _frameTimer = new Stopwatch();
            _frametime = new ExponentialMovingAverage(0, NumFramerateSamples);
            _frameProcessingThread = new Thread(FrameProcessingTask) { IsBackground = true, Name = "Frame Processing Thread" };
            _captureController = new CaptureController(Board, Camera);
            // Without this subscription no frame batches reach the queue.
            _captureController.FramesReady += _captureController_FramesReady;
        }

        /// <summary>
        ///     Initialize the hardware interface.
        /// </summary>
        public void Initialize(bool saveResolution)
        {
            // Ports and drivers are opened before the board is initialized.
            TryOpenAllConnections();
            Board.Initialize();

            // The processing thread starts only when the board exposes frame buffers; a Thread can
            // be started only once, so with buffers present this method may run only once.
            if (Board.Frame != null)
            {
                _frameProcessingThread.Start();
                Board.Framerate = 2000; /*maximum framerate*/
            }

            foreach (var camera in Camera.Cameras)
            {
                camera.SetManualTriggerMode();
            }
            // Stores the board's resolution for the next launch.
            if (saveResolution) App.Current.SetLastCamHeightAndWidth(Board.HorizontalResolution, Board.VerticalResolution);
        }

        /// <summary>
        /// Closes connections to the cameras and board and reopens them
        /// Only use as a last resort if cameras drop out or become mismatched
        /// </summary>
        public void ResetCameraConnections()
        {
            // Removing the port config makes the reopen below rebuild it.
            if (File.Exists("C:\\Users\\Public\\Documents\\CalvoMex\\PellaRen\\camera_ports.config"))
            {
                File.Delete("C:\\Users\\Public\\Documents\\CalvoMex\\PellaRen\\camera_ports.config");
            }
            CloseAllConnections();
            
            TryOpenAllConnections();
            // Refreshes the controller's events after the reopened connections.
            _captureController.UpdateCapturedEvents();
        }


        public void SetFramerate(double framerate)
        {
            Board.Framerate = framerate;
        }

        public void Dispose()
        {
            // Stopping first lets the in-flight iteration finish and clears the queue before the
            // hardware is closed.
            StopCapture();
            _frameProcessingThread.Abort();
            Dispose( /*disposing:*/ true);
        }

        /// <summary>
        /// Vibratome trigger method, allows frame pointer to be grabbed on next frame signal
        /// </summary>
        public void BeginListenHardwareTrigger() => Board.BeginListenHardwareTrigger();
        public void EndListenHardwareTrigger() => Board.EndListenHardwareTrigger();

        public double GetAcquisitionTimestampus()
        {
            return _elapsedAcquisitionTime * 1000;
        }

        public double GetAcquisitionTimestampms()
        {
            return _elapsedAcquisitionTime;
        }

        public void StartCapture()
        {
            // Capture starts only with more than one camera; with one camera this call does
            // nothing.
            if (Camera.Cameras.Length > 1 && !_captureController.Capturing && Board != null)
            {
                // The signal is set before capture starts so the processing loop is already
                // released when the first frames arrive.
                _startProcSignal.Set();
                _captureController.StartCapture();
            }
        }

        public void StopCapture()
        {
            if (Camera.Cameras.Length > 1 && _captureController.Capturing)
            {
                _captureController.StopCapture();
                lock (_IMG_PTRS_LOCK)
                {
                    // Resetting under the lock means the loop either sees the reset in its
                    // re-check or has already marked its iteration in progress.
                    _startProcSignal.Reset();
                }
                // Blocks until any running FrameAvailable handlers return, so they never read a
                // queue cleared underneath them.
                _frameProcIterComplete.WaitOne();

                lock (_IMG_PTRS_LOCK)
                {
                    _capturedImgPointers.Clear();
                }
            }
        }

        /// <summary>
        /// given a cam object, fetch latest frame
        /// </summary>
        public IntPtr GetCameraBufferPtr(ICameraSettings cameraSettings)
        {
            // Cameras are matched by Port and then located by array index, because the queued
            // dictionaries are keyed by that index.
            var cam = Camera.Cameras.FirstOrDefault(x => x.Port == cameraSettings.Port);
            var index = -1;
            if (cam != null)
            {
                index = Array.IndexOf(Camera.Cameras, cam);
            }

            if (index < 0)
                return IntPtr.Zero;

            lock (_IMG_PTRS_LOCK)
            {
                // Reads the oldest queued frame set; an empty queue yields IntPtr.Zero.
                return _capturedImgPointers.First?.Value[index] ?? IntPtr.Zero;
            }
        }

        public void SetCamExposure(int port, float value)
        {
            // Settings are queued and applied by the controller.
            _captureController.QueueCamExposure(port, value);
        }

        public void SetCamROI(int port, Rectangle newRoi)
        {
            _captureController.QueueCamROI(port, newRoi);
        }

        public void SetCamROI(ICameraSettings cameraSettings, Rectangle newRoi)
        {
            _captureController.QueueCamROI(cameraSettings, newRoi);
        }

        private void FrameProcessingTask()
        {
            // Runs across iterations; restarted after each processed frame, so samples measure the
            // interval between frames.
            _frameTimer.Start();
            while (true)
            {
                // Wait for signal to start
                _startProcSignal.WaitOne();

                lock (_IMG_PTRS_LOCK)
                {
                    // While the signal stays set and the queue is empty, the loop polls this check
                    // repeatedly.
                    if (_capturedImgPointers.Count == 0 || !_startProcSignal.WaitOne(0))
                    {
                        // Skip if there's nothing to do
                        continue;
                    }
                    // Reset inside the lock so StopCapture's wait covers this iteration.
                    _frameProcIterComplete.Reset();
                }

                try
                {
                    _elapsedAcquisitionTime = _captureController.Elapsed;
                    
                    var frameProcStartTime = _captureController.Elapsed;
                    
                    // Subscribers run synchronously on this thread while the current entry is
                    // still at the front of the queue.
                    NotifyFrameAvailable();
                    var frameProcEndTime = _captureController.Elapsed;

                    lock (_IMG_PTRS_LOCK)
                    {
                        // The queue may be empty here; continue
                        // still runs the finally block and so still sets the completion event.
                        if (_capturedImgPointers.Count == 0)
                        {
                            continue;
                        }
                        // The entry is removed only after every subscriber has returned.
                        _capturedImgPointers.RemoveFirst();
                    }

                    _frametime.AddSample(_frameTimer.ElapsedTicks);

                    // Reports how long the FrameAvailable handlers took.
                    _captureController.AddProcessingTimeSample(frameProcEndTime - frameProcStartTime);
                    _frameTimer.Restart();
                }
                finally
                {
                    _frameProcIterComplete.Set();
                }
            }
        }

        /// <summary>
        /// Each dictionary in the batch is one frame set across all cameras.
        /// </summary>
        private void _captureController_FramesReady(object sender, CaptureController.FramesReadyEventArgs e)
        {
            foreach (var ptr in e.ImgPointers)
            {
                lock (_IMG_PTRS_LOCK)
                {
                    // Caps the queue at two: when full, the most recently queued entry is replaced
                    // by the incoming one.
                    if (_capturedImgPointers.Count >= 2)
                    {
                        _capturedImgPointers.RemoveLast();
                        DroppedFrames++;
                    }
                    _capturedImgPointers.AddLast(ptr);

                }
            }
        }

        private void TryOpenAllConnections()
        {
            // Checked before the ports are opened.
            var hasCameraConfig = File.Exists("C:\\Users\\Public\\Documents\\CalvoMex\\PellaRen\\camera_ports.config");

            PerformanceGauge.Start("Open Camera Ports");
            Camera.OpenAllPorts();
            PerformanceGauge.Stop("Open Camera Ports");


            // Create config file if needed, to match port order
            if (!hasCameraConfig)
            {
                var sr = new StreamReader("C:\\Users\\Public\\Documents\\CalvoMex\\PellaRen\\camera_ports.config");
                string line;
                var count = 0;
                var newLines = new List<string>();
                while ((line = sr.ReadLine()) != null && count < Cameras.Count())
                {
                    newLines.Add(line);
                    count++;
                }
                sr.Close();
                File.WriteAllLines("C:\\Users\\Public\\Documents\\CalvoMex\\PellaRen\\camera_ports.config", newLines);
            }            
            


            // Board drivers are opened only for multiple cameras, with ports passed in the order
            // of the camera array.
            if (Camera.Cameras.Length > 1)
            {
                var ports = Camera.Cameras.Select(c => c.Port).ToArray();

                PerformanceGauge.Start("Open Board Drivers");
                Board.OpenDrivers(ports);
                PerformanceGauge.Stop("Open Board Drivers");
                // Frame pointers are refreshed after the drivers open.
                _captureController.UpdateBoardFramePtrs();
            }
        }

        private void CloseAllConnections()
        {
            Camera.CloseAllPorts();
            Board.CloseDrivers();
        }

        private void NotifyFrameAvailable()
        {
            // Copying the delegate first keeps an unsubscribe on another thread from nulling it
            // between the check and the call.
            var handler = FrameAvailable;
            handler?.Invoke(this, new EventArgs());
        }

        private void Dispose(bool disposing)
        {
            // Ports are closed before the board and camera objects are disposed.
            Camera.CloseAllPorts();
            Board.Dispose();
            Camera.Dispose();
        }

        /// <summary>
        /// Get Camera Offset Value for selected ROI
        /// </summary>
        internal int GetROIOffset() => Board.GetROIOffset();


        /// <summary>
        /// Disconnect all available cameras
        /// </summary>
        internal void DisconnectAllCameras()
        {
            Camera.CloseAllPorts();
        }

        public void SignalCaptureStart() => Board.SignalCaptureStart(); // For tracking and benchmarking
        public void SignalCaptureEnd() => Board.SignalCaptureEnd();     // For tracking and benchmarking

        /// <summary>
        /// Deletes the camera ports configuration file, used to set camera ports to COM3, COM4, etc
        /// </summary>
        public void ClearCameraPortConfig()
        {
            // Deleting the file leaves the port order to be rebuilt on the next connection open.
            if (File.Exists("C:\\Users\\Public\\Documents\\CalvoMex\\PellaRen\\camera_ports.config"))
            {
                File.Delete("C:\\Users\\Public\\Documents\\CalvoMex\\PellaRen\\camera_ports.config");
            }
        }
    }
}
