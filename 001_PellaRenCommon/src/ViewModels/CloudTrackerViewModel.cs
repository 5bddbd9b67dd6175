/*
 * Wraps one TrackerGroup model for binding: most getters read straight from the model, and setters
 * forward changes to model methods before raising notifications. The constructor picks the cloud
 * tracker and the center-point tracker from App.Trackers by id and target count. Setting a
 * center-point tracker also adds its coordinates to matching tracker-group definitions in every
 * session in App.Sessions and saves each changed session. CloudTrackerChanged is raised with a
 * null sender after tracker or count changes, and TrackerGroup must be set before any other member
 * is used.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Extensions;
using PellaRen.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SMR.CV;
using System.Windows;
using DevExpress.Xpf.Core;

namespace PellaRen.Common.ViewModels
{
    //VM for callout puck in Hardware Setup.
    public class CloudTrackerViewModel : BindableBase
    {
        /// <summary>
        /// Every model-backed getter dereferences this field, so it must be non-null before the
        /// view binds.
        /// </summary>
        private TrackerGroup _trackerGroup;
        private TrackerViewModel _centerPointTracker;
        private TrackerViewModel _cloudTracker;
        private string _name;
        private string _barcode;
        /// <summary>
        /// Setters compare against these fields, which start at their defaults rather than the
        /// model's values, while the getters read the model.
        /// </summary>
        private DateTime _dateCreated;

        private int _numberOfCloudTrackers;

        #region Properties

        public TrackerGroup TrackerGroup
        {
            get { return _trackerGroup; }
            set { SetValue(ref _trackerGroup, value); }
        }

        public TrackerViewModel CenterPointTracker
        {
            get { return _centerPointTracker; }
            set
            {
                // Null is ignored here, so the center tracker cannot be cleared this way;
                // SetSelectedCenterToNull does that.
                if (_centerPointTracker != value && value != null)
                {
                    // The first assignment adds the tracker id to the group; later ones swap the
                    // old id for the new one.
                    if (_centerPointTracker == null)
                        TrackerGroup.AddCenterPointTracker(value.Tracker.Id);
                    else
                        TrackerGroup.ReplaceCenterPointTracker(_centerPointTracker.Tracker.Id, value.Tracker.Id);

                    // The field is updated before the session loop because the loop reads the new
                    // tracker id through _centerPointTracker.
                    SetValue(ref _centerPointTracker, value);

                    // Notify Session of definition key change      
                    foreach (var sess in App.Sessions)
                    {
                        foreach (var td in sess.TGDefinitions)
                        {
                            // Only definitions belonging to this tracker group that do not hold
                            // the center tracker yet are updated, so rebuilding this view model
                            // adds nothing.
                            if (td.TrackerGroupId == TrackerGroup.Id && !td.LinkedDefinitionCoords.Any(c => c.TrackerId == _centerPointTracker.Tracker.Id))
                            {
                                // Each matching definition gets both a reference coord and a
                                // definition coord, and its session is saved once per such
                                // definition.
                                td.AddReferenceCoord(_centerPointTracker.Tracker.Id);
                                td.AddDefinitionCoord(_centerPointTracker.Tracker.Id);
                                sess.Save();
                            }
                        }
                    }
                    // Raised only when the center tracker actually changed.
                    InvokeCloudTrackerChanged(null); // for proper GUI display of TG definitions
                }
            }
        }

        public TrackerViewModel CloudTracker
        {
            get { return _cloudTracker; }
            set
            {
                // The group takes the new id through SetCloudTracker, with no separate replace
                // step as for the center tracker.
                if (_cloudTracker != value && value != null)
                {
                    TrackerGroup.SetCloudTracker(value.Tracker.Id);
                    SetValue(ref _cloudTracker, value);

                }
                // This sits outside the check, so the event fires even for an unchanged or null
                // value.
                InvokeCloudTrackerChanged(null); // for proper GUI display of TG definitions
            }
        }

        public string Name
        {
            get { return TrackerGroup.Name; }
            set
            {
                // The name is cleaned before the comparison, so input that differs only in what
                // CleanName strips counts as unchanged.
                string name = NameUtilities.CleanName(value);

                // Ignore changes that don't change the name.
                if (TrackerGroup.Name == name)
                {
                    // Raising the notification lets the bound text fall back to the stored,
                    // cleaned name.
                    OnPropertyChanged("Name");
                    return;
                }

                List<string> otherNames = App.TrackerGroups.Select(x => x.Name).ToList();

                // Ignore valid names.
                bool validName = NameUtilities.ValidateName(otherNames, name);
                if (validName)
                {
                    TrackerGroup.Rename(name);
                    // Only the local field is set; the getter keeps reading the renamed model.
                    SetValue(ref _name, name);
                }
                else
                {
                    // On an invalid name the model is left as it was and no property change is
                    // raised.
                    DXMessageBox.Show(
                        text: $"{name} is an invalid name.",
                        caption: "Invalid Name",
                        button: MessageBoxButton.OK,
                        icon: MessageBoxImage.Warning);
                }
            }
        }
        public string Barcode
        {
            get { return TrackerGroup.Barcode; }
            set
            {
                if (_barcode != value)
                {
                    SetValue(ref _barcode, value);
                    TrackerGroup.UpdateBarcode(value);
                }
            }
        }
        public string DateCreatedString
        {
            get
            {
                // Parts are not zero-padded, so March 5 gives month "3" and day "5" rather than
                // "03" and "05".
                return DateCreated.Year.ToString() + "-" + DateCreated.Month.ToString() + "-" + DateCreated.Day.ToString();
            }
        }
        public DateTime DateCreated
        {
            get { return TrackerGroup.DateCreated; }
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
        /// The pose getters read FinalTransformation on every access and raise no notifications of
        /// their own.
        /// </summary>
        public double PosX
        {
            get => TrackerGroup.FinalTransformation.Translation.X;
        }
        public double PosY
        {
            get => TrackerGroup.FinalTransformation.Translation.Y;
        }
        public double PosZ
        {
            get => TrackerGroup.FinalTransformation.Translation.Z;
        }
        public double RotX
        {
            // Each rotation getter recomputes the Euler angles with the extrinsic XYZ convention
            // and keeps one component.
            get { return TrackerGroup.FinalTransformation.GetEulerAngles(AngleConvention.Extrinsic_XYZ).X; }
        }
        public double RotY
        {
            get { return TrackerGroup.FinalTransformation.GetEulerAngles(AngleConvention.Extrinsic_XYZ).Y; }
        }
        public double RotZ
        {
            get { return TrackerGroup.FinalTransformation.GetEulerAngles(AngleConvention.Extrinsic_XYZ).Z; }
        }
        public bool TrackerGroupFound
        {
            get => TrackerGroup.TrackerGroupFound;
        }
        public int NumberOfCloudTrackers
        {
            get { return TrackerGroup.NumberOfCloudTrackers; }

            set
            {
                // This compares against the model's count, not against _numberOfCloudTrackers.
                if (TrackerGroup.NumberOfCloudTrackers != value)
                {
                    TrackerGroup.SetNumberOfCloudTrackers(value);
                    SetValue(ref _numberOfCloudTrackers, value);
                    InvokeCloudTrackerChanged(null); // for proper GUI display of TG definitions
                    OnPropertyChanged("NumberOfCloudTrackers");
                }
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudTrackerViewModel"/> class.
        /// </summary>
        public CloudTrackerViewModel(TrackerGroup trackerGroup)
        {
            // Assigned first, since the query and the property setters below all dereference the
            // group.
            TrackerGroup = trackerGroup;

            // The query is lazy, so App.Trackers is filtered again by each Any and FirstOrDefault
            // below.
            IEnumerable<Tracker> tgTrackers = App.Trackers.Where(t => _trackerGroup.ListOfTrackerID.Contains(t.Id) || t.Id == _trackerGroup.CloudTrackerTemplateID);

            // Going through the setter calls SetCloudTracker with the group's own template id and
            // raises CloudTrackerChanged.
            if (tgTrackers.Any(tr => tr.Id == TrackerGroup.CloudTrackerTemplateID))
                CloudTracker = new TrackerViewModel(tgTrackers.FirstOrDefault(tr => tr.Id == TrackerGroup.CloudTrackerTemplateID));

            // The center tracker is the first one with more than four targets that does not use
            // Uses1Nom; because the field is still null, the setter calls AddCenterPointTracker
            // and walks the session definitions.
            if (tgTrackers.Any(tr => tr.Targets > 4 && !tr.Uses1Nom))
                CenterPointTracker = new TrackerViewModel(tgTrackers.FirstOrDefault(tr => tr.Targets != 1 && tr.Targets > 4 && !tr.Uses1Nom));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Deletes the tracker group.
        /// </summary>
        public void Delete()
        {
            // The group leaves App.TrackerGroups before its file is deleted; if the delete fails,
            // it stays out of the list and only a message is shown.
            App.TrackerGroups.Remove(TrackerGroup);
            if (!TrackerGroup.Delete())
            {
                MainViewModel.ShowMessage($"Failed to delete.", $"Could not delete the file associated with the tracker group.");
            }
        }

        /// <summary>
        /// A utility method that verifies the name of the tracker group.
        /// </summary>
        /// <param name="newName">The new name.</param>
        /// <returns></returns>
        private bool ValidateName(string newName)
        {
            // Applies the same cleaning and uniqueness check as the Name setter, but without
            // renaming anything.
            IEnumerable<string> otherNames = App.TrackerGroups.Select(t => t.Name);
            newName = NameUtilities.CleanName(newName);

            return NameUtilities.ValidateName(otherNames.ToList(), newName);
        }
        #endregion

        public void SetSelectedCenterToNull()
        {
            // Clears the field directly, with no session definitions changed and no
            // CloudTrackerChanged raised.
            TrackerGroup.SetCenterTrackerToNull();
            _centerPointTracker = null;
            OnPropertyChanged("CenterPointTracker");
        }

        #region Events

        public event EventHandler CloudTrackerChanged;
        private void InvokeCloudTrackerChanged(EventArgs e)
        {
            // Handlers get a null sender and null args, so they cannot tell which instance raised
            // the event.
            CloudTrackerChanged?.Invoke(null, e);
        }

        #endregion
    }
}
