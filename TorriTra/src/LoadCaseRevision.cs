/*
 * Numbered revision of a load case, repeating its name, dates, note, source, mass and arms
 * alongside RevNumber and the owning LoadCaseID, with navigation to both the load case and the
 * yacht.
 */
namespace TorriTra
{
    public class LoadCaseRevision
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int YachtID { get; set; }
        public System.DateTime CreateDate { get; set; }
        public string Note { get; set; }
        public string Source { get; set; }
        public double? TotalMassTonne { get; set; }
        public double? Longitudinal_Arm { get; set; }
        public double? Transversal_Arm { get; set; }
        public double? Vertical_Arm { get; set; }
        public int RevNumber { get; set; }
        public int LoadCaseID { get; set; }

        public virtual LoadCase LoadCase { get; set; }
        public virtual Yacht Yacht { get; set; }
    }
}
