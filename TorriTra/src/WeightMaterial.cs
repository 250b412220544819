namespace TorriTra
{
    /// <summary>
    /// A material preset of a company: UnitWeight per unit of Type (Area, Length). Name and Type
    /// are unique per company, deleted rows included.
    /// </summary>
    public class WeightMaterial
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public double UnitWeight { get; set; }
        public string Unit { get; set; }
        public int CompanyID { get; set; }
        public System.DateTime? LastEdit { get; set; }
        /// <summary>
        /// Soft delete flag; null counts as not deleted.
        /// </summary>
        public bool? IsDeleted { get; set; }
        public string LegacyId { get; set; }
        public int? BaseMaterialID { get; set; }

        public virtual Company Company { get; set; }
    }
}
