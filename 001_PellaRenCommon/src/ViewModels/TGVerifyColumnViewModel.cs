/*
 * Backs one column of a tracker group verification view. It wraps a TrackerGroupDefinition model
 * in a TGDefinitionViewModel, fills the header, location text, offsets and choice lists, and
 * writes user selections back to the wrapped definition. The user picks directions for X and Y.
 * Each pick is checked by UniqueAxisCheck, then CalculateZAxisBasedOnSelected stores sign factors
 * in shared private properties, and SetZ derives Z from the unused axis family and those factors.
 * A DefinitionChanged subscription clears the stored errors and saves the session whenever the
 * underlying model reports a change.
 */
using DevExpress.Mvvm.Native;
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PellaRen.Common.ViewModels
{
    public class TGVerifyColumnViewModel : BindableBase
    {
        #region Members

        private TGDefinitionViewModel _trackerGroupDefinition;
        private AppSettingsViewModel _appSettings;
        private List<string> _activeLocations;
        private bool _isSelected;
        private string _headerText;
        private TrackerGroupType _trackerGroupType;
        private TrackerGroupAlignmentOptionType _selectedTrackerGroupAlign;
        private ObservableCollection<TrackerViewModel> _availableMasterReferenceTrackers;
        private TrackerViewModel _selectedMasterReference;
        private ObservableCollection<TrackerAxisRotations> _availableRotations;
        private TrackerAxisRotations _selectedXPos;
        private TrackerAxisRotations _selectedYPos;
        private TrackerAxisRotations _selectedZPos;
        private double _definitionOffsX;
        private double _definitionOffsY;
        private double _definitionOffsZ;
        /// <summary>
        /// Set false when X and Y share an axis family, and true once SetZ has derived Z from a
        /// valid pair.
        /// </summary>
        private bool _orientationIsValid;

        #endregion Members

        #region Properties

        public TGDefinitionViewModel TrackerGroupDefinition
        {
            get => _trackerGroupDefinition;
            set
            {
                // Same instance: nothing to swap, so the existing subscription is left as it is.
                if (ReferenceEquals(TrackerGroupDefinition, value))
                    return;

                // Detaches from the old model while the field still refers to it; after SetValue
                // the old reference is gone and its handler could not be removed.
                UnsubscribeFromTrackerGroupDefinition();

                SetValue(ref _trackerGroupDefinition, value, nameof(TrackerGroupDefinition));

                // Attaches to the new model; a null value leaves nothing subscribed.
                SubscribeToTrackerGroupDefinition();
            }
        }

        public AppSettingsViewModel AppSettings
        {
            get => _appSettings;
            set => SetValue(ref _appSettings, value, nameof(AppSettings));
        }

        public string ActiveLocations
        {
            // The list is joined with ", " but split on "," only. For example, "A,B" from the
            // constructor reads back as "A, B", and setting "A, B" stores "A" and " B". A null
            // value throws on Split.
            get => string.Join(", ", _activeLocations);
            set => SetValue(ref _activeLocations, value.Split(',').ToList(), nameof(ActiveLocations));
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises PropertyChanged only when the value actually changes.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public string HeaderText
        {
            get => _headerText;
            set => SetValue(ref _headerText, value, nameof(HeaderText));
        }

        public TrackerGroupType TrackerGroupType
        {
            get => _trackerGroupType;
            set => SetValue(ref _trackerGroupType, value, nameof(TrackerGroupType));
        }

        public TrackerGroupAlignmentOptionType SelectedTrackerGroupAlign
        {
            get => _selectedTrackerGroupAlign;
            set => SetValue(ref _selectedTrackerGroupAlign, value, nameof(SelectedTrackerGroupAlign));
        }

        public ObservableCollection<TrackerViewModel> AvailableMasterReferenceTrackers
        {
            get => _availableMasterReferenceTrackers;
            set => SetValue(ref _availableMasterReferenceTrackers, value, nameof(AvailableMasterReferenceTrackers));
        }

        public TrackerViewModel SelectedMasterReference
        {
            get => _selectedMasterReference;
            set
            {
                if (_selectedMasterReference != value)
                {
                    // Writes the tracker Id into the definition before storing the selection, so
                    // TrackerGroupDefinition must already be set. A null selection clears this
                    // column's choice but leaves the definition's stored Id as it was.
                    if (value != null)
                        TrackerGroupDefinition.MasterReferenceTrackerID = value.Tracker.Id;
                    SetValue(ref _selectedMasterReference, value, nameof(SelectedMasterReference));
                }
            }
        }

        public ObservableCollection<TrackerAxisRotations> AvailableRotations
        {
            get => _availableRotations;
            set => SetValue(ref _availableRotations, value, nameof(AvailableRotations));
        }

        public TrackerAxisRotations SelectedXPos
        {
            get => _selectedXPos;
            set
            {
                // UniqueAxisCheck is false when X and Y lie on the same axis in either sign, for
                // example X = XNeg with Y = XPos. The choice is kept for display but marked
                // invalid, and neither Z nor the definition is updated.
                if (!UniqueAxisCheck(value, SelectedYPos))
                {
                    OrientationValid = false;

                    SetValue(ref _selectedXPos, value, nameof(SelectedXPos));
                    // Factors are still recorded, so a later valid Y pick has current X factors to
                    // multiply with.
                    CalculateZAxisBasedOnSelected(TrackerAxisRotations.XPos, value);
                }
                else
                {
                    // Factors must be in place before SetZ multiplies them. This branch of the
                    // calculation reads only SelectedYPos, so the old X still held in the field
                    // does not matter.
                    CalculateZAxisBasedOnSelected(TrackerAxisRotations.XPos, value);

                    SetValue(ref _selectedXPos, value, nameof(SelectedXPos));
                    SetZ();
                    // Only a valid X reaches the definition.
                    TrackerGroupDefinition.XPosOrientation = value;
                }
            }
        }

        public TrackerAxisRotations SelectedYPos
        {
            get => _selectedYPos;
            set
            {
                // Mirrors the X setter: a Y on the same axis family as X is shown but marked
                // invalid and not written to the definition.
                if (!UniqueAxisCheck(value, SelectedXPos))
                {
                    OrientationValid = false;

                    SetValue(ref _selectedYPos, value, nameof(SelectedYPos));
                    CalculateZAxisBasedOnSelected(TrackerAxisRotations.YPos, value);
                }
                else
                {
                    // The Y branch of the calculation reads SelectedXPos, which is already stored.
                    CalculateZAxisBasedOnSelected(TrackerAxisRotations.YPos, value);
                    SetValue(ref _selectedYPos, value, nameof(SelectedYPos));
                    SetZ();
                    TrackerGroupDefinition.YPosOrientation = value;
                }
            }
        }

        public TrackerAxisRotations SelectedZPos
        {
            get => _selectedZPos;
            set
            {
                // Written straight through with no uniqueness check. SetZ and the constructor both
                // assign Z through here.
                SetValue(ref _selectedZPos, value, nameof(SelectedZPos));
                TrackerGroupDefinition.ZPosOrientation = value;
            }
        }

        public double DefinitionOffsX
        {
            get => _definitionOffsX;
            set => SetValue(ref _definitionOffsX, value, nameof(DefinitionOffsX));
        }

        public double DefinitionOffsY
        {
            get => _definitionOffsY;
            set => SetValue(ref _definitionOffsY, value, nameof(DefinitionOffsY));
        }

        public double DefinitionOffsZ
        {
            get => _definitionOffsZ;
            set => SetValue(ref _definitionOffsZ, value, nameof(DefinitionOffsZ));
        }

        /// <summary>
        /// Each factor is +1 or -1 once its branch in CalculateZAxisBasedOnSelected has run, and 0
        /// before that. SetZBasedOnSign multiplies all five. BaseFactor is shared and overwritten
        /// by whichever axis was set last.
        /// </summary>
        private int ChangeFactorX { get; set; }
        private int SignFactorX { get; set; }
        private int BaseFactor { get; set; }
        private int ChangeFactorY { get; set; }
        private int SignFactorY { get; set; }

        public bool OrientationValid
        {
            get => _orientationIsValid;
            set => SetValue(ref _orientationIsValid, value, nameof(OrientationValid));
        }

        /// <summary>
        /// Each read builds a new command that forwards the chosen type to
        /// TrackerGroupAlignChanged.
        /// </summary>
        public RelayCommand<TrackerGroupAlignmentOptionType> TGConfigReferenceChanged
        {
            get
            {
                return new RelayCommand<TrackerGroupAlignmentOptionType>((type) => TrackerGroupAlignChanged(type));
            }
        }

        public RelayCommand VerifyImbalanceCommand { get; set; }

        #endregion Properties

        #region Constructors

        public TGVerifyColumnViewModel(TrackerGroupDefinition trackerGroupDefinition, IEnumerable<string> locations, RelayCommand verifyImbalance)
        {
            // The header defaults to the name of the group whose Id matches the definition's
            // TrackerGroupId. A successful TryGetPriority below replaces it.
            TrackerGroup tg = App.TrackerGroups.FirstOrDefault(group => group.Id == trackerGroupDefinition.TrackerGroupId);
            VerifyImbalanceCommand = verifyImbalance;
            if (tg != null)
            {
                HeaderText = tg.Name;
                TrackerGroupType = tg.Type;
            }
            string result;
            if (TrackedObjectName.TryGetPriority(trackerGroupDefinition, out result))
            {
                HeaderText = result;
            }
            AppSettings = new AppSettingsViewModel(MainViewModel.Current.App);
            // Must be assigned before the Selected* setters below, because they write into it.
            TrackerGroupDefinition = new TGDefinitionViewModel(trackerGroupDefinition);
            ActiveLocations = string.Join(",", locations);
            DefinitionOffsX = trackerGroupDefinition.DefinitionOffset.X;
            DefinitionOffsY = trackerGroupDefinition.DefinitionOffset.Y;
            DefinitionOffsZ = trackerGroupDefinition.DefinitionOffset.Z;
            // Every enum value is offered for both X and Y; invalid pairs are caught by
            // UniqueAxisCheck rather than filtered out here.
            AvailableRotations = Enum.GetValues(typeof(TrackerAxisRotations)).Cast<TrackerAxisRotations>().ToObservableCollection();
            // Trackers with Uses1Nom are left out of the master reference candidates.
            AvailableMasterReferenceTrackers = new ObservableCollection<TrackerViewModel>(
                App.Trackers.Where(x => !x.Uses1Nom).Select(x => new TrackerViewModel(x)).ToList()
                );
            SelectedTrackerGroupAlign = TrackerGroupDefinition.AlignmentOptionType;
            // Replaying the stored X and Y through the setters rebuilds the sign factors. When X
            // is set first, the Y factors are still 0, so the product is 0 and SetZ picks the
            // negative axis.
            SelectedXPos = TrackerGroupDefinition.XPosOrientation;
            SelectedYPos = TrackerGroupDefinition.YPosOrientation;
            // The stored Z is assigned last and overrides whatever SetZ derived from the replayed
            // X and Y.
            SelectedZPos = TrackerGroupDefinition.ZPosOrientation;
            // Null when no candidate's Id matches MasterReferenceTrackerGroupID; the setter then
            // leaves the definition unchanged.
            SelectedMasterReference = AvailableMasterReferenceTrackers.FirstOrDefault(x => x.Tracker.Id == trackerGroupDefinition.MasterReferenceTrackerGroupID);
        }

        #endregion Constructors

        #region Methods

        public void TrackerGroupAlignChanged(TrackerGroupAlignmentOptionType type)
        {
            SelectedTrackerGroupAlign = type;
            // Updating both the selection and the definition keeps the column and the model in
            // step.
            TrackerGroupDefinition.AlignmentOptionType = type;
        }

        public void ApplyOffsetChanges()
        {
            // Offset edits stay in this view model until this call passes them on.
            TrackerGroupDefinition.ApplyOffsetChanges(DefinitionOffsX, DefinitionOffsY, DefinitionOffsZ);
        }

        public void ApplyCoordChanges()
        {
            TrackerGroupDefinition.ApplyCoordChanges();
        }

        public void ApplyOrientationAndOffSetChanges()
        {
            TrackerGroupDefinition.ApplyOrientationAndOffsetChanges(SelectedXPos, SelectedYPos, SelectedZPos);
        }

        public void ApplyMasterRefChanges()
        {
            // With no master reference chosen there is nothing to apply.
            if (SelectedMasterReference == null)
                return;
            TrackerGroupDefinition.ApplyMasterReferenceTrackerGroupChange(SelectedMasterReference.Tracker);
        }
        public void UnsubscribeAllEventListeners()
        {
            TrackerGroupDefinition.UnsubscribeAllEventListeners();
        }

        public void InvalidateFinalDefinitionIfDefinitionChanged(object sender, EventArgs e)
        {
            // Only changes raised by the wrapped model itself clear the errors; other senders are
            // ignored.
            if (sender is TrackerGroupDefinition tg && ReferenceEquals(tg, TrackerGroupDefinition.TrackerGroupDefinition))
            {
                // Invalidate existing definition errors
                TrackerGroupDefinition.ImageError = 0;
                // Zero is the value that the sequence completeness check treats as not yet
                // measured.
                TrackerGroupDefinition.CalibrationError = 0;
                TrackerGroupDefinition.DefinitionError = 0;

                // Saving at once persists the cleared errors.
                App.ActiveSession.Save();
            }
        }

        private void SubscribeToTrackerGroupDefinition()
        {
            // Removing the handler first means repeated calls leave exactly one handler attached.
            UnsubscribeFromTrackerGroupDefinition();

            if (!(TrackerGroupDefinition is null))
            {
                TrackerGroupDefinition.TrackerGroupDefinition.DefinitionChanged += InvalidateFinalDefinitionIfDefinitionChanged;
            }
        }

        private void UnsubscribeFromTrackerGroupDefinition()
        {
            if (!(TrackerGroupDefinition is null))
            {
                TrackerGroupDefinition.TrackerGroupDefinition.DefinitionChanged -= InvalidateFinalDefinitionIfDefinitionChanged;
            }
        }

        #region Orientation Handling

        /// <summary>
        /// Records sign factors for the axis just chosen. The origin tells whether X or Y was set,
        /// and userSet is its new direction. Only the factors of that origin, plus BaseFactor, are
        /// overwritten.
        /// </summary>
        private void CalculateZAxisBasedOnSelected(TrackerAxisRotations origin, TrackerAxisRotations userSet)
        {
            switch (origin)
            {
                case TrackerAxisRotations.XPos:
                    if (userSet == TrackerAxisRotations.YPos || userSet == TrackerAxisRotations.YNeg)
                    {
                        // BaseFactor -1 marks a swap, where X now lies along Y while Y lies along
                        // X, which flips Z.
                        if (SelectedYPos == TrackerAxisRotations.XPos || SelectedYPos == TrackerAxisRotations.XNeg)
                            BaseFactor = -1;
                        else
                            BaseFactor = 1;
                    }
                    else
                    {
                        BaseFactor = 1;
                    }

                    // ChangeFactorX is +1 when X stays on its own axis and -1 when it moves to
                    // another.
                    if (userSet == TrackerAxisRotations.XPos ||
                        userSet == TrackerAxisRotations.XNeg)
                        ChangeFactorX = 1;
                    else
                        ChangeFactorX = -1;

                    // SignFactorX is +1 for any positive direction and -1 for any negative one.
                    if (
                        userSet == TrackerAxisRotations.YPos ||
                        userSet == TrackerAxisRotations.ZPos ||
                        userSet == TrackerAxisRotations.XPos)
                        SignFactorX = 1;
                    else
                        SignFactorX = -1;

                    break;

                case TrackerAxisRotations.YPos:
                    if (userSet == TrackerAxisRotations.XPos || userSet == TrackerAxisRotations.XNeg)
                    {
                        // Mirrors the X case: Y moved onto X while X lies along Y gives BaseFactor
                        // -1.
                        if (SelectedXPos == TrackerAxisRotations.YPos || SelectedXPos == TrackerAxisRotations.YNeg)
                            BaseFactor = -1;
                        else
                            BaseFactor = 1;
                    }
                    else
                    {
                        BaseFactor = 1;
                    }

                    if (userSet == TrackerAxisRotations.YPos ||
                        userSet == TrackerAxisRotations.YNeg)
                        ChangeFactorY = 1;
                    else
                        ChangeFactorY = -1;

                    if (
                        userSet == TrackerAxisRotations.XPos ||
                        userSet == TrackerAxisRotations.YPos ||
                        userSet == TrackerAxisRotations.ZPos)
                        SignFactorY = 1;
                    else
                        SignFactorY = -1;
                    break;
            }
        }

        /// <summary>
        /// Z takes the axis family that neither X nor Y uses, checked in the order X, Y, Z. For
        /// example, X = ZPos and Y = YNeg leave X unused, so Z becomes XPos or XNeg.
        /// </summary>
        private void SetZ()
        {
            bool hasZAxis = false;
            bool hasYAxis = false;
            bool hasXAxis = false;

            if ((SelectedXPos == TrackerAxisRotations.XPos || SelectedXPos == TrackerAxisRotations.XNeg) ||
                (SelectedYPos == TrackerAxisRotations.XPos || SelectedYPos == TrackerAxisRotations.XNeg))
            {
                hasXAxis = true;
            }

            if ((SelectedXPos == TrackerAxisRotations.YPos || SelectedXPos == TrackerAxisRotations.YNeg) ||
                (SelectedYPos == TrackerAxisRotations.YPos || SelectedYPos == TrackerAxisRotations.YNeg))
            {
                hasYAxis = true;
            }

            if ((SelectedXPos == TrackerAxisRotations.ZPos || SelectedXPos == TrackerAxisRotations.ZNeg) ||
                (SelectedYPos == TrackerAxisRotations.ZPos || SelectedYPos == TrackerAxisRotations.ZNeg))
            {
                hasZAxis = true;
            }

            if (!hasXAxis)
            {
                SetZBasedOnSign(TrackerAxisRotations.XPos, TrackerAxisRotations.XNeg);
            }
            else if (!hasYAxis)
            {
                SetZBasedOnSign(TrackerAxisRotations.YPos, TrackerAxisRotations.YNeg);
            }
            else
            {
                SetZBasedOnSign(TrackerAxisRotations.ZPos, TrackerAxisRotations.ZNeg);
            }

            // Reached only from the valid branches of the X and Y setters.
            OrientationValid = true;
        }

        private void SetZBasedOnSign(TrackerAxisRotations axisPos, TrackerAxisRotations axisNeg)
        {
            // For example, X = XPos and Y = YPos give 1·1·1·1·1 = 1, so Z = ZPos. Setting X to
            // YPos while Y is XPos gives BaseFactor -1, ChangeFactorX -1, SignFactorX 1,
            // ChangeFactorY -1 and SignFactorY 1. The product is -1, so Z = ZNeg.
            var signCalc = BaseFactor * ChangeFactorX * SignFactorX * ChangeFactorY * SignFactorY;

            if (signCalc > 0)
                SelectedZPos = axisPos;
            else
                SelectedZPos = axisNeg;
        }

        /// <summary>
        /// Returns true when the two directions lie on different axes, and false when they share
        /// one in either sign. A value outside the six listed cases returns true.
        /// </summary>
        private bool UniqueAxisCheck(TrackerAxisRotations userSet, TrackerAxisRotations Other)
        {
            bool same = true;
            switch (userSet)
            {
                case TrackerAxisRotations.XPos:
                case TrackerAxisRotations.XNeg:
                    if ((Other == TrackerAxisRotations.XNeg || Other == TrackerAxisRotations.XPos))
                        same = false;
                    break;

                case TrackerAxisRotations.YPos:
                case TrackerAxisRotations.YNeg:
                    if ((Other == TrackerAxisRotations.YPos || Other == TrackerAxisRotations.YNeg))
                        same = false;
                    break;

                case TrackerAxisRotations.ZPos:
                case TrackerAxisRotations.ZNeg:
                    if ((Other == TrackerAxisRotations.ZPos || Other == TrackerAxisRotations.ZNeg))
                        same = false;
                    break;
            }
            return same;
        }

        #endregion Orientation Handling

        #endregion Methods
    }
}
