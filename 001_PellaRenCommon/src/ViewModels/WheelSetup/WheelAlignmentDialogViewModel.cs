#pragma warning disable CA1416

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Numerics;
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.Extensions;
using System.Threading;
using GalaSoft.MvvmLight.CommandWpf;

namespace PellaRen.Common.ViewModels.WheelSetup
{
    /// <summary>
    /// View model for the wheel alignment dialog. It runs a repeated measure-and-correct loop,
    /// exposes the plot data and tolerance flags for the Rx, Rz and combined x/z graphs, and
    /// records whether the user accepted the result.
    /// </summary>
    public class WheelAlignmentDialogViewModel : BindableBase
    {
        private TrackerGroup _wheelTG;
        private LocationDefinition _locationDefinition;
        private Sampler _sampler;

        private CancellationTokenSource _correctImbalanceCTS;

        private Task<WheelAlignmentResults> _calculateCorrectionTask;

        private TGDefinitionViewModel _wheelTGDefinitionVM;
        public TGDefinitionViewModel WheelTGDefinitionVM
        {
            get => _wheelTGDefinitionVM;
            set => SetValue(ref _wheelTGDefinitionVM, value);
        }

        private WheelAlignmentResults _calculatedResults;
        public WheelAlignmentResults CalculatedResults
        {
            get => _calculatedResults;
            set => SetValue(ref _calculatedResults, value);
        }

        private ObservableCollection<GraphPoint> _rxPoint;
        public ObservableCollection<GraphPoint> RxPoint
        {
            get => _rxPoint;
            set => SetValue(ref _rxPoint, value);
        }

        private ObservableCollection<GraphPoint> _rxTolDirLine;
        public ObservableCollection<GraphPoint> RxTolDirLine
        {
            get => _rxTolDirLine;
            set => SetValue(ref _rxTolDirLine, value);
        }

        private double _rxMaxTolerance;
        public double RxMaxTolerance
        {
            get => _rxMaxTolerance;
            set => SetValue(ref _rxMaxTolerance, value);
        }

        private double _rxMinTolerance;
        public double RxMinTolerance
        {
            get => _rxMinTolerance;
            set => SetValue(ref _rxMinTolerance, value);
        }

        private double _RxMaxYRange;
        public double RxMaxYRange
        {
            get => _RxMaxYRange;
            set => SetValue(ref _RxMaxYRange, value);
        }

        private double _rxMinYRange;
        public double RxMinYRange
        {
            get => _rxMinYRange;
            set => SetValue(ref _rxMinYRange, value);
        }

        private bool _rxWithinTolerance;
        public bool RxWithinTolerance
        {
            get => _rxWithinTolerance;
            set => SetValue(ref _rxWithinTolerance, value);
        }

        private ObservableCollection<GraphPoint> _rzPoint;
        public ObservableCollection<GraphPoint> RzPoint
        {
            get => _rzPoint;
            set => SetValue(ref _rzPoint, value);
        }

        private ObservableCollection<GraphPoint> _rzTolDirLine;
        public ObservableCollection<GraphPoint> RzTolDirLine
        {
            get => _rzTolDirLine;
            set => SetValue(ref _rzTolDirLine, value);
        }

        private double _rzMaxTolerance;
        public double RzMaxTolerance
        {
            get => _rzMaxTolerance;
            set => SetValue(ref _rzMaxTolerance, value);
        }

        private double _rzMinTolerance;
        public double RzMinTolerance
        {
            get => _rzMinTolerance;
            set => SetValue(ref _rzMinTolerance, value);
        }

        private double _RzMaxXRange;
        public double RzMaxXRange
        {
            get => _RzMaxXRange;
            set => SetValue(ref _RzMaxXRange, value);
        }

        private double _rzMinXRange;
        public double RzMinXRange
        {
            get => _rzMinXRange;
            set => SetValue(ref _rzMinXRange, value);
        }

        private bool _rzWithinTolerance;
        public bool RzWithinTolerance
        {
            get => _rzWithinTolerance;
            set => SetValue(ref _rzWithinTolerance, value);
        }

        private ObservableCollection<GraphPoint> _rxzPoint;
        public ObservableCollection<GraphPoint> RxzPoint
        {
            get => _rxzPoint;
            set => SetValue(ref _rxzPoint, value);
        }

        private ObservableCollection<GraphPoint> _rxzTolDirLine;
        public ObservableCollection<GraphPoint> RxzTolDirLine
        {
            get => _rxzTolDirLine;
            set => SetValue(ref _rxzTolDirLine, value);
        }

        private ObservableCollection<GraphPoint> _rxzTolCircle;
        public ObservableCollection<GraphPoint> RxzTolCircle
        {
            get => _rxzTolCircle;
            set => SetValue(ref _rxzTolCircle, value);
        }

        private double _RxzMaxXRange;
        public double RxzMaxXRange
        {
            get => _RxzMaxXRange;
            set => SetValue(ref _RxzMaxXRange, value);
        }

        private double _rxzMinXRange;
        public double RxzMinXRange
        {
            get => _rxzMinXRange;
            set => SetValue(ref _rxzMinXRange, value);
        }

        private double _RxzMaxYRange;
        public double RxzMaxYRange
        {
            get => _RxzMaxYRange;
            set => SetValue(ref _RxzMaxYRange, value);
        }

        private double _rxzMinYRange;
        public double RxzMinYRange
        {
            get => _rxzMinYRange;
            set => SetValue(ref _rxzMinYRange, value);
        }

        private bool _rxzWithinTolerance;
        public bool RxzWithinTolerance
        {
            get => _rxzWithinTolerance;
            set => SetValue(ref _rxzWithinTolerance, value);
        }

        public bool Accepted {get; set;}

        public RelayCommand AcceptResultsCommand => new RelayCommand(AcceptResults);

        public RelayCommand CancelResultsCommand => new RelayCommand(CancelResults);

        public WheelAlignmentDialogViewModel(TGDefinitionViewModel wheelTGDefVM, TrackerGroup wheelTG, LocationDefinition locationDefinition)
        {
            _wheelTG = wheelTG;
            _locationDefinition = locationDefinition;

            _correctImbalanceCTS = new CancellationTokenSource();
            Accepted = false;

            WheelTGDefinitionVM = wheelTGDefVM;

            InitializeGraphs();
        }

        /// <summary>
        /// Measures the wheel and recalculates shims and twisters repeatedly until Accept or Cancel
        /// requests cancellation. Each pass that succeeds updates the temporary results and the
        /// graphs. The reference transform is always restored on exit, whether the loop ends
        /// normally, is cancelled or throws.
        /// </summary>
        public async Task CorrectImbalance()
        {
            bool firstIter = true;
            // The caller's reference transform is saved here and put back in the finally block, so
            // the loop can change it freely while it runs.
            Matrix4x4 originaltransform = _locationDefinition.ReferenceTransform;
            // Measurements start against an identity reference, so the first pass sees the wheel
            // in the untransformed frame.
            _locationDefinition.ReferenceTransform = Matrix4x4.Identity;
            _sampler = new Sampler(App.ActiveSession.ActiveAcquisition, false);
            // This source replaces the one made in the constructor. The Accept and Cancel commands
            // cancel whichever source is current, and that is what stops this loop.
            _correctImbalanceCTS = new CancellationTokenSource();

            try
            {
                //While task isn't cancelled, loop back to recalculate shims
                while (!_correctImbalanceCTS.IsCancellationRequested)
                {
                    // Each pass awaits one full measurement, so passes never overlap and the
                    // graphs always show the latest completed one.
                    _calculateCorrectionTask = CalculateCorrection(_correctImbalanceCTS.Token);
                    WheelAlignmentResults results = await _calculateCorrectionTask;

                    // A null result means the measurement timed out or failed. That pass is
                    // skipped and the loop measures again.
                    if(results != null)
                    {
                        //Since wheel alignment results is only the difference of shim values from static shim values
                        //We just need to subtract the old static shim values to get our new shim values
                        results.Shims.ShimLeftValue -= _wheelTGDefinitionVM.WheelAlignmentResult.Shims.ShimLeftValue;
                        results.Shims.ShimTopValue -= _wheelTGDefinitionVM.WheelAlignmentResult.Shims.ShimTopValue;
                        results.Shims.ShimRightValue -= _wheelTGDefinitionVM.WheelAlignmentResult.Shims.ShimRightValue;

                        //If we are correcting for rim offset, we need to make the sign of the values negative
                        results.Shims.ShimLeftValue = Math.Round(-1.0 * results.Shims.ShimLeftValue, 2);
                        results.Shims.ShimTopValue = Math.Round(-1.0 * results.Shims.ShimTopValue, 2);
                        results.Shims.ShimRightValue = Math.Round(-1.0 * results.Shims.ShimRightValue, 2);

                        //Store our shim values temporarily
                        _wheelTGDefinitionVM.WheelAlignmentResultsTemp = results;

                        //Only apply the inverse transform for drawing purposes upon the first iteratoin
                        if (firstIter)
                        {
                            // On the first successful pass only, the reference becomes the wheel's
                            // current final transform and is then composed back into it. Later
                            // passes keep this reference, so the plots stay relative to the first
                            // alignment.
                            _locationDefinition.ReferenceTransform = _wheelTG.FinalTransformation;
                            _wheelTG.FinalTransformation = _wheelTG.FinalTransformation.TransformMatrix(_locationDefinition.ReferenceTransform);
                            firstIter = false;
                        }
                        //Update our graphs
                        UpdateGraphData();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal way out of the loop, raised from the checks inside
                // CalculateCorrection.
                Console.WriteLine("Correct Imbalance calculation thread cancelled");
            }
            catch (AggregateException e)
            {
                Debugger.Break();
                Console.WriteLine($"Aggregate exception occurred: {e}");
            }
            catch (Exception e)
            {
                Debugger.Break();
                Console.WriteLine($"An unexpected exception occured: {e}");
            }
            finally
            {
                // Disposal happens on every exit path, so this source cannot be reused and the
                // next call has to create a new one.
                _correctImbalanceCTS.Dispose();
                // A fresh source keeps the Accept and Cancel commands usable after the loop has ended.
                _correctImbalanceCTS = new CancellationTokenSource();

                //Reapply the original transform to allow for recalculation
                _locationDefinition.ReferenceTransform = originaltransform;
            }
        }

        /// <summary>
        /// Runs one measurement and correction pass on the thread pool, which keeps the UI thread
        /// free during the five-second sampling. It returns null when the measurement times out or
        /// fails. It throws OperationCanceledException at each checkpoint once cancellation is
        /// requested.
        /// </summary>
        private Task<WheelAlignmentResults> CalculateCorrection(CancellationToken cancellationToken)
        {
            return Task<WheelAlignmentResults>.Run(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Point3D oldWheelStaticPos = new Point3D();
                Point3D oldWheelStaticOri = new Point3D();

                //Wait for all delegate tasks to finish
                App.ActiveSession.ActiveAcquisition.WaitUntilDelegateTasksNotRunning();

                //Take a measurement with the current wheel TG
                TakeMeasurementResult takeMeasurementResult = _sampler.TakeMeasurement(new TimeSpan(0, 0, 5), _wheelTG, _wheelTGDefinitionVM.TrackerGroupDefinition, 50);

                if (takeMeasurementResult.TimedOut || !takeMeasurementResult.Passed)
                {
                    return null;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                //Store current position and n/b values to use for recalculatin
                _wheelTG.StaticPosition = new Point3D(takeMeasurementResult.AveragePosition.X, takeMeasurementResult.AveragePosition.Y, takeMeasurementResult.AveragePosition.Z);
                _wheelTG.StaticOrientation = new Point3D(takeMeasurementResult.AverageOrientation.Rx, takeMeasurementResult.AverageOrientation.Ry, takeMeasurementResult.AverageOrientation.Rz);
                
                //Store our static position and Orientation
                oldWheelStaticPos = _wheelTG.StaticPosition;
                oldWheelStaticOri = _wheelTG.StaticOrientation;
                
                //Since wheel alignment results is a difference based on the static values
                double current_x = _wheelTGDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults.X - oldWheelStaticPos.X;
                double current_z = _wheelTGDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults.Z - oldWheelStaticPos.Z;
                double current_Rx = _wheelTGDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults.Rx - oldWheelStaticOri.X;
                double current_Rz = _wheelTGDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults.Rz - oldWheelStaticOri.Z;

                //Store our previous shims and twisters values
                ShimValues prevShims = _wheelTGDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults.Shims;
                TwisterValues prevTwisters = _wheelTGDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults.Twister;
                ShimValues prevStaticShims = _wheelTGDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults.StaticShims;

                //Create a new wheel alignment results with only the difference from our static position / orientation and 0 for shims/twisters
                WheelAlignmentResults wheelOffset;
                // This temporary result carries the current offsets in place of the x/z errors and
                // zero for the Rx/Rz errors. It exists only to drive the shim and twister
                // calculation below.
                wheelOffset = new WheelAlignmentResults(current_x, current_z, current_Rx, current_Rz, current_x, current_z,
                                                        0.0, 0.0, prevShims, prevStaticShims, prevTwisters, _wheelTGDefinitionVM.TrackerGroupDefinition.BoltPattern);

                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                //Calculate our imbalance correction
                wheelOffset.CalculateShimThickness(WheelTGDefinitionVM.TrackerGroupDefinition.NumberOfLugnuts, false, _wheelTGDefinitionVM.TrackerGroupDefinition.MirrorDefinition);
                wheelOffset.CalculateTwisters();
                wheelOffset.StoreStaticShims();

                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                var prevResults = _wheelTGDefinitionVM.TrackerGroupDefinition.WheelAlignmentResults;
                // The returned result keeps the previously stored error values and takes only the
                // new shims, static shims and twisters from the temporary calculation.
                WheelAlignmentResults newResults = new WheelAlignmentResults(current_x, current_z, current_Rx, current_Rz, prevResults.XError, prevResults.ZError,
                                                                             prevResults.RxError, prevResults.RzError, wheelOffset.Shims, wheelOffset.StaticShims, wheelOffset.Twister, _wheelTGDefinitionVM.TrackerGroupDefinition.BoltPattern);
                return newResults;
            });
        } 

        /// <summary>
        /// Marks the results accepted and stops the loop. The loop finishes its current await
        /// before it exits.
        /// </summary>
        private void AcceptResults()
        {
            Accepted = true;
            _correctImbalanceCTS.Cancel();
        }

        /// <summary>
        /// Cancelling twice is avoided. Accepted stays false, so the temporary results are not
        /// taken up by this dialog.
        /// </summary>
        private void CancelResults()
        {
            Accepted = false;
            if(!_correctImbalanceCTS.IsCancellationRequested)
            {
                _correctImbalanceCTS?.Cancel();
            }
        }

        /// <summary>
        /// Creates every plot collection once. Later updates clear and refill these same instances
        /// instead of replacing them, so bindings stay attached.
        /// </summary>
        private void InitializeGraphs()
        {
            RxPoint = new ObservableCollection<GraphPoint>();
            RxTolDirLine = new ObservableCollection<GraphPoint>();
            RzPoint = new ObservableCollection<GraphPoint>();
            RzTolDirLine = new ObservableCollection<GraphPoint>();
            RxzPoint = new ObservableCollection<GraphPoint>();
            RxzTolDirLine = new ObservableCollection<GraphPoint>();
            RxzTolCircle = new ObservableCollection<GraphPoint>();

            //Draw Rx-Rz tolerance circle points (at least once for initialization, every other point should defaulty within xRange)
            for (int i = 0; i < 360; i++)
            {
                //Create a circle at degree i
                double tempX = Math.Cos(i * Math.PI / 180.0) * MainViewModel.Current.App.OriginTol;
                double tempY = Math.Sin(i * Math.PI / 180.0) * MainViewModel.Current.App.OriginTol;
                GraphPoint tempPoint = new GraphPoint(tempX, tempY);

                //Add it to our Rx-Rz tolerance circle
                RxzTolCircle.Add(tempPoint);
            }

            //Draw Rz tolerance points
            RzMaxTolerance = MainViewModel.Current.App.ImbalanceTol;
            RzMinTolerance = -MainViewModel.Current.App.ImbalanceTol;

            //Draw Rx tolerance points
            RxMaxTolerance = MainViewModel.Current.App.ImbalanceTol;
            RxMinTolerance = -MainViewModel.Current.App.ImbalanceTol;
        }

        /// <summary>
        /// All values are rounded to two decimals before plotting and checking, so the tolerance
        /// flags are judged on the displayed numbers. For example, 0.504 is shown as 0.50 and
        /// counts as within a 0.5 limit.
        /// </summary>
        private void UpdateGraphData()
        {
            //Set Current x and z Values to display first
            double current_x = System.Math.Round(_wheelTGDefinitionVM.WheelAlignmentResultsTemp.X, 2);
            double current_z = System.Math.Round(_wheelTGDefinitionVM.WheelAlignmentResultsTemp.Z, 2);
            double current_Rx = System.Math.Round(_wheelTGDefinitionVM.WheelAlignmentResultsTemp.RxDegree, 2);
            double current_Rz = System.Math.Round(_wheelTGDefinitionVM.WheelAlignmentResultsTemp.RzDegree, 2);

            UpdateTolDirectionLines(current_x, current_z, current_Rx, current_Rz);
            UpdateGraphPoints(current_x, current_z, current_Rx, current_Rz);
            UpdateGraphRanges(current_x, current_z, current_Rx, current_Rz);
            ToleranceChecks(current_x, current_z, current_Rx, current_Rz);
        }

        /// <summary>
        /// Each line runs from the current value to the origin, showing the direction back to zero.
        /// Rz is drawn on the horizontal axis and Rx on the vertical axis.
        /// </summary>
        private void UpdateTolDirectionLines(double startPosX, double startPosY, double startRx, double startRz)
        { 
            //Update the points for tolerance lines and direction lines
            RxzTolDirLine.Clear();
            RzTolDirLine.Clear();
            RxTolDirLine.Clear();

            //Rx-Rz tolerance direction line
            RxzTolDirLine.Add(new GraphPoint(startPosX, startPosY));
            RxzTolDirLine.Add(new GraphPoint(0, 0));

            //Rz tolerance direction line
            RzTolDirLine.Add(new GraphPoint(startRz, 0));
            RzTolDirLine.Add(new GraphPoint(0, 0));

            //Rx tolerance direction line
            RxTolDirLine.Add(new GraphPoint(0, startRx));
            RxTolDirLine.Add(new GraphPoint(0, 0));
        }

        /// <summary>
        /// Each scatter graph holds exactly one point, the latest pass.
        /// </summary>
        private void UpdateGraphPoints(double argument, double value, double Rx, double Rz)
        {
            //Update the point scatter graphs to only display current point
            //Display current x and z values
            RxzPoint.Clear();
            RxzPoint.Add(new GraphPoint(argument, value));

            //Display current Rx value
            RxPoint.Clear();
            RxPoint.Add(new GraphPoint(0, Rx));

            //Display current Rz values
            RzPoint.Clear();
            RzPoint.Add(new GraphPoint(Rz, 0));
        }

        private void UpdateGraphRanges(double current_x, double current_z, double current_Rx, double current_Rz)
        {
            //Set our x and y graph ranges based on position / tolerance
            if (System.Math.Abs(current_x) > 1.0 || System.Math.Abs(current_z) > 1.0)
            {
                //Position is more than tolerance, save our new max / min values with some offset (0.5)
                double offset = (System.Math.Abs(current_x) + 0.5);
                if (System.Math.Abs(current_x) < System.Math.Abs(current_z)) offset = (System.Math.Abs(current_z) + 0.5);

                RxzMaxXRange = offset;
                RxzMinXRange = (-1 * offset);
                RxzMaxYRange = offset;
                RxzMinYRange = (-1 * offset);
            }
            else
            {
                //Position is within tolerance, just set our max / min to +/- 1.0 (tolerance)
                double offset = 1.0;
                RxzMaxXRange = offset;
                RxzMinXRange = (-1 * offset);
                RxzMaxYRange = offset;
                RxzMinYRange = (-1 * offset);
            }

            //Set our Rx Graph Ranges
            if (System.Math.Abs(current_Rx) > 0.5)
            {
                //Position is out of tolerance, expand range
                double offset = (System.Math.Abs(current_Rx) + 0.5);

                RxMaxYRange = offset;
                RxMinYRange = (-1 * offset);
            }
            else
            {
                //Position is within tolerance, set our max / min to +/- 0.5 (tolerance)
                double offset = 0.5;
                RxMaxYRange = offset;
                RxMinYRange = (-1 * offset);
            }

            //Set our Rz Graph Ranges
            if (System.Math.Abs(current_Rz) > 0.5)
            {
                //Position is out of tolerance, expand range
                double offset = (System.Math.Abs(current_Rz) + 0.5);

                RzMaxXRange = offset;
                RzMinXRange = (-1 * offset);
            }
            else
            {
                //Position is within tolerance, set our max / min to +/- 0.5 (tolerance)
                double offset = 0.5;
                RzMaxXRange = offset;
                RzMinXRange = (-1 * offset);
            }
        }

        /// <summary>
        /// Boundary values count as within tolerance. For example, x = 0.3 and z = 0.4 give a
        /// distance of 0.5, which passes when OriginTol is 0.5, and Rx exactly equal to
        /// ImbalanceTol also passes.
        /// </summary>
        private void ToleranceChecks(double x, double z, double Rx, double Rz)
        {
            //Update our in tolerance checks
            //Rx-Rz will be in tolerance if the sq root of x^2 + z^2 is less than the tolerance
            RxzWithinTolerance = ((System.Math.Sqrt((x * x) + (z * z)) <= MainViewModel.Current.App.OriginTol) ? true : false);

            //Rx will be in tolerance if Rx is in the range of max tolerance
            RxWithinTolerance = (((Rx > MainViewModel.Current.App.ImbalanceTol) || (Rx < -MainViewModel.Current.App.ImbalanceTol)) ? false : true);

            //Rz will be in tolerance if Rz is in the range of max tolerance
            RzWithinTolerance = (((Rz > MainViewModel.Current.App.ImbalanceTol) || (Rz < -MainViewModel.Current.App.ImbalanceTol)) ? false : true);
        }
    }
}
