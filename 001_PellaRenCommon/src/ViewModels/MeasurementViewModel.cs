/*
 * Wraps a Measurement for display, reading its name and recording time from the model and
 * resolving when it was recorded against the active session's folder.
 */
using PellaRen.Common.Models;
using EZMetrology.MVVM;
using System;

namespace PellaRen.Common.ViewModels
{
    public class MeasurementViewModel : BindableBase
    {
        string _combinedname;
        string _name;
        private bool _dataPresent;
        public Measurement Measurement { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<TrackerGroupResult> TrackerGroupViewModel { get; set; }
        /// <summary>
        /// The getter returns Measurement.CombinedName, while the setter stores only into
        /// _combinedname and leaves the model untouched.
        /// </summary>
        public string CombinedName { get => Measurement.CombinedName; set => SetValue(ref _combinedname, value); }
        /// <summary>
        /// Unlike CombinedName, the setter also writes through to Measurement.CombinedName, so the
        /// getter then returns the new value.
        /// </summary>
        public string Name { get => Measurement.CombinedName; set { SetValue(ref _name, value); Measurement.CombinedName = value; } }
        /// <summary>
        /// Plain field-backed property; unlike the others, it raises no change notification.
        /// </summary>
        public bool DataPresent { get => _dataPresent; set => _dataPresent = value; }
        /// <summary>
        /// RecordingTime is read as seconds, e.g. 90 gives 00:01:30.
        /// </summary>
        public TimeSpan RecordingTime => TimeSpan.FromSeconds(Measurement.RecordingTime);
        /// <summary>
        /// With no active session the name falls back to an empty string, so only App.SESSIONS_PATH
        /// is passed.
        /// </summary>
        public DateTime ResolvedRecordedAt => Measurement.GetResolvedRecordedAt(System.IO.Path.Combine(App.SESSIONS_PATH, App.ActiveSession?.Name ?? String.Empty));

        public MeasurementViewModel(Measurement measurement)
        {
            Measurement = measurement;
        }
    }
}
