using System.Collections.Generic;

namespace TorriTra
{
    /// <summary>
    /// One weight item of a yacht: weights in kg, positions in metres, Margin in percent. Category
    /// holds the category name; the link to the Category row is CategoryID (navigation Category1).
    /// </summary>
    public class WeightInfo
    {
        public WeightInfo()
        {
            this.TankInfoRelation = new HashSet<TankInfoRelation>();
        }

        public int ID { get; set; }
        public int YachtID { get; set; }
        public double Weight { get; set; }
        public string Location { get; set; }
        public double LCG { get; set; }
        public double TCG { get; set; }
        public double VCG { get; set; }
        public string Category { get; set; }
        public string Item { get; set; }
        public string Brand { get; set; }
        public System.DateTime? LastEdit { get; set; }
        public double? Area { get; set; }
        public double? Density { get; set; }
        public double? Margin { get; set; }
        public double? OnboardRatio { get; set; }
        public double? ActualWeight { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Null counts as one piece.
        /// </summary>
        public int? Quantity { get; set; }
        public double? UnitWeight { get; set; }
        public int? CategoryID { get; set; }
        public int? SubCategoryID { get; set; }
        /// <summary>
        /// At most one of the two material links is set; MaterialMeasure is the measure per unit
        /// (area, length or volume) the material's unit weight is multiplied by.
        /// </summary>
        public int? WeightMaterialID { get; set; }
        public int? WeightBaseMaterialID { get; set; }
        public double? MaterialMeasure { get; set; }

        public virtual Yacht Yacht { get; set; }
        public virtual Category Category1 { get; set; }
        public virtual SubCategory SubCategory { get; set; }
        public virtual ICollection<TankInfoRelation> TankInfoRelation { get; set; }
    }
}
