using System;
using EZMetrology.MVVM;
using PellaRen.Common.Models;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// One tracker group result of one measurement, with the measurement's recording time.
    /// </summary>
    public class TrackerGroupResultViewModel : BindableBase
    {
        public TrackerGroupResult TrackerGroupResult { get; set; }

        private TimeSpan _recordingTime;
        public TimeSpan RecordingTime
        {
            get => _recordingTime;
            set => SetValue(ref _recordingTime, value);
        }

        public TrackerGroupResultViewModel(TrackerGroupResult trackerGroupResult)
        {
            TrackerGroupResult = trackerGroupResult;
        }
    }
}
