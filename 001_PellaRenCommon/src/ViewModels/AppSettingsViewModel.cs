/*
 * Exposes application settings to a WPF settings view by forwarding each property to the App
 * model. Getters read App's current value, and setters pass the new value to the matching App
 * setter method and then raise a change notification. Several setters clamp their input first. The
 * exposure limits and the blob and dot scale ranges bound each other, so changing one side also
 * announces the computed bound of its partner. Changing an exposure limit pulls every camera's
 * exposure into the new range. LoadScaleSettings replays App's values through the setters,
 * SaveScaleSettings re-submits them, and SetDefaultImageSettings assigns fixed defaults and then
 * saves.
 */
using EZMetrology.MVVM;
using GalaSoft.MvvmLight.CommandWpf;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels.Enums;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace PellaRen.Common.ViewModels
{
    public class AppSettingsViewModel : BindableBase
    {
        // Default ROI width
        public const double ROI_BOX_WIDTH_DEFAULT = 12;

        /// <summary>
        /// The App model that every property reads from and writes to; the constructor is the only
        /// place shown that sets it.
        /// </summary>
        public App App { get; private set; }

        // Private properties
        private string _units;
        /// <summary>
        /// These backing fields hold the last value written through this view model and serve only
        /// as the change check in their setters, since the getters read App. Assigning a value
        /// equal to the field's current content, such as 0 before anything was set, never reaches
        /// App.
        /// </summary>
        private double _imageTol;
        private double _calibrationTolerance;
        private double _definitionTolerance;
        private double _originTolerance;
        private double _imbalanceTolerance;
        private int _predictionTimeout;
        private int _graphSamplesSkip;
        private int _failedRecTimeTolerance;
        private double _missedSamplesTolerance;
        private int _regionOfInterestTolerance;
        /// <summary>
        /// Unlike the fields above, this one is what its property's getter returns;
        /// UpdateActualNominalSortQuality fills it.
        /// </summary>
        private double _actualNominalSortQuality;

        //Scale Values//
        private const double MIN_SCALE_RANGE = 0.1;
        /// <summary>
        /// Bounds for all four blob and dot scale values. The computed partner bounds stay a
        /// further 0.1 inside these, giving 0.13 and 5.9.
        /// </summary>
        private const double MIN_SCALE_VAL = 0.03;
        private const double MAX_SCALE_VAL = 6;
        /// <summary>
        /// The two exposure limit setters keep both limits inside this range, from 0.012 up to 90.
        /// </summary>
        private const double MAX_EXPOSURE_VAL = 90;
        private const double MIN_EXPOSURE_VAL = 0.012;
        /// <summary>
        /// Floor for UncertainSortQuality: any smaller input, including zero and negatives, becomes
        /// 1.
        /// </summary>
        private const double MIN_UNCERTAIN_SQ = 1;

        // Theme observable collection
        private ObservableCollection<string> _availableThemes;
        /// <summary>
        /// The getter reads App.GetCurrentTheme() instead, so this field only records the last
        /// theme set here.
        /// </summary>
        private string _selectedTheme;

        // Public properties
        /// <summary>
        /// Supported values are "Metric" and "Imperial"
        /// </summary>
        public string Units
        {
            get { return App.Units; }
            set
            {
                // The check compares against _units, not App.Units, so repeating the value last
                // set here is ignored even if App's units changed elsewhere.
                if (_units != value)
                {
                    App.SetUnits(value);
                    SetValue(ref _units, value);
                }
            }
        }

        public ReferenceAlignmentRadioButton ReferenceAlignment
        {
            get { return App.ReferenceAlignmentConvention; }
            set
            {
                if (App.ReferenceAlignmentConvention != value)
                {
                    App.SetReferenceAlignmentConvention(value);
                    OnPropertyChanged("ReferenceAlignment");
                }
            }
        }

        public LightConditionTypes LightCondition
        {
            get { return App.LightCondition; }
            set
            {
                if (App.LightCondition != value)
                {
                    App.SetLightCondition(value);
                    OnPropertyChanged("LightCondition");
                    // A new light condition also re-submits all scale settings to App, after the
                    // notification has gone out.
                    SaveScaleSettings();
                }
            }
        }

        public double ImageTolerance
        {
            get { return App.ImageTol; }
            set
            {
                if (_imageTol != value)
                {
                    App.SetImageTolerance(value);
                    SetValue(ref _imageTol, value, true);
                }
            }
        }

        public double CalibrationTolerance
        {
            get { return App.CalibTol; }
            set
            {
                if (_calibrationTolerance != value)
                {
                    App.SetCalibrationTolerance(value);
                    SetValue(ref _calibrationTolerance, value, true);
                }
            }
        }

        public double DefinitionTolerance
        {
            get { return App.DefTol; }
            set
            {
                if (_definitionTolerance != value)
                {
                    App.SetDefinitionTolerance(value);
                    SetValue(ref _definitionTolerance, value, true);
                }
            }
        }

        public double OriginTolerance
        {
            get { return App.OriginTol; }
            set
            {
                if (_originTolerance != value)
                {
                    App.SetOriginTolerance(value);
                    SetValue(ref _originTolerance, value);
                }
            }
        }

        public double ImbalanceTolerance
        {
            get { return App.ImbalanceTol; }
            set
            {
                if (_imbalanceTolerance != value)
                {
                    App.SetImbalanceTolerance(value);
                    SetValue(ref _imbalanceTolerance, value);
                }
            }
        }

        public int PredictionTimeout
        {
            get { return App.PredictionTimeout; }
            set
            {
                if (_predictionTimeout != value)
                {
                    App.SetPredictionTimeout(value);
                    SetValue(ref _predictionTimeout, value);
                }
            }
        }

        public int GraphSamplesSkip
        {
            get { return App.GraphSamplesSkip; }
            set
            {
                if (_graphSamplesSkip != value)
                {
                    // Clamps to 0..100, so 150 is stored as 100 and -5 as 0. The change check
                    // compares the unclamped input, so entering 150 again while 100 is stored
                    // still runs this branch and rewrites 100.
                    int tempGraphSampleSkip = value;
                    if (value < 0) { tempGraphSampleSkip = 0; }
                    if (value > 100) { tempGraphSampleSkip = 100; }
                    App.SetGraphSampleSkip(tempGraphSampleSkip);
                    SetValue(ref _graphSamplesSkip, tempGraphSampleSkip);
                }
            }
        }

        public int FailedRecTimeTolerance
        {
            get { return App.FailedRecTimeTolerance; }
            set
            {
                if (_failedRecTimeTolerance != value)
                {
                    // Clamps to 0..3600; for example, 5000 becomes 3600, and both App and the
                    // backing field receive the clamped value.
                    int tempFailedRecTime = value;
                    if (value < 0) { tempFailedRecTime = 0; }
                    if (value > 3600) { tempFailedRecTime = 3600; }
                    App.SetFailedRecTimeTol(tempFailedRecTime);
                    SetValue(ref _failedRecTimeTolerance, tempFailedRecTime);
                }
            }
        }

        public double MissedSamplesTolerance
        {
            get { return App.MissedSamplesTolerance; }
            set
            {
                if (_missedSamplesTolerance != value)
                {
                    // Clamps to 0..100, so an input of 120.5 is stored as 100.
                    double tempTolerance = value;
                    if (tempTolerance < 0) { tempTolerance = 0; }
                    if (tempTolerance > 100) { tempTolerance = 100; }
                    App.SetMissedSamplesTolerance(tempTolerance);
                    SetValue(ref _missedSamplesTolerance, tempTolerance);
                }
            }
        }

        public bool SequenceControl
        {
            get { return App.SequenceControl; }
            set
            {
                if (App.SequenceControl != value)
                {
                    App.UseSequenceControl(value);
                    OnPropertyChanged("SequenceControl");
                }
            }
        }

        public bool AutoMoveToNextTest
        {
            get { return App.AutoMoveToNextTest ; }
            set
            {
                if (App.AutoMoveToNextTest != value)
                {
                    App.SetAutoMoveToNextTest(value);
                    OnPropertyChanged("AutoMoveToNextTest");
                }
            }
        }

        public bool AutoSaveImages
        {
            get { return App.SaveImagesAuto ; }
            set
            {
                if (App.SaveImagesAuto != value)
                {
                    App.AutoSaveImages(value);
                    OnPropertyChanged("AutoSaveImages");
                }
            }
        }

        public bool CombineCameraUnits
        {
            get { return App.MultiCameraAlignment; }
            set
            {
                if (App.MultiCameraAlignment != value)
                {
                    App.SetMultiCameraAlignment(value);
                    OnPropertyChanged("CombineCameraUnits");
                }
            }
        }

        public bool OfflineModeEnabled
        {
            get { return App.OfflineModeEnabled; }
            set
            {
                if(App.OfflineModeEnabled != value)
                {
                    App.SetOfflineMode(value);
                    OnPropertyChanged("OfflineModeEnabled");
                }
            }
        }

        public bool IsFreezeEnabled
        {
            get { return App.IsFreezeEnabled; }
            set
            {
                if(App.IsFreezeEnabled != value)
                {
                    App.SetAllowFreeze(value);
                    // Disabling freeze also clears the three freeze sub-flags. The chained
                    // assignment runs their setters right to left, threshold then region then
                    // exposure, and each writes App and raises its own notification. Enabling
                    // freeze leaves the sub-flags as they were.
                    if(value == false)
                    {
                        IsFreezeExposureSet = IsFreezeRegionSet = IsFreezeThresholdSet = false;
                    }
                    OnPropertyChanged("IsFreezeEnabled");
                }
            }
        }

        public bool IsFreezeExposureSet
        {
            get {return App.IsFreezeExposureSet; }
            set
            {
                if(App.IsFreezeExposureSet != value)
                {
                    App.SetFreezeExposure(value);
                    OnPropertyChanged("IsFreezeExposureSet");
                }
            }
        }

        public bool IsFreezeRegionSet
        {
            get { return App.IsFreezeRegionSet; }
            set
            {
                if(App.IsFreezeRegionSet != value)
                {
                    App.SetFreezeRegionOfInterest(value);
                    OnPropertyChanged("IsFreezeRegionSet");
                }
            }
        }

        public bool IsFreezeThresholdSet
        {
            get { return App.IsFreezeThresholdSet; }
            set
            {
                if(App.IsFreezeThresholdSet != value)
                {
                    App.SetFreezeThreshold(value);
                    OnPropertyChanged("IsFreezeThresholdSet");
                }
            }
        }

        public double UpperExposureLimit
        {
            get { return App.UpperExposureLimit; }
            set 
            { 
                // The result lies between the current lower limit and 90. With a lower limit of 1,
                // an input of 0.5 becomes 1 and 120 becomes 90.
                double newUpperLimit = Math.Max(value, LowerExposureLimit); //Prevent the user from setting a lower upper limit than the lower limit
                newUpperLimit = Math.Min(newUpperLimit, MAX_EXPOSURE_VAL); //Prevent the user from setting a upper limit over the max
                if(App.UpperExposureLimit != newUpperLimit)
                {
                    App.SetUpperExposureLimit(newUpperLimit);
                    // Runs after App holds the new limit, because the clamp reads both limits back
                    // from App through the getters.
                    ClampCameraExposuresToLimits();
                    OnPropertyChanged("UpperExposureLimit");
                }
            }
        }

        public double LowerExposureLimit
        {
            get { return App.LowerExposureLimit; }
            set 
            { 
                // The result lies between 0.012 and the current upper limit. The floor is applied
                // last, so it wins if the upper limit is below 0.012.
                double newLowerLimit = Math.Min(value, UpperExposureLimit); //Prevent the user from setting a higher lower limit than the upper limit
                newLowerLimit = Math.Max(newLowerLimit, MIN_EXPOSURE_VAL); //Prevent the user from setting a lower limit under the min
                if(App.LowerExposureLimit != newLowerLimit)
                {
                    App.SetLowerExposureLimit(newLowerLimit);
                    ClampCameraExposuresToLimits();
                    OnPropertyChanged("LowerExposureLimit");
                }
            }
        }

        public int RegionOfInterestTolerance
        {
            get { return App.RoiTol; }
            set
            {
                if(_regionOfInterestTolerance != value)
                {
                    App.SetRegionOfInterestTolerance(value);
                    SetValue(ref _regionOfInterestTolerance, value, true);
                }
            }
        }

        public double MinBlobScale
        {
            get { return App.MinBlobScale; }
            set 
            { 
                // The ceiling comes from MinBlobScaleMaximum. With MaxBlobScale at 4, an input of
                // 5 becomes 3.9 and an input of 0.01 becomes 0.03.
                double newMinBlobScale = Math.Min(value, MinBlobScaleMaximum); //Prevent the user from setting a minimum higher than the max threshold
                newMinBlobScale = Math.Max(newMinBlobScale, MIN_SCALE_VAL); //Prevent the user from entering negative numbers
                if(App.MinBlobScale != newMinBlobScale)
                {
                    App.SetMinBlobScale(newMinBlobScale);
                    OnPropertyChanged("MinBlobScale");
                    // MaxBlobScaleMinimum is computed from MinBlobScale, so its bound is announced
                    // whenever the minimum moves.
                    OnPropertyChanged("MaxBlobScaleMinimum");
                }
            }
        }

        public double MaxBlobScale
        {
            get { return App.MaxBlobScale; }
            set
            { 
                // The floor comes from MaxBlobScaleMinimum. With MinBlobScale at 0.2, an input of
                // 0.25 becomes 0.3, and any input above 6 becomes 6.
                double newMaxBlobScale = Math.Max(value, MaxBlobScaleMinimum); //Prevent the user from setting a maximum lower than the min threshold
                newMaxBlobScale = Math.Min(newMaxBlobScale, MAX_SCALE_VAL); //Prevent the user from entering higher values
                if(App.MaxBlobScale != newMaxBlobScale)
                {
                    App.SetMaxBlobScale(newMaxBlobScale);
                    OnPropertyChanged("MaxBlobScale");
                    OnPropertyChanged("MinBlobScaleMaximum");
                }
            }
        }

        public double MinDotScale
        {
            get { return App.MinDotScale; }
            set 
            { 
                // Same scheme as MinBlobScale, bounded by MinDotScaleMaximum and floored at 0.03.
                double newMinDotScale = Math.Min(value, MinDotScaleMaximum); //Prevent the user from setting a minimum higher than the max threshold
                newMinDotScale = Math.Max(newMinDotScale, MIN_SCALE_VAL); //Prevent the user from entering negative numbers
                if(App.MinDotScale != newMinDotScale)
                {
                    App.SetMinDotScale(newMinDotScale);
                    OnPropertyChanged("MinDotScale");
                    OnPropertyChanged("MaxDotScaleMinimum");
                }
            }
        }

        public double MaxDotScale
        {
            get { return App.MaxDotScale; }
            set
            { 
                // Same scheme as MaxBlobScale, bounded below by MaxDotScaleMinimum and capped at
                // 6.
                double newMaxDotScale = Math.Max(value, MaxDotScaleMinimum); //Prevent the user from setting a maximum lower than the min threshold
                newMaxDotScale = Math.Min(newMaxDotScale, MAX_SCALE_VAL); //Prevent the user from entering higher values
                if(App.MaxDotScale != newMaxDotScale)
                {
                    App.SetMaxDotScale(newMaxDotScale);
                    OnPropertyChanged("MaxDotScale");
                    OnPropertyChanged("MinDotScaleMaximum");
                }
            }
        }

        public int ROIPaddingHeight
        {
            get { return App.ROIPaddingHeight; }
            set
            {
                // There is no change check or clamping, so every assignment is written to App and
                // announced, even an unchanged value.
                App.SetROIPaddingHeight(value);
                OnPropertyChanged("ROIPaddingHeight");
            }
        }

        public int ROIPaddingWidth
        {
            get { return App.ROIPaddingWidth; }
            set
            {
                App.SetROIPaddingWidth(value);
                OnPropertyChanged("ROIPaddingWidth");
            }
        }

        public double NominalSortQuality
        {
            get { return App.NominalSortQuality; }
            set
            {
                // Every assignment also recomputes ActualNominalSortQuality from the value read
                // back from App, keeping it at the nominal value divided by 100.
                App.SetNominalSortQuality(value);
                OnPropertyChanged("NominalSortQuality");
                UpdateActualNominalSortQuality(NominalSortQuality);
            }
        }

        public double ActualNominalSortQuality
        {
            get { return _actualNominalSortQuality; }
            set
            {
                // The value is kept here for the getter and also copied to
                // App.ActualNominalSortQuality.
                SetValue(ref _actualNominalSortQuality, value);
                App.ActualNominalSortQuality = value;
            }
        }

        public double UncertainSortQuality
        {
            get { return App.UncertainSortQuality; }
            set
            { 
                // For example, an input of 0.5 is raised to 1.
                double newUncertainSortQuality = Math.Max(value, MIN_UNCERTAIN_SQ); //Prevent the user from entering negative numbers
                if(App.UncertainSortQuality != newUncertainSortQuality)
                {
                    App.SetUncertainSortQuality(newUncertainSortQuality);
                    OnPropertyChanged("UncertainSortQuality");
                }
            }
        }

        public double MinBlobScaleMaximum
        {
            // Highest allowed MinBlobScale: 0.1 below MaxBlobScale but never above 5.9. With
            // MaxBlobScale at 6 it is 5.9; with 4 it is 3.9.
            get { return MaxBlobScale - MIN_SCALE_RANGE < (MAX_SCALE_VAL - 0.1) ? MaxBlobScale - MIN_SCALE_RANGE : MAX_SCALE_VAL - 0.1; }
        }

        public double MaxBlobScaleMinimum
        {
            // Lowest allowed MaxBlobScale: 0.1 above MinBlobScale but never below 0.13. With
            // MinBlobScale at 0.03 it is 0.13; with 0.2 it is 0.3.
            get { return MinBlobScale + MIN_SCALE_RANGE > (MIN_SCALE_VAL + 0.1) ? MinBlobScale + MIN_SCALE_RANGE : MIN_SCALE_VAL + 0.1; }
        }

        public double MinDotScaleMaximum
        {
            // Same bounds as the blob pair, applied to the dot scale values.
            get { return MaxDotScale - MIN_SCALE_RANGE < (MAX_SCALE_VAL - 0.1) ? MaxDotScale - MIN_SCALE_RANGE : MAX_SCALE_VAL - 0.1; }
        }

        public double MaxDotScaleMinimum
        {
            get { return MinDotScale + MIN_SCALE_RANGE > (MIN_SCALE_VAL + 0.1) ? MinDotScale + MIN_SCALE_RANGE : MIN_SCALE_VAL + 0.1; }
        }

        public ObservableCollection<string> AvailableThemes
        {
            get { return _availableThemes; }
            set { SetValue(ref _availableThemes, value); }
        }

        public string SelectedTheme
        {
            get { return App.GetCurrentTheme(); }
            set
            {
                App.SetSelectedTheme(value);
                SetValue(ref _selectedTheme, value);
            }
        }

        /// <summary>
        /// Replays App's stored values through this view model's setters, so clamping, change
        /// checks and notifications all apply. Setters that compare with App see no change and stay
        /// silent unless clamping alters the value. Setters with local checks or none write App
        /// again and notify; in particular, NominalSortQuality recomputes ActualNominalSortQuality
        /// here. Minimums run before maximums, and the upper exposure limit before the lower, so
        /// each is clamped against its partner's current value.
        /// </summary>
        public void LoadScaleSettings()
        {
            MinBlobScale = App.MinBlobScale;
            MaxBlobScale = App.MaxBlobScale;
            MinDotScale = App.MinDotScale;
            MaxDotScale = App.MaxDotScale;
            UpperExposureLimit = App.UpperExposureLimit;
            LowerExposureLimit = App.LowerExposureLimit;
            LightCondition = App.LightCondition;
            RegionOfInterestTolerance = App.RoiTol;
            ROIPaddingHeight = App.ROIPaddingHeight;
            ROIPaddingWidth = App.ROIPaddingWidth;
            NominalSortQuality = App.NominalSortQuality;
            UncertainSortQuality = App.UncertainSortQuality;
        }

        /// <summary>
        /// Set camera exposures to the new limits if they fall outside of them
        /// </summary>
        private void ClampCameraExposuresToLimits()
        {
            // The hardware interface comes from the App type itself, not from the instance in the
            // App property.
            var _hi = Models.App.HardwareInterface;

            //Check each camera
            for (int iCam = 0; iCam < _hi.Cameras.Length; iCam++)
            {
                var cam = iCam;
                var camSettings = _hi.Cameras[iCam];
                // Only cameras outside the range are written. With an upper limit of 90, an
                // exposure of 100 is set to 90, while an exposure already in range is left
                // untouched.
                double newExposure = camSettings.ExposureTime;

                //If the camera's exposure exceeds the lower or upper limit, set it to the boundary
                if (newExposure < LowerExposureLimit)
                {
                    newExposure = LowerExposureLimit;
                    _hi.SetCamExposure(cam, (float)newExposure);
                }
                else if (newExposure > UpperExposureLimit)
                {
                    newExposure = UpperExposureLimit;
                    _hi.SetCamExposure(cam, (float)newExposure);
                }
            }
        }

        public RelayCommand SetDefaultCommand
        {
            // Each read creates a new RelayCommand wrapping SetDefaultImageSettings.
            get { return new RelayCommand(SetDefaultImageSettings); }
        }

        /// <summary>
        /// Re-submits the scale, padding, exposure, light, ROI tolerance and sort quality values to
        /// App's setter methods. Because the getters read App, App receives its own current values.
        /// PredictionTimeout and the freeze flags are not in this set.
        /// </summary>
        public void SaveScaleSettings()
        {
            App.SetMinBlobScale(MinBlobScale);
            App.SetMaxBlobScale(MaxBlobScale);
            App.SetMinDotScale(MinDotScale);
            App.SetMaxDotScale(MaxDotScale);
            App.SetROIPaddingHeight(ROIPaddingHeight);
            App.SetROIPaddingWidth(ROIPaddingWidth);
            App.SetUpperExposureLimit(UpperExposureLimit);
            App.SetLowerExposureLimit(LowerExposureLimit);
            App.SetLightCondition(LightCondition);
            App.SetRegionOfInterestTolerance(RegionOfInterestTolerance);
            App.SetNominalSortQuality(NominalSortQuality);
            App.SetUncertainSortQuality(UncertainSortQuality);
        }

        /// <summary>
        /// Defaults go through the setters, so clamping applies in the order written. MinBlobScale
        /// is set while the old MaxBlobScale still applies: with an old maximum of 0.25 it becomes
        /// 0.15 rather than 0.2, and only then does MaxBlobScale become 4. A changed LightCondition
        /// already saves once, and the final call saves again.
        /// </summary>
        public void SetDefaultImageSettings()
        {
            MinBlobScale = 0.2;
            MinDotScale = 0.2;
            MaxBlobScale = 4;
            MaxDotScale = 3;
            PredictionTimeout = 5;
            UpperExposureLimit = 90;
            LowerExposureLimit = 0.012;
            LightCondition = LightConditionTypes.DC;
            // This also sets ActualNominalSortQuality to 9.999.
            NominalSortQuality = 999.9;
            UncertainSortQuality = 1.1;

            //Saving scale settings
            SaveScaleSettings();
        }

        public void UpdateActualNominalSortQuality(double sortQuality)
        {
            // For example, 999.9 gives 9.999 and 50 gives 0.5.
            ActualNominalSortQuality = sortQuality / 100;
        }

        public AppSettingsViewModel(App app)
        {
            // Only App and the theme list are set here. The themes are copied into a new
            // ObservableCollection from the Themes list of the App type.
            App = app;

            // Initialize properties
            AvailableThemes = new ObservableCollection<string>(Models.App.Themes);
        }
    }
}
