/*
 * Wraps one TrackerGroup model for binding: most properties read straight through to the model,
 * and setters write changes back through the model's own update methods before raising change
 * notifications. The constructor builds child view models for the group's trackers and verified
 * cones from the model and the global App lists, then computes cluster quality. Membership edits,
 * cone updates and verification results go to the model first and then to the matching view-model
 * collection or property, so both stay in step. TrackerGroup must be set before any other member
 * is used, because nearly every getter dereferences it.
 */
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using EZMetrology.MVVM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using PellaRen.Common.ViewModels.Wrappers;
using PellaRen.Common.Extensions;
using PellaRen.Common.Services;
using System.Numerics;
using System.Windows.Forms;
using System.Collections.ObjectModel;
using System.Security.Principal;
using SMR.CV;

namespace PellaRen.Common.ViewModels
{
    public class TrackerGroupViewModel : BindableBase
    {
        private TrackerGroup _trackerGroup;
        private WheelCalibVerifResultViewModel _wheelCalibVerifResult;
        private TrackerGroupResultViewModel _trackerGroupResult;
        private string _barcode;
        private DateTime _dateCreated;

        private TrackerGroupType _groupType;

        private Matrix4x4 _orientationOffset;

        private double? _maxClusterMatchQuality;
        private double? _minClusterMatchQuality;
        private double? _registeredSortQuality;

        public TrackerGroup TrackerGroup
        {
            get { return _trackerGroup; }
            set { SetValue(ref _trackerGroup, value); }
        }

        public ObservableCollection<TrackerViewModel> TrackerVMs { get; private set; }

        public ObservableCollection<VerifiedConeViewModel> VerifiedCones { get; private set; }
        public WheelCalibVerifResultViewModel WheelCalibVerifResult
        {
            get { return _wheelCalibVerifResult; }
            private set { SetValue(ref _wheelCalibVerifResult, value); }
        }
        public TrackerGroupResultViewModel TrackerGroupResult
        {
            get { return _trackerGroupResult; }
            set { SetValue(ref _trackerGroupResult, value); }
        }
        /// <summary>
        /// Cleans the typed name first, then checks it against every group name in
        /// App.TrackerGroups; an invalid name leaves the model unchanged and shows a warning.
        /// </summary>
        public string Name
        {
            get
            {
                return TrackerGroup.Name;
            }

            set
            {
                string newName = NameUtilities.CleanName(value);

                // When cleaning reduces the input to the current name, notifications are still
                // raised so bound editors re-read the stored name and drop the uncleaned text.
                if (TrackerGroup.Name == newName)
                {
                    OnPropertyChanged(nameof(Name));
                    OnPropertyChanged(nameof(TrackedObjectName));
                    return;
                }

                List<string> takenNames = PellaRen.Common.Models.App.TrackerGroups.Select(x => x.Name).ToList();
                bool valid = NameUtilities.ValidateName(takenNames, newName);

                if (valid)
                {
                    TrackerGroup.Rename(newName);
                    OnPropertyChanged(nameof(Name));
                    OnPropertyChanged(nameof(TrackedObjectName));
                }
                else
                {
                    WindowsBlurringEffects.Blurr();
                    DevExpress.Xpf.Core.DXMessageBox.Show(newName + " is an invalid name.", "Invalid Name", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    WindowsBlurringEffects.UnBlurr();
                }
            }
        }

        /// <summary>
        /// Uses the priority name stored under this group's Id when one exists, otherwise falls
        /// back to Name.
        /// </summary>
        public string TrackedObjectName
        {
            get
            {
                return PellaRen.Common.Models.TrackedObjectName.TryGetPriority(TrackerGroup.Id, out string priority)
                    ? priority
                    : Name;
            }
        }
        public string Barcode
        {
            get
            {
                return TrackerGroup.Barcode;
            }
            set
            {
                // The comparison uses the local copy, while the getter reads the model's barcode.
                if (_barcode != value)
                {
                    SetValue(ref _barcode, value);
                    TrackerGroup.UpdateBarcode(value);
                }
            }
        }
        /// <summary>
        /// Fields are not zero-padded, so month 3 and day 5 appear as 3 and 5 rather than 03 and
        /// 05.
        /// </summary>
        public String DateCreatedString
        {
            get
            {
                return DateCreated.Year + "-" + DateCreated.Month + "-" + DateCreated.Day;
            }
        }
        public DateTime DateCreated
        {
            get
            {
                return TrackerGroup.DateCreated;
            }
            set
            {
                if (_dateCreated != value)
                {
                    SetValue(ref _dateCreated, value);
                    TrackerGroup.UpdateDateCreated(value);
                }
            }
        }

        /// <summary>
        /// PosX, PosY and PosZ are the translation part of FinalTransformation.
        /// </summary>
        public double PosX
        {
            get
            {
                return TrackerGroup.FinalTransformation.Translation.X;
            }
        }

        public double PosY
        {
            get
            {
                return TrackerGroup.FinalTransformation.Translation.Y;
            }
        }

        public double PosZ
        {
            get
            {
                return TrackerGroup.FinalTransformation.Translation.Z;
            }
        }

        /// <summary>
        /// RotX, RotY and RotZ each compute the full ABC Euler decomposition on every read and keep
        /// one component.
        /// </summary>
        public double RotX
        {
            get
            {
                return TrackerGroup.FinalTransformation.GetEulerAngles(AngleConvention.ABC).X;
            }
        }

        public double RotY
        {
            get
            {
                return TrackerGroup.FinalTransformation.GetEulerAngles(AngleConvention.ABC).Y;
            }
        }
        public double RotZ
        {
            get
            {
                return TrackerGroup.FinalTransformation.GetEulerAngles(AngleConvention.ABC).Z;
            }
        }
        /// <summary>
        /// True at once for a calibrated structured group; otherwise the group needs at least one
        /// tracker and every tracker calibrated. For example, three trackers with one uncalibrated
        /// give false, and an empty list gives false.
        /// </summary>
        public bool TrackersCalibrated
        {
            get
            {
                if (TrackerGroup.StructuredTGIsCalibrated)
                    return true;
                else if (TrackerVMs == null || TrackerVMs.Count == 0)
                {
                    return false;
                }

                foreach (TrackerViewModel tracker in TrackerVMs)
                {
                    if (!tracker.IsCalibrated)
                    {
                        return false;
                    }
                }

                return true;
            }
            set
            {
            }
        }

        public string WheelProbeCalibDate
        {
            get
            {
                // DateTime.MinValue marks a group with no wheel probe calibration, and the view
                // gets null instead of a date; other dates are formatted with the current culture.
                if (TrackerGroup.WheelProbeCalibDate == DateTime.MinValue)
                {
                    return null;
                }
                return TrackerGroup.WheelProbeCalibDate.ToString();
            }
        }

        public bool WheelProbeVerified
        {
            get
            {
                // Only exactly four verified cones count as verified; three or five give false, as
                // does a null list.
                if (TrackerGroup.VerifiedCones == null || TrackerGroup.VerifiedCones.Count != 4)
                {
                    return false;
                }
                return true;
            }
        }

        public bool TrackerGroupFound
        {
            get { return TrackerGroup.TrackerGroupFound; }
        }

        public TrackerGroupType GroupType
        {
            get { return TrackerGroup.Type; }
            // There is no backing field here, so the model is written directly and the
            // notification is raised by hand.
            set
            {
                if (TrackerGroup.Type != value)
                {
                    TrackerGroup.Type = value;
                    OnPropertyChanged(nameof(GroupType));
                }
            }
        }

        public Matrix4x4 OrientationOffset
        {
            get { return TrackerGroup.OrientationOffset; }
            set
            {
                if (TrackerGroup.OrientationOffset != value)
                {
                    TrackerGroup.SetOrientationOffset(value);
                    OnPropertyChanged(nameof(OrientationOffset));
                }
            }
        }

        public double? MaxClusterMatchQuality
        {
            get { return _maxClusterMatchQuality; }
            private set { SetValue(ref _maxClusterMatchQuality, value); }
        }

        public double? MinClusterMatchQuality
        {
            get { return _minClusterMatchQuality; }
            private set { SetValue(ref _minClusterMatchQuality, value); }
        }

        public double? RegisteredSortQuality
        {
            get { return _registeredSortQuality; }
            private set { SetValue(ref _registeredSortQuality, value); }
        }

        public TrackerGroupViewModel(TrackerGroup trackerGroup)
        {
            TrackerGroup = trackerGroup;

            // This query is deferred, so it runs again on every pass of the outer loop below; it
            // reads _trackerGroup, which the line above has already set.
            IEnumerable<Tracker> trackers = PellaRen.Common.Models.App.Trackers.Where(t => _trackerGroup.ListOfTrackerID.Contains(t.Id));
            List<Tracker> trackersInGroup = new List<Tracker>();

            // Looping over the ID list keeps the tracker view models in the group's stored order.
            // A tracker is added once for each time its ID appears, and IDs with no matching
            // tracker in App.Trackers are skipped.
            foreach (var trackerID in trackerGroup.ListOfTrackerID)
            {
                foreach (var tracker in trackers)
                {
                    if (tracker.Id == trackerID)
                    {
                        trackersInGroup.Add(tracker);
                    }
                }
            }

            TrackerVMs = new ObservableCollection<TrackerViewModel>(trackersInGroup.Select(t => new TrackerViewModel(t)));

            var query = from vc in trackerGroup.VerifiedCones
                        select new VerifiedConeViewModel(vc);

            VerifiedCones = new ObservableCollection<VerifiedConeViewModel>(query);

            if(trackerGroup.WheelCalibVerifResult != null)
            {
                WheelCalibVerifResult = new WheelCalibVerifResultViewModel(trackerGroup.WheelCalibVerifResult);
            }

            // Runs last because it reads GroupType and ListOfTrackerID from the model set above.
            this.UpdateClusterQuality();
        }

        public void Delete()
        {
            // The group leaves the in-memory list before its file is deleted, so a failed file
            // delete still leaves it removed from App.TrackerGroups.
            PellaRen.Common.Models.App.TrackerGroups.Remove(TrackerGroup);
            if (!TrackerGroup.Delete())
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Failed to delete.", "Could not delete the file associated with the tracker group.");
                WindowsBlurringEffects.UnBlurr();
            }
        }

        /// <summary>
        /// Always returns true. The ID goes into the model, and the view model goes into
        /// TrackerVMs.
        /// </summary>
        public bool AddTrackerToGroup(TrackerViewModel tracker)
        {
            TrackerGroup.AddTracker(tracker.Tracker.Id);
            TrackerVMs.Add(tracker);
            // Adding a tracker can change TrackersCalibrated, for example from true to false when
            // the new tracker is uncalibrated.
            OnPropertyChanged(nameof(TrackersCalibrated));
            return true;
        }

        public void RemoveTrackerFromGroup(TrackerViewModel tracker)
        {
            var count = TrackerGroup.RemoveTracker(tracker.Tracker.Id);
            TrackerVMs.Remove(tracker);
            OnPropertyChanged(nameof(TrackersCalibrated));
        }

        public void SetVerifiedCones(IEnumerable<VerifiedConeViewModel> verifiedCones)
        {
            // The model keeps the underlying cones, and the view keeps the view models passed in.
            TrackerGroup.VerifiedCones = verifiedCones.Select(vcVM => vcVM.VerifiedCone).ToList();
            VerifiedCones = new ObservableCollection<VerifiedConeViewModel>(verifiedCones);
            // VerifiedCones has a private setter without SetValue, so the replacement collection
            // must be announced here for bindings to pick it up.
            OnPropertyChanged(nameof(VerifiedCones));
            OnPropertyChanged(nameof(WheelProbeVerified));
        }

        /// <summary>
        /// Raises notifications only; the values are recomputed from the model when the view reads
        /// them.
        /// </summary>
        public void RefreshCalibStatus()
        {
            OnPropertyChanged(nameof(TrackersCalibrated));
            OnPropertyChanged(nameof(WheelProbeCalibDate));
        }

        public void SetWheelCalibVerifResult(WheelCalibVerifResultViewModel wheelCalibVerifResultVM)
        {
            // The model is updated before the view-model property, whose setter raises the change
            // notification.
            TrackerGroup.SetWheelTrackerVerifyResults(wheelCalibVerifResultVM.WheelCalibVerifResult);
            this.WheelCalibVerifResult = wheelCalibVerifResultVM;
        }

        #region Orientation Dependent APIs

        /// <summary>
        /// Keeps only the inverse of the target's linear part. System.Numerics stores translation
        /// in M41 to M43, and those are cleared. For example, a target rotated 90 degrees about Z
        /// and moved by (10, 0, 0) gives an offset rotated -90 degrees about Z with no translation.
        /// </summary>
        public void CalculateAndSetOrientationOffSet(Matrix4x4 target)
        {
            Matrix4x4 offSet = target;
            // Invert's success flag is not checked; for a non-invertible target the result matrix
            // has NaN components.
            Matrix4x4.Invert(offSet, out offSet);

            offSet.M41 = 0;
            offSet.M42 = 0;
            offSet.M43 = 0;
            offSet.M44 = 1;

            // Assigning through the property means an unchanged offset is not written to the model
            // again.
            OrientationOffset = offSet;
        }

        public void SetUnityOrientation()
        {
            OrientationOffset = Matrix4x4.Identity;
        }

        #endregion

        private bool ValidateName(string newName)
        {
            var names = Models.App.TrackerGroups.Select(t => t.Name);
            newName = Models.NameUtilities.CleanName(newName);
            return Models.NameUtilities.ValidateName(names.ToList(), newName);
        }

        /// <summary>
        /// Only Cloud groups get quality values; every other type, including unlisted ones, clears
        /// both.
        /// </summary>
        public void UpdateClusterQuality()
        {
            switch (GroupType)
            {
                case TrackerGroupType.Reference:
                case TrackerGroupType.StructuredStarburst:
                case TrackerGroupType.FreeForm:
                case TrackerGroupType.Structured:
                default:
                    MaxClusterMatchQuality = null;
                    MinClusterMatchQuality = null;
                    break;

                case TrackerGroupType.Cloud:
                    // With no active session or acquisition there is nothing to match, so both
                    // values are cleared.
                    Acquisition activeAcquisition = Models.App.ActiveSession?.ActiveAcquisition;
                    if(activeAcquisition != null)
                    {
                        // The first tracker ID is skipped. Each remaining ID is joined with every
                        // ensemble of the active acquisition whose LinkedTrackerId equals it. For
                        // IDs [A, B, C], ensembles linked to B and C are used, and an ID with two
                        // linked ensembles contributes both. ToList keeps the join from running
                        // once for Max and again for Min.
                        IEnumerable<Ensemble> ensembles = TrackerGroup.ListOfTrackerID.Skip(1)
                            .Join(activeAcquisition.EnsembleCollection,
                            tid => tid, ens => ens.LinkedTrackerId, (tid, ens) => ens).ToList();

                        MaxClusterMatchQuality = ensembles
                            .Select(ens => ens.MatchQuality)
                            .Max();

                        MinClusterMatchQuality = ensembles
                            .Select(ens => ens.MatchQuality)
                            .Min();
                    }
                    else
                    {
                        MaxClusterMatchQuality = null;
                        MinClusterMatchQuality = null;

                    }
                    break;
            }

        }

    }
}
