/*
 * Captures, for one location and one camera, the A and B clusters of the matching ensembles in the
 * active acquisition, plus a found flag, and writes them to an XML file. The detailed constructor
 * reads the selected session's active acquisition, keeps the tracker groups named by the location,
 * then the ensembles tied to those trackers and to the camera, and saves at once.
 * ClusterSerializer keeps each cluster with its camera and tracker IDs. Saving uses
 * DataContractSerializer with extra known types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Documents;
using System.Xml;
using EZMetrology.MVVM;
using PellaRen;
using PellaRen.Common;
using PellaRen.Common.Utilities;
using PellaRen.Common.ViewModels;
using SMR.CV;

namespace PellaRen.Common.Models
{
    [DataContract]
    [KnownType(typeof(XmlDumpingObject))]
    public class XmlDumpingObject : BindableBase
    {
  
        //For xml dumping
        private List<ClusterSerializer> clusterASer;

        private List<ClusterSerializer> clusterBSer;

        private int found;

        [DataMember]
        public int Found
        {
            get { return found; }
            set { SetValue(ref found, value); }
        }

        [DataMember]
        public List<ClusterSerializer> ClusterASer
        {
            get { return clusterASer; }
            set { SetValue(ref clusterASer, value); }
        }

        [DataMember]
        public List<ClusterSerializer> ClusterBSer
        {
            get { return clusterBSer; }
            set { SetValue(ref clusterBSer, value); }
        }

        private TrackerGroup xmlDumpingTg { get; set; }

		/// <summary>
		/// Starts with empty lists so clusters can be added without null checks.
		/// </summary>
		public XmlDumpingObject() 
        {
            ClusterASer = new List<ClusterSerializer>();
            ClusterBSer = new List<ClusterSerializer>();
        }

        /// <summary>
        /// Reads the session through the main view model, so a session with an active acquisition
        /// must be selected. The file is written before the constructor returns.
        /// </summary>
        public XmlDumpingObject(LocationDefinition locDef, string imagepath, string filename, Guid cameraId) 
        {

            {
                var activeAcq = MainViewModel.Current.SessionSetupViewModel.SelectedSession.Session.ActiveAcquisition;
                ClusterASer = new List<ClusterSerializer>();
                ClusterBSer = new List<ClusterSerializer>();
                var tgList = activeAcq.TrackerGroupCollection.Where(tg => locDef.TrackerGroupIds.Contains(tg.Id)).ToList();
                // Each kept ensemble adds its A cluster and its B cluster at the same index in the
                // two lists.
                foreach (var ens in activeAcq.EnsembleCollection.Where(ens => tgList.Any(tg => tg.ListOfTrackerID.Contains(ens.LinkedTrackerId)) && ens.LinkedCameraId == cameraId))
                {
                    ClusterASer.Add(new ClusterSerializer(ens.ClusterA, ens.LinkedCameraId, ens.LinkedTrackerId));
                    ClusterBSer.Add(new ClusterSerializer(ens.ClusterB, ens.LinkedCameraId, ens.LinkedTrackerId));
                }
                // Found is 1 when every ensemble linked to locDef.CameraPairId is found, and 0
                // otherwise. With no such ensembles, All returns true, so Found is 1.
                Found = Convert.ToInt16(activeAcq.EnsembleCollection.Where(ens => ens.LinkedCameraId == locDef.CameraPairId).All(ens => ens.EnsembleFound));
            }
            SaveToXml(imagepath, filename);
        }

        private void SaveToXml(string imagepath, string filename)
        {
            try
            {
                // The file is filename.xml inside imagepath, and an existing file of that name is
                // overwritten.
                using (var writer = XmlWriter.Create(System.IO.Path.Combine(imagepath, filename + ".xml")))
                {
                    Type type = typeof(XmlDumpingObject);
                    List<Type> knownTypesList = new List<Type>();
                    knownTypesList.Add(typeof(AngleConvention));
                    knownTypesList.Add(typeof(SphereApproxMethod));
                    knownTypesList.Add(typeof(ContourApproximation));
                    knownTypesList.Add(typeof(BitDepth));
                    knownTypesList.Add(typeof(ContourHierarchy));
                    knownTypesList.Add(typeof(ThresholdMode));
                    var dcs = new DataContractSerializer(type, knownTypesList);
                    dcs.WriteObject(writer, this);
                }
            }
            catch (System.IO.IOException ex)
            {
                // Only IO errors are caught, and other exceptions reach the caller. The window is
                // blurred while the message shows and unblurred after it.
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Error Saving", "Cannot save file, make sure it is not open in another program.");
                Console.WriteLine(ex.Message);
                WindowsBlurringEffects.UnBlurr();
            }
        }
    }

    /// <summary>
    /// Keeps the camera and tracker IDs beside each cluster so the written XML still links every
    /// cluster to its ensemble.
    /// </summary>
    [DataContract]
    public class ClusterSerializer : BindableBase
    {
        private Cluster cluster;
        private Guid trackerId;
        private Guid cameraId;

        [DataMember]
        public Cluster Cluster
        {
            get { return cluster; }
            set { SetValue(ref cluster, value); }
        }

        [DataMember]
        public Guid TrackerId
        {
            get { return trackerId; }
            set { SetValue(ref trackerId, value); }
        }

        [DataMember]
        public Guid CameraId
        {
            get { return cameraId; }
            set { SetValue(ref cameraId, value); }
        }

        public ClusterSerializer(Cluster cluster, Guid linkedcamId, Guid linkedtrackerId)
        {
            this.Cluster = cluster;
            this.TrackerId = linkedtrackerId;
            this.CameraId = linkedcamId;
        }
    }
}
