/*
 * Describes one sampled environment point: its position, speed and validity, plus camera, tracker
 * and lighting measurements, all marked for data-contract serialization. Framerate, Standoff,
 * AmountOfLight, Height and Offset store their value and also fill a matching text bucket such as
 * FramerateRange, so a bucket only follows its value when that value goes through its setter. The
 * default constructor leaves most measurements NaN and then empties three of the bucket strings.
 * The full constructor sets every value through the setters and then buckets framerate, standoff
 * and light count a second time from its parameters.
 */
using System;
using System.Runtime.Serialization;
using EZMetrology.MVVM;

namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public class EnvironmentModel : BindableBase
    {
        public double MAX_FRAMERATE = 1000;
        private double framerate;
        private double standoff;
        private int amountOfLight;
        private double height;
        private double offset;
        /// <summary>
        /// X, Y and Z default to 1 in the parameterless constructor, not 0.
        /// </summary>
        [DataMember]
        public double X { get; set; }
        [DataMember]
        public double Y { get; set; }
        [DataMember]
        public double Z { get; set; }
        [DataMember]
        public double Speed { get; set; }
        [DataMember]
        public bool Valid { get; set; }
        [DataMember]
        public double Framerate
        {
            get { return framerate; }
            set
            {
                framerate = value;

                // Buckets are 100 wide and include their lower bound, so 450 gives "400-499" and
                // 100 gives "100-199". Anything below 100, negatives included, gives "0-99", and
                // 900 or more gives "Greater than 900". NaN fails every comparison and also ends
                // in "Greater than 900".
                if (framerate < 100)
                    FramerateRange = "0-99";
                else if (framerate >= 100 && framerate < 200)
                    FramerateRange = "100-199";
                else if (framerate >= 200 && framerate < 300)
                    FramerateRange = "200-299";
                else if (framerate >= 300 && framerate < 400)
                    FramerateRange = "300-399";
                else if (framerate >= 400 && framerate < 500)
                    FramerateRange = "400-499";
                else if (framerate >= 500 && framerate < 600)
                    FramerateRange = "500-599";
                else if (framerate >= 600 && framerate < 700)
                    FramerateRange = "600-699";
                else if (framerate >= 700 && framerate < 800)
                    FramerateRange = "700-799";
                else if (framerate >= 800 && framerate < 900)
                    FramerateRange = "800-899";
                else
                    FramerateRange = "Greater than 900";
            }
        }

        [DataMember]
        public double Standoff
        {
            get { return standoff; }
            set
            {
                standoff = value;

                // Uses the same scheme in steps of 1: 2.5 gives "2-2.9" and 9 or more gives
                // "Greater than 9". NaN, which the default constructor assigns, also lands in that
                // last branch.
                if (standoff < 1)
                    StandoffRange = "0-0.9";
                else if (standoff >= 1 && standoff < 2)
                    StandoffRange = "1-1.9";
                else if (standoff >= 2 && standoff < 3)
                    StandoffRange = "2-2.9";
                else if (standoff >= 3 && standoff < 4)
                    StandoffRange = "3-3.9";
                else if (standoff >= 4 && standoff < 5)
                    StandoffRange = "4-4.9";
                else if (standoff >= 5 && standoff < 6)
                    StandoffRange = "5-5.9";
                else if (standoff >= 6 && standoff < 7)
                    StandoffRange = "6-6.9";
                else if (standoff >= 7 && standoff < 8)
                    StandoffRange = "7-7.9";
                else if (standoff >= 8 && standoff < 9)
                    StandoffRange = "8-8.9";
                else
                    StandoffRange = "Greater than 9";
            }
        }
        /// <summary>
        /// AvgTilt, BarLength, Lens, Proportion, Aperture, Padding, Lux and MotionBlur start as NaN
        /// in the default constructor rather than 0, so any arithmetic on them yields NaN until
        /// they are assigned.
        /// </summary>
        [DataMember]
        public double AvgTilt { get; set; }
        [DataMember]
        public double BarLength { get; set; }
        [DataMember]
        public double Lens { get; set; }
        [DataMember]
        public double Proportion { get; set; }
        [DataMember]
        public int TrackerDotSize { get; set; }
        [DataMember]
        public double Aperture { get; set; }
        [DataMember]
        public double Padding { get; set; }
        [DataMember]
        public string Material { get; set; }
        [DataMember]
        public double Lux { get; set; }
        [DataMember]
        public double Lumens { get; set; }
        [DataMember]
        public LightModel Light { get; set; }
        [DataMember]
        public int AmountOfLight
        {
            get { return amountOfLight; }
            set
            {
                amountOfLight = value;
                // The count is an int, so the bounds are inclusive whole numbers: 3 gives "2-3", 4
                // gives "4-7" and 16 gives "Greater than 15". Zero and negatives fall into "1".
                if (amountOfLight < 2)
                    AmountOfLightRange = "1";
                else if (amountOfLight >= 2 && amountOfLight <= 3)
                    AmountOfLightRange = "2-3";
                else if (amountOfLight >= 4 && amountOfLight <= 7)
                    AmountOfLightRange = "4-7";
                else if (amountOfLight >= 8 && amountOfLight <= 15)
                    AmountOfLightRange = "8-15";
                else
                    AmountOfLightRange = "Greater than 15";
            }
        }
        [DataMember]
        public double MotionBlur { get; set; }
        [DataMember]
        public string FramerateRange { get; set; }
        [DataMember]
        public string StandoffRange { get; set; }
        [DataMember]
        public string AmountOfLightRange { get; set; }
        [DataMember]
        public double Height
        {
            get { return height; }
            set
            {
                height = value;
                // Buckets are 1 wide up to 9 with no open-ended label, so 12.0 is labelled
                // "9-9.9". NaN also falls through to that label.
                if (height < 1)
                    HeightRange = "0-0.9";
                else if (height >= 1 && height < 2)
                    HeightRange = "1-1.9";
                else if (height >= 2 && height < 3)
                    HeightRange = "2-2.9";
                else if (height >= 3 && height < 4 )
                    HeightRange = "3-3.9";
                else if (height >= 4 && height < 5)
                    HeightRange = "4-4.9";
                else if (height >= 5 && height < 6)
                    HeightRange = "5-5.9";
                else if (height >= 6 && height < 7)
                    HeightRange = "6-6.9";
                else if (height >= 7 && height < 8)
                    HeightRange = "7-7.9";
                else if (height >= 8 && height < 9)
                    HeightRange = "8-8.9";
                else
                    HeightRange = "9-9.9";
            }
        }
        [DataMember]
        public double Offset
        {
            get { return offset; }
            set
            {
                offset = value;
                // There are only four unit-wide buckets; every value of 4 or more, and NaN, is
                // labelled "4-4.9", so 7.2 gives "4-4.9".
                if (offset < 1)
                    OffsetRange = "0-0.9";
                else if (offset >= 1 && offset < 2)
                    OffsetRange = "1-1.9";
                else if (offset >= 2 && offset < 3)
                    OffsetRange = "2-2.9";
                else if (offset >= 3 && offset < 4)
                    OffsetRange = "3-3.9";
                else
                    OffsetRange = "4-4.9";
            }
        }

        [DataMember]
        public string HeightRange { get; set; }
        [DataMember]
        public string OffsetRange { get; set; }

        [DataMember]
        public double Pitch { get; set; }

        [DataMember]
        public double Yaw { get; set; }

        /// <summary>
        /// PitchRange and YawRange are numbers, not bucket labels. Neither constructor assigns them
        /// or Pitch and Yaw, so all four start at 0.
        /// </summary>
        [DataMember]
        public double PitchRange { get; set; }

        [DataMember]
        public double YawRange { get; set; }

        /// <summary>
        /// StandoffZ is set to 0 only by the default constructor; the full constructor has no
        /// parameter for it.
        /// </summary>
        [DataMember]
        public double StandoffZ { get; set; }

        /// <summary>
        /// Default ctor for EnvironmentModel object, mostly used for deserializing objects.
        /// </summary>
        public EnvironmentModel()
        {
            X = 1;
            Y = 1;
            Z = 1;
            Speed = 0;
            Valid = false;
            // Setting Framerate to 0 here also writes "0-99" into FramerateRange, and the NaN
            // Standoff below writes "Greater than 9"; both labels are cleared again further down.
            Framerate = 0;
            Standoff = double.NaN;
            AvgTilt = double.NaN;
            BarLength = double.NaN;
            Lens = double.NaN;
            Proportion = double.NaN;
            TrackerDotSize = 0;
            Aperture = double.NaN;
            Padding = double.NaN;
            // Material and Light start null. Lumens is not assigned here and stays 0.
            Material = null;
            Lux = double.NaN;
            Light = null;
            AmountOfLight = 0;
            MotionBlur = double.NaN;
            // These empty strings must come after the Framerate, Standoff and AmountOfLight
            // assignments above, because those setters have already written labels. Moving them
            // earlier would leave "0-99", "Greater than 9" and "1" in place.
            FramerateRange = "";
            StandoffRange = "";
            AmountOfLightRange = "";
            // Height and Offset are assigned after the resets, so a default instance keeps "0-0.9"
            // in both HeightRange and OffsetRange while the other three labels are empty.
            Height = 0;
            Offset = 0;
            StandoffZ = 0;
        }
        /// <summary>
        /// Ctor for an EvironmentModel object where parameters can be passed to the constructor
        /// </summary>
        /// <param name="x">x-Position [mm] relative to virtual origin</param>
        /// <param name="y">y-position [mm] relative to virtual origin</param>
        /// <param name="z">z-position [mm[ relative to virtual origin</param>
        /// <param name="valid">valid enviropoint</param>
        /// <param name="framerate">Calculated framerate of the system</param>
        /// <param name="standoff">Distance from object [m]</param>
        /// <param name="avgTilt">Average tilt of cameras [deg]</param>
        /// <param name="barLength">Length of the bar in use [mm]</param>
        /// <param name="lens">Focal point of the lens [mm]</param>
        /// <param name="proportion">Ratio between tracker dot size and system resolution</param>
        /// <param name="trackerDotSize">Diameter of the tracker dot [pixel]</param>
        /// <param name="aperture">f-Stop [n/a]</param>
        /// <param name="padding">dist from an object to tracker</param>
        /// <param name="reflector">What the tracker is made of</param>
        /// <param name="lux">the light intensity</param>
        /// <param name="amountOfLight">the amount of light/lights used to light the tracker</param>
        /// <param name="motionBlur">amount of blur on the camera [pixels]</param>
        public EnvironmentModel(double x, double y, double z, double speed, bool valid, double framerate, double standoff, double avgTilt, double barLength, double lens, double proportion, int trackerDotSize, double aperture, double padding, string reflector,
            double lux, double lumens,LightModel light, int amountOfLight, double motionBlur, int height, int offset)
        {
            X = x;
            Y = y;
            Z = z;
            Speed = speed;
            Valid = valid;
            Framerate = framerate;
            Standoff = standoff;
            AvgTilt = avgTilt;
            BarLength = barLength;
            Lens = lens;
            Proportion = proportion;
            TrackerDotSize = trackerDotSize;
            Aperture = aperture;
            Padding = padding;
            Material = reflector;
            Lux = lux;
            Lumens = lumens;
            Light = light;
            AmountOfLight = amountOfLight;
            MotionBlur = motionBlur;
            // The height and offset parameters arrive as int and are widened to double here, so
            // fractional values cannot be passed through this constructor.
            Height = height;
            Offset = offset;

            // The parameter framerate is bucketed again with the same bounds as the setter, so
            // FramerateRange ends with the label the Framerate assignment already produced. The
            // same holds for the standoff and light-count blocks below.
            if (framerate < 100)
                FramerateRange = "0-99";
            else if (framerate >= 100 && framerate < 200)
                FramerateRange = "100-199";
            else if (framerate >= 200 && framerate < 300)
                FramerateRange = "200-299";
            else if (framerate >= 300 && framerate < 400)
                FramerateRange = "300-399";
            else if (framerate >= 400 && framerate < 500)
                FramerateRange = "400-499";
            else if (framerate >= 500 && framerate < 600)
                FramerateRange = "500-599";
            else if (framerate >= 600 && framerate < 700)
                FramerateRange = "600-699";
            else if (framerate >= 700 && framerate < 800)
                FramerateRange = "700-799";
            else if (framerate >= 800 && framerate < 900)
                FramerateRange = "800-899";
            else
                FramerateRange = "Greater than 900";

            if (standoff < 1)
                StandoffRange = "0-0.9";
            else if (standoff >= 1 && standoff < 2)
                StandoffRange = "1-1.9";
            else if (standoff >= 2 && standoff < 3)
                StandoffRange = "2-2.9";
            else if (standoff >= 3 && standoff < 4)
                StandoffRange = "3-3.9";
            else if (standoff >= 4 && standoff < 5)
                StandoffRange = "4-4.9";
            else if (standoff >= 5 && standoff < 6)
                StandoffRange = "5-5.9";
            else if (standoff >= 6 && standoff < 7)
                StandoffRange = "6-6.9";
            else if (standoff >= 7 && standoff < 8)
                StandoffRange = "7-7.9";
            else if (standoff >= 8 && standoff < 9)
                StandoffRange = "8-8.9";
            else
                StandoffRange = "Greater than 9";

            if (amountOfLight < 2)
                AmountOfLightRange = "1";
            else if (amountOfLight >= 2 && amountOfLight <= 3)
                AmountOfLightRange = "2-3";
            else if (amountOfLight >= 4 && amountOfLight <= 7)
                AmountOfLightRange = "4-7";
            else if (amountOfLight >= 8 && amountOfLight <= 15)
                AmountOfLightRange = "8-15";
            else
                AmountOfLightRange = "Greater than 15";
        }

        public override string ToString()
        {
            // Framerate, AvgTilt and Lux are rounded up with Math.Ceiling, so 59.1 prints as 60.
            // Proportion uses the custom format ".##", which keeps at most two decimals and drops
            // a zero integer part: 0.456 prints ".46" and 1.5 prints "1.5". Speed, Lumens, Light,
            // AmountOfLight, MotionBlur, the range labels, Height, Offset, Pitch, Yaw and
            // StandoffZ are not included.
            return $"X: {X}, Y: {Y}, Z: {Z}, Valid: {Valid}, Framerate: {Math.Ceiling(Framerate)}, StandOff: {Standoff}, AvgTile: {Math.Ceiling(AvgTilt)}, " +
                $"BarLength: {BarLength}, Lens: {Lens}, Proportion: {String.Format("{0:.##}", Proportion)}, TrackerDotSize: {TrackerDotSize}, Aperture: {Aperture}, " +
                $"Padding: {Padding}, Material: {Material}, lux: {Math.Ceiling(Lux)} ";
        }
    }
}
