/*
 * Holds a camera's identity, region of interest and frame pointer for binding, and saves or loads
 * part of it as XML. Only Id, Name, SerialNumber and DefaultROI are data members. Settings is
 * never serialized, so ROI and SetRoi work only on an object built with a CameraSettings.
 * LoadSettingsFromXML reads a saved file and copies its default region, name and serial number
 * onto this object's Settings and properties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using EZMetrology.MVVM;
using VALMEVIO.Driver;

namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public sealed class Camera : BindableBase
    {
        private Guid _id;

        private bool isConnected;

        private IntPtr currentFrameBuffer;

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        public float Exposure { get; set; }

        public bool IsConnected
        {
            get
            {
                return isConnected;
            }
            set
            {
                SetValue(ref isConnected, value);
            }
        }

        [DataMember]
        public int SerialNumber { get; set; }

        // Camera settings region of interest
        public Rectangle ROI
        {
            get => Settings.Roi;
        }

        // Any setting set via profile tool
        public Rectangle UserROI { get; set; }

        public IntPtr CurrentFrameBuffer
        {
            get { return currentFrameBuffer; }
            set
            {
                SetValue(ref currentFrameBuffer, value);
            }
        }

        public CameraSettings Settings { get; private set; }

        [DataMember]
        public Rectangle DefaultROI { get; private set; }

        /// <summary>
        /// Not a data member; its initializer runs for constructed objects, not for ones the
        /// DataContractSerializer creates.
        /// </summary>
        public List<Rectangle> ForbiddenROIs = new List<Rectangle>();

        public Camera()
        {
        }

        public Camera(string path)
        {
            LoadSettingsFromXML(path);
        }

        public Camera(string name, CameraSettings settings)
        {
            Name = name;
            CurrentFrameBuffer = IntPtr.Zero;
            Settings = settings;
            // SerialNumber is still 0 on a new object, so here it is always taken from settings.
            if (SerialNumber == 0)
                SerialNumber = Settings.SerialNumber;
            DefaultROI = settings.DefaultROI;
        }

        /// <summary>
        /// Apply the given region of interest to the camera settings
        /// </summary>
        /// <param name="rect">Region of interest</param>
        public void SetRoi(Rectangle rect)
        {
            Settings.X = rect.X;
            Settings.Y = rect.Y;
            Settings.Width = rect.Width;
            Settings.Height = rect.Height;
            // The separate X, Y, Width and Height values and Roi are written together so both
            // forms agree.
            Settings.Roi = new Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
        }

        public void SaveToXML()
        {
            var serializer = new DataContractSerializer(GetType());

            // The file is named after Settings.SerialNumber, so a serial of 1234 gives 1234.xml in
            // the camera config folder.
            using (XmlWriter writer = XmlWriter.Create(Path.Combine(App.CAMERA_CONFIG_PATH, Settings.SerialNumber + ".xml")))
                serializer.WriteObject(writer, this);
        }

        public static Camera LoadFromXML(string path)
        {
            var serializer = new DataContractSerializer(typeof(Camera));
            using (XmlReader reader = XmlReader.Create(path))
                return (Camera)serializer.ReadObject(reader);
        }

        public void LoadSettingsFromXML(string path)
        {
            Camera temp = LoadFromXML(path);
            // The XML carries the region as DefaultROI; the loaded object has no Settings.
            SetRoi(temp.DefaultROI);
            Name = temp.Name;
            SerialNumber = temp.SerialNumber;            
        }     

        [OnDeserializing]
        private void OnDeserializing(StreamingContext ctx)
        {
            // The serializer skips constructors and initializers, so the pointer is reset here.
            CurrentFrameBuffer = IntPtr.Zero;
        }
    }
}
