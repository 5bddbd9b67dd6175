/*
 * Records a pose matrix stamped with HiResDateTime.UtcNow at construction, and only Position, Time
 * and Error are serialized. GenerateThreeDVals derives ThreeDPosition from the matrix translation
 * and ThreeDAngle from intrinsic 3-2-1 Euler angles, so both stay null until it is called and go
 * stale if Position changes afterwards.
 */
using System;
using System.Numerics;
using System.Runtime.Serialization;
using PellaRen.Common.Extensions;
using PellaRen.Common.Utilites;
using SMR.CV;

namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public class Sample
    {
        public Guid Id { get; set; }

        [DataMember]
        public Matrix4x4 Position { get; set; }

        [DataMember]
        public DateTime Time;

        [DataMember]
        public double Error { get; set; }

        public SMR.CV.Point3D ThreeDPosition { get; set; }

        public Orientation ThreeDAngle { get; set; }

        public Sample(Matrix4x4 position)
        {
            Position = position;
            Time = HiResDateTime.UtcNow;
        }

        public void GenerateThreeDVals()
        {
            ThreeDPosition = new SMR.CV.Point3D(Position.Translation.X, Position.Translation.Y, Position.Translation.Z);
            ThreeDAngle = new Orientation(
                Position.GetEulerAngles(SMR.CV.AngleConvention.Intrinsic321)
            );
        }
    }
}
