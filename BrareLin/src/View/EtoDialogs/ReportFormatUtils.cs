/*
 * Plain data holders for reports. ReportRow carries a summary line with count, quantity and unit,
 * unit weight, weight in kg, a Rhino centroid, a material ID and a selection flag. DetailRow
 * carries one object's values, keyed by its Guid and layer.
 */
using Rhino.Geometry;

namespace BrareLin.View.EtoDialogs
{
    public class ReportRow
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public int Count { get; set; }
        public double Quantity { get; set; }
        public string QuantityUnit { get; set; }
        public double UnitWeight { get; set; }
        public double WeightKg { get; set; }
        public Point3d Centroid { get; set; }
        public string MaterialId { get; set; }
        /// <summary>
        /// Nullable so a third, indeterminate state can be stored; new rows start selected.
        /// </summary>
        public bool? Selected { get; set; } = true;
    }

    public class DetailRow
    {
        public System.Guid ObjectId { get; set; }
        public string ObjectName { get; set; }
        public string Layer { get; set; }
        public double Quantity { get; set; }
        public string QuantityUnit { get; set; }
        public double UnitWeight { get; set; }
        public double WeightKg { get; set; }
        public Point3d Centroid { get; set; }
    }
}
