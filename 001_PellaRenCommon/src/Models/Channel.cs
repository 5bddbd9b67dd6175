/*
 * Describes one output channel of the analog settings: its output kind, channel number, source
 * axis, integer scale factor and tracker barcode, each stored through SetValue and marked for
 * data-contract serialization.
 */
using System.Runtime.Serialization;
using EZMetrology.MVVM;

namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public class Channel : BindableBase
    {
        private OutputType outputType;
        private int number;
        private AxisType outputVar;
        /// <summary>
        /// ScaleFac is an int, so only whole-number scale factors can be stored.
        /// </summary>
        private int scaleFac;
        private string trackerGroupBarcode;

        /// <summary>
        /// Analog or Digital output
        /// </summary>
        [DataMember]
        public OutputType OutputType
        {
            get { return outputType; }
            set => SetValue(ref outputType, value);
        }

        /// <summary>
        /// Number of output channel
        /// </summary>
        [DataMember]
        public int Number
        {
            get { return number; }
            set => SetValue(ref number, value);
        }

        /// <summary>
        /// Source (X, Y, or Z)
        /// </summary>
        [DataMember]
        public AxisType OutputVar
        {
            get { return outputVar; }
            set => SetValue(ref outputVar, value);
        }

        /// <summary>
        /// Voltage scaling 
        /// </summary>
        [DataMember]
        public int ScaleFac
        {
            get { return scaleFac; }
            set => SetValue(ref scaleFac, value);
        }

        /// <summary>
        /// Barcode for pMotion system (pairing)
        /// </summary>
        [DataMember]
        public string TrackerGroupBarcode
        {
            get { return trackerGroupBarcode; }
            set => SetValue(ref trackerGroupBarcode, value);
        }

        /// <summary>
        /// A new channel is analog, number 0, sourced from the X axis, scaled by 1 and has an empty
        /// barcode; AnalogObject.ReadXML adds one of these when the settings file is missing.
        /// </summary>
        public Channel()
        {
            Number = 0;
            OutputType = OutputType.Analog;
            OutputVar = AxisType.X;
            ScaleFac = 1;
            TrackerGroupBarcode = "";
        }
    }
}
