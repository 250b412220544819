using System;
using System.Collections.Generic;
using System.Linq;
using BrareLin.Logic;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Host;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static BrareLin.Tests.Jobs.Hydro.HydroUi;

namespace BrareLin.Tests.Jobs.Hydro
{
    /// <summary>
    /// The rules under the Hydrostatics tab's jobs, on the 12 × 4 × 3 m box hull through the
    /// solver the GZ and limiting-KG jobs call: the upright float and its trim estimate, GZ at
    /// small heel, the limiting KG at which the governing criterion is just met, and STIX's
    /// dynamic stability factor.
    /// </summary>
    [Collection("Plug-in")]
    public class HydroRuleTests
    {
        private const double KG = 1.0;
        private readonly Guid hull;

        public HydroRuleTests(PluginFixture fixture)
        {
            RhinoDoc.New();
            hull = AddBox();
            csAppConfig.HullIds = new List<Guid> { hull };
            csHullProvider.InvalidateCache();
            NhsCriteriaSettings.ResetToDefaults();
        }

        /// <summary>
        /// Draft from displacement: 38.4 m³ sinks the box to 0.8 m. Trim estimate from an LCG
        /// 0.3 m aft of the LCB: θ = (LCB − LCG)·∇ / I_L = 0.3 / BML, with BML = L²/12T.
        /// </summary>
        [Fact]
        public void UprightFloat_DraftFromDisplacement_TrimFromTheLcgOffset()
        {
            HydrostaticSolver.CalculateUprightHydrostatics(Displacement(0.8), Rho, KG, L / 2 - 0.3, hull,
                out double draft, out Plane plane, out double trimDeg, out Point3d lcf, out double gmt);

            Assert.Equal(800, draft, 0);
            Assert.Equal(800, plane.Origin.Z, 0);
            Assert.Equal(L / 2 * 1000, lcf.X, 0);
            Assert.Equal(0.4 + B * B / (12 * 0.8) - KG, gmt, 3);
            Assert.Equal(0.3 / (L * L / (12 * 0.8)) * 180 / Math.PI, trimDeg, 3);

            // The bisecting float cuts at each new draft and reports its LCF in metres.
            string[] shown = HydrostaticSolver.CalculateGZHullNOTTTT(Displacement(0.8), Rho, KG, L / 2 - 0.3,
                (Brep)RhinoDoc.ActiveDoc.Objects.FindId(hull).Geometry, Plane.WorldXY, out draft, out plane, out _, out lcf, out _);
            Assert.Equal(800, draft, 0);
            Assert.Contains("LCF: 6.000 m", shown);
        }

        /// <summary>At small heel a box's righting lever is GMt·sin φ (wall-sided: plus BMt/2·tan²φ·sin φ).</summary>
        [Fact]
        public void GZAtSmallHeelIsGMtTimesSinHeel()
        {
            Assert.True(HydrostaticSolver.ComputeGZFromSelectedHull(new Point3d(L / 2 * 1000, 0, KG * 1000), Rho, Displacement(T), hull,
                0, 3, 1, 1.0, GZTrimMode.FixedTrim, 0.0, out var angles, out var gz, out _, out double gmt, out _, null, false));

            double bmt = B * B / (12 * T);
            Assert.Equal(T / 2 + bmt - KG, gmt, 3);
            Assert.Equal(new[] { 0.0, 1, 2, 3 }, angles);
            Assert.Equal(0, gz[0], 6);
            for (int i = 1; i < angles.Count; i++)
            {
                double phi = angles[i] * Math.PI / 180;
                Assert.InRange(gz[i] / (gmt * Math.Sin(phi)), 0.998, 1.005);
                Assert.Equal(Math.Sin(phi) * (gmt + bmt / 2 * Math.Tan(phi) * Math.Tan(phi)), gz[i], 4);
            }
        }

        /// <summary>
        /// The limit found from the curve at KG 1 m is where the box, floated again with its KG
        /// there, just meets the governing criterion (area under GZ to 30°); a centimetre higher
        /// it fails.
        /// </summary>
        [Fact]
        public void LimitingKGJustMeetsTheGoverningCriterion()
        {
            var at = Curve(KG);
            var limit = LimitingKGSolver.Solve(at.Angles, at.Gz, KG, at.GMt, Displacement(T));
            Assert.True(limit.Found, limit.Message);
            Assert.True(limit.BaseKGPasses);
            Assert.Equal(new[] { "2.1 General intact stability — Area 0° to 30°" }, limit.GoverningCriteria);
            Assert.Equal(limit.LimitKG_m - KG, limit.Margin_m, 6);

            CriterionResult area = Area0To30(limit.LimitKG_m);
            Assert.True(area.Pass);
            Assert.Equal(NhsCriteriaSettings.Area0to30Min_mrad, area.Actual.Value, 3);
            Assert.False(Area0To30(limit.LimitKG_m + 0.01).Pass);
        }

        /// <summary>
        /// STIX's dynamic stability factor is the square root of AGZ / (15.81·√LH): an area of
        /// 0.64 × 15.81·√10 m·deg on a 10 m hull gives FDS = 0.8.
        /// </summary>
        [Fact]
        public void StixDynamicStabilityFactorIsTheSquareRootOfItsRatio()
        {
            double stix = Iso12217Rules.Stix(10, 9, 3, 0, 5000, 120, 0.64 * 15.81 * Math.Sqrt(10), 0.5, true,
                50, 6, 0, double.NaN, 0, false, out string breakdown);
            Assert.False(double.IsNaN(stix), breakdown);
            Assert.Contains("FDS = 0.8,", breakdown);
        }

        /// <summary>The box's GZ curve, 0–90° in 5° steps, with its criteria and GMt, at <paramref name="kg"/>.</summary>
        private (List<double> Angles, List<double> Gz, List<CriterionResult> Criteria, double GMt) Curve(double kg)
        {
            Assert.True(HydrostaticSolver.ComputeGZFromSelectedHull(new Point3d(L / 2 * 1000, 0, kg * 1000), Rho, Displacement(T), hull,
                0, 90, 5, 1.0, GZTrimMode.FixedTrim, 0.0, out var angles, out var gz, out var criteria, out double gmt, out _, null, false));
            return (angles, gz, criteria, gmt);
        }

        private CriterionResult Area0To30(double kg)
        {
            return Curve(kg).Criteria.Single(c => c.Name == "Area 0° to 30°");
        }
    }
}
