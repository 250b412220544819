/*
 * Header for one saved snapshot of a yacht's data: a revision number, creation date, note, creator
 * and whether it was taken automatically. Its six collections hold the frozen rows for
 * compartments, load cases, load case items, links, tank relations and weight records. The
 * compartment, load case, item and link snapshots carry a RevisionSetID back to it. The
 * constructor starts every collection empty, so a new set can be filled and saved in one pass.
 */
using System.Collections.Generic;

namespace TorriTra
{
    public class RevisionSet
    {
        public RevisionSet()
        {
            this.CompartmentSnapshot = new HashSet<CompartmentSnapshot>();
            this.LoadCaseItemSnapshot = new HashSet<LoadCaseItemSnapshot>();
            this.LoadCaseLinkSnapshot = new HashSet<LoadCaseLinkSnapshot>();
            this.LoadCaseSnapshot = new HashSet<LoadCaseSnapshot>();
            this.TankInfoRelationSnapshot = new HashSet<TankInfoRelationSnapshot>();
            this.WeightInfoSnapshot = new HashSet<WeightInfoSnapshot>();
        }

        public int ID { get; set; }
        public int YachtID { get; set; }
        public int RevNumber { get; set; }
        public System.DateTime CreateDate { get; set; }
        public string Note { get; set; }
        public string CreatedBy { get; set; }
        public bool IsAutoSnapshot { get; set; }
        public virtual ICollection<CompartmentSnapshot> CompartmentSnapshot { get; set; }
        public virtual ICollection<LoadCaseItemSnapshot> LoadCaseItemSnapshot { get; set; }
        public virtual ICollection<LoadCaseLinkSnapshot> LoadCaseLinkSnapshot { get; set; }
        public virtual ICollection<LoadCaseSnapshot> LoadCaseSnapshot { get; set; }
        public virtual ICollection<TankInfoRelationSnapshot> TankInfoRelationSnapshot { get; set; }
        public virtual ICollection<WeightInfoSnapshot> WeightInfoSnapshot { get; set; }
    }
}
