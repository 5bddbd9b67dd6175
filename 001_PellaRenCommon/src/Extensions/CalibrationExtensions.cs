/*
 * Copies a tracker's name, nominal definition, step and size into a Calibration and its Settings,
 * so both keep the same nominal values; the step fills both NominalDistance and
 * NominalDotDistance.
 */
using System.Drawing;
using PellaRen.Common.Models;
using SMR.CV;

namespace PellaRen.Common.Extensions
{
    public static class CalibrationExtensions
    {

        public static void SetCalibrationTracker(this Calibration calibration, Tracker calibTracker)
        {
            // A single Size built from the tracker's nominal width and height is assigned to both.
            Size size = new Size(calibTracker.NominalWidth, calibTracker.NominalHeight);
            calibration.Name = calibTracker.Name;
            calibration.Nominals = calibTracker.Definition;
            calibration.NominalDistance = calibTracker.NominalStep;
            calibration.NominalSize = size;

            calibration.Settings.Targets = calibTracker.Targets;
            calibration.Settings.DotDiameter = calibTracker.DotDiameter;
            calibration.Settings.NominalDotDistance = calibTracker.NominalStep;
            calibration.Settings.NominalSize = size;
            calibration.Settings.NominalRatio = calibTracker.NominalRatio;
            calibration.Settings.NominalContour = calibTracker.NominalContour;
        }
    }
}
