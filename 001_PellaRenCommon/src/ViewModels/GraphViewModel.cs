using EZMetrology.Debugging;
using EZMetrology.MVVM;
using PellaRen.Common.Managers;
using PellaRen.Common.Models;
using SMR.CV;
using Point3D = SMR.CV.Point3D;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Viewmodel for the graph.
    /// This class loads the measurement data from disk and presents it to the main gui.
    /// </summary>
    public class GraphViewModel : EZMetrology.MVVM.BindableBase
    {
        #region Members

        private ObservableCollection<MeasurementViewModel> _activeMeasurements; //< Represents the current measurements that are in the active session.
        private Dictionary<Guid, string> _resultIdToNameDict; //< Maps the id of a result to the name of the results

        private MeasurementViewModel _selectedMeasurement;

        private List<DataModel> _resultsCache; //< Cache to load to and from xml files on disk, it is passed to GraphViewModel by the MainViewModel.

        private AxisType _selectedXAxisType;
        private AxisType _selectedYAxisType;
        private Session _activeSession;

        /// <summary>
        /// Represents the current measurements that are in the active session.
        /// </summary>
        public ObservableCollection<MeasurementViewModel> ActiveMeasurements
        {
            get => _activeMeasurements;
            set => SetValue(ref _activeMeasurements, value);
        }

        /// <summary>
        /// Maps the id of a result to the name of the results.
        /// </summary>
        public Dictionary<Guid, string> ResultIdToNameDict
        {
            get => _resultIdToNameDict;
            set => SetValue(ref _resultIdToNameDict, value);
        }

        /// <summary>
        /// Representes the currently selected measurement.
        /// </summary>
        public MeasurementViewModel SelectedMeasurement
        {
            get => _selectedMeasurement;
            set
            {
                if (value == _selectedMeasurement)
                    return;

                _selectedMeasurement = value;

                // The event fires before the data is loaded and before the property change is
                // raised, so handlers see the new selection without its graph data.
                OnSelectedMeasurementChanged(EventArgs.Empty);

                // Clearing the selection empties both the graph data and the name dictionary; no
                // property change is raised on this path.
                if (_selectedMeasurement == null)
                {
                    ClearGraphData();
                    PopulateMeasuredTrackerGroups(_selectedMeasurement);
                }
                else
                {
                    // The cache check always reports false, so every selection reloads from disk.
                    if (!IsMeasurementDataCached(_selectedMeasurement.Measurement))
                    {
                        List<DataModel> dataModels = LoadMeasurementDataModels(_selectedMeasurement.Measurement);
                        LinkMeasurementToDataModels(_selectedMeasurement.Measurement, dataModels);
                    }
                    
                    UpdateGraphData();
                    PopulateMeasuredTrackerGroups(_selectedMeasurement);

                    OnPropertyChanged("SelectedMeasurement");
                }

            }
        }
        /// <summary>
        /// The type of x axis to show, either time, position or rotation.
        /// </summary>
        public int SelectedXAxisType
        {
            get => (int)_selectedXAxisType;
            set
            {
                // The graph is rebuilt on every set, even when the value does not change.
                SetValue(ref _selectedXAxisType, (AxisType)value);
                UpdateGraphData();
            }
        }
        /// <summary>
        /// The type of y axis to show, either time, position or rotation.
        /// </summary>
        public int SelectedYAxisType
        {
            get => (int)_selectedYAxisType;
            set
            {
                SetValue(ref _selectedYAxisType, (AxisType)value);
                UpdateGraphData();
            }
        }

        /// <summary>
        /// Stores the data points to draw for the different tracker groups.
        /// </summary>
        public Dictionary<Guid, Collection<GraphPoint>> GraphData { get; set; }

        /// <summary>
        /// The tracker groups selected to be drawn or not.
        /// </summary>
        public List<Guid> TrackerGroupsToDraw { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for graph view model.
        /// </summary>
        /// <param name="resultsCache"> A cache, list, that is passed down from the main viewmodel.</param>
        public GraphViewModel(List<DataModel> resultsCache)
        {
            if (resultsCache == null)
            {
                // A null cache is rejected here so later code can rely on it being present.
                throw new ArgumentNullException("resultsCache", "GraphViewModel relies on caching, resultsCache cannot be null, it must point to a valid cache.");
            }

            // The list is shared with the caller, so both see the same instance.
            _resultsCache = resultsCache; // pass down the results cache by reference. 

            GraphData = new Dictionary<Guid, Collection<GraphPoint>>();

            _activeSession = App.ActiveSession;
            _selectedXAxisType = AxisType.Time;
            _selectedYAxisType = AxisType.X;
        }

        #endregion

        #region Functions
        /// <summary>
        /// Update the datasource etc.
        /// </summary>
        public void ReloadData()
        {
            if (App.ActiveSession == null)
                ActiveMeasurements = new ObservableCollection<MeasurementViewModel>();
            else
            {
                _activeSession = App.ActiveSession;
                var prevSelMeasurement = SelectedMeasurement;
                // Only measurements with data present are listed.
                var vm = App.ActiveSession.ActiveMeasurements.Where(m => m.DataPresent == true).Select(m => new MeasurementViewModel(m));
                ActiveMeasurements = new ObservableCollection<MeasurementViewModel>(vm);

                // The previous selection is matched by combined name because the view models are
                // rebuilt, so the old instance never matches.
                if (prevSelMeasurement != null)
                    SelectedMeasurement = ActiveMeasurements.FirstOrDefault(m => m.Measurement.CombinedName.Equals(prevSelMeasurement.CombinedName));
            }
        }

        /// <summary>
        /// Update the graph data that is displayed.
        /// </summary>
        public void UpdateGraphData()
        {
            ClearGraphData();
            GenerateGraphData();
            // A new dictionary is handed to the view, which cannot see changes inside the old one.
            GraphData = new Dictionary<Guid, Collection<GraphPoint>>(GraphData);
            OnPropertyChanged(nameof(GraphData));
        }

        /// <summary>
        /// Clear the graph data, and series selection of the graph.
        /// </summary>
        public void ClearGraphData()
        {
            GraphData.Clear();
        }

        public string GetSeries()
        {
            // A line series is used when either axis is time; otherwise points are drawn unlinked.
            if (_selectedXAxisType == AxisType.Time || _selectedYAxisType == AxisType.Time)
                return "Line";
            else
                return "Point";
        }

        /// <summary>
        /// Selected measurement was changed by another viewmodel.
        /// </summary>
        public void UpdateSelectedMeasurement(string measCombName)
        {
            SelectedMeasurement = ActiveMeasurements.FirstOrDefault(am => am.Measurement.CombinedName == measCombName);
            // Raised again here because the setter only raises it for a non-null selection.
            OnPropertyChanged("SelectedMeasurement");
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Tests to see if the measurement in question is already cached in memory.
        /// </summary>
        /// <param name="measurement">The measurement to test against the cache.</param>
        private bool IsMeasurementDataCached(Measurement measurement)
        {
            return false;
        }

        /// <summary>
        /// Populates tracker groups that belong to this measurement.
        /// </summary>
        private void PopulateMeasuredTrackerGroups(MeasurementViewModel measurement)
        {
            if (measurement == null)
            {
                ResultIdToNameDict = new Dictionary<Guid, string>();
                return;
            }

            // Throws if two results share an id.
            ResultIdToNameDict = measurement.Measurement.ResultsList.ToDictionary(r => r.Id, r => r.Name);
        }

        /// <summary>
        /// Calculates the graph point to draw from the sample.
        /// </summary>
        private GraphPoint CalculateGraphPoint(Sample sample, DateTime startTime, Point3D startPos, Orientation startOrient)
        {
            GraphPoint gp = new GraphPoint();

            // The Y value is worked out before the X value; both use the same relative formulas
            // for the chosen axis.
            switch (_selectedYAxisType)
            {
                case AxisType.Time:
                    // Ticks are 100 nanoseconds, so dividing by ten million gives seconds;
                    // 25,000,000 ticks after the start gives 2.5.
                    gp.Y = (sample.Time.Ticks - startTime.Ticks) / 10000000.0;
                    break;
                case AxisType.X:
                    gp.Y = sample.ThreeDPosition.X - startPos.X;
                    break;
                case AxisType.Y:
                    gp.Y = sample.ThreeDPosition.Y - startPos.Y;
                    break;
                case AxisType.Z:
                    gp.Y = sample.ThreeDPosition.Z - startPos.Z;
                    break;
                case AxisType.Rx:
                    // Angles are scaled by 57.32 to give degrees relative to the start, so 0.5
                    // gives about 28.66; with no start orientation the point is NaN.
                    gp.Y = startOrient == null ? (double.NaN) : (sample.ThreeDAngle.Rx * 57.32 - startOrient.Rx * 57.32);
                    break;
                case AxisType.Ry:
                    gp.Y = startOrient == null ? (double.NaN) : (sample.ThreeDAngle.Ry * 57.32 - startOrient.Ry * 57.32);
                    break;
                case AxisType.Rz:
                    gp.Y = startOrient == null ? (double.NaN) : (sample.ThreeDAngle.Rz * 57.32 - startOrient.Rz * 57.32);
                    break;
                default:
                    // Any axis type outside the handled cases throws, so adding an AxisType value
                    // needs a case in both switches.
                    throw new ArgumentOutOfRangeException();
            }

            switch (_selectedXAxisType)
            {
                case AxisType.Time:
                    gp.X = (sample.Time.Ticks - startTime.Ticks) / 10000000.0;
                    break;
                case AxisType.X:
                    gp.X = sample.ThreeDPosition.X - startPos.X;
                    break;
                case AxisType.Y:
                    gp.X = sample.ThreeDPosition.Y - startPos.Y;
                    break;
                case AxisType.Z:
                    gp.X = sample.ThreeDPosition.Z - startPos.Z;
                    break;
                case AxisType.Rx:
                    gp.X = startOrient == null ? (double.NaN) : (sample.ThreeDAngle.Rx * 57.32 - startOrient.Rx * 57.32);
                    break;
                case AxisType.Ry:
                    gp.X = startOrient == null ? (double.NaN) : (sample.ThreeDAngle.Ry * 57.32 - startOrient.Ry * 57.32);
                    break;
                case AxisType.Rz:
                    gp.X = startOrient == null ? (double.NaN) : (sample.ThreeDAngle.Rz * 57.32 - startOrient.Rz * 57.32);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return gp;
        }


        /// <summary>
        /// Generates graph data from the available results.
        /// </summary>
        private void GenerateGraphData()
        {
            if (SelectedMeasurement == null)
                return;

            foreach (var trackerGroupResult in SelectedMeasurement.Measurement.ResultsList)
            {
                Guid id = trackerGroupResult.Id;

                // Every result gets an entry, even one with no samples, so each tracker group id
                // is present in the graph data.
                if (GraphData.ContainsKey(id))
                {
                    if (GraphData[id] == null)
                    {
                        GraphData[id] = new Collection<GraphPoint>();
                    }
                }
                else
                {
                    GraphData.Add(id, new Collection<GraphPoint>());
                }

                if (trackerGroupResult.Results == null || trackerGroupResult.Results.Count == 0)
                    continue;

                // Results are sorted in place by time so that index zero holds the earliest
                // sample, which becomes the time origin for all points.
                trackerGroupResult.Results.Sort((c1, c2) => c1.Time.CompareTo(c2.Time));
                DateTime start = trackerGroupResult.Results[0].Time;

                for (int i = 0; i < trackerGroupResult.Results.Count; i++)
                {
                    Sample sample = trackerGroupResult.Results[i];
                    // The skip setting is added to the loop index, so with a skip of 2 only
                    // samples 0, 3, 6 and so on are drawn.
                    i += MainViewModel.Current.App.GraphSamplesSkip;

                    // Samples with position and angle all exactly zero are dropped from the graph.
                    if (sample.ThreeDPosition.X == 0.0 && sample.ThreeDPosition.Y == 0.0 && sample.ThreeDPosition.Z == 0.0
                        && sample.ThreeDAngle.Rx == 0.0 && sample.ThreeDAngle.Ry == 0.0 && sample.ThreeDAngle.Rz == 0.0
                            )
                        continue;

                    Point3D d = new Point3D();
                    Orientation ori = new Orientation();

                    // The reference position is the first sample with no NaN coordinate in the
                    // sorted list, not necessarily the sample at index zero, so every point is
                    // relative to it.
                    d = trackerGroupResult.Results.Select(x => x.ThreeDPosition).FirstOrDefault(threeD =>
                                                                                                    !double.IsNaN(threeD.X) &&
                                                                                                    !double.IsNaN(threeD.Y) &&
                                                                                                    !double.IsNaN(threeD.Z));

                    ori = trackerGroupResult.Results.Select(x => x.ThreeDAngle).FirstOrDefault(threeD =>
                                                                                                    !double.IsNaN(threeD.Rx) &&
                                                                                                    !double.IsNaN(threeD.Ry) &&
                                                                                                    !double.IsNaN(threeD.Rz));

                    GraphPoint point = CalculateGraphPoint(sample, start, d, ori);

                    GraphData[id].Add(point);
                }
            }
        }

        /// <summary>
        /// Loads the dataModels from disk for the provided measurement.
        /// </summary>
        private List<DataModel> LoadMeasurementDataModels(Measurement measurement)
        {
            if (measurement == null)
            {
                throw new ArgumentNullException("measurement", "Cannot load data models for a null measurement.");
            }

            FileManager fileManager = new FileManager();
            List<DataModel> dataModels = new List<DataModel>();

            string xmlSearchDirectory = Path.Combine(
                App.SESSIONS_PATH,
                _activeSession.Name,
                measurement.CombinedName
                );

            // Throws if the session or measurement directory does not exist.
            IEnumerable<string> xmlFiles = Directory.EnumerateFiles(xmlSearchDirectory, "*.xml");

            foreach (string file in xmlFiles)
            {
                string fileName = Path.GetFileName(file);

                // The measurement's own xml sits in the same directory, so it is skipped by name,
                // ignoring case.
                if (fileName.Equals(measurement.CombinedName + ".xml", StringComparison.OrdinalIgnoreCase))
                {
                    // The measurement xml is found along with the dataModel xmls, so skip that file.
                    continue;
                }

                string xmlFullPath = Path.Combine(xmlSearchDirectory, file);
                try
                { 
                    DataModel dataModel = fileManager.LoadFromXml<DataModel>(xmlFullPath);

                    foreach (Sample sample in dataModel.Samples)
                        sample.GenerateThreeDVals();

                    dataModels.Add(dataModel);
                }
                catch (Exception e)
                {
                    Logger.Log($"Failed to load from xml: {xmlFullPath}. ", LogType.Warning, e);
                }
            }

            return dataModels;
        }

        /// <summary>
        /// Links the dataModels loaded from disk to the measurement.
        /// </summary>
        private void LinkMeasurementToDataModels(Measurement measurement, List<DataModel> dataModels)
        {
            if (measurement == null)
            {
                throw new ArgumentNullException("measurement", "Cannot link data to a null measurement.");
            }

            foreach (TrackerGroupResult trackerGroupResult in measurement.ResultsList)
            {
                // A data model matches when its result id equals the result's id or is empty, the
                // tracker group ids match, and its sample count equals the result's sample count
                // plus missed sample count. The first match wins.
                DataModel matchingDataModel = dataModels.FirstOrDefault(dm => ((dm.ResultId == trackerGroupResult.Id || dm.ResultId == Guid.Empty) 
                        && dm.TrackerGroupId == trackerGroupResult.TrackerGroupId
                        && dm.Samples.Count() == (trackerGroupResult.SampleCount + trackerGroupResult.MissedSampleCount))
                    );

                // Results with no matching data model get an empty list, so graph generation skips
                // them rather than meeting null.
                if (matchingDataModel == null)
                {
                    trackerGroupResult.Results = new List<Sample>();
                    continue;
                }
                else
                {
                    trackerGroupResult.Results = matchingDataModel.Samples ?? new List<Sample>();
                }
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Fires when the current selected measurement in a session is changed
        /// </summary>
        public event EventHandler SelectedMeasurementChanged;

        protected virtual void OnSelectedMeasurementChanged(EventArgs e)
        {
            EventHandler handler = SelectedMeasurementChanged;
            handler?.Invoke(this, e);
        }



        #endregion
    }
}
