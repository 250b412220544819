/*
 * Plain data record of one measured weight layer; the row refresh sums WeightKg and Quantity and
 * weights Centroid by WeightKg.
 */
using System;
using Rhino.Geometry;

namespace BrareLin.Logic.Weight
{
    /// <summary>One measured weight entry of an object.</summary>
    public class WeightResult
    {
        public Guid ObjectId;
        public string Name;
        public WeightType Type;
        public double Quantity;
        public double UnitWeight;
        public double WeightKg;
        public Point3d Centroid;
        /// <summary>
        /// A null or empty id marks the whole linked row as mixed, so no material is filed for it.
        /// </summary>
        public string MaterialId;
    }
}
