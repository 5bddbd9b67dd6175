/*
 * A three-coordinate point serialized as a data contract with no namespace. Each setter passes
 * through the base class's SetValue. The three-argument constructor assigns through the
 * properties, so those setters run as well.
 */
using EZMetrology.MVVM;
using System.Runtime.Serialization;

namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public class Point3D : BindableBase
    {
        /// <summary>
        /// Backing fields default to zero, so a parameterless instance, including one created
        /// during deserialization, sits at the origin.
        /// </summary>
        private double x = 0;
        private double y = 0;
        private double z = 0;

        [DataMember]
        public double X
        {
            get { return x; }
            set
            {
                SetValue(ref x, value);
            }
        }

        [DataMember]
        public double Y
        {
            get { return y; }
            set
            {
                SetValue(ref y, value);
            }
        }

        [DataMember]
        public double Z
        {
            get { return z; }
            set
            {
                SetValue(ref z, value);
            }
        }

        public Point3D()
        {

        }

        public Point3D(double newX, double newY, double newZ)
        {
            X = newX;
            Y = newY;
            Z = newZ;
        }
    }
}
