/*
 * Frozen copy of a load case item held under a RevisionSet, with the same quantities as
 * LoadCaseItem. Links to the live load case and compartment are kept only as Source ids, without
 * navigation properties. SourceCompartmentID stays nullable, so custom items keep a null there.
 */
namespace TorriTra
{
    public class LoadCaseItemSnapshot
    {
        public int ID { get; set; }
        public int RevisionSetID { get; set; }
        public int SourceLoadCaseItemID { get; set; }
        public int SourceLoadCaseID { get; set; }
        public int? SourceCompartmentID { get; set; }
        public string CustomItemName { get; set; }
        public double? Quantity { get; set; }
        public double? Percentage { get; set; }
        public double? UnitMassTonne { get; set; }
        public string TotalMassTonne { get; set; }
        public double? LongitudinalArm { get; set; }
        public double? TransversalArm { get; set; }
        public double? VerticalArm { get; set; }
        public double? UnitVolume { get; set; }
        public double? TotalVolume { get; set; }
        public double? TotalFSMTonne { get; set; }
        public string FSMType { get; set; }
        public virtual RevisionSet RevisionSet { get; set; }
    }
}
