using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using EZMetrology.MVVM;

using PellaRen.Common.Models;
using SMR.CV;
using Point3D = SMR.CV.Point3D;
using System.Windows.Controls;
using DevExpress.Xpf.Core;

namespace PellaRen.Common.ViewModels
{
    public class TrackerViewModel : BindableBase
    {
        #region fields

        private Tracker _tracker;

        private double _nominalDotDistance;
        private int _dotDiameter;
        private double _nominalRatio;
        private double _nominalContour;
        private int _targets;
        private int _nominalWidth;
        private int _nominalHeight;

        private bool _isCalibrated;
        private DateTime _calibrationDate;
        private double _calibrationError;
        private bool _isVerified;
        private Point3D _verifyPosition;
        private TrackerCalibType _trackerCalibType;

        #endregion

        #region properties

        public Tracker Tracker { get { return _tracker; } }

        /// <summary>
        /// Name of the tracker.
        /// </summary>
        public string Name
        {
            get
            {
                return _tracker.Name;
            }
            set
            {
                //clean the name (removes the "[1]" auto naming)
                string trackerName = NameUtilities.CleanName(value);

                //check for change
                if (_tracker.Name == trackerName)
                {
                    //tell the view the property has changes
                    OnPropertyChanged("Name");
                    return;
                }

                //get list of all other tracker names
                List<string> trackerNames = Models.App.Trackers.Select(x => x.Name).ToList();

                //check if new name is valid
                bool updateValue = NameUtilities.ValidateName(trackerNames, trackerName);

                // On rejection the tracker keeps its name and no change is raised.
                if (updateValue)
                {
                    //update name in the location data
                    _tracker.Rename(trackerName);

                    //tell the view the property has changed
                    OnPropertyChanged("Name");
                }
                else
                {
                    //show error
                    DXMessageBox.Show(trackerName + " is an invalid name.", "Invalid Name",
                       MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Nominal distance between dot centers as found on manufacturer specifications.
        /// </summary>
        public double NominalDotDistance
        {
            get { return _tracker.NominalStep; }
            set
            {
                //ensure the value is not negative
                Double tempValue = Math.Max(value, 0);
                // This compares against the cached field, which starts at 0 and is set only by
                // this setter, while the getter reads the tracker. So the first assignment of 0 is
                // skipped even if the tracker holds another value.
                if (_nominalDotDistance != tempValue)
                {
                    //if distance changes, update linked values
                    this.SetValue(ref _nominalDotDistance, tempValue);
                    _tracker.UpdateNominalDotDistance(tempValue);
                }
            }
        }
        /// <summary>
        /// Diameter of the dots, in pixels, when tracker is mounted on a robot and at home position.
        /// </summary>
        public int DotDiameter
        {
            get { return _tracker.DotDiameter; }
            set
            {
                //ensure the value is not negative
                int tempValue = Math.Max(value, 0);
                if (_dotDiameter != tempValue)
                {
                    this.SetValue(ref _dotDiameter, tempValue);
                    _tracker.UpdateDotDiameter(tempValue);
                }
            }
        }
        /// <summary>
        /// Ratio between width and height of dot field. Read only.
        /// </summary>
        public double NominalRatio
        {
            get
            {
                return _tracker.NominalRatio;
            }
        }
        /// <summary>
        /// Circularity of the dots. Read only.
        /// </summary>
        public double NominalContour
        {
            get
            {
                return _tracker.NominalContour;
            }
        }
        /// <summary>
        /// Number of LED dots on the tracker.
        /// </summary>
        public int Targets
        {
            get { return _tracker.Targets; }
            set
            {
                // maximum number of targets is a function of Nominal Width and Nominal Height (rows * columns)
                int tempValue = Math.Min(Math.Max(value, 0), NominalWidth * NominalHeight);
                this.SetValue(ref _targets, tempValue);
                _tracker.UpdateTargets(tempValue);
                OnPropertyChanged("IsCalibrated");
            }
        }

        /// <summary>
        /// Number of dots on the X axis (width) of the tracker.
        /// </summary>
        public int NominalWidth
        {
            get { return _tracker.NominalWidth; }
            set
            {
                //ensure the value is not negative
                Int32 tempValue = Math.Max(value, 0);
                if (_nominalWidth != tempValue)
                {
                    this.SetValue(ref _nominalWidth, tempValue);
                    _tracker.UpdateNominalWidth(tempValue);
                }

                // call targets to refresh maximum number of targets
                Targets = Targets;
            }
        }

        /// <summary>
        /// Number of dots on the Y axis (height) of the tracker.
        /// </summary>
        public int NominalHeight
        {
            get { return _tracker.NominalHeight; }
            set
            {
                //ensure the value is not negative
                Int32 tempValue = Math.Max(value, 0);
                if (_nominalHeight != tempValue)
                {
                    this.SetValue(ref _nominalHeight, tempValue);
                    _tracker.UpdateNominalHeight(tempValue);
                }

                // call targets to refresh maximum number of targets
                Targets = Targets;
            }
        }


        /// <summary>
        /// Indicates if the tracker has been calibrated.
        /// </summary>
        public bool IsCalibrated
        {
            // True when the calibration date is now or in the past, and false only for a future
            // date. The flag written by the setter is not read here.
            get { return ((TimeSpan)(DateTime.Now - _tracker.CalibrationDate)).TotalDays < 0 ? false : true; }
            set
            {
                // The getter is based on the calibration date, not on this field. Setting the flag
                // does not change what the getter returns.
                if (_isCalibrated != value)
                {
                    this.SetValue(ref _isCalibrated, value);
                    _tracker.UpdateCalibratedFlag(value);
                }
            }
        }

        public string CalibrationDateString
        {
            get
            {
                // The month and day are not zero-padded, so 5 April shows as "/4/5". This string
                // is not raised by RefreshVerifyValues.
                return CalibrationDate.Year.ToString() + "/" + CalibrationDate.Month.ToString() + "/" + CalibrationDate.Day.ToString();
            }
        }

        /// <summary>
        /// Indicates the date and time the tracker was calibrated.
        /// </summary>
        public DateTime CalibrationDate
        {
            get { return _tracker.CalibrationDate; }
            set
            {
                if (_calibrationDate != value)
                {
                    this.SetValue(ref _calibrationDate, value);
                    _tracker.UpdateCalibrationDate(value);
                }
            }
        }

        /// <summary>
        /// Estimated error of the calibrated target.
        /// </summary>
        public double CalibrationError
        {
            get { return _tracker.CalibrationError; }
            set
            {
                if (_calibrationError != value)
                {
                    this.SetValue(ref _calibrationError, value);
                    _tracker.UpdateCalibrationError(value);
                }
            }
        }

        /// <summary>
        /// Indicates if the grouped position of the tracker has been verified with an external system.
        /// </summary>
        public bool IsVerified
        {
            get { return _tracker.IsVerified; }
            set
            {
                if (_isVerified != value)
                {
                    this.SetValue(ref _isVerified, value);
                    _tracker.UpdateVerifiedFlag(value);
                }
            }
        }
        /// <summary>
        /// Estimated difference between the center of the dots in the calibration image and the real world values.
        /// </summary>
        public double ImageError
        {
            get { return Tracker.ImageError; }
        }

        /// <summary>
        /// Position of the tracker in 3D space.
        /// </summary>
        public Point3D VerifyPosition
        {
            get { return _tracker.VerifyPosition; }
            set
            {
                // Compares the cached copy one component at a time and pushes the point to the
                // tracker only if X, Y or Z differs.
                if ((_verifyPosition.X != value.X || _verifyPosition.Y != value.Y) || _verifyPosition.Z != value.Z)
                {
                    this.SetValue(ref _verifyPosition, value);
                    _tracker.UpdateVerifyPosition(value);
                }
            }
        }
        /// <summary>
        /// Calibration type of the tracker.
        /// </summary>
        public TrackerCalibType TrackerCalibType
        {
            get { return _tracker.CalibrationType; }
            set
            {
                if (_trackerCalibType != value)
                {
                    this.SetValue(ref _trackerCalibType, value);
                    _tracker.UpdateTrackerCalibType(value);
                }
            }
        }
        #endregion
        #region constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tracker">
        /// A Tracker object that stores the shared Tracker information.
        /// </param>
        public TrackerViewModel(Tracker tracker)
        {
            // Every getter dereferences this tracker, so it must not be null.
            _tracker = tracker;
        }
        #endregion
        #region methods
        /// <summary>
        /// Only raises notifications, so bindings re-read values that were changed on the tracker
        /// elsewhere. Nothing is written.
        /// </summary>
        public void RefreshVerifyValues()
        {
            OnPropertyChanged("IsCalibrated");
            OnPropertyChanged("ImageError");
            OnPropertyChanged("CalibrationDate");
            OnPropertyChanged("CalibrationError");
            OnPropertyChanged("IsVerified");
            OnPropertyChanged("VerifyPosition");
        }
        #region private methods
        /// <summary>
        /// Returns true if all checks pass.
        /// </summary>
        /// <param name="newName">Name of the tracker to validate.</param>
        private bool ValidateName(String newName)
        {
            // Get the names of all the current trackers.
            IEnumerable<String> names = Models.App.Trackers.Select(t => t.Name);

            //clean the name (removes the "[1]" auto naming)
            newName = NameUtilities.CleanName(newName);

            return NameUtilities.ValidateName(names.ToList(), newName);
        }

        #endregion
        #endregion
    }
}
