// Stand-in for the SMR vision library's points and point collections (SMR.CV, outside library,
// not available): plain value points and a collection that raises ListChanged.
using System.Collections.Generic;
using System.ComponentModel;
using System.Numerics;
using System.Runtime.Serialization;

namespace SMR.CV
{
    [DataContract]
    public struct Point2D
    {
        [DataMember]
        public double X { get; set; }

        [DataMember]
        public double Y { get; set; }

        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    [DataContract]
    public struct Point3D
    {
        [DataMember]
        public double X { get; set; }

        [DataMember]
        public double Y { get; set; }

        [DataMember]
        public double Z { get; set; }

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// The constructors copy: from a list, as count origin points, or as one point.
    /// </summary>
    [CollectionDataContract]
    public class PointCollection : BindingList<Point3D>
    {
        public PointCollection()
        {
        }

        public PointCollection(IEnumerable<Point3D> points) : base(new List<Point3D>(points))
        {
        }

        public PointCollection(int count) : base(new List<Point3D>(new Point3D[count]))
        {
        }

        public PointCollection(double x, double y, double z)
        {
            Add(new Point3D(x, y, z));
        }

        /// <summary>
        /// A new collection of the points moved by the matrix, taken as System.Numerics takes it:
        /// row vectors, translation in M41 to M43.
        /// </summary>
        public PointCollection TransformPoints(Matrix4x4 m)
        {
            var result = new PointCollection();
            foreach (var p in this)
            {
                result.Add(new Point3D(m.M11 * p.X + m.M21 * p.Y + m.M31 * p.Z + m.M41,
                    m.M12 * p.X + m.M22 * p.Y + m.M32 * p.Z + m.M42, m.M13 * p.X + m.M23 * p.Y + m.M33 * p.Z + m.M43));
            }
            return result;
        }
    }
}
