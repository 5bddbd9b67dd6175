/*
 * Drives a Euresys Coaxlink frame grabber and its cameras through the eGrabber API. The outer
 * Coaxlink holds the state every nested class reads: one GenTL instance, a system grabber, an
 * interface grabber, one grabber per opened camera port, the open-ports flag, and the Cameras and
 * Frame arrays. FrameGrabber and CameraInterface forward their calls to the outer Coaxlink's
 * private methods. The expected order is Initialize, then OpenAllPorts (powers up and finds
 * cameras), then OpenDrivers (runs the config script and announces buffers), then StartCapture and
 * triggering. CameraSettings reads camera features live only while ports are open and otherwise
 * returns the last value it saw.
 */
using Euresys;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Xml.Serialization;
using PellaRen.Common.Models;
using PellaRen.Common.Services;

namespace PellaRen.Common
{
    /// <summary>
    /// Holds the grabber objects and the open-ports flag that the nested classes reach through
    /// their _coaxlink reference.
    /// </summary>
    public class Coaxlink
    {
        /// <summary>
        /// Integer codes written into GenICam enumeration features through the setInteger...Module
        /// calls; each nested enum carries the name of the feature it is written to.
        /// </summary>
        private static class GenAPI
        {
            internal enum C2CLinkConfiguration
            {
                Master = 1,
                Slave = 2,
                Disconnected = 3,
            }

            internal enum C2CLinkSynchronizationToolClock
            {
                Immediate = 0,
            }

            internal enum C2CLinkSynchronizationToolSelector
            {
                C2C1 = 1,
            }

            internal enum C2CLinkSynchronizationToolSource
            {
                CycleTrigger = 256,
            }

            internal enum CameraControlMethod
            {
                NC = 0,
                RC = 1,
                RG = 2,
                EXTERNAL = 3,
            }

            internal enum CxpPoCxpHostConnectionSelector
            {
                All = 255,
            }

            internal enum CycleTriggerSource
            {
                C2C = 255,
                Immediate = 254,
                StartCycle = 0,
                LIN1 = 1,
                C2C1 = 35,
            }

            internal enum ErrorSelector
            {
                All = 255,
                StreamPacketSizeError = 0,
                StreamPacketFifoOverflow = 2,
                CameraTriggerOverrun = 3,
            }

            internal enum EventNotification
            {
                False = 0,
                True = 1,
            }

            internal enum EventNotificationAll
            {
                False = 0,
                True = 1,
            }

            internal enum EventNotificationContext1
            {
                EventSpecific = 0,
            }

            internal enum ExposureMode
            {
                Timed = 0,
                TriggerWidth = 1,
                SyncControlMode = 256,
                TimedTriggerControl = 512,
            }

            internal enum ExposureReadoutOverlap
            {
                False = 0,
                True = 1,
            }

            /// <summary>
            /// Codes for features whose values differ when written to the interface module, used
            /// for the line-input events in BeginListenHardwareTrigger and OnIoToolboxEvent.
            /// </summary>
            internal static class Interface
            {
                internal enum EventNotificationContext1
                {
                    EventSpecific = 0,
                    LineStatusAll = 1,
                }

                internal enum EventSelector
                {
                    LIN1 = 32768,
                    LIN2 = 32769,
                }
            }

            internal enum LineInputToolActivation
            {
                RisingEdge = 1,
                FallingEdge = 2,
                AllEdges = 3,
            }

            internal enum LineInputToolSelector
            {
                LIN1 = 1,
                LIN2 = 2,
            }

            internal enum LineInputToolSource
            {
                DIN11 = 0,
                DIN12 = 1,
                DIN21 = 2,
                DIN22 = 3,
                IIN11 = 4,
                IIN12 = 5,
                IIN13 = 6,
                IIN14 = 7,
                IIN21 = 8,
                IIN22 = 9,
                IIN23 = 10,
                IIN24 = 11,
                IOUT11 = 12,
                IOUT12 = 13,
                IOUT21 = 14,
                IOUT22 = 15,
                TTLIO11 = 16,
            }

            internal enum LineInverter
            {
                False = 0,
                True = 1,
            }

            internal enum LineMode
            {
                Input = 0,
                Output = 1,
            }

            internal enum LineSelector
            {
                DIN11 = 0,
                DIN12 = 1,
                DIN21 = 2,
                DIN22 = 3,
                IIN11 = 4,
                IIN12 = 5,
                IIN13 = 6,
                IIN14 = 7,
                IIN21 = 8,
                IIN22 = 9,
                IIN23 = 10,
                IIN24 = 11,
                IOUT11 = 12,
                IOUT12 = 13,
                IOUT21 = 14,
                IOUT22 = 15,
                TTLIO11 = 16,
                TTLIO12 = 17,
            }

            internal enum LineSource
            {
                UserOutput0 = 0,
                Low = 255,
                High = 254,
            }

            internal static class Stream
            {
                internal enum EventSelector
                {
                    StartOfCameraReadout = 32865,
                    EndOfCameraReadout = 32866,
                }
            }
        }

        /// <summary>
        /// IFrameGrabber over the outer Coaxlink: it owns the user-output bit that drives line
        /// TTLIO12 and the hardware-trigger listening on input IIN12.
        /// </summary>
        public class FrameGrabber : IFrameGrabber
        {
            /// <summary>
            /// Bit 0 of UserOutputValueAll, which Initialize routes to line TTLIO12 through
            /// LineSource UserOutput0.
            /// </summary>
            private const byte MASK_USEROUTPUT0 = 0b_1;
            private readonly Coaxlink _coaxlink;
            /// <summary>
            /// Fallback sizes that the resolution properties return while Cameras is null or empty.
            /// </summary>
            private const int FIRST_ADIMEC_NORITE_CAMERA_WIDTH = 2592;
            private const int FIRST_ADIMENC_NORITE_CAMERA_HEIGHT = 2048;
            /// <summary>
            /// Last frame rate read or requested, so the Framerate getter still has an answer while
            /// ports are closed.
            /// </summary>
            private double _framerate;

            private bool ArePortsOpen => _coaxlink._arePortsOpen;
            /// <summary>
            /// The first per-port grabber once ports are open, otherwise the interface grabber from
            /// Initialize; every interface-module write in this class goes through it.
            /// </summary>
            private Euresys.EGrabberCallbackSingleThread EGrabberBoard => ((EGrabberDevices?.Length ?? 0) == 0) ? _coaxlink._egrabberInterface : EGrabberDevices[0];
            private Euresys.EGrabberCallbackSingleThread[] EGrabberDevices => _coaxlink._egrabberDevices;
            /// <summary>
            /// Reports the first camera's WidthMax, e.g. 2592 when no camera has been opened yet.
            /// </summary>
            public int HorizontalResolution => ((_coaxlink.Cameras?.Length ?? 0) == 0) ? FIRST_ADIMEC_NORITE_CAMERA_WIDTH : _coaxlink.Cameras[0].ResolutionX;
            public int VerticalResolution => ((_coaxlink.Cameras?.Length ?? 0) == 0) ? FIRST_ADIMENC_NORITE_CAMERA_HEIGHT : _coaxlink.Cameras[0].ResolutionY;
            public IFrameBuffer[] Frame => _coaxlink.Frame;
            /// <summary>
            /// Ports-open reads report the slowest camera, e.g. cameras at 50 Hz and 40 Hz give 40;
            /// writes send the same value to every camera.
            /// </summary>
            public double Framerate
            {
                get
                {
                    if (ArePortsOpen)
                    {
                        // Cameras holds only CameraSettings instances built in OpenAllPorts, so
                        // the Cast succeeds.
                        _framerate = _coaxlink.Cameras.Cast<CameraSettings>().Min(cs => cs.FrameRate);
                    }
                    return _framerate;
                }
                set 
                {
                    if (ArePortsOpen)
                    {
                        // Each camera clamps the value to 10..100000 Hz, but _framerate below
                        // keeps the value as requested.
                        foreach (CameraSettings camera in _coaxlink.Cameras)
                            camera.FrameRate = value;
                    }
                    _framerate = value;
                }
            }

            /// <summary>
            /// Software copy of the UserOutputValueAll register; reads come from this copy, never
            /// from the hardware.
            /// </summary>
            private byte _userOutputValueAll;

            public bool IsTriggerPressed { get; set; }
            private byte UserOutputValueAll
            {
                get => _userOutputValueAll;
                // The copy is updated first and that same value is written, so the copy and the
                // register hold the same bits after each write.
                set => EGrabberBoard.setIntegerInterfaceModule("UserOutputValueAll", (long)(_userOutputValueAll = value));
            }
            private bool UserOutput0
            {
                // True only when bit 0 of the copy is set, e.g. 0b11 gives true and 0b10 gives
                // false.
                get => ((byte)1).Equals((byte)(UserOutputValueAll & MASK_USEROUTPUT0));
                set
                {
                    if (value)
                    {
                        // Read-modify-write through UserOutputValueAll keeps the other bits, e.g.
                        // 0b10 becomes 0b11.
                        UserOutputValueAll |= MASK_USEROUTPUT0;
                    }
                    else
                    {
                        // ~MASK is the int -2; the unchecked cast yields 0xFE, so 0b11 becomes
                        // 0b10 and only bit 0 is cleared.
                        UserOutputValueAll &= unchecked((byte)~MASK_USEROUTPUT0);
                    }
                }
            }

            public event EventHandler TriggerPressed;

            public FrameGrabber(Coaxlink coaxlink)
            {
                _coaxlink = coaxlink ?? throw new ArgumentNullException(nameof(coaxlink));
            }

            /// <summary>
            /// Creates the system and interface grabbers first, because EGrabberBoard falls back to
            /// the interface grabber before any port is open. Then it drives the output bit low and
            /// makes TTLIO12 an output fed by UserOutput0. LineSelector has to come before LineMode
            /// and LineSource, since those two features apply to whichever line is selected. The
            /// last write clears all the user-output bits.
            /// </summary>
            public void Initialize()
            {
                _coaxlink.Initialize();

                UserOutput0 = false;
                EGrabberBoard.setIntegerInterfaceModule("LineSelector", (long)GenAPI.LineSelector.TTLIO12);
                EGrabberBoard.setIntegerInterfaceModule("LineMode", (long)GenAPI.LineMode.Output);
                EGrabberBoard.setIntegerInterfaceModule("LineSource", (long)GenAPI.LineSource.UserOutput0);
                UserOutputValueAll = 0;
            }
            /// <summary>
            /// Needs OpenAllPorts first, because OpenDrivers looks each port up in Cameras.
            /// </summary>
            public void OpenDrivers(int[] p) => _coaxlink.OpenDrivers(p);
            public void CloseDrivers() => _coaxlink.CloseDrivers();
            /// <summary>
            /// Releases the frame buffers' wait handles, then shuts down the system and interface
            /// grabbers; the per-port grabbers are released only by CloseAllPorts.
            /// </summary>
            public void Dispose()
            {
                CloseDrivers();
                _coaxlink.Dispose();
            }

            /// <summary>
            /// Makes IIN12 a non-inverted input and routes it to line input tool LIN2 on all edges,
            /// so both press and release raise events. It turns off every event notification before
            /// enabling LIN2 alone. Asking for LineStatusAll fills context1 with the line states
            /// that OnIoToolboxEvent tests. The callback is installed last, after IO toolbox data
            /// events are enabled.
            /// </summary>
            public void BeginListenHardwareTrigger()
            {
                IsTriggerPressed = false;

                EGrabberBoard.setIntegerInterfaceModule("LineSelector", (long)GenAPI.LineSelector.IIN12);
                EGrabberBoard.setIntegerInterfaceModule("LineMode", (long)GenAPI.LineMode.Input);
                EGrabberBoard.setIntegerInterfaceModule("LineInverter", (long)GenAPI.LineInverter.False);

                EGrabberBoard.setIntegerInterfaceModule("LineInputToolSelector", (long)GenAPI.LineInputToolSelector.LIN2);
                EGrabberBoard.setIntegerInterfaceModule("LineInputToolSource", (long)GenAPI.LineInputToolSource.IIN12);
                EGrabberBoard.setIntegerInterfaceModule("LineInputToolActivation", (long)GenAPI.LineInputToolActivation.AllEdges);

                EGrabberBoard.setIntegerInterfaceModule("EventNotificationAll", (long)GenAPI.EventNotificationAll.False);

                EGrabberBoard.setIntegerInterfaceModule("EventSelector", (long)GenAPI.Interface.EventSelector.LIN2);
                EGrabberBoard.setIntegerInterfaceModule("EventNotification", (long)GenAPI.EventNotification.True);

                EGrabberBoard.setIntegerInterfaceModule("EventNotificationContext1", (long)GenAPI.Interface.EventNotificationContext1.LineStatusAll);

                EGrabberBoard.enableIoToolboxDataEvent();
                EGrabberBoard.onIoToolboxEvent = OnIoToolboxEvent;
            }

            /// <summary>
            /// Runs on the grabber's callback thread. Any event whose numid is not LIN2 is ignored.
            /// With bit 0b0010_0000 of context1 set, the event counts as a press; otherwise it
            /// counts as a release. Only a press raises TriggerPressed.
            /// </summary>
            private void OnIoToolboxEvent(Euresys.EGrabberCallbackSingleThread egrabber, Euresys.IoToolboxData data)
            {
                if (data.numid != (uint)GenAPI.Interface.EventSelector.LIN2)
                    return;

                var context = data.context1;
                if ((context & 0b_0010_0000) == 0b_0010_0000)
                {
                    Console.WriteLine("Button pressed");
                    IsTriggerPressed = true;
                    // Handlers run on the thread pool, so a slow subscriber does not hold up the
                    // grabber's callback thread; IsTriggerPressed is already true by the time they
                    // run.
                    Task.Run(OnTriggerPressed);
                }
                else
                {
                    IsTriggerPressed = false;
                    Console.WriteLine("Button released");
                }
            }

            private void OnTriggerPressed()
            {
                TriggerPressed?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Disables only the LIN2 notification and the data events; the IIN12 line and LIN2
            /// tool settings made by BeginListenHardwareTrigger stay in place.
            /// </summary>
            public void EndListenHardwareTrigger()
            {
                IsTriggerPressed = false;

                EGrabberBoard.setIntegerInterfaceModule("EventSelector", (long)GenAPI.Interface.EventSelector.LIN2);
                EGrabberBoard.setIntegerInterfaceModule("EventNotification", (long)GenAPI.EventNotification.False);
                EGrabberBoard.disableIoToolboxDataEvent();
                EGrabberBoard.onIoToolboxEvent = null;
            }

            /// <summary>
            /// Always 0.
            /// </summary>
            public int GetROIOffset() => 0;
            /// <summary>
            /// Drives TTLIO12 low through the UserOutput0 bit, given the routing set up in
            /// Initialize.
            /// </summary>
            public void SignalCaptureEnd()
            {
                UserOutput0 = false;
            }

            /// <summary>
            /// Drives TTLIO12 high through the same bit.
            /// </summary>
            public void SignalCaptureStart()
            {
                UserOutput0 = true;
            }

            /// <summary>
            /// Every buffer index and grabber queue is reset before any grabber starts, so Buffer
            /// and Ndx point at buffer 0 until the first new-buffer callback. OfType skips entries
            /// that are not FrameBuffer.
            /// </summary>
            public void StartCapture()
            {
                // Reset the buffer queues.
                foreach (var frame in Frame.OfType<FrameBuffer>())
                {
                    frame.ResetBufferCycle();
                }

                // Begin capturing.
                foreach (var egrabber in EGrabberDevices)
                {
                    egrabber.start();
                }
            }

            /// <summary>
            /// Executes StartCycle on the first device only; SetManualTriggerMode makes StartCycle
            /// that device's cycle trigger source and sets the other devices as C2C slaves.
            /// </summary>
            public void TriggerImageCapture()
            {
                EGrabberBoard.executeDeviceModule("StartCycle");
            }

            public void StopCapture()
            {
                foreach (var egrabber in EGrabberDevices)
                    egrabber.stop();
            }
        }

        /// <summary>
        /// ICameraInterface over the outer Coaxlink; its Dispose does nothing, so ports have to be
        /// closed through CloseAllPorts.
        /// </summary>
        public class CameraInterface : ICameraInterface
        {
            public ICameraSettings[] Cameras => _coaxlink.Cameras;
            private readonly Coaxlink _coaxlink;

            public CameraInterface(Coaxlink coaxlink)
            {
                _coaxlink = coaxlink ?? throw new ArgumentNullException(nameof(coaxlink));
            }
            public void OpenAllPorts() => _coaxlink.OpenAllPorts();
            public void CloseAllPorts() => _coaxlink.CloseAllPorts();
            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Settings for the camera on one port, reached through the grabber at _index in the outer
        /// device array. Public properties touch hardware only while ports are open and otherwise
        /// return their cached fields.
        /// </summary>
        private class CameraSettings : ICameraSettings
        {
            /// <summary>
            /// Unit factors for the divisions and multiplications in FrameTime and ExposureTime.
            /// </summary>
            private const int MICRO_PER_SEC = 1_000_000;
            private const int MILLI_PER_SEC = 1_000;
            private const int MICRO_PER_MILLI = 1_000;

            private readonly Coaxlink _coaxlink;
            private readonly int _index;
            private readonly int _port;

            /// <summary>
            /// Read from the camera once, on the first ports-open get, then kept; the getter
            /// returns 0 while it is unknown.
            /// </summary>
            private int? _serialNumber;

            /// <summary>
            /// Geometry caches: repeated reads inside the Roi setter query the camera only once per
            /// feature, and each write clears the cache.
            /// </summary>
            private FalliblePropertyCache<int> _width;
            private FalliblePropertyCache<int> _height;
            private FalliblePropertyCache<int> _offsetX;
            private FalliblePropertyCache<int> _offsetY;

            private Rectangle _roi;

            public int SerialNumber
            {
                get
                {
                    if (IsPortOpen && _serialNumber == null)
                    {
                        // The feature is read as a long and narrowed to int.
                        _serialNumber = (int)(long)EGrabber.getIntegerRemoteModule("DeviceSerialNumber");
                    }
                    return _serialNumber ?? 0;
                }
                set => _serialNumber = value;
            }
            public int Port => _port;

            private int Width
            {
                get => _width.Value;
                set => _width.Value = value;
            }
            private int Height
            {
                get => _height.Value;
                set => _height.Value = value;
            }
            private int OffsetX
            {
                get => _offsetX.Value;
                set => _offsetX.Value = value;
            }
            private int OffsetY
            {
                get => _offsetY.Value;
                set => _offsetY.Value = value;
            }

            /// <summary>
            /// While ports are open, the rectangle is rebuilt from the four cached features, each
            /// fetched at most once until written again.
            /// </summary>
            public Rectangle Roi
            {
                get
                {
                    if (IsPortOpen)
                    {
                        _roi = new Rectangle(OffsetX, OffsetY, Width, Height);
                    }
                    return _roi;
                }
                // With a maximum width of 2592, current X=0 and W=1000, a request of X=2000, W=500
                // shrinks the width first (2000+500 fits). Writing the offset first would give
                // 2000+1000=3000, which exceeds the maximum. Growing from X=2000, W=500 to X=0,
                // W=2000 moves the offset first. The Height and OffsetY pair follows the same
                // rule.
                set
                {
                    if (IsPortOpen)
                    {
                        /*
                         * Basically, this down here is saying "if the current ROI will exceed the possible resolution while updating, judge whether
                         * the offsetx or width should be sent first based on updating the resolution in a 'greater than' or a 'less than' fashion."
                         * 
                         * - Dec 29 2024
                         */
                        if (value.Width > Width)
                        {
                            OffsetX = value.X;
                            Width = value.Width;
                        }
                        else
                        {
                            Width = value.Width;
                            OffsetX = value.X;
                        }

                        if (value.Height > Height)
                        {
                            OffsetY = value.Y;
                            Height = value.Height;
                        }
                        else
                        {
                            Height = value.Height;
                            OffsetY = value.Y;
                        }
                        // need to retain the ROI when the camera exposure time is long,
                        // and the auto-recalculating guard checks are undesirable in the
                        // ROI update scenario - Dec 20 2024
                        ExposureTime = ExposureTime;
                    }
                    // Kept even with ports closed, so the getter returns the requested rectangle
                    // until ports open.
                    _roi = value;
                }
            }

            /// <summary>
            /// Clamp bounds: FrameRate uses the HZ pair, and FrameTimeRaw and FrameTime use the
            /// frame-time pair.
            /// </summary>
            private const int MIN_FRAMERATE_HZ = 10;
            private const int MAX_FRAMERATE_HZ = 100000;
            private const int MAX_FRAMETIME_US = 100000;
            private const int MIN_FRAMETIME_US = 10;

            private float _frameTime;
            private float _exposureTime;
            private float _temperature;

            /// <summary>
            /// ErrorCount reports the error chosen by ErrorSelector, so the selector is written
            /// first; the count is 0 with ports closed.
            /// </summary>
            public int MissedTriggerCount
            {
                get
                {
                    if (!IsPortOpen)
                        return 0;

                    EGrabber.setIntegerDeviceModule("ErrorSelector", (long)GenAPI.ErrorSelector.CameraTriggerOverrun);
                    return (int)EGrabber.getIntegerDeviceModule("ErrorCount");
                }
            }

            /// <summary>
            /// Has no open-ports guard, so it needs an opened grabber. The setter clamps, e.g. 5
            /// becomes 10 and 200000 becomes 100000.
            /// </summary>
            public double FrameRate
            {
                get => EGrabber.getFloatRemoteModule("AcquisitionFrameRate");
                set => EGrabber.setFloatRemoteModule("AcquisitionFrameRate", Math.Max(Math.Min(value, MAX_FRAMERATE_HZ), MIN_FRAMERATE_HZ));
            }
            /// <summary>
            /// Writes are clamped to 10..100000, e.g. 150000 becomes 100000, and that clamp also
            /// caps any exposure requested through ExposureTime.
            /// </summary>
            private int FrameTimeRaw
            {
                get => (int)EGrabber.getIntegerRemoteModule("AcquisitionFramePeriodRaw");
                set => EGrabber.setIntegerRemoteModule("AcquisitionFramePeriodRaw", Math.Max(Math.Min(value, MAX_FRAMETIME_US), MIN_FRAMETIME_US));
            }
            /// <summary>
            /// The feature is divided by 1000 on read and multiplied by 1000 on write, e.g. 20
            /// writes 20000, clamped to 10..100000. The cached value keeps the unclamped request.
            /// </summary>
            public float FrameTime
            {
                get
                {
                    if (IsPortOpen)
                    {
                        _frameTime = (float)EGrabber.getFloatRemoteModule("AcquisitionFramePeriod") / MILLI_PER_SEC;
                    }
                    return _frameTime;
                }
                set
                {
                    if (IsPortOpen)
                    {
                        EGrabber.setFloatRemoteModule("AcquisitionFramePeriod", Math.Max(Math.Min(value * MILLI_PER_SEC, MAX_FRAMETIME_US), MIN_FRAMETIME_US));
                    }
                    _frameTime = value;
                }
            }

            /// <summary>
            /// Each write reads the current frame period and clamps to 1..FrameTimeRaw, e.g. a
            /// frame period of 5000 turns a request of 8000 into 5000.
            /// </summary>
            private int ExposureTimeRaw
            {
                get => (int)EGrabber.getIntegerRemoteModule("ExposureTimeRaw");
                set => EGrabber.setIntegerRemoteModule("ExposureTimeRaw", Math.Max(1, Math.Min(value, FrameTimeRaw)));
            }
            /// <summary>
            /// The getter divides the feature by 1000, matching the ms unit the setter takes.
            /// </summary>
            public float ExposureTime
            {
                get
                {
                    if (IsPortOpen)
                    {
                        // in ms
                        _exposureTime = (float)EGrabber.getFloatRemoteModule("ExposureTime") / MICRO_PER_MILLI;
                    }
                    return _exposureTime;
                }
                set
                {
                    if (IsPortOpen)
                    {
                        /*
                         * The Adimec Norite camera can only achieve an exposure time less than the corresponding frametime.
                         * As such, it is necessary to update the following in this order:
                         * 
                         * 1) Frametime (maximize temporarily for ease)
                         * 2) ExposureTime (must be less than frametime)
                         * 3) Frametime -> required delta (exposuretime = frametime)
                         * 4) ExposureTime (to set the final desired exposure time)
                         */
                        // exposure time in us, originally in ms
                        var requestedMicro = (int)Math.Round(value * MICRO_PER_MILLI);

                        // raise the maximum ceiling of the exposure time
                        FrameTimeRaw = requestedMicro;
                        // first assignment so that frametime != exposure time (frametime = max always)
                        ExposureTimeRaw = requestedMicro;
                        // get the necessary delta in microseconds between the emulated frametime (exp. time) and the physical frametime
                        var deltaMicro = requestedMicro - ExposureTimeRaw;
                        // if the required buffer will cause us to exceed the capability of the camera, increase the frametime
                        if (deltaMicro + requestedMicro > FrameTimeRaw)
                        {
                            FrameTimeRaw += deltaMicro;
                        }
                        // second time catches weird quantization (10X)
                        ExposureTimeRaw = requestedMicro;

                        // Records the requested and resulting values through the grabber's memento
                        // call; the frame time is read again from the camera.
                        EGrabber.memento($"Exposure Time = {requestedMicro}");
                        EGrabber.memento($"Frame Time = {FrameTimeRaw}");
                    }
                    _exposureTime = value;
                }
            }
            /// <summary>
            /// Read through the device module, unlike the camera features above, which go through
            /// the remote module.
            /// </summary>
            public float Temperature
            {
                get
                {
                    if (IsPortOpen)
                    {
                        _temperature = (float)EGrabber.getFloatDeviceModule("DeviceTemperature");
                    }
                    return _temperature;
                }
            }
            public int ROIOffset => 0;
            /// <summary>
            /// Both come from MaxImageSize, so they are 0 until that has been read with ports open.
            /// </summary>
            public int ResolutionX => MaxImageSize.Width;
            public int ResolutionY => MaxImageSize.Height;

            private string _name;
            public string Name
            {
                get
                {
                    if (IsPortOpen)
                    {
                        _name = EGrabber.getStringRemoteModule("DeviceModelName");
                    }
                    return _name;
                }
            }

            private Rectangle _defaultROI;
            /// <summary>
            /// Queried once: a rectangle with zero width and zero height means not yet fetched, and
            /// with ports closed it stays empty (0,0,0,0).
            /// </summary>
            public Rectangle MaxImageSize
            {
                get
                {
                    if (IsPortOpen && _defaultROI.Width == 0 && _defaultROI.Height == 0)
                    {
                        var maxWidth = (int)EGrabber.getIntegerRemoteModule("WidthMax");
                        var maxHeight = (int)EGrabber.getIntegerRemoteModule("HeightMax");

                        _defaultROI = new(0, 0, maxWidth, maxHeight);
                    }

                    return _defaultROI;
                }
            }

            /// <summary>
            /// Looked up on each access, so it returns whatever grabber sits at _index in the array
            /// OpenAllPorts last built.
            /// </summary>
            private EGrabberCallbackSingleThread EGrabber =>
                _coaxlink._egrabberDevices[_index];
            private bool IsPortOpen => _coaxlink._arePortsOpen;

            public int TargetGrayscale { get; set; }
            public int SearchThreshold { get; set; }
            public int SearchDirection { get; set; }
            public int SearchPrecision { get; set; }
            public int SearchCounter { get; set; }
            public int FramesUntilNextExposureChange { get; set; }

            public CircularArray<double> RecentLowPassGrayScales { get; set; } = new(8);
            public CircularArray<double> RecentMaxGrayScales { get; set; } = new(8);
            public CircularArray<double> RecentMinGrayScales { get; set; } = new(8);

            /// <summary>
            /// The index must be valid in the current device array and the port non-negative. The
            /// cache lambdas go through EGrabber at call time, not at construction, so building
            /// this object makes no hardware calls.
            /// </summary>
            public CameraSettings(Coaxlink coaxlink, int index, int port)
            {
                _coaxlink = coaxlink ?? throw new ArgumentNullException(nameof(coaxlink));
                if (index < 0 || index >= coaxlink._egrabberDevices.Length)
                    throw new ArgumentOutOfRangeException(nameof(index));
                _index = index;

                if (port < 0)
                    throw new ArgumentOutOfRangeException(nameof(port));
                _port = port;

                _width = new(fetch: () => (int)EGrabber.getIntegerRemoteModule("Width"),
                             store: value => EGrabber.setIntegerRemoteModule("Width", value));
                _height = new(fetch: () => (int)EGrabber.getIntegerRemoteModule("Height"),
                              store: value => EGrabber.setIntegerRemoteModule("Height", value));
                _offsetX = new(fetch: () => (int)EGrabber.getIntegerRemoteModule("OffsetX"),
                               store: value => EGrabber.setIntegerRemoteModule("OffsetX", value));
                _offsetY = new(fetch: () => (int)EGrabber.getIntegerRemoteModule("OffsetY"),
                               store: value => EGrabber.setIntegerRemoteModule("OffsetY", value));
            }

            /// <summary>
            /// Selects the same error as MissedTriggerCount before resetting; does nothing with
            /// ports closed.
            /// </summary>
            public void ResetMissedTriggerCount()
            {
                if (!IsPortOpen) return;
                EGrabber.setIntegerDeviceModule("ErrorSelector", (long)GenAPI.ErrorSelector.CameraTriggerOverrun);
                EGrabber.executeDeviceModule("ErrorCountReset");
            }

            /// <summary>
            /// RC control with StartCycle as the cycle trigger lets TriggerImageCapture start each
            /// cycle. ExposureMode goes to the camera through the remote module, while the other
            /// writes go to the device module. Camera index 0 becomes C2C master and every other
            /// index a slave; CycleMinimumPeriod and ExposureRecoveryTime are both set to 100.
            /// </summary>
            public void SetManualTriggerMode()
            {
                if (!IsPortOpen) return;
                EGrabber.setIntegerDeviceModule("CameraControlMethod", (long)GenAPI.CameraControlMethod.RC);
                EGrabber.setIntegerDeviceModule("ExposureReadoutOverlap", (long)GenAPI.ExposureReadoutOverlap.True);
                EGrabber.setIntegerDeviceModule("CycleTriggerSource", (long)GenAPI.CycleTriggerSource.StartCycle);

                // the camera documentation expressly says ExposureMode must be set to TimeTriggered when using RC, despite setting ExposureReadoutOverlap = True
                EGrabber.setIntegerRemoteModule("ExposureMode", (long)GenAPI.ExposureMode.TimedTriggerControl);
                EGrabber.setIntegerDeviceModule("C2CLinkConfiguration", _index == 0 ? (long)GenAPI.C2CLinkConfiguration.Master : (long)GenAPI.C2CLinkConfiguration.Slave);
                EGrabber.setFloatDeviceModule("CycleMinimumPeriod", 100);
                EGrabber.setFloatDeviceModule("ExposureRecoveryTime", 100);
            }
            /// <summary>
            /// Mutable struct used through non-readonly fields, so Value updates change the field
            /// itself. A readonly field or a local copy would lose isCached and cachedValue after
            /// every read.
            /// </summary>
            private struct FalliblePropertyCache<T>
            {
                private readonly Func<T> fetch;
                private readonly Action<T> store;
                private bool isCached;
                private T cachedValue;

                public FalliblePropertyCache(Func<T> fetch, Action<T> store)
                {
                    this.fetch = fetch;
                    this.store = store;
                    isCached = false;
                    cachedValue = default;
                }

                public T Value
                {
                    get
                    {
                        if (!isCached)
                        {
                            // If fetch throws, isCached stays false and the next read tries again.
                            cachedValue = fetch();
                            isCached = true;
                        }
                        return cachedValue;
                    }
                    set
                    {
                        // If store throws, the old cache is kept. After a successful store the
                        // cache is cleared rather than set to value, so the next read returns what
                        // the camera actually holds.
                        store(value);
                        isCached = false;
                        cachedValue = default;
                    }
                }
            }
        }

        /// <summary>
        /// A ring of 15 buffers announced to one device grabber. The new-buffer callback records
        /// which buffer filled and signals an auto-reset event, so each frame releases one waiter.
        /// </summary>
        private class FrameBuffer : IFrameBuffer, IDisposable
        {
            private readonly Coaxlink _coaxlink;
            private readonly int _index;
            private readonly EventWaitHandle _imageCaptureEvent;
            private readonly IntPtr[] _bufferPointers;
            /// <summary>
            /// Index of the last filled buffer, written on the grabber's callback thread and read
            /// through Buffer and Ndx.
            /// </summary>
            private int _bufferIndex;

            private bool IsPortOpen => _coaxlink._arePortsOpen;
            private EGrabberCallbackSingleThread EGrabber => _coaxlink._egrabberDevices[_index];

            /// <summary>
            /// Returns IntPtr.Zero while ports are closed.
            /// </summary>
            public IntPtr Buffer => (IsPortOpen) ? _bufferPointers[_bufferIndex] : IntPtr.Zero;
            /// <summary>
            /// One-based, e.g. buffer index 0 reports 1.
            /// </summary>
            public int Ndx => _bufferIndex + 1;
            public WaitHandle ImageCaptured => _imageCaptureEvent;
            public IntPtr[] FramePtrs => _bufferPointers;

            /// <summary>
            /// Buffers are sized from the camera's MaxImageSize, so ports must be open when this
            /// runs, or the size is 0. Each buffer holds width*height bytes, e.g. 2592*2048 =
            /// 5,308,416.
            /// </summary>
            public FrameBuffer(Coaxlink coaxlink, int index)
            {
                const int imageBufferCount = 15;

                _coaxlink = coaxlink ?? throw new ArgumentNullException(nameof(coaxlink));
                if (index < 0 || index >= coaxlink._egrabberDevices.Length)
                    throw new ArgumentOutOfRangeException(nameof(index));
                _index = index;

                _imageCaptureEvent = new(false, EventResetMode.AutoReset);

                var size = coaxlink.Cameras[_index].MaxImageSize.Size;
                var requestedBuffers = FrameBufferService.RequestBuffers(size.Width, size.Height, imageBufferCount, _index);

                _bufferIndex = 0;
                _bufferPointers = new IntPtr[imageBufferCount];
                for (int i = 0; i < _bufferPointers.Length; ++i)
                {
                    var bufferSize = new SizeT((ulong)(size.Width * size.Height));
                    // The buffer's index i is stored as its user pointer, so OnNewBufferEvent can
                    // map a filled buffer back to its slot.
                    var holder = UserMemory.init(requestedBuffers[i],
                        bufferSize,
                        new IntPtr(i));
                    EGrabber.announceAndQueue(holder);
                    _bufferPointers[i] = requestedBuffers[i];
                }

                // Assigning the handler replaces any earlier one on this grabber.
                EGrabber.onNewBufferEvent = OnNewBufferEvent;
            }

            /// <summary>
            /// Called by StartCapture before the grabbers start, so the reported index and the
            /// grabber's queue both begin fresh.
            /// </summary>
            public void ResetBufferCycle()
            {
                _bufferIndex = 0;
                EGrabber.resetBufferQueue();
            }
            /// <summary>
            /// Only the wait handle is disposed; the memory from FrameBufferService is not released
            /// here.
            /// </summary>
            public void Dispose()
            {
                _imageCaptureEvent.Dispose();
            }

            /// <summary>
            /// The using block disposes the ScopedBuffer before the event is set. A buffer
            /// announced with IntPtr(2) sets _bufferIndex to 2, and Ndx then reports 3.
            /// </summary>
            private void OnNewBufferEvent(EGrabberCallbackSingleThread egrabber, NewBufferData data)
            {
                using (ScopedBuffer scopedBuffer = new(egrabber, data))
                {
                    _bufferIndex = ((IntPtr)scopedBuffer.getUserPointer()).ToInt32();
                }
                _imageCaptureEvent.Set();
            }
        }

        /// <summary>
        /// One GenTL instance shared by every Coaxlink in the process, created in the static
        /// constructor.
        /// </summary>
        private readonly static Euresys.EGenTL _egenTL;
        /// <summary>
        /// Static, so the power-over-CoaXPress reset in OpenAllPorts happens only on the first call
        /// in the process, whatever the instance.
        /// </summary>
        private static bool _isFirstOpen;

        /// <summary>
        /// When null, OpenDrivers runs no script.
        /// </summary>
        public string ConfigScriptPath { get; set; }
        public IFrameBuffer[] Frame { get; private set; }
        public ICameraSettings[] Cameras { get; private set; }

        private EGrabberCallbackOnDemand _egrabberSystem;
        private EGrabberCallbackSingleThread _egrabberInterface;
        private EGrabberCallbackSingleThread[] _egrabberDevices;
        private bool _arePortsOpen = false;

        static Coaxlink()
        {
            _isFirstOpen = true;
            _egenTL = new Euresys.EGenTL();
        }

        /// <summary>
        /// Writes 2592x2048.js into the app folder from the single embedded resource whose name
        /// ends with the expected suffix. An existing file is never overwritten. Single throws if
        /// no resource, or more than one, matches.
        /// </summary>
        public static void CreateHWInterfaceConfigScripts()
        {
            var asm = Assembly.GetExecutingAssembly();
            var configScriptPath = Path.Combine(Models.App.APP_FULL_PATH, "2592x2048.js");
            
            if (!File.Exists(configScriptPath))
            {
                var name = asm.GetManifestResourceNames().Single(str => str.EndsWith("AdimecNorite.js"));
                using (Stream stm = asm.GetManifestResourceStream(name))
                {
                    using (Stream outFile = File.Create(configScriptPath))
                    {
                        stm.CopyTo(outFile);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the name as "{x}x{y}.js", e.g. 2592 and 2048 give 2592x2048.js, the name
        /// CreateHWInterfaceConfigScripts writes.
        /// </summary>
        public static bool ConfigScriptExists(int x, int y)
        {
            bool exists = false;
            string newConfigScriptPath = Path.Combine(Models.App.APP_FULL_PATH, x.ToString() + "x" + y.ToString() + ".js");
            if (File.Exists(newConfigScriptPath))
                exists = true;

            return exists;
        }

        /// <summary>
        /// Must run before EGrabberBoard is used with no ports open, and before Dispose, which
        /// shuts down both grabbers made here.
        /// </summary>
        void Initialize()
        {
            _egrabberSystem = new EGrabberCallbackOnDemand(_egenTL, -1, -1, -1, Euresys.gc.DEVICE_ACCESS_FLAGS.DEVICE_ACCESS_CONTROL, false);
            _egrabberInterface = new EGrabberCallbackSingleThread(_egenTL, 0, -1, -1, Euresys.gc.DEVICE_ACCESS_FLAGS.DEVICE_ACCESS_CONTROL, false);
        }

        /// <summary>
        /// The port list is either read from the cache file, one integer per line, or taken as 0..7
        /// when the file can't be read. Opened ports keep their pair order, which then sets the
        /// device and Cameras order.
        /// </summary>
        void OpenAllPorts()
        {
            const string cachedPortsPath = @"C:\Users\Public\Documents\CalvoMex\PellaRen\camera_ports.config";
            const int maxPortCount = 8;

            /* Overall description.
             * Workaround for an issue where the camera is too slow to respond at first.
             * Must based the assumption that camera will be powered off when this method
             * is called. We will power on all the cameras, let them be for a period of
             * 4-second 500-millisecond while we cache (if possible) the ports that the cameras
             * were plugging into. If we were able to aggregate all the ports, we will try to connect
             * to the cameras based on those cached port numbers.
             * If we were not able to cache any ports, we will then try to connect to the camera through
             * all ports and collating the ports the camera connected to successfully.
             */

            EGrabberCallbackSingleThread egrabberPowerOn = null;

            // On the first call only: turns PoCXP power off on all connections, waits 10 ms, then
            // switches to auto. The grabber opened for this, on device 0, is kept for reuse as
            // port 0.
            if (_isFirstOpen)
            {
                egrabberPowerOn = new EGrabberCallbackSingleThread(_egenTL, 0, 0, 0, Euresys.gc.DEVICE_ACCESS_FLAGS.DEVICE_ACCESS_CONTROL, true);
                egrabberPowerOn.setIntegerInterfaceModule("CxpPoCxpHostConnectionSelector",
                    (long)GenAPI.CxpPoCxpHostConnectionSelector.All);
                egrabberPowerOn.executeInterfaceModule("CxpPoCxpTurnOff");
                Thread.Sleep(10);
                egrabberPowerOn.executeInterfaceModule("CxpPoCxpAuto");
                _isFirstOpen = false;
            }

            /* Having set the ports in the correct mode to identify a device, we will start
             * to iterate through the available ports in the system.
             */
            var portGrabberPairs = new List<(int,EGrabberCallbackSingleThread)>(maxPortCount);
            bool arePortsCached;
            IEnumerable<int> portIndicesToCheck;
            try
            {
                var cachedPortsLines = File.ReadAllLines(cachedPortsPath);
                arePortsCached = true;
                portIndicesToCheck = cachedPortsLines.Select(l => int.Parse(l)).ToArray();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                arePortsCached = false;
                portIndicesToCheck = Enumerable.Range(0, maxPortCount);
            }

            // Waits after power-up and before any port is opened, on both the cached and the
            // scanning paths.
            Thread.Sleep(4500);
            foreach (var port in portIndicesToCheck)
            {
                Console.WriteLine($"Opening port {port}");
                try
                {
                    // Port 0 reuses the power-on grabber instead of opening device 0 a second
                    // time.
                    if (port == 0 && egrabberPowerOn != null)
                    {
                        portGrabberPairs.Add((port, egrabberPowerOn));
                    }
                    else
                    {
                        portGrabberPairs.Add((port, new(_egenTL, 0, port)));
                    }
                    Console.WriteLine($"Port {port} opened");
                }
                catch (gentl_error)
                {
                    try
                    {
                        portGrabberPairs.Add((port, new(_egenTL, 0, port)));
                    }
                    catch
                    {
                        Console.WriteLine($"Couldn't open port {port}");
                    }
                }
            }

            // write the port file iff we couldn't read the ports before.
            if (!arePortsCached)
            {
                // Runs only on the scanning path and records just the ports that opened, so later
                // calls try only those. A cache file that exists is never rewritten.
                try
                {
                    File.WriteAllLines(cachedPortsPath, portGrabberPairs.Select(pair => pair.Item1.ToString()));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }

            // Device i, Cameras[i] and port pair i stay aligned, in cache-file order or ascending
            // port order.
            _egrabberDevices = portGrabberPairs.Select(pair => pair.Item2).ToArray();
            Cameras = new ICameraSettings[_egrabberDevices.Length];
            for (int i = 0; i < Cameras.Length; ++i)
                Cameras[i] = new CameraSettings(this, i, port: portGrabberPairs[i].Item1);

            // Set only after both arrays are filled, so the guarded properties start using the
            // hardware only then.
            _arePortsOpen = true;
        }

        /// <summary>
        /// The flag is cleared before the grabbers are disposed, so the guarded properties switch
        /// to cached values. The Cameras and device arrays are left in place.
        /// </summary>
        void CloseAllPorts()
        {
            _arePortsOpen = false;

            foreach (var egrabber in _egrabberDevices)
            {
                egrabber.shutdown();       
                egrabber.Dispose();
            }
        }

        /// <summary>
        /// Frame follows the order of ports, not of Cameras. With ports {3,1} and cameras on ports
        /// [1,3], Frame[0] uses device 1 and Frame[1] uses device 0.
        /// </summary>
        void OpenDrivers(int[] ports)
        {
            Frame = new IFrameBuffer[ports.Length];
            for (int i = 0; i < Frame.Length; ++i)
            {
                // The index of the camera on the requested port is looked up, not i. Single throws
                // if no opened camera, or more than one, uses ports[i]. The script runs on that
                // same device, before its buffers are announced.
                var deviceIndex = Cameras
                        .Select((cam, ndx) => (cam, ndx))
                        .Where(pair => pair.cam.Port == ports[i])
                        .Select(pair => pair.ndx)
                        .Single();
                if (this.ConfigScriptPath != null)
                    _egrabberDevices[deviceIndex].runScript(ConfigScriptPath);
                Frame[i] = new FrameBuffer(
                    this,
                    deviceIndex);
            }
        }

        /// <summary>
        /// Frame is null until OpenDrivers runs; every entry was created as a FrameBuffer there, so
        /// the Cast holds. Only the wait handles are released, and the array is kept.
        /// </summary>
        void CloseDrivers()
        {
            if (Frame == null)
                return;

            foreach (var frameBuffer in Frame.Cast<FrameBuffer>())
                frameBuffer.Dispose();
        }

        /// <summary>
        /// Shuts down and releases the system and interface grabbers from Initialize; per-port
        /// grabbers are handled by CloseAllPorts.
        /// </summary>
        void Dispose()
        {
            _egrabberSystem.shutdown();
            _egrabberSystem.Dispose();
            _egrabberInterface.shutdown();
            _egrabberInterface.Dispose();
        }
    }
}
