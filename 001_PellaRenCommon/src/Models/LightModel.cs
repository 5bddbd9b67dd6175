using System;
using System.Runtime.Serialization;
using EZMetrology.MVVM;

namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public class LightModel : BindableBase
    {
        public enum LightName
        {
            Spotlight_2X3,
            Floodlight_2X3,
            Spotlight_2X10,
            Spotlight_Circle
        }

        /// <summary>
        /// Offset is the distance from the planar surface to the vertices of the conic.
        /// </summary>
        [DataMember]
        public double Offset { get; set; }
        /// <summary>
        /// Object radius is the radius of the light like that of a whole
        /// </summary>
        [DataMember]
        public double ObjectRadius { get; set;}

        /// <summary>
        /// This is the radius that the light cast onto the plane
        /// </summary>
        [DataMember]
        public double LightRadius { get; set;}

        /// <summary>
        /// Distance from light source to object. 
        /// </summary>
        [DataMember]
        public double ObjectToLightDistance { get; set; }
        
        /// <summary>
        /// Name of the Light
        /// </summary>
        [DataMember]
        public LightName? Name { get; set; }
        
        /// <summary>
        /// NameString used for serializing if enum doesnt work
        /// </summary>
        [DataMember]
        public string NameString { get; set; }

        /// <summary>
        /// Lumens of the light
        /// </summary>
        [DataMember]
        public double Lumens { get; set; }

        /// <summary>
        /// Angle of cone
        /// </summary>
        [DataMember]
        public double Angle { get; set; }

        /// <summary>
        /// Basic Constructor for deserializing
        /// </summary>
        public LightModel()
        {
            //default values are NaN for sake of error checking. when the values are NaN we can consider this Lightmodel Invalid
            Offset = double.NaN;
            ObjectRadius = double.NaN;
            LightRadius = double.NaN;
            ObjectToLightDistance = double.NaN;
            Name =  null;
            Lumens = double.NaN;
            Angle = double.NaN;
            NameString = null;
        }
        /// <summary>
        /// Constructor for light model, used to find offset and angle
        /// </summary>
        /// <param name="name">Which light model determines equation for Angle and Offset</param>
        /// <param name="lumens">Lumens of the light. Lumens will have no effect on angle or offset</param>
        /// <param name="objectToLightDistance">The closest the whole object can come to the lights while still being functional</param>
        /// <param name="lightRadius">This is the length from the center of the light to the corner of the light</param>
        /// <param name="objectRadius">This is the length from the center of the object to the corner of the object</param>
        public LightModel(LightName name, double lumens, double objectToLightDistance, double lightRadius, double objectRadius)
        {
            Name = name;
            Lumens = lumens;
            ObjectToLightDistance = objectToLightDistance;
            LightRadius = lightRadius;
            ObjectRadius = objectRadius;
            // Similar triangles give the distance from the plane to the cone apex. Example: object
            // radius 1, light radius 3, distance 4 gives 1*4/(3-1) = 2. Equal radii divide by zero
            // and give infinity, or NaN when the object radius is also zero.
            Offset = ObjectRadius * ObjectToLightDistance / (LightRadius - ObjectRadius);
            // This is the full apex angle in radians, twice the half-angle at the apex. Example:
            // atan(1/2) ≈ 0.4636, so the angle is ≈ 0.927 rad. An infinite offset gives 0.
            Angle = 2 * Math.Atan(ObjectRadius / Offset);
            // Each enum value maps to a display label. A new enum member left out here keeps
            // NameString null.
            if (name == LightName.Floodlight_2X3)
                NameString = "2x3 Floodlight";
            if (name == LightName.Spotlight_2X3)
                NameString = "2x3 Spotlight";
            if (name == LightName.Spotlight_2X10)
                NameString = "2x10 Spotlight";
            if (name == LightName.Spotlight_Circle)
                NameString = "Circle Spotlight";

        }
        /// <summary>
        /// Constructor without having to calculate angle and offset, straight computations.
        /// </summary>
        public LightModel(LightName name, double lumens, double objectToLightDistance, double lightRadius, double objectRadius, double offset, double angle)
        {
            // Offset and Angle are taken as given, with no consistency check against the radii.
            // NameString is not set here, so it stays null.
            Offset = offset;
            ObjectRadius = objectRadius;
            LightRadius = lightRadius;
            ObjectToLightDistance = objectToLightDistance;
            Name = name;
            Lumens = lumens;
            Angle = angle;
        }

    }
}
