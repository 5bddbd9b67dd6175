/*
 * Wraps a tracker group definition model for binding. Most setters write through to the model with
 * its Set... methods, raise change notifications and then persist the whole active session with
 * App.ActiveSession.Save(). Getters for IDs, orientations, offsets, lug count and bolt pattern
 * read straight from the model. Changing the lug count or bolt pattern, or either of the model's
 * FinalDefinitionChanged and ErrorChanged events firing, clears the wheel alignment result, and
 * that clearing also saves. The constructor wraps the model's results and linked coordinates and
 * then subscribes all listeners, which both coordinate collections must exist for.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace PellaRen.Common.ViewModels
{
    public class TGDefinitionViewModel : BindableBase
    {
        #region Public Member Declarations
        /// <summary>
        /// Event handlers attach to whichever instance is held when SubscribeAllEventListeners
        /// runs, and detach from whichever is held when UnsubscribeAllEventListeners runs. Call
        /// UnsubscribeAllEventListeners before replacing this model, or the old instance keeps
        /// invoking this view model's handler.
        /// </summary>
        public TrackerGroupDefinition TrackerGroupDefinition { get; set; } // Used to hold the real underlying model
        public WheelAlignmentResults WheelAlignmentResult
        {
            get => _wheelAlignmentResult;
            set
            {
                // SetValue stores the value and notifies first. The model is updated next, then
                // WheelAlignmentVerified is re-notified because it is derived from this property.
                // Every invalidation elsewhere assigns null through here, so each one also saves
                // the session.
                SetValue(ref _wheelAlignmentResult, value);
                TrackerGroupDefinition.SetWheelAlignmentResults(_wheelAlignmentResult);
                OnPropertyChanged("WheelAlignmentVerified");
                App.ActiveSession.Save();
            }
        }
        public WheelAlignmentResults WheelAlignmentResultsTemp
        {
            get => _wheelAlignmentResultsTemp;
            set
            {
                SetValue(ref _wheelAlignmentResultsTemp, value);
                // The model receives the temporary result, but nothing is saved here. It is
                // persisted only when some later Save runs.
                TrackerGroupDefinition.SetWheelAlignmentResultsTemp(_wheelAlignmentResultsTemp);
            }
        }
        public TrackerGroupVerifyResults TrackerGroupVerifyResult
        {
            get => _trackerGroupVerifyResult;
            set
            {
                SetValue(ref _trackerGroupVerifyResult, value);
                App.ActiveSession.Save();
            }
        }
        /// <summary>
        /// Only replacing the whole collection saves. Adding or removing items in the current
        /// collection never reaches this setter.
        /// </summary>
        public ObservableCollection<TrackerNoiseResults> TrackerGroupNoiseResult
        {
            get => _trackerGroupNoiseResults;
            set
            {
                SetValue(ref _trackerGroupNoiseResults, value);
                App.ActiveSession.Save();
            }
        }
        public ObservableCollection<TrackerCoordinateViewModel> ReferenceCoords
        {
            get => _referenceCoords;
            set
            {
                // The outgoing wrappers are detached before the swap so they stop listening. The
                // incoming ones are not subscribed here: callers run SubscribeAllEventListeners
                // after assigning, as the constructor and ResetRefOffsAndCoords do.
                if (_referenceCoords != null)
                {
                    foreach (TrackerCoordinateViewModel c in _referenceCoords)
                        c.UnsubscribePropChangedListener();
                }
                SetValue(ref _referenceCoords, value);
            }
        }
        public ObservableCollection<TrackerCoordinateViewModel> DefinitionCoords
        {
            get => _definitionCoords;
            set
            {
                if (_definitionCoords != null)
                {
                    foreach (TrackerCoordinateViewModel c in _definitionCoords)
                        c.UnsubscribePropChangedListener();
                }
                SetValue(ref _definitionCoords, value);
            }
        }
        public Guid MasterReferenceTrackerID
        {
            get => TrackerGroupDefinition.MasterReferenceTrackerGroupID;
            set
            {
                // The comparison is against the model, so assigning the current ID does nothing
                // and does not save. The alignment type, orientation and definition offset setters
                // below follow the same pattern.
                if (TrackerGroupDefinition.MasterReferenceTrackerGroupID != value)
                {
                    TrackerGroupDefinition.SetMasterReferenceTrackerGroupID(value);
                    SetValue(ref masterReferenceTrackerID, value);
                    App.ActiveSession.Save();
                }
            }
        }
        public TrackerGroupAlignmentOptionType AlignmentOptionType
        {
            get => TrackerGroupDefinition.AlignmentType;
            set
            {
                if (TrackerGroupDefinition.AlignmentType != value)
                {
                    TrackerGroupDefinition.SetAlignmentType(value);
                    SetValue(ref _alignmentOptionType, value);
                    App.ActiveSession.Save();
                }
            }
        }
        public TrackerAxisRotations XPosOrientation
        {
            get => TrackerGroupDefinition.SelectedXAxis;
            set
            {
                if (TrackerGroupDefinition.SelectedXAxis != value)
                {
                    TrackerGroupDefinition.SetSelectedXAxis(value);
                    SetValue(ref _xPosOrientation, value);
                    App.ActiveSession.Save();
                }
            }
        }
        public TrackerAxisRotations YPosOrientation
        {
            get => TrackerGroupDefinition.SelectedYAxis;
            set
            {
                if (TrackerGroupDefinition.SelectedYAxis != value)
                {
                    TrackerGroupDefinition.SetSelectedYAxis(value);
                    SetValue(ref _yPosOrientation, value);
                    App.ActiveSession.Save();
                }
            }
        }
        public TrackerAxisRotations ZPosOrientation
        {
            get => TrackerGroupDefinition.SelectedZAxis;
            set
            {
                if (TrackerGroupDefinition.SelectedZAxis != value)
                {
                    TrackerGroupDefinition.SetSelectedZAxis(value);
                    SetValue(ref _zPosOrientation, value);
                    App.ActiveSession.Save();
                }
            }
        }
        public double DefinitionOffsX
        {
            get => TrackerGroupDefinition.DefinitionOffset.X;
            set
            {
                // Exact double comparison: for example, 1.0 then 1.0 again skips the save, while
                // 1.0 then 1.0000001 writes and saves.
                if (TrackerGroupDefinition.DefinitionOffset.X != value)
                {
                    TrackerGroupDefinition.SetDefinitionOffsetX(value);
                    SetValue(ref _definitionOffsX, value);
                    App.ActiveSession.Save();
                }
            }
        }
        public double DefinitionOffsY
        {
            get => TrackerGroupDefinition.DefinitionOffset.Y;
            set
            {
                if (TrackerGroupDefinition.DefinitionOffset.Y != value)
                {
                    TrackerGroupDefinition.SetDefinitionOffsetY(value);
                    SetValue(ref _definitionOffsY, value);
                    App.ActiveSession.Save();
                }
            }
        }
        public double DefinitionOffsZ
        {
            get => TrackerGroupDefinition.DefinitionOffset.Z;
            set
            {
                if (TrackerGroupDefinition.DefinitionOffset.Z != value)
                {
                    TrackerGroupDefinition.SetDefinitionOffsetZ(value);
                    SetValue(ref _definitionOffsZ, value);
                    App.ActiveSession.Save();
                }
            }
        }
        public double ReferenceOffsX
        {
            get => TrackerGroupDefinition.ReferenceOffset.X;
            set
            {
                // Among the three reference offset setters, only this one skips unchanged values.
                // It also stores and notifies before updating the model, the reverse of the
                // definition offsets.
                if (TrackerGroupDefinition.ReferenceOffset.X != value)
                {
                    SetValue(ref _referenceOffsX, value);
                    TrackerGroupDefinition.SetReferenceOffsetX(value);
                    App.ActiveSession.Save();
                }
            }
        }
        public double ReferenceOffsY
        {
            get => TrackerGroupDefinition.ReferenceOffset.Y;
            set
            {
                // There is no equality check, so every assignment saves the session, even one that
                // repeats the current value.
                SetValue(ref _referenceOffsY, value);
                TrackerGroupDefinition.SetReferenceOffsetY(value);
                App.ActiveSession.Save();
            }
        }
        public double ReferenceOffsZ
        {
            get => TrackerGroupDefinition.ReferenceOffset.Z;
            set
            {
                SetValue(ref _referenceOffsZ, value);
                TrackerGroupDefinition.SetReferenceOffsetZ(value);
                App.ActiveSession.Save();
            }
        }
        /// <summary>
        /// A plain field rather than a property, so assigning it raises no change notification.
        /// </summary>
        public double RefTrackerError;
        public double ImageError
        {
            get => TrackerGroupDefinition.ImageError;
            set
            {
                // The model is updated without saving. PassImage is re-notified because it is
                // computed from this error.
                TrackerGroupDefinition.SetImageError(value);
                OnPropertyChanged("ImageError");
                OnPropertyChanged("PassImage");
            }
        }
        public bool PassImage
        {
            get
            {
                // The value fails when it is above the tolerance or exactly zero. For example,
                // with ImageTol 0.05: 0.03 and 0.05 pass, 0.06 fails and 0 fails. The tolerance is
                // read from MainViewModel.Current.App on every read, so changing it alone does not
                // re-notify this property.
                if (TrackerGroupDefinition.ImageError > MainViewModel.Current.App.ImageTol || TrackerGroupDefinition.ImageError == 0)
                    return false;
                else
                    return true;
            }
        }
        public double CalibrationError
        {
            get => TrackerGroupDefinition.CalibrationError;
            set
            {
                TrackerGroupDefinition.SetCalibrationError(value);
                OnPropertyChanged("CalibrationError");
                OnPropertyChanged("PassCalib");
            }
        }
        public bool PassCalib
        {
            get
            {
                // Same rule as PassImage with CalibTol: greater than the tolerance or exactly 0
                // fails, and anything else, including equality with the tolerance, passes.
                if (TrackerGroupDefinition.CalibrationError > MainViewModel.Current.App.CalibTol
                    || TrackerGroupDefinition.CalibrationError == 0)
                    return false;
                else
                    return true;
            }
        }
        public double DefinitionError
        {
            get => TrackerGroupDefinition.DefinitionError;
            set
            {
                TrackerGroupDefinition.SetDefinitionError(value);
                OnPropertyChanged("DefinitionError");
                OnPropertyChanged("PassDef");
            }
        }
        public bool PassDef
        {
            get
            {
                // Same rule with DefTol. A definition error still at 0 reports as failing.
                if (TrackerGroupDefinition.DefinitionError > MainViewModel.Current.App.DefTol ||
                    TrackerGroupDefinition.DefinitionError == 0)
                    return false;
                else
                    return true;
            }
        }
        /// <summary>
        /// The comparison uses the model value, so assigning the current value does nothing. Any change discards the
        /// wheel alignment result, which in turn saves, and then this setter saves again.
        /// </summary>
        public int NumberOfLugnuts
        {
            get => TrackerGroupDefinition.NumberOfLugnuts;
            set
            {
                if (TrackerGroupDefinition.NumberOfLugnuts != value)
                {
                    // The backing field is notified before the model changes. HasValidLugNumber is
                    // then re-notified because it reads this property.
                    SetValue(ref _numberOfLugNuts, value);
                    TrackerGroupDefinition.SetNumberOfLugNuts(value);
                    OnPropertyChanged("HasValidLugNumber");
                    WheelAlignmentResult = null; // Reset wheel alignment results if lug numbers changed
                    App.ActiveSession.Save();
                }
            }
        }
        public double BoltPattern
        {
            get => TrackerGroupDefinition.BoltPattern;
            set
            {
                // Like NumberOfLugnuts, a real change clears the wheel alignment result, which
                // saves, and then saves a second time on its own.
                if (TrackerGroupDefinition.BoltPattern != value)
                {
                    SetValue(ref _boltPattern, value);
                    TrackerGroupDefinition.SetBoltPattern(value);
                    OnPropertyChanged("HasValidBoltPattern");
                    WheelAlignmentResult = null; // Reset wheel alignment results if bolt pattern changed
                    App.ActiveSession.Save();
                }
            }
        }
        /// <summary>
        /// Strictly positive: a bolt pattern of 0 or any negative value is invalid.
        /// </summary>
        public bool HasValidBoltPattern => BoltPattern > 0;
        public bool HasValidLugNumber => NumberOfLugnuts > 0;
        /// <summary>
        /// Read live from App.Current, with no change notification raised from this class.
        /// </summary>
        public bool ShouldBeSequenceControlled => App.Current.SequenceControl;
        /// <summary>
        /// Needs both a result and its Shims. A result whose Shims is null counts as unverified.
        /// </summary>
        public bool WheelAlignmentVerified => WheelAlignmentResult != null && WheelAlignmentResult.Shims != null;
        #endregion

        #region Private Member Declarations
        private WheelAlignmentResults _wheelAlignmentResult;
        private WheelAlignmentResults _wheelAlignmentResultsTemp;
        private TrackerGroupVerifyResults _trackerGroupVerifyResult;
        private ObservableCollection<TrackerNoiseResults> _trackerGroupNoiseResults;
        private ObservableCollection<TrackerCoordinateViewModel> _referenceCoords;
        private ObservableCollection<TrackerCoordinateViewModel> _definitionCoords;
        /// <summary>
        /// These backing fields are written only through SetValue so notifications fire. The
        /// matching getters read the model, never these fields.
        /// </summary>
        private Guid masterReferenceTrackerID;
        private TrackerGroupAlignmentOptionType _alignmentOptionType;
        private TrackerAxisRotations _xPosOrientation;
        private TrackerAxisRotations _yPosOrientation;
        private TrackerAxisRotations _zPosOrientation;
        private double _definitionOffsX;
        private double _definitionOffsY;
        private double _definitionOffsZ;
        private double _referenceOffsX;
        private double _referenceOffsY;
        private double _referenceOffsZ;
        private int _numberOfLugNuts;
        private double _boltPattern;
        #endregion

        #region Constructors

        public TGDefinitionViewModel(TrackerGroupDefinition tgDefinition)
        {
            // The model must be assigned first, because the WheelAlignmentResult setter on the
            // next line calls into it.
            TrackerGroupDefinition = tgDefinition;
            // This and the next assignment each run a setter that saves, so App.ActiveSession must
            // already exist when constructing.
            WheelAlignmentResult = tgDefinition.WheelAlignmentResults;
            TrackerGroupVerifyResult = tgDefinition.TrackerGroupVerifyResults;
            // Select is deferred. The ObservableCollection constructors below enumerate it once,
            // creating one wrapper per linked coordinate.
            IEnumerable<TrackerCoordinateViewModel> defCoords = tgDefinition.LinkedDefinitionCoords.Select(ldc => new TrackerCoordinateViewModel(ldc));
            IEnumerable<TrackerCoordinateViewModel> refCoords = tgDefinition.LinkedReferenceCoords.Select(ldc => new TrackerCoordinateViewModel(ldc));
            DefinitionCoords = new ObservableCollection<TrackerCoordinateViewModel>(defCoords);
            ReferenceCoords = new ObservableCollection<TrackerCoordinateViewModel>(refCoords);
            // Noise results always start empty; they are not loaded from the model.
            TrackerGroupNoiseResult = new ObservableCollection<TrackerNoiseResults>();
            // Must come after both coordinate collections are set, because subscribing first
            // unsubscribes and iterates both of them.
            SubscribeAllEventListeners();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Both coordinate collections must be non-null, since foreach over null throws. Removing a
        /// model event handler that was never added is a no-op in C#.
        /// </summary>
        public void UnsubscribeAllEventListeners()
        {
            foreach (TrackerCoordinateViewModel tcvm in DefinitionCoords)
            {
                tcvm.UnsubscribePropChangedListener();
            }
            foreach (TrackerCoordinateViewModel tcvm in ReferenceCoords)
            {
                tcvm.UnsubscribePropChangedListener();
            }

            TrackerGroupDefinition.FinalDefinitionChanged -= InvalidateWheelAlignmentIfDefinitionChanged;
            TrackerGroupDefinition.ErrorChanged -= InvalidateWheelAlignmentIfDefinitionChanged;
        }
        public void SubscribeAllEventListeners()
        {
            // Unsubscribing first means a repeated call leaves exactly one handler per model event
            // instead of stacking duplicates.
            UnsubscribeAllEventListeners();
            foreach (TrackerCoordinateViewModel tcvm in DefinitionCoords)
            {
                tcvm.SubscribePropChangedListener();
            }
            foreach (TrackerCoordinateViewModel tcvm in ReferenceCoords)
            {
                tcvm.SubscribePropChangedListener();
            }

            // Both events route to the same handler, which clears the wheel alignment result and
            // saves.
            TrackerGroupDefinition.FinalDefinitionChanged += InvalidateWheelAlignmentIfDefinitionChanged;
            TrackerGroupDefinition.ErrorChanged += InvalidateWheelAlignmentIfDefinitionChanged;
        }
        public void ResetRefOffsAndCoords()
        {
            // Sets the offset on the model directly, bypassing the per-axis setters. Nothing in
            // this method saves the session.
            TrackerGroupDefinition.ReferenceOffset = new Point3D(0.0, 0.0, 0.0);
            TrackerGroupDefinition.ResetAllReferenceCoords();
            // The setter detaches the old wrappers, and the next call subscribes the freshly built
            // ones.
            ReferenceCoords = new ObservableCollection<TrackerCoordinateViewModel>(TrackerGroupDefinition.LinkedReferenceCoords.Select(lrc => new TrackerCoordinateViewModel(lrc)));
            SubscribeAllEventListeners();
            // The reference offset getters read the model, so these notifications make bound views
            // show the zeroed values.
            OnPropertyChanged("ReferenceOffsX");
            OnPropertyChanged("ReferenceOffsY");
            OnPropertyChanged("ReferenceOffsZ");
        }
        public void CalculateDefCoordUsingRef(TakeMeasurementResult result, Guid refTrackerID, Tracker singleTracker = null)
        {
            // The model computes the definition coordinates from the measurement, then the flag is
            // cleared. No save or notification happens here.
            TrackerGroupDefinition.CalculateDefCoordUsingRef(result, refTrackerID, singleTracker);
            TrackerGroupDefinition.DefCoordComputedFromOffsets = false;
        }
        public void ComputeDefCoordFromOffs()
        {
            TrackerGroupDefinition.ComputeDefCoordFromOffs();
            // The collection instance and its wrappers are not rebuilt. Only a change notification
            // for DefinitionCoords is raised.
            OnPropertyChanged("DefinitionCoords");
        }
        public void ApplyOffsetChanges(double x, double y, double z)
        {
            // Each setter saves separately when its axis changes, so this makes up to three saves.
            // Unchanged axes are skipped.
            DefinitionOffsX = x;
            DefinitionOffsY = y;
            DefinitionOffsZ = z;
        }
        public void ApplyCoordChanges()
        {
            // Forwards to every definition coordinate wrapper; reference coordinates are left
            // untouched.
            foreach (var c in DefinitionCoords)
            {
                c.ApplyCoordChanges();
            }
        }
        public void ApplyOrientationAndOffsetChanges(TrackerAxisRotations xAxis, TrackerAxisRotations yAxis, TrackerAxisRotations zAxis)
        {
            // Only the three orientations are applied; offsets are not touched. Each changed axis
            // saves on its own.
            XPosOrientation = xAxis;
            YPosOrientation = yAxis;
            ZPosOrientation = zAxis;
        }
        /// <summary>
        /// The change goes through the property setter, which updates the model, notifies and
        /// saves when the ID differs.
        /// </summary>
        public void ApplyMasterReferenceTrackerGroupChange(Tracker master)
        {
            MasterReferenceTrackerID = master.Id;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Because the assignment goes through the property, every firing notifies
        /// WheelAlignmentVerified and saves, even when the result is already null.
        /// </summary>
        private void InvalidateWheelAlignmentIfDefinitionChanged(object sender, EventArgs e)
        {
            // Reset wheel alignment results if the tracker def changed for this tracker def vm
            WheelAlignmentResult = null;
        }
        #endregion
    }
}
