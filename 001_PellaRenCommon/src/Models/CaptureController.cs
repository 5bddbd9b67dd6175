/*
 * Drives a hardware-triggered multi-camera capture loop and hands each set of received frames to
 * subscribers. A capture-control thread works out each iteration's trigger delay from every
 * camera's exposure and frame time, writes queued exposure changes, fires the frame grabber
 * trigger and watches for missed triggers, restarting capture after them. A frame-buffering thread
 * waits for every board's image-captured event, works out which ring-buffer slots hold new frames
 * and raises FramesReady with one pointer dictionary per frame set. Both threads start in the
 * constructor and block on manual-reset events that StartCapture sets and StopCapture resets.
 * UpdateBoardFramePtrs must have filled the per-board frame lists before StartCapture, since all
 * per-camera state is built from them.
 */
using EZMetrology.Debugging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;

namespace PellaRen.Common.Models
{
    public class CaptureController
    {
        #region Properties

        /// <summary>
        /// Number of CaptureState entries kept: index 0 is being built, 1 is the last completed
        /// iteration, and 2 is the one before it, which the delay calculation reads after an
        /// exposure write. AdvanceCaptureStates shifts fixed indexes 0 to 4, so the array needs at
        /// least five entries.
        /// </summary>
        private const int _CAPTURE_HISTORY_LEN = 5;

        // These times are all in ms

        private readonly double _MAX_CAM_READOUT_TIME = 9.452;
        /// <summary>
        /// Added to every computed trigger time, so a trigger fires at least this long after the
        /// computed earliest time.
        /// </summary>
        private readonly double _TRIGG_DELAY_SAFETY_PADDING = 0.25;

        /// <summary>
        /// An exposure within this many ms of the frame time counts as equal to it. Static fields
        /// are initialised before instance field initialisers, so this reads
        /// _EXP_FRAMETIME_EQL_DELTA as 0.083 and holds 0.153.
        /// </summary>
        private readonly double _EXP_FRAMETIME_DIFF_THRESH = _EXP_FRAMETIME_EQL_DELTA + 0.07;

        /// <summary>
        /// Longest time in ms StopCapture spins waiting for the buffering thread to catch up with
        /// the trigger count before ending buffering anyway.
        /// </summary>
        private const int _MAX_WAIT_THREAD_TIME = 500;

        private readonly IFrameGrabber _framegrabber;
        private readonly ICameraInterface _camInterface;

        /// <summary>
        /// One list of frame buffer pointers per board, copied by UpdateBoardFramePtrs; the
        /// buffering thread indexes it by board and corrected ring slot to build FramesReady
        /// payloads, and its Count sets how many cameras the control loop handles.
        /// </summary>
        private List<List<IntPtr>> _boardCamFrames = new List<List<IntPtr>>();

        /// <summary>
        /// One ImageCaptured handle per board; an empty array makes StartCapture return without
        /// capturing and makes the buffering thread skip its wait.
        /// </summary>
        private WaitHandle[] _imageCapturedEvents = new WaitHandle[0];
        private Thread _frameBufferingThread; 
        private Thread _captureControlThread;

        /// <summary>
        /// Set by StartCapture and reset by StopCapture; the control thread runs iterations only
        /// while it is set.
        /// </summary>
        private readonly ManualResetEvent _startCaptureSignal = new ManualResetEvent(false);
        /// <summary>
        /// Releases the buffering thread; that thread resets it itself once buffering is cancelled,
        /// so it serves one start/stop cycle.
        /// </summary>
        private readonly ManualResetEvent _startBufferingSignal = new ManualResetEvent(false);
        /// <summary>
        /// Reset at the start of each control iteration and set at its end, so StopCapture can wait
        /// for an in-flight trigger cycle to finish.
        /// </summary>
        private readonly ManualResetEvent _captureIterCompleteSignal = new ManualResetEvent(false);
        /// <summary>
        /// Set by StopCapture to cancel the buffering thread's wait for images.
        /// </summary>
        private readonly ManualResetEvent _endBufferingSignal = new ManualResetEvent(false);
        /// <summary>
        /// Set by the buffering thread once it has left a cancelled wait; StopCapture blocks on it
        /// before stopping the grabber.
        /// </summary>
        private readonly ManualResetEvent _bufferingFinishedSignal = new ManualResetEvent(false);

        private readonly object _IMG_PTRS_LOCK = new object();
        /// <summary>
        /// Held around every trigger, exposure write and ROI write here, and around the
        /// start-signal reset in StopCapture, so none of these interleave.
        /// </summary>
        private readonly object _TRIGGER_LOCK = new object();
        /// <summary>
        /// Makes StartCapture and StopCapture mutually exclusive; the control thread also goes
        /// through it when restarting after a missed trigger.
        /// </summary>
        private readonly object _CAPTURE_LOCK = new object();

        /// <summary>
        /// Restarted in PreStart; every timestamp in this class is its elapsed milliseconds, so
        /// times are relative to the latest start.
        /// </summary>
        private readonly Stopwatch _captureTimer = new Stopwatch();

        public bool Capturing { get; private set; }

        private LinkedList<Dictionary<int, IntPtr>> _capturedImgPointers = new LinkedList<Dictionary<int, IntPtr>>();
        /// <summary>
        /// Requested exposure per camera, written by QueueCamExposure and filled with the cameras'
        /// current values during spool-up.
        /// </summary>
        private List<float> _camExposures = new List<float>(8);
        /// <summary>
        /// Last exposure written to each camera; seeded with -1 at spool-up so every camera
        /// compares as changed.
        /// </summary>
        private List<float> _prevCamExposures = new List<float>(8);

        private CaptureState[] _captureStates = new CaptureState[_CAPTURE_HISTORY_LEN];

        /// <summary>
        /// Recent processing-time samples, eight slots prefilled with 20 ms. The smallest is the
        /// floor for the trigger period; one sample below 20 lowers it, and the 20 ms defaults drop
        /// out only as eight newer samples overwrite them.
        /// </summary>
        private CircularArray<double> _delTaskPeriods = new CircularArray<double>(8, 20);
        /// <summary>
        /// Last frame set handed out by the buffering thread: its corrected slot per board is the
        /// baseline for spotting new frames and ring wraparound, and its sequence number is
        /// compared with the trigger count when stopping. PreStart replaces this zero-board
        /// placeholder.
        /// </summary>
        private FrameBufferingState _prevBufferingState = new FrameBufferingState(0, -1);
        
        /// <summary>
        /// Triggers fired since PreStart, incremented under the trigger lock.
        /// </summary>
        private int _triggCnt = 0;

        /// <summary>
        /// Trigger count frozen by StopCapture; -1 outside a stop.
        /// </summary>
        private int _finalTriggCnt = -1;

        /// <summary>
        /// True when the consumer asked to stop, which keeps the control thread from restarting
        /// after a missed trigger.
        /// </summary>
        private bool _manuallyStopped = false;

        /// <summary>
        /// Raised on the buffering thread once per batch of frame sets; handlers run on that thread
        /// and hold up its next wait.
        /// </summary>
        public event EventHandler<FramesReadyEventArgs> FramesReady;

        #region INNER CLASSES

        /// <summary>
        /// Records when an exposure write to one camera ran, in capture-timer ms, and whether a
        /// write happened at all.
        /// </summary>
        public class ExposureApplyState
        {
            public enum ExpApplyFrame
            {
                CurrentFrame,
                NextFrame,
                NextNextFrame
            }

            public double ApplyStartT;
            public double ApplyEndT;
            public double Duration;
            public double MidpointT;
            public bool Applied;
            public ExpApplyFrame ApplyFrame;

            public ExposureApplyState(double applyStart, double applyEnd, bool applied)
            {
                ApplyStartT = applyStart;
                ApplyEndT = applyEnd;
                // Example: start 10.0, end 10.4 gives Duration 0.4 and MidpointT 10.2. Unapplied
                // entries are built with 0 or -1 for both times.
                Duration = applyEnd - applyStart;
                MidpointT = applyStart + (Duration / 2);
                Applied = applied;
                ApplyFrame = ExpApplyFrame.CurrentFrame;
            }

            public override string ToString()
            {
                // Times are printed only for applied entries.
                return Applied ? string.Format("Applied: {0} Apply Start: {1} Apply End: {2}", Applied, ApplyStartT, ApplyEndT) 
                    : string.Format("Applied: {0}", Applied);
            }
        }

        /// <summary>
        /// Timing of one control iteration. The per-camera lists are appended in camera order, so
        /// index i is camera i only because each iteration starts from a fresh instance. Read
        /// values are -1 where no exposure was written; Actual values are the exposure and frame
        /// time assumed in effect for that frame.
        /// </summary>
        public class CaptureState
        {
            public double MinProcessingTime { get; set; }
            public double NextTriggerTimeDelay { get; set; }
            /// <summary>
            /// Capture-timer ms at which the trigger may fire: previous trigger end plus delay plus
            /// padding.
            /// </summary>
            public double NextTriggerTime { get; set; }

            public double ActualTriggerTime { get; set; }
            /// <summary>
            /// The next iteration uses this as the base for its trigger time.
            /// </summary>
            public double ActualTriggerTimeEnd { get; set; }

            /// <summary>
            /// Set to the chosen trigger delay; during spool-up it is seeded from the latest
            /// processing sample.
            /// </summary>
            public double EstimatedPeriod { get; set; }

            public List<double> ActualFrameTimes{ get; set; } = new List<double>(8);
            public List<double> ReadFrameTimes { get; set; } = new List<double>(8);

            public List<double> ActualExposureTimes { get; set; } = new List<double>(8);
            public List<double> ReadExposureTimes { get; set; } = new List<double>(8);

            public List<double> TriggerTimeDelays { get; set; } = new List<double>(8);

            public List<ExposureApplyState> ExposureApplyStates { get; set; } = new List<ExposureApplyState>(8);

            public CaptureState() { }

            public override string ToString()
            {
                return string.Format("NextTriggTime: {0}, Min Processing Time: {1}", NextTriggerTime, MinProcessingTime);
            }
        }
        /// <summary>
        /// Describes one frame set: for each board, the ring slot it was read from, with -1 marking
        /// a slot not filled.
        /// </summary>
        public class FrameBufferingState
        {
            /// <summary>
            /// Raw grabber indexes, filled only on the newest set of a batch; earlier sets keep -1.
            /// </summary>
            public int[] FrameNdxs { get; private set; }
            /// <summary>
            /// Ring slot per board after wraparound handling, used to pick the frame pointer.
            /// </summary>
            public int[] CorrectedFrameNdxs { get; set; }
            public IntPtr[] CorrectedFramePtrs { get; set; }
            public double FramesReceivedTime { get; set; }

            /// <summary>
            /// Counts up by one per emitted set from the start value; StopCapture compares it with
            /// the trigger count.
            /// </summary>
            public int SequenceNumber { get; private set; }
            public int NumFrames { get; private set; }
            public FrameBufferingState(int numFrames, int sequence)
            {
                NumFrames = numFrames;
                FrameNdxs = new int[numFrames];
                CorrectedFrameNdxs = new int[numFrames];
                SequenceNumber = sequence;

                for (int i = 0; i < numFrames; i++)
                {
                    FrameNdxs[i] = -1;
                    CorrectedFrameNdxs[i] = -1;
                }
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Frame Index : ");
                foreach (var item in FrameNdxs)
                {
                    sb.Append(item.ToString()+",");
                }
                sb.AppendLine("");
                sb.AppendLine("CorrectedFrameNdxs  :  ");
                foreach (var item in CorrectedFrameNdxs)
                {
                    sb.Append(item.ToString() + ",");
                }
                sb.AppendLine("");
                sb.AppendLine("FramesReceivedTime : ");
                sb.AppendLine(FramesReceivedTime.ToString());
                sb.AppendLine("SequenceNumber : ");
                sb.AppendLine(SequenceNumber.ToString());
                sb.AppendLine("Number Of Frames : ");
                sb.AppendLine(NumFrames.ToString());
                return sb.ToString();
            }
        }
        /// <summary>
        /// Carries one dictionary per frame set, in sequence order, mapping board index to frame
        /// pointer.
        /// </summary>
        public class FramesReadyEventArgs : EventArgs
        {
            public List<Dictionary<int, IntPtr>> ImgPointers { get; private set; }

            public FramesReadyEventArgs(List<Dictionary<int, IntPtr>> imgPtrs)
            {
                ImgPointers = imgPtrs;
            }
        }

        #endregion INNER CLASSES

        /// <summary>
        /// Milliseconds since the last start.
        /// </summary>
        public double Elapsed => _captureTimer.Elapsed.TotalMilliseconds;

        private static readonly double _EXP_FRAMETIME_EQL_DELTA = 0.083;

        #endregion

        /// <summary>
        /// Builds the state history and starts both worker threads at once; they block on their
        /// start signals until StartCapture, and as background threads they do not keep the process
        /// alive.
        /// </summary>
        public CaptureController(IFrameGrabber framegrabber, ICameraInterface camInterface)
        {
            this._framegrabber = framegrabber;
            this._camInterface = camInterface;

            for (int i = 0; i < _CAPTURE_HISTORY_LEN; i++)
            {
                _captureStates[i] = new CaptureState();
            }

            _frameBufferingThread = new Thread(FrameBufferingTask) { IsBackground = true, Name = "Frame Buffering Thread" };
            _captureControlThread = new Thread(CaptureControlTask) { IsBackground = true, Name = "Capture Control Thread" };

            _frameBufferingThread.Start();
            _captureControlThread.Start();
        }

        #region PUBLIC METHODS

        /// <summary>
        /// Does nothing while capturing. Otherwise PreStart resets per-run state and starts the
        /// grabber, spool-up seeds the history and fires the first trigger, then both worker
        /// threads are released. The end signal is reset before buffering starts so a signal left
        /// set by the last stop does not cancel the new wait at once.
        /// </summary>
        public void StartCapture()
        {
            lock (_CAPTURE_LOCK)
            {
                if (Capturing)
                {
                    return;
                }

                PreStart();

                // No boards reported capture events, so no images could ever be awaited.
                if(_imageCapturedEvents.Length == 0)
                {
                    return;
                }

                Capturing = true;
                _manuallyStopped = false;

                CaptureSpoolUp();

                Console.WriteLine("======================= Start Main Capturing Loop " + _captureTimer.Elapsed.TotalMilliseconds + " ================");

                _endBufferingSignal.Reset();
                _startBufferingSignal.Set();
                _startCaptureSignal.Set();
            }
        }

        /// <summary>
        /// Consumer stop; marks the stop as manual so the control thread does not restart.
        /// </summary>
        public void StopCapture() => StopCapture(true);

        /// <summary>
        /// Ends capture in order: block further iterations, wait for the current one, wait up to
        /// 500 ms for the frames of every trigger, cancel buffering, wait for the buffering thread
        /// to acknowledge, then stop the grabber. isConsumerCall is false when the control thread
        /// stops after a missed trigger.
        /// </summary>
        private void StopCapture(bool isConsumerCall)
        {
            lock (_CAPTURE_LOCK)
            {
                if (!Capturing)
                {
                    // A consumer stop while idle still records the manual stop, so a restart
                    // pending in the control thread is suppressed.
                    if (isConsumerCall)
                    {
                        _manuallyStopped = true;
                    }
                    return;
                }

                Capturing = false;
                _manuallyStopped = isConsumerCall;

                lock (_TRIGGER_LOCK)
                {
                    // Reset under the trigger lock so the control thread's recheck, made under the
                    // same lock, cannot begin a new iteration after this point.
                    _startCaptureSignal.Reset();
                }
                // Blocks until the running iteration signals completion; when the control thread
                // itself calls this after a missed trigger, it has set the signal first.
                _captureIterCompleteSignal.WaitOne();

                // Wait for all images to arrive
                _finalTriggCnt = _triggCnt;

                double prwt = _captureTimer.Elapsed.TotalMilliseconds;
                // Spins until the buffering thread's last sequence number reaches the trigger
                // count, e.g. 120 triggers need sequence 120, or until 500 ms pass.
                while (_prevBufferingState.SequenceNumber < _finalTriggCnt)
                {
                    if (_captureTimer.Elapsed.TotalMilliseconds - prwt > _MAX_WAIT_THREAD_TIME)
                    {
                        break;
                    }
                }
                double postwt = _captureTimer.Elapsed.TotalMilliseconds;
                
                _endBufferingSignal.Set();
                _bufferingFinishedSignal.WaitOne();

                _framegrabber.StopCapture();
            }
        }

        /// <summary>
        /// Re-reads the per-board ImageCaptured handles; PreStart also does this on every start.
        /// </summary>
        public void UpdateCapturedEvents()
        {
            _imageCapturedEvents = _framegrabber.Frame.Select(f => f.ImageCaptured).ToArray();
        }
        /// <summary>
        /// Appends a copy of each board's frame pointer list, one per camera; existing entries are
        /// kept.
        /// </summary>
        public void UpdateBoardFramePtrs()
        {
            for(int i = 0; i < _camInterface.Cameras.Length; i++)
            {
                _boardCamFrames.Add(new List<IntPtr>(_framegrabber.Frame[i].FramePtrs.ToList()));
            }
        }

        /// <summary>
        /// Changes the ROI under the trigger lock so it is not written during a trigger.
        /// </summary>
        public void QueueCamROI(ICameraSettings cameraSettings, Rectangle newRoi)
        {
            lock (_TRIGGER_LOCK)
            {
                cameraSettings.Roi = newRoi;
            }
        }

        /// <summary>
        /// Same, addressing the camera by port index.
        /// </summary>
        public void QueueCamROI(int port, Rectangle newRoi)
        {
            lock (_TRIGGER_LOCK)
            {
                _camInterface.Cameras[port].Roi = newRoi;
            }
        }
        
        /// <summary>
        /// Queues an exposure that the control thread writes to the camera on a later iteration.
        /// Ports outside the list are ignored, as is everything before the first start, and a value
        /// queued while stopped is replaced by the next start, which refills the list from the
        /// cameras.
        /// </summary>
        public void QueueCamExposure(int port, float value)
        {
            lock(_TRIGGER_LOCK)
            {
                try
                {
                    _camExposures[port] = value;
                }
                catch(ArgumentOutOfRangeException)
                {
                }
            }
        }
        
        /// <summary>
        /// Adds a processing-time sample in ms; the smallest buffered sample is the minimum trigger
        /// period.
        /// </summary>
        public void AddProcessingTimeSample(double processingTime)
        {
            _delTaskPeriods.Add(processingTime);
        }

        #endregion PUBLIC METHODS

        #region PRIVATE METHODS

        /// <summary>
        /// Prepares the first iteration: fresh history, slot 0 filled with each camera's current
        /// frame and exposure time as both read and actual values, and no applied exposures. It
        /// then writes the exposures (the -1 seeds make each camera differ), advances so that data
        /// becomes the previous iteration, fires the first trigger and sleeps until that frame can
        /// finish.
        /// </summary>
        private void CaptureSpoolUp()
        {
            for (int i = 0; i < _CAPTURE_HISTORY_LEN; i++)
            {
                _captureStates[i] = new CaptureState();
            }
            for (int i = 0; i < _boardCamFrames.Count; i++)
            {
                _captureStates[0].ReadFrameTimes.Add(_camInterface.Cameras[i].FrameTime);
                _captureStates[0].ReadExposureTimes.Add(_camInterface.Cameras[i].ExposureTime);

                _captureStates[0].ActualExposureTimes.Add(_captureStates[0].ReadExposureTimes[i]);
                _captureStates[0].ActualFrameTimes.Add(_captureStates[0].ReadFrameTimes[i]);

                _captureStates[0].ExposureApplyStates.Add(new ExposureApplyState(-1, -1, false));
            }
            // Uses the latest processing sample, or 20 ms if none has been added.
            _captureStates[0].EstimatedPeriod = _delTaskPeriods.Prev();

            for (int i = 0; i < _camInterface.Cameras.Length; i++)
            {
                _camExposures.Add((float)_captureStates[0].ReadExposureTimes[i]);
                _prevCamExposures.Add(-1);
                _camInterface.Cameras[i].ResetMissedTriggerCount();
            }

            AdvanceCaptureStates();

            List<ExposureApplyState> _toApplyExposures = ApplyCamExposures();

            TriggerImageCapture(out double cimgT, out double cimgTend);

            // E.g. a longest exposure of 4.2 ms sleeps ceil(4.2) + 30 = 35 ms.
            Thread.Sleep((int)Math.Ceiling(_captureStates[1].ActualExposureTimes.Max()) + 30);
        }

        /// <summary>
        /// Runs forever on its own thread. Each pass writes queued exposures, works out the
        /// exposure and frame time each camera is actually using, derives a trigger delay per
        /// camera, takes the largest, floors it at the minimum processing time, spins until the
        /// trigger time and triggers. A missed trigger on camera 0 or 1 stops capture and restarts
        /// it, for up to ten consecutive errors.
        /// </summary>
        private void CaptureControlTask()
        {
            int consequentErrCount = 0;
            int consequentSuccessCount = 0;
            int jammingCheckCount = 0;

            while (true)
            {
                _startCaptureSignal.WaitOne();

                lock (_TRIGGER_LOCK)
                {
                    // Rechecked under the trigger lock because StopCapture resets the signal under
                    // that lock; a stop landing between the two waits is seen here and the
                    // iteration is skipped.
                    if (!_startCaptureSignal.WaitOne(0))
                        continue;
                    _captureIterCompleteSignal.Reset();
                }

                List<ExposureApplyState> _toApplyExposures = new List<ExposureApplyState>();
                lock (_TRIGGER_LOCK)
                {
                    for (int i = 0; i < _camExposures.Count; i++)
                    {
                        // A camera gets a new exposure only if it changed and none was written to
                        // it last iteration, so writes to one camera never come in consecutive
                        // iterations.
                        if (_prevCamExposures[i] != _camExposures[i] && _captureStates[1].ExposureApplyStates[i].Applied == false)
                        {
                            double exposureApplyStart = _captureTimer.Elapsed.TotalMilliseconds;

                            _camInterface.Cameras[i].ExposureTime = _camExposures[i];

                            double exposureApplyEnd = _captureTimer.Elapsed.TotalMilliseconds;
                            _prevCamExposures[i] = _camExposures[i];
                            _toApplyExposures.Add(new ExposureApplyState(exposureApplyStart, exposureApplyEnd, true));                            
                        }
                        else
                        {
                            _toApplyExposures.Add(new ExposureApplyState(0, 0, false));
                        }
                    }
                }

                List<ExposureApplyState> appliedExposure = _toApplyExposures;
                // One entry per camera in camera order, matching the index i used below.
                _captureStates[0].ExposureApplyStates = appliedExposure;

                for (int i = 0; i < _boardCamFrames.Count; i++)
                {
                    if (appliedExposure[i].Applied)
                    {
                        _captureStates[0].ReadFrameTimes.Add(_camInterface.Cameras[i].FrameTime);
                        _captureStates[0].ReadExposureTimes.Add(_camInterface.Cameras[i].ExposureTime);
                        _captureStates[0].ExposureApplyStates[i].Applied = true;
                    }
                    else
                    {
                        _captureStates[0].ReadFrameTimes.Add(-1);
                        _captureStates[0].ReadExposureTimes.Add(-1);
                        _captureStates[0].ExposureApplyStates[i].Applied = false;
                    }

                    // Once a new exposure is set, the smaller of the old and new values counts for
                    // this frame: the camera may still be using the old value, and the shorter
                    // exposure needs the longer trigger delay.
                    if (_captureStates[0].ExposureApplyStates[i].Applied)
                    {
                        if (_captureStates[1].ActualExposureTimes[i] > _captureStates[0].ReadExposureTimes[i])
                        {
                            _captureStates[0].ActualExposureTimes.Add(_captureStates[0].ReadExposureTimes[i]);
                            _captureStates[0].ActualFrameTimes.Add(_captureStates[0].ReadFrameTimes[i]);
                        }
                        else
                        {
                            _captureStates[0].ActualExposureTimes.Add(_captureStates[1].ActualExposureTimes[i]);
                            _captureStates[0].ActualFrameTimes.Add(_captureStates[1].ActualFrameTimes[i]);
                        }
                    }
                    else if (_captureStates[1].ExposureApplyStates[i].Applied)
                    {
                        // A write made last iteration is taken to be in effect now, so its read
                        // values become the actual ones.
                        _captureStates[0].ActualExposureTimes.Add(_captureStates[1].ReadExposureTimes[i]);
                        _captureStates[0].ActualFrameTimes.Add(_captureStates[1].ReadFrameTimes[i]);
                    }
                    else
                    {
                        // No change: carry last iteration's values forward.
                        _captureStates[0].ActualExposureTimes.Add(_captureStates[1].ActualExposureTimes[i]);
                        _captureStates[0].ActualFrameTimes.Add(_captureStates[1].ActualFrameTimes[i]);
                    }
                    double currTotalExposure = _captureStates[0].ActualExposureTimes[i];
                    double prevTotalExposure = _captureStates[1].ActualExposureTimes[i];

                    // After a write last iteration, the previous frame may have used either the
                    // old or the new exposure, so the longer of the two is assumed.
                    if (_captureStates[1].ExposureApplyStates[i].Applied)
                    {
                        // Prev trigg time needs to be computed since the camera control driver does not give us an api function
                        // for obtaining the last command issued by the camera control driver
                        prevTotalExposure = Math.Max(_captureStates[2].ActualExposureTimes[i], _captureStates[1].ReadExposureTimes[i]);
                    }

                    // Three cases on how the previous exposure compared with its frame time,
                    // within 0.153 ms. Example with previous 5.0 and frame time 5.05: the equal
                    // case; an unchanged exposure uses the current frame time as delay, while a
                    // drop to 3.0 gives max(5, 5 + min(9.452, 5) - 3) = 7.
                    if (Math.Abs(prevTotalExposure - _captureStates[1].ActualFrameTimes[i]) <= _EXP_FRAMETIME_DIFF_THRESH)
                    {
                        double calculatedDelay = -1;
                        if (prevTotalExposure == currTotalExposure)
                        {
                            calculatedDelay = (_captureStates[0].ActualFrameTimes[i]);
                        }
                        else
                        {
                            //Compute Max delay

                            double lastReadOutStart = Math.Min(_MAX_CAM_READOUT_TIME, prevTotalExposure);
                            calculatedDelay = Math.Max(prevTotalExposure, prevTotalExposure + lastReadOutStart - currTotalExposure);
                        }
                        _captureStates[0].TriggerTimeDelays.Add(calculatedDelay);
                    }
                    else if (prevTotalExposure < _captureStates[1].ActualFrameTimes[i])
                    {
                        // Exposure shorter than frame time, e.g. previous 3, frame time 10,
                        // current 2: max(3 + 10 - 2, 3) = 11.
                        double calculatedDelay = Math.Max(prevTotalExposure + _captureStates[1].ActualFrameTimes[i] - currTotalExposure, prevTotalExposure);
                        _captureStates[0].TriggerTimeDelays.Add(calculatedDelay);
                    }
                    else
                    {
                        //Previous Image was triggered from the next image, wait up to largest amount we computed.
                        double calculatedDelay = prevTotalExposure + _captureStates[1].ActualFrameTimes[i];
                        // E.g. previous 12 with frame time 10 waits 22.
                        _captureStates[0].TriggerTimeDelays.Add(calculatedDelay);
                    }
                }

                // The slowest camera sets the pace for every camera.
                _captureStates[0].NextTriggerTimeDelay = _captureStates[0].TriggerTimeDelays.Max();
                // Floors the period at the smallest processing-time sample, e.g. a delay of 7 with
                // samples no lower than 20 becomes 20.
                _captureStates[0].MinProcessingTime = _delTaskPeriods.Buffer.Min();
                if (_captureStates[0].NextTriggerTimeDelay < _captureStates[0].MinProcessingTime)
                {
                    _captureStates[0].NextTriggerTimeDelay = _captureStates[0].MinProcessingTime;
                }
                _captureStates[0].EstimatedPeriod = _captureStates[0].NextTriggerTimeDelay;

                // E.g. a previous trigger ending at 100.0 with delay 20 fires at or after 120.25.
                _captureStates[0].NextTriggerTime = _captureStates[1].ActualTriggerTimeEnd +
                    _captureStates[0].NextTriggerTimeDelay + _TRIGG_DELAY_SAFETY_PADDING;

                // Spinning rather than sleeping keeps the trigger close to the computed time.
                while (_captureTimer.Elapsed.TotalMilliseconds < _captureStates[0].NextTriggerTime) { }

                TriggerImageCapture(out double start, out double end);

                _captureStates[0].ActualTriggerTime = start;
                _captureStates[0].ActualTriggerTimeEnd = end;

                double triggerWaitStart = _captureTimer.Elapsed.TotalMilliseconds;

                jammingCheckCount = _camInterface.Cameras[0].MissedTriggerCount;

                double tTime = _captureTimer.Elapsed.TotalMilliseconds;

                bool missedTriggerDetected = false;
                // Only cameras 0 and 1 are checked; their counts were reset at spool-up, so any
                // nonzero count means a missed trigger since the last start.
                for (int i = 0; i < 2; i++)
                {
                    if (_camInterface.Cameras[i].MissedTriggerCount > 0)
                    {
                        missedTriggerDetected = true;
                        break;
                    }
                }

                if (missedTriggerDetected)
                {
                    // Set before StopCapture, which waits on this signal from this same thread.
                    _captureIterCompleteSignal.Set();
                    consequentErrCount++;
                    consequentSuccessCount = 0;

                    StopCapture(false);

                    // Restarts unless the consumer stopped capture or this is the eleventh
                    // consecutive error; on giving up the count resets so a later manual start
                    // begins fresh.
                    if (!_manuallyStopped && consequentErrCount <= 10)
                    {
                        StartCapture();
                    }
                    else
                    {
                        consequentErrCount = 0;
                    }
                }
                else
                {
                    // Ten successful iterations clear the error count; the success counter is
                    // reset only by an error.
                    if (consequentSuccessCount >= 10)
                    {
                        consequentErrCount = 0;
                    }
                    else
                    {
                        consequentSuccessCount++;
                    }

                    // History advances only on success; after an error the restart rebuilds it.
                    AdvanceCaptureStates();

                    _captureIterCompleteSignal.Set();
                }
            }
        }
        
        /// <summary>
        /// Runs forever on its own thread. Each pass waits for every board's capture event or for
        /// the end signal; on the end signal it acknowledges StopCapture and waits for the next
        /// start. Otherwise it reads each board's newest ring slot, unwraps it against the last
        /// slot handed out, emits one frame set for every slot from just after that one up to the
        /// target slot, and raises FramesReady with them.
        /// </summary>
        private void FrameBufferingTask()
        {
            bool first = true;
            List<int> MostRecentFrameNdxs = new List<int>();
            while (true)
            {
                _startBufferingSignal.WaitOne();
                _bufferingFinishedSignal.Reset();

                // Without handles there is nothing to wait on; the loop returns to the start
                // signal, which stays set.
                if (_imageCapturedEvents.Length == 0)
                {
                    continue;
                }

                bool buffTimeout = !CancelableWaitAll(_imageCapturedEvents, _endBufferingSignal);
                if (buffTimeout)
                {
                    // Cancelled by StopCapture: acknowledge and reset both signals so the next
                    // pass blocks until StartCapture.
                    _bufferingFinishedSignal.Set();
                    _endBufferingSignal.Reset();
                    _startBufferingSignal.Reset();
                    continue;
                }
                double buffstart = _captureTimer.Elapsed.TotalMilliseconds;

                for(int i = 0; i < _boardCamFrames.Count; i++)
                {
                    // Ndx - 1 is used as each board's newest slot.
                    MostRecentFrameNdxs.Add(_framegrabber.Frame[i].Ndx - 1);
                }

                List<FrameBufferingState> receivedFramesInfo = new List<FrameBufferingState>();

                // Highest slot handed out last time on any board; new sets start just after it.
                int prevMaxNdx = _prevBufferingState.CorrectedFrameNdxs.Max();
                int frameNdxHigh = 0;
                int frameNdxLow = int.MaxValue;
                bool repeatedNdx = false;

                // True when every board reports the same slot.
                bool isSameNdx = MostRecentFrameNdxs.Distinct().Take(2).Count() == 1;

                for (int i = 0; i < MostRecentFrameNdxs.Count; i++)
                {
                    int triggerFrameNdx = MostRecentFrameNdxs[i];

                    // A newest slot below the last one handed out means the ring wrapped, so the
                    // ring length is added. Example with a 4-slot ring: last slot 3, newest 0,
                    // unwrapped 4.
                    if (_prevBufferingState.CorrectedFrameNdxs[i] > MostRecentFrameNdxs[i])
                    {
                        triggerFrameNdx = MostRecentFrameNdxs[i] + _framegrabber.Frame[i].FramePtrs.Length;
                    }
                    if (triggerFrameNdx > frameNdxHigh)
                    {
                        frameNdxHigh = triggerFrameNdx;
                    }
                    if (triggerFrameNdx < frameNdxLow) 
                    {
                        frameNdxLow = triggerFrameNdx;
                    }
                    // first is never cleared, so any board reporting the same slot as last time
                    // drops this whole pass without raising the event.
                    if (triggerFrameNdx == _prevBufferingState.CorrectedFrameNdxs[i])
                    {
                        repeatedNdx |= first;
                    }
                }

                int targetNdx = -1;

                if (repeatedNdx)
                {
                    MostRecentFrameNdxs.Clear();
                    continue;
                }
                else
                {
                    // Boards that agree give equal high and low; when they disagree the lowest
                    // unwrapped slot is used, so only frames every board has received are emitted.
                    if (isSameNdx)
                    {
                        targetNdx = frameNdxHigh;
                    }
                    else
                    {
                        targetNdx = frameNdxLow;
                    }

                    int sequenceNumber = 1;
                    // One set per slot after the last one up to the target. Example with a 4-slot
                    // ring, last slot 2, target 4: k = 3 gives slot 3, k = 4 gives slot 0, with
                    // sequence numbers continuing from the previous set.
                    for (int k = prevMaxNdx + 1; k <= targetNdx; k++)
                    {
                        FrameBufferingState latestFramesState = new FrameBufferingState(MostRecentFrameNdxs.Count, _prevBufferingState.SequenceNumber + sequenceNumber);

                        latestFramesState.FramesReceivedTime = buffstart;
                        for (int j = 0; j < MostRecentFrameNdxs.Count; j++)
                        {
                            latestFramesState.CorrectedFrameNdxs[j] = k % _framegrabber.Frame[j].FramePtrs.Length;
                            if (k == targetNdx)
                            {
                                // Raw indexes are kept only on the newest set.
                                latestFramesState.FrameNdxs[j] = MostRecentFrameNdxs[j];
                            }
                        }
                        receivedFramesInfo.Add(latestFramesState);
                        sequenceNumber++;
                    }

                    MostRecentFrameNdxs.Clear();

                    // Target not beyond the last slot handed out: nothing new.
                    if (receivedFramesInfo.Count == 0)
                    {
                        continue;
                    }
                    // The newest set becomes the baseline for the next pass and for StopCapture's
                    // count check.
                    _prevBufferingState = receivedFramesInfo.Last();

                    List<Dictionary<int, IntPtr>> framePointers = new List<Dictionary<int, IntPtr>>();
                    foreach (FrameBufferingState state in receivedFramesInfo)
                    {
                        Dictionary<int, IntPtr> frames = new Dictionary<int, IntPtr>();
                        for (int i = 0; i < state.CorrectedFrameNdxs.Length; i++)
                        {
                            // Board i's pointer at its corrected slot; keys are board indexes.
                            frames.Add(i, _boardCamFrames[i][state.CorrectedFrameNdxs[i]]);
                        }
                        framePointers.Add(frames);
                    }

                    OnFramesReady(new FramesReadyEventArgs(framePointers));
                }
            }
        }

        /// <summary>
        /// Shifts the history one step, dropping the oldest entry, and starts slot 0 empty so the
        /// next iteration's per-camera lists line up by index.
        /// </summary>
        private void AdvanceCaptureStates()
        {
            _captureStates[4] = _captureStates[3];
            _captureStates[3] = _captureStates[2];
            _captureStates[2] = _captureStates[1];
            _captureStates[1] = _captureStates[0];
            _captureStates[0] = new CaptureState();
        }

        /// <summary>
        /// Writes each changed queued exposure to its camera under the trigger lock and records
        /// when each write ran; unchanged cameras get an unapplied entry, so the list has one entry
        /// per camera. Used during spool-up, where, unlike the control loop, it does not skip
        /// cameras written last iteration.
        /// </summary>
        private List<ExposureApplyState> ApplyCamExposures()
        {
            List<ExposureApplyState> _toApplyExposures = new List<ExposureApplyState>();
            lock (_TRIGGER_LOCK)
            {
                for (int i = 0; i < _camExposures.Count; i++)
                {
                    if (_prevCamExposures[i] != _camExposures[i])
                    {
                        double exposureApplyStart = _captureTimer.Elapsed.TotalMilliseconds;
                        _camInterface.Cameras[i].ExposureTime = _camExposures[i];

                        double exposureApplyEnd = _captureTimer.Elapsed.TotalMilliseconds;
                        _prevCamExposures[i] = _camExposures[i];
                        _toApplyExposures.Add(new ExposureApplyState(exposureApplyStart, exposureApplyEnd, true));
                    }
                    else
                    {
                        _toApplyExposures.Add(new ExposureApplyState(0, 0, false));
                    }
                }
            }
            return _toApplyExposures;
        }

        /// <summary>
        /// Fires the grabber trigger and counts it, timestamping both sides of the call under the
        /// trigger lock so no setting change interleaves with it.
        /// </summary>
        private void TriggerImageCapture(out double start, out double end)
        {
            lock (_TRIGGER_LOCK)
            {
                start = _captureTimer.Elapsed.TotalMilliseconds;
                _framegrabber.TriggerImageCapture();
                _triggCnt++;
                end = _captureTimer.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Resets per-run state before spool-up: takes the handle list, clears the exposure lists,
        /// sets a buffering baseline with one slot per board at -1 and sequence 0, so the first
        /// pass emits from slot 0, zeroes the counters, starts the grabber and restarts the timer
        /// so this start is time zero.
        /// </summary>
        private void PreStart()
        {
            _imageCapturedEvents = _framegrabber.Frame.Select(f => f.ImageCaptured).ToArray();

            _capturedImgPointers.Clear();
            _camExposures.Clear();
            _prevCamExposures.Clear();

            _prevBufferingState = new FrameBufferingState(_imageCapturedEvents.Length, 0);
            _triggCnt = 0;
            _finalTriggCnt = -1;

            _framegrabber.StartCapture();

            _captureTimer.Restart();
        }

        private void OnFramesReady(FramesReadyEventArgs e)
        {
            FramesReady?.Invoke(this, e);
        }
        /// <summary>
        /// Returns true once every handle in waitHandles has been signalled, or false as soon as
        /// cancelWaitHandle is. The cancel handle sits at index 0 and each signalled handle is
        /// removed, so the loop ends when only the cancel handle is left or it fires; WaitAny
        /// reports the lowest signalled index, so a set cancel wins over pending events. With no
        /// handles it waits for cancel alone and returns false.
        /// </summary>
        public static bool CancelableWaitAll(WaitHandle[] waitHandles, WaitHandle cancelWaitHandle)
        {
            List<WaitHandle> whList = new List<WaitHandle>();
            whList.Add(cancelWaitHandle);
            whList.AddRange(waitHandles);

            int whIdx;
            do
            {
                whIdx = WaitHandle.WaitAny(whList.ToArray());
                whList.RemoveAt(whIdx);
            }
            while (whList.Count > 1 && whIdx != 0);

            return whIdx != 0;
        }

        #endregion PRIVATE METHODS
    }
}
