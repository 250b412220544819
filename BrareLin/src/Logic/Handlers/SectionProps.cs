using Rhino;
using Rhino.Geometry;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Per-section wetted geometry consumed by <see cref="DamageStabilitySolver"/>.
    /// </summary>
    internal struct SectionProps
    {
        public bool   Valid;
        public double Area;
        public double Mx;
        public double My;
        public double Ixx;
        public double Iyy;
        public double WettedArea;
        /// <summary>
        /// Bounds of the wet span on the negative (min) and positive (max) sides.
        /// </summary>
        public double MinX;
        public double MaxX;
        public double MinY;
        public double MaxY;

        public static SectionProps Empty
        {
            get {
                SectionProps p = new SectionProps();
                // An empty accumulator counts as valid. The min bounds start at MaxValue and the
                // max bounds at MinValue, so the first wet point replaces both.
                p.Valid   = true;
                // Sentinels for "no wet geometry yet".
                p.MinX = double.MaxValue;    p.MaxX = double.MinValue;
                p.MinY = double.MaxValue;    p.MaxY = double.MinValue;
                return p;
            }
        }

        public void Accumulate(SectionProps other, double weight)
        {
            // Invalid sections add nothing. Each weighted sum scales area, moments and inertias by
            // the same weight, so a permeability of 0.95 contributes 95% of each.
            if (!other.Valid) return;
            Area   += weight * other.Area;
            Mx     += weight * other.Mx;
            My     += weight * other.My;
            Ixx    += weight * other.Ixx;
            Iyy    += weight * other.Iyy;
            // WettedArea is not accumulated here.
        }
    }
}
