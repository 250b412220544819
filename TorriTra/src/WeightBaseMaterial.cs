namespace TorriTra
{
    /// <summary>
    /// A base material of a company with its density (kg/m3). Name is unique per company, deleted
    /// rows included.
    /// </summary>
    public class WeightBaseMaterial
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public double Density { get; set; }
        public int CompanyID { get; set; }
        public System.DateTime? LastEdit { get; set; }
        /// <summary>
        /// Soft delete flag; null counts as not deleted.
        /// </summary>
        public bool? IsDeleted { get; set; }
        public string LegacyId { get; set; }

        public virtual Company Company { get; set; }
    }
}
