/*
 * Holds a named tracker coordinate with bindable X, Y and Z values. It can convert itself to the
 * SMR.CV point type through GetPoint.
 */
using EZMetrology.MVVM;

namespace PellaRen.Common.Models
{
    public class TrackerCoord : BindableBase
    {
        private double x = 0;
        private double y = 0;
        private double z = 0;

        public double X
        {
            get { return x; }
            set
            {
                SetValue(ref x, value);
            }
        }

        public double Y
        {
            get { return y; }
            set
            {
                SetValue(ref y, value);
            }
        }

        public double Z
        {
            get { return z; }
            set
            {
                SetValue(ref z, value);
            }
        }

        /// <summary>
        /// Name is get-only and set only by the four-argument constructor. A parameterless instance
        /// has a null Name, and ToString then returns null.
        /// </summary>
        public string Name { get; }

        public TrackerCoord()
        {

        }

        public TrackerCoord(double newX, double newY, double newZ, string name)
        {
            X = newX;
            Y = newY;
            Z = newZ;
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Reads the backing fields directly and builds a new SMR.CV.Point3D, which is a different
        /// type from PellaRen.Common.Models.Point3D.
        /// </summary>
        public SMR.CV.Point3D GetPoint()
        {
            return new SMR.CV.Point3D(x, y, z);
        }
    }
}
