/*
 * Holds the volume dimensions, two angles, camera rig parameters and a frame rate, plus four lock
 * flags, serialized with an empty namespace.
 */
using System.Xml.Serialization;
using System.Windows;
using System.Runtime.Serialization;
using PellaRen.Common.Managers;
using EZMetrology.Debugging;

namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public class EnvironmentSetup
    {

        [DataMember]
        public double Length { get; set; }

        [DataMember]
        public double Width { get; set; }

        [DataMember]
        public double Height { get; set; }

        [DataMember]
        public double Alpha { get; set; }

        [DataMember]
        public double Beta { get; set; }

        [DataMember]
        public double StandOff { get; set; }

        [DataMember]
        public double BarLength { get; set; }

        [DataMember]
        public double Lens { get; set; }

        [DataMember]
        public double Angle { get; set; }

        [DataMember]
        public int FrameRate { get; set; }

        [DataMember]
        public bool StandOffLocked { get; set; }

        [DataMember]
        public bool BarLocked { get; set; }

        [DataMember]
        public bool LensLocked { get; set; }

        [DataMember]
        public bool AngleLocked { get; set; }

        /// <summary>
        /// Code reading StandOff, BarLength, Lens or Angle must test for NaN with double.IsNaN,
        /// since NaN never compares equal to itself. FrameRate starts at zero and all lock flags
        /// start false.
        /// </summary>
        public EnvironmentSetup()
        {
            Length = .5;
            Width = 1.0;
            Height = 1.0;
            Alpha = 0.0;
            Beta = 30.0;
            // These values use double.NaN because not being configured is valid
            StandOff = double.NaN;
            BarLength = double.NaN;
            Lens = double.NaN;
            Angle = double.NaN;
            FrameRate = 0;
        }

        /// <summary>
        /// Copies every value as given, including NaN, and leaves all lock flags false.
        /// </summary>
        public EnvironmentSetup(double length, double width, double height, double alpha, double beta, double standOff, double barLength, double lens, double angle, int frameRate)
        {
            Length = length;
            Width = width;
            Height = height;
            Alpha = alpha;
            Beta = beta;
            StandOff = standOff;
            BarLength = barLength;
            Lens = lens;
            Angle = angle;
            FrameRate = frameRate;
        }
    }
}
