/*
 * Pairs one tracker group with a growing list of reference type holders.
 */
using System.Collections.Generic;

namespace PellaRen.Common.Models
{
    public class DriveViewItem
    {
        public TrackerGroup TrackerGroup { get; set; }
        public List<ReferenceTypeHolder> holderList { get; set; }

        #region Constructor
        public DriveViewItem(TrackerGroup tg)
        {
            this.TrackerGroup = tg;
            this.holderList = new List<ReferenceTypeHolder>();
        }
        #endregion
        
        /// <summary>
        /// Appends without checking for duplicates or null.
        /// </summary>
        public void AddNewTypeList(ReferenceTypeHolder type)
        {
            this.holderList.Add(type);
        }
    }

}
