/*
 * Analytics entity for one load case of a yacht, with its total mass and three arms stored as
 * nullable values. The constructor gives it empty collections of items and revisions. It also gets
 * two separate LoadCaseLink collections, matching the two LoadCase navigations on LoadCaseLink.
 */
using System;
using System.Collections.Generic;

namespace TorriTra
{
    public class LoadCase
    {
        public LoadCase()
        {
            this.LoadCaseItem = new HashSet<LoadCaseItem>();
            this.LoadCaseLink = new HashSet<LoadCaseLink>();
            this.LoadCaseLink1 = new HashSet<LoadCaseLink>();
            this.LoadCaseRevision = new HashSet<LoadCaseRevision>();
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public int YachtID { get; set; }
        public System.DateTime CreateDate { get; set; }
        public string Note { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// The unit of this value depends on Source: the csLoadCaseUnits helpers treat a LightShip
        /// source as kilograms, so read it through DisplacementTonnes rather than directly.
        /// </summary>
        public double? TotalMassTonne { get; set; }
        public double? Longitudinal_Arm { get; set; }
        public double? Transversal_Arm { get; set; }
        public double? Vertical_Arm { get; set; }

        public virtual Yacht Yacht { get; set; }
        public virtual ICollection<LoadCaseItem> LoadCaseItem { get; set; }
        public virtual ICollection<LoadCaseLink> LoadCaseLink { get; set; }
        public virtual ICollection<LoadCaseLink> LoadCaseLink1 { get; set; }
        public virtual ICollection<LoadCaseRevision> LoadCaseRevision { get; set; }
    }
}
