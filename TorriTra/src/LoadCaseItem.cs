/*
 * One line of a load case: a compartment or a custom named item, with quantity, fill percentage,
 * unit and total mass, arms, volumes and free surface moment.
 */
namespace TorriTra
{
    public class LoadCaseItem
    {
        public int ID { get; set; }
        //CompartmentID NULL => manually entered item (CustomItemName).
        public int? CompartmentID { get; set; }
        public string CustomItemName { get; set; }
        public double? Quantity { get; set; }
        public double? Percentage { get; set; }
        public double? UnitMassTonne { get; set; }
        /// <summary>
        /// Total mass is held as a string, unlike the unit mass and arms, so callers must parse it
        /// before summing.
        /// </summary>
        public string TotalMassTonne { get; set; }
        public double? LongitudinalArm { get; set; }
        public double? TransversalArm { get; set; }
        public double? VerticalArm { get; set; }
        public double? UnitVolume { get; set; }
        public double? TotalVolume { get; set; }
        public double? TotalFSMTonne { get; set; }
        public string FSMType { get; set; }
        public int LoadCaseID { get; set; }

        public virtual Compartment Compartment { get; set; }
        public virtual LoadCase LoadCase { get; set; }
    }
}
