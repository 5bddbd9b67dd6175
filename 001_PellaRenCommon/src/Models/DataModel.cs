/*
 * Stores a set of samples for one tracker group and result, time-stamped at construction. Save
 * writes it as XML named after both ids into the given folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using EZMetrology.Debugging;
using PellaRen.Common.Managers;
using PellaRen.Common.Models.Utilites;

namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public class DataModel
    {
        //Serializable

        [DataMember]
        public Guid ResultId { get; set; }

        [DataMember]
        public Guid TrackerGroupId { get; set; }

        [DataMember]
        public string LocationName { get; set; }

        [DataMember]
        public List<Sample> Samples { get; set; }

        [DataMember]
        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// Samples stays null until the caller assigns it.
        /// </summary>
        public DataModel(Guid trackerGroupId, Guid resultId)
        {
            TrackerGroupId = trackerGroupId;
            ResultId = resultId;
            TimeStamp = DateTime.Now;
        }

        /// <summary>
        /// For group G and result R the file is "G;R.xml" in pathToCont. Any failure is logged with
        /// both ids and returns false.
        /// </summary>
        public bool Save(string pathToCont)
        {
            var path = Path.Combine(pathToCont, string.Format("{0};{1}.xml", TrackerGroupId, ResultId));
            var FileManager = new FileManager();

            try
            {
                FileManager.SaveToXml(this, path);
            }
            catch (Exception e)
            {
                Logger.Log(string.Format("Failed saving Data Model to file. TrackerGroup ID: {0}; Result ID: {1}", TrackerGroupId, ResultId), LogType.Error, e);
                return false;
            }

            return true;
        }
    }
}
