/*
 * Wraps one MeasurementResultRow for a results grid, turning its recording time, position and
 * angle ranges and sample counts into display strings, a pass/fail verdict and percentages.
 */
using System;
using EZMetrology.MVVM;
using PellaRen.Common.Models;

namespace PellaRen.Common.ViewModels
{
	public class MeasurementResultRowViewModel : BindableBase
	{
		public MeasurementResultRow MeasurementResultRow { get; set; }
		public string MeasProcCombinedName
		{
			get => MeasurementResultRow.MeasProcCombinedName;
		}

		public string TrackerGroupName
		{
			get => MeasurementResultRow.TrackerGroupName;
		}

		public string RecordingTime
		{

			get
			{
				// Shows only the minutes and seconds components, so hours are dropped: 1 h 2 min 5
				// s shows as 02 min 05 sec.
				return MeasurementResultRow.RecordingTime.ToString("mm' min 'ss' sec'");
			}
		}

		public string RecTimeTolStatus
		{
			get
			{
				// FAIL when the recording is shorter than FailedRecTimeTolerance seconds, or when
				// more than MissedSamplesTolerance percent of samples were missed.
				if (MeasurementResultRow.RecordingTime.TotalSeconds < App.Current.FailedRecTimeTolerance || SamplesPercMissed > App.Current.MissedSamplesTolerance)

				{
					return "FAIL";
				}

				return "PASS";
			}
		}

		public string PositionRange
		{
			get
			{
				if (MeasurementResultRow.PositionRange == null)
				{
					return null;
				}

				// Euclidean length of the per-axis ranges, rounded to whole units: 3, 4, 0 gives 5
				// mm. A zero range shows as empty, a missing range as null.
				var range = Math.Sqrt(Math.Pow(MeasurementResultRow.PositionRange.X, 2) + Math.Pow(MeasurementResultRow.PositionRange.Y, 2) + Math.Pow(MeasurementResultRow.PositionRange.Z, 2)); // returns a value XYZ in mm format
				string rangeMMFormat = String.Format("{0:0} mm", range);

				if (range == 0)
				{
					return "";
				}

				return rangeMMFormat;
			}
		}

		public string AngleRange
		{
			get
			{
				if (MeasurementResultRow.AngleRange == null)
				{
					return null;
				}

				var range = Math.Sqrt(Math.Pow(MeasurementResultRow.AngleRange.Rx, 2) + Math.Pow(MeasurementResultRow.AngleRange.Ry, 2) + Math.Pow(MeasurementResultRow.AngleRange.Rz, 2));
				string rangeMMFormat = String.Format("{0:0} °", range);

				if (range == 0)
				{
					return "";
				}

				return rangeMMFormat;
			}
		}

		public double SamplesPercMissed
		{
			get
			{
				var totalSamples = MeasurementResultRow.SampleCount + MeasurementResultRow.MissedSampleCount;
				if (totalSamples == 0)
				{
					return 0;
				}

				// One missed out of three total gives 33.33.
				return Math.Round(((double) MeasurementResultRow.MissedSampleCount / totalSamples) * 100, 2);
			}
		}

		public int SamplesPercGood
		{
			get
			{
				var totalSamples = MeasurementResultRow.SampleCount + MeasurementResultRow.MissedSampleCount;
				if (totalSamples == 0)
				{
					return 0;
				}

				// Integer division truncates: two good out of three gives 66, so good and missed
				// need not sum to 100.
				return (totalSamples - MeasurementResultRow.MissedSampleCount) * 100 / totalSamples;
			}
		}

		public MeasurementResultRowViewModel(MeasurementResultRow measurementResultRow)
		{
			this.MeasurementResultRow = measurementResultRow;
		}
	}
}
