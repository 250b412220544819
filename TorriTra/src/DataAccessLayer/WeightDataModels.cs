/*
 * Plain data classes for weight records: quantity changes and their results, material and
 * base-material rows, the outcome of a material update, and moved positions or measured values for
 * weight rows. Only WeightMaterialRow has behaviour of its own, a unit label lookup and a copy
 * method. The rest are property bags with no validation, so ranges and consistency between fields
 * depend on the code that fills them.
 */
namespace TorriTra.DataAccessLayer
{
    public class WeightQuantityChange
    {
        public int WeightInfoID { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// Nullable, so a change can carry a new quantity without giving a total weight.
        /// </summary>
        public double? TotalWeightKg { get; set; }
    }

    public class WeightQuantityResult
    {
        public int WeightInfoID { get; set; }
        public int Quantity { get; set; }
        public double UnitWeight { get; set; }
        public double Weight { get; set; }
    }

    public class WeightMaterialRow
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public double UnitWeight { get; set; }
        public string Unit { get; set; }
        public int CompanyID { get; set; }
        public System.DateTime? LastEdit { get; set; }
        public bool IsDeleted { get; set; }
        public int? BaseMaterialID { get; set; }
        public string LegacyId { get; set; }

        public static string UnitLabel(string type)
        {
            // Matching ignores case, so "area" or "AREA" both give kg/m2. Any other type,
            // including null, falls through to kg/m.
            if (string.Equals(type, "Area", System.StringComparison.OrdinalIgnoreCase)) return "kg/m2";
            if (string.Equals(type, "Volume", System.StringComparison.OrdinalIgnoreCase)) return "kg/m3";
            return "kg/m";
        }

        /// <summary>
        /// Field-by-field copy, so setting properties on the clone leaves the original row
        /// unchanged. Strings are shared, which is harmless because they are immutable. A property
        /// added to the class must also be added here or the clone will silently keep its default.
        /// </summary>
        public WeightMaterialRow Clone() =>
            new WeightMaterialRow
            {
                ID = ID,
                Name = Name,
                Type = Type,
                UnitWeight = UnitWeight,
                Unit = Unit,
                CompanyID = CompanyID,
                LastEdit = LastEdit,
                IsDeleted = IsDeleted,
                LegacyId = LegacyId,
                BaseMaterialID = BaseMaterialID
            };
    }

    public class WeightBaseMaterialRow
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public double Density { get; set; }
        public int CompanyID { get; set; }
        public System.DateTime? LastEdit { get; set; }
        public bool IsDeleted { get; set; }
        public string LegacyId { get; set; }
    }

    public class MaterialUpdateResult
    {
        public int MaterialID { get; set; }
        public bool Inserted { get; set; }
        public bool UnitWeightChanged { get; set; }
        public double OldUnitWeight { get; set; }
        public double NewUnitWeight { get; set; }
        public int WeightRowsUpdated { get; set; }
        public int WeightRowsSkipped { get; set; }
        /// <summary>
        /// Getter-only and initialised here, so the list is never null and callers add ids to it
        /// rather than replace it.
        /// </summary>
        public System.Collections.Generic.List<int> UpdatedRowIds { get; } =
            new System.Collections.Generic.List<int>();
    }

    /// <summary>
    /// A moved weight point: the absolute position of one row, or, with IsCategory, a delta added
    /// to every row of Category. Positions are in metres.
    /// </summary>
    public class WeightPositionChange
    {
        public bool IsCategory { get; set; }
        public string Category { get; set; }
        public int WeightInfoID { get; set; }
        public double LCG { get; set; }
        public double TCG { get; set; }
        public double VCG { get; set; }
    }

    /// <summary>
    /// Values measured from a row's linked objects: the absolute position in metres, and the
    /// quantity, total weight (kg, written only with UpdateWeight) and density to apply with it.
    /// </summary>
    public class WeightObjectChange
    {
        public int WeightInfoID { get; set; }
        public double LCG { get; set; }
        public double TCG { get; set; }
        public double VCG { get; set; }
        public bool UpdateWeight { get; set; }
        public double Weight { get; set; }
        /// <summary>
        /// Null keeps the stored density and quantity.
        /// </summary>
        public double? Density { get; set; }
        public int? Quantity { get; set; }
    }
}
