/*
 * Holds three rotation values as an XML data contract with no namespace, built from zeros, three
 * doubles, or a Point3D whose X, Y and Z become Rx, Ry and Rz. The collection types are plain
 * BindingLists of orientations, matrices, Cone values and PointCollections, which raise
 * list-change notifications on edits.
 */
using System.Runtime.Serialization;
using SMR.CV;
using System.ComponentModel;

namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public class Orientation
    {
        [DataMember]
        public double Rx { get; set; }

        [DataMember]
        public double Ry { get; set; }

        [DataMember]
        public double Rz { get; set; }

        public Orientation() : this(0, 0, 0)
        {
        }

        public Orientation(double rx, double ry, double rz)
        {
            this.Rx = rx;
            this.Ry = ry;
            this.Rz = rz;
        }

        public Orientation(SMR.CV.Point3D orientation)
        {
            Rx = orientation.X;
            Ry = orientation.Y;
            Rz = orientation.Z;
        }
    }

    public class OrientationCollection : BindingList<Orientation>
    {

    }

    public class MatrixCollection : BindingList<System.Numerics.Matrix4x4>
    {

    }

    public class DotCollection : BindingList<Cone>
    {

    }

    public class ReferenceCollection : BindingList<PointCollection>
    {

    }

}
