/*
 * Frozen copy of a load case's own fields held under a RevisionSet, keeping the source load case
 * and yacht as plain ids. Its items and links are held separately as LoadCaseItemSnapshot and
 * LoadCaseLinkSnapshot rows.
 */
namespace TorriTra
{
    public class LoadCaseSnapshot
    {
        public int ID { get; set; }
        public int RevisionSetID { get; set; }
        public int SourceLoadCaseID { get; set; }
        public int YachtID { get; set; }
        public string Name { get; set; }
        public System.DateTime CreateDate { get; set; }
        public string Note { get; set; }
        public string Source { get; set; }
        public double? TotalMassTonne { get; set; }
        public double? Longitudinal_Arm { get; set; }
        public double? Transversal_Arm { get; set; }
        public double? Vertical_Arm { get; set; }
        public virtual RevisionSet RevisionSet { get; set; }
    }
}
