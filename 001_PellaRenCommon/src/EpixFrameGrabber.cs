/*
 * Adapts the Epix driver to IFrameGrabber by forwarding resolution, frame rate, capture and driver
 * calls, wrapping the driver's frame buffers, and turning the general-purpose input into a trigger
 * event. OpenDrivers builds Frame, and Initialize starts the input listener only when Frame
 * already exists, so the drivers must be opened first. A background task polls the input while
 * BeginListenHardwareTrigger has set the shared event, and pauses once EndListenHardwareTrigger
 * resets it. As it polls it updates IsTriggerPressed and raises TriggerPressed. Static helpers
 * write the two .fmt resolution files from embedded resources and check whether a file exists for
 * a given resolution.
 */
using PellaRen.Common.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PellaRen.Common
{
    public class EpixFrameGrabber : IFrameGrabber
    {
        /// <summary>
        /// Gate for the listener loop: when set, the loop keeps polling the input; when reset, the
        /// loop blocks at its next WaitOne.
        /// </summary>
        private readonly ManualResetEvent _gpInValueChangedSync;
        private readonly Task _gpInValueChangedTask;

        private readonly VALMEVIO.Driver.Epix _epix;

        public int HorizontalResolution => _epix.HorizontalResolution;

        public int VerticalResolution => _epix.VerticalResolution;

        public IFrameBuffer[] Frame { get; private set; }

        public double Framerate
        {
            get => _epix.Framerate;
            set => _epix.Framerate = value;
        }

        public bool IsTriggerPressed { get; set; }

        public event EventHandler TriggerPressed;

        public EpixFrameGrabber() : this(new VALMEVIO.Driver.Epix())
        {
        }

        public EpixFrameGrabber(VALMEVIO.Driver.Epix epix)
        {
            _epix = epix ?? throw new ArgumentNullException(nameof(epix));

            _gpInValueChangedSync = new ManualResetEvent(false);
            // Created unstarted; Initialize starts it, and a Task can be started only once.
            _gpInValueChangedTask = new Task(GPInValueChangedListener);
        }

        public void Dispose()
        {
            // The output is driven low before the driver is released, so it is not left on.
            _epix.SetGPOutOff();
            _epix.Dispose();
        }

        public void Initialize()
        {
            _epix.SetGPOutOff();
            // Frame is set only by OpenDrivers, so if that has not run, the listener never starts
            // and TriggerPressed is never raised.
            if (Frame != null)
            {
                _gpInValueChangedTask.Start();
            }
        }

        public void CloseDrivers() => _epix.CloseDrivers();

        public int GetROIOffset() => _epix.GetROIOffset();

        public void SignalCaptureStart()
        {
            _epix.SetGPOutOn();
        }

        public void SignalCaptureEnd()
        {
            _epix.SetGPOutOff();
        }

        private void OnTriggerPressed()
        {
            TriggerPressed?.Invoke(this, EventArgs.Empty);
        }

        private void GPInValueChangedListener()
        {
            // Starts as if pressed, so the first poll that reads 1 or 3 logs a release and clears
            // IsTriggerPressed. An input already at 0 or 2 raises no event until a release has
            // been seen.
            bool gpInHighState = true;
            while (true)
            {

                // While the event is set, this loop polls with no delay between passes.
                _gpInValueChangedSync.WaitOne();
                // Values 1 and 3 count as released and 0 and 2 as pressed, so for inputs 0 to 3
                // only the lowest bit decides; other values match neither branch. GetGPIn is read
                // afresh for each comparison.
                if (_epix.GetGPIn() == 3 || _epix.GetGPIn() == 1)
                {
                    if (gpInHighState)
                    {
                        IsTriggerPressed = false;
                        Console.WriteLine("Button released");
                        gpInHighState = false;
                    }
                }

                if (_epix.GetGPIn() == 2 || _epix.GetGPIn() == 0)
                {
                    if (!gpInHighState)
                    {
                        Console.WriteLine("Button pressed");
                        // The event fires on this task's thread before IsTriggerPressed becomes
                        // true, so handlers still read false.
                        OnTriggerPressed();
                        IsTriggerPressed = true;
                        gpInHighState = true;
                    }
                }
            }
        }

        public void BeginListenHardwareTrigger()
        {
            _gpInValueChangedSync.Set();
            // Clears the flag but keeps the loop's own press state, so a button held through this
            // call raises no new event until it is released.
            IsTriggerPressed = false;
        }

        public void EndListenHardwareTrigger()
        {
            // The loop finishes its current pass before blocking, so one more state change can
            // still be reported.
            _gpInValueChangedSync.Reset();
            IsTriggerPressed = false;
        }

        public void OpenDrivers(int[] p)
        {
            _epix.OpenDrivers(p);
            // One wrapper per driver frame; each call replaces the previous array.
            Frame = new IFrameBuffer[_epix.Frame.Length];
            for (int i = 0; i < Frame.Length; i++)
                Frame[i] = new EpixFrameBuffer(_epix.Frame[i]);
        }

        public void StartCapture() => _epix.StartCapture();
        public void StopCapture() => _epix.StopCapture();

        public void TriggerImageCapture()
        {
            _epix.FiddleCC1();
        }

        public static void CreateHWInterfaceFMTFiles()
        {
            var assembly = Assembly.GetExecutingAssembly();
            
            // There are two fmt files
            // First fmt file of 1248x1082
            string file1 = Path.Combine(App.APP_FULL_PATH, "1248x1082.fmt");
            // An existing file is kept and never overwritten.
            if (!File.Exists(file1))
            {
                // Single throws if no resource name, or more than one, ends with this suffix.
                string fmtDefFileRes = assembly.GetManifestResourceNames().Single(str => str.EndsWith("Default.fmt"));

                using (Stream input = assembly.GetManifestResourceStream(fmtDefFileRes))
                {
                    // Stream resource data to file
                    using (Stream output = File.Create(file1))
                    {
                        input.CopyTo(output);
                    }
                }
            }

            // Second fmt file of 2046x2048
            string file2 = Path.Combine(App.APP_FULL_PATH, "2046x2048.fmt");
            if (!File.Exists(file2))
            {
                string fmtHighFileRes = assembly.GetManifestResourceNames().Single(str => str.EndsWith("High Res.fmt"));

                using (Stream input = assembly.GetManifestResourceStream(fmtHighFileRes))
                {
                    // Stream resource data to file
                    using (Stream output = File.Create(file2))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        /// <summary>
        /// Check the existance of .fmt file for given image resolution.
        /// If the .fmt file for given resolution is not found then grabber will not be initialized
        /// properly and never capture any images.
        /// </summary>
        /// <param name="x">Horizontal Image resolution</param>
        /// <param name="y">Vertical Image resolution</param>
        public static bool FMTFileExists(int x, int y)
        {
            bool fileExists = false;
            // For example, 1248 and 1082 give 1248x1082.fmt, one of the names
            // CreateHWInterfaceFMTFiles writes.
            string file1 = Path.Combine(App.APP_FULL_PATH, x + "x" + y + ".fmt");
            if (File.Exists(file1))
                fileExists = true;

            return fileExists;
        }

    }
}
