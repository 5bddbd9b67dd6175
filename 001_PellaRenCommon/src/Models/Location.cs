/*
 * Groups a location's name, its camera pair, its tracker groups and the ensembles on it, plus a
 * take-reference flag. A location can be built empty, from a stored LocationDefinition, or from a
 * camera pair and a list of tracker groups.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PellaRen.Common.Models;


namespace PellaRen.Common.Models
{
    [DataContract(Namespace = "")]
    public class Location
    {
        private bool isTakeReference;

        public LocationEnum Name { get; set; }

        public CameraPair CameraPair { get; set; }

        public List<TrackerGroup> TrackerGroups { get; set; }

        public List<Ensemble> EnsemblesOnLocation { get; set; }

        public bool IsTakeReference
        {
            set { this.isTakeReference = value; }
            get { return this.isTakeReference; }
        }

        public Location()
        {
            this.TrackerGroups = new List<TrackerGroup>();
        }

        public Location(LocationDefinition locDef)
        {
            this.Name = locDef.LocationName;
            // The pair is looked up by id in App.CameraPairs; when none matches, CameraPair is
            // null.
            this.CameraPair = App.CameraPairs.FirstOrDefault(cp => cp.Id == locDef.CameraPairId);
            this.EnsemblesOnLocation = new List<Ensemble>();
            this.TrackerGroups = new List<TrackerGroup>();
        }

        public Location(CameraPair cp, List<TrackerGroup> tgs)
        {
            this.CameraPair = cp;
            // The list is stored by reference, not copied, and EnsemblesOnLocation is left null.
            this.TrackerGroups = tgs;
        }

        public void ChangeType(LocationEnum locEnum)
        {
            this.Name = locEnum;
        }
    }
}
