/*
 * Holds one row of measurement results for a tracker group: combined procedure and measurement
 * name, recording time, sample and missed-sample counts, position and angle ranges, and recording
 * timestamp.
 */
using System;

namespace PellaRen.Common.Models
{
    public class MeasurementResultRow
    {
        public string MeasProcCombinedName { get; set; }
        public string TrackerGroupName { get; set; }

        public TimeSpan RecordingTime { get; set; }        
        public int SampleCount { get; set; }
        public int MissedSampleCount { get; set; }
        
        public Point3D PositionRange { get; set; }
        public Orientation AngleRange { get; set; }
        public DateTime RecordedAt { get; set; }

        /// <summary>
        /// TrackerGroupName stays null and RecordedAt stays DateTime.MinValue; the rest start empty
        /// or zero.
        /// </summary>
        public MeasurementResultRow()
        {
            MeasProcCombinedName = "";            
            RecordingTime = TimeSpan.Zero;
            SampleCount = 0;
            MissedSampleCount = 0;
            PositionRange = new Point3D();
            AngleRange = new Orientation();
        }
    }
}
