/*
 * Holds the analog output settings (a board number and a list of channels) and stores them in
 * AnalogOutputSettings.xml in the application folder. ReadXML loads the file into the existing
 * instance, replacing the board number and the channel items in place rather than replacing the
 * collection object. When the file is missing, ReadXML adds one default channel, writes the file
 * with WriteXML and then reads it back, so a first run ends with that single default channel.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Runtime.Serialization;
using EZMetrology.MVVM;
using System.Xml.Serialization;
using System.Xml;
using PellaRen.Common.Utilities;
using PellaRen.Common.ViewModels;

namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public class AnalogObject : BindableBase
    {
        private int boardnum;
        private ObservableCollection<Channel> channel;

        /// <summary>
        /// Board number for analog board in use
        /// </summary>
        [DataMember]
        public int BoardNum
        {
            get { return boardnum; }
            set => SetValue(ref boardnum, value);
        }

        /// <summary>
        /// Set of channels in use for the board
        /// </summary>
        [DataMember]
        public ObservableCollection<Channel> Channels
        {
            get { return channel; }
            set => SetValue(ref channel, value);
        }

        /// <summary>
        /// Starts with board 0 and an empty, non-null channel collection, so ReadXML can clear and
        /// add to it directly.
        /// </summary>
        public AnalogObject()
        {
            BoardNum = 0;
            Channels = new ObservableCollection<Channel>();
        }

        /// <summary>
        /// writes the xml to the application folder
        /// </summary>
        private void WriteXML()
        {
            try
            {
                XmlWriter xmlWriter = XmlWriter.Create(Path.Combine(App.APP_FULL_PATH, "AnalogOutputSettings.xml"));
                using (xmlWriter)
                {
                    DataContractSerializer ser = new DataContractSerializer(typeof(AnalogObject), new List<Type> { typeof(Channel) });
                    ser.WriteObject(xmlWriter, this);
                }
            }
            catch (IOException)
            {
                //This will be thrown if the settings file is open
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Error Saving", "Cannot save file, make sure it is not open in another program.");
                WindowsBlurringEffects.UnBlurr();
            }
        }

        public void ReadXML()
        {
            try
            {
                var xmlFileReader = XmlReader.Create(Path.Combine(App.APP_FULL_PATH, "AnalogOutputSettings.xml"));
                XmlSerializer deserializer = new XmlSerializer(typeof(AnalogObject));
                using (xmlFileReader)
                {
                    // Only BoardNum and the channel items are copied from the deserialized object;
                    // this instance and its Channels collection stay the same objects.
                    AnalogObject readObj = (AnalogObject)deserializer.Deserialize(xmlFileReader);
                    BoardNum = readObj.BoardNum;
                    // The channels read from the file replace the current ones.
                    Channels.Clear();
                    foreach(Channel channelObj in readObj.Channels)
                    {
                        Channels.Add(channelObj);
                    }
                }
            }
            catch (IOException ioex)
            {
                // Only a missing-file error leads to creating the file; any other IOException is
                // caught here and leaves the current values unchanged.
                if (ioex.Message.Contains("Could not find file"))
                {
                    //Create the file
                    Channels.Add(new Channel());
                    // The write has to happen before the recursive read, which then clears
                    // Channels and reloads the single default channel from the new file.
                    WriteXML();
                    ReadXML();
                }
            }
        }
    }
}
