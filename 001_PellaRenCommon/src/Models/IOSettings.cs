using System.Runtime.Serialization;

namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public class IOSettings
    {
        [DataMember]
        public bool SaveImagesAuto { get; set; }

        [DataMember]
        public bool UseIOManager { get; set; }

        [DataMember]
        public bool EnableStartStopTrigg { get; set; }

        [DataMember]
        public string IOManIPAddr { get; set; }

        [DataMember]
        public int IOManPortNum { get; set; }

        public IOSettings()
        {
            this.IOManIPAddr = "127.0.0.1";
            this.IOManPortNum = 13000;
        }

        /// <summary>
        /// Data contract deserialization skips the constructor, so this callback restores the same
        /// defaults when the address is null or empty or the port is 0.
        /// </summary>
        [OnDeserialized()]
        void OnDeserializing(StreamingContext context)
        {
            if (string.IsNullOrEmpty(this.IOManIPAddr))
            {
                this.IOManIPAddr = "127.0.0.1";
            }
            if (this.IOManPortNum == 0) this.IOManPortNum = 13000;
        }
    }
}
