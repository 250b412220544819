/*
 * Checks a damaged GZ curve and its equilibrium against the configurable damage-stability limits
 * in NhsCriteriaSettings. DamageCriteriaInputs carries what the curve alone cannot give: the
 * minimum freeboard and its point, the equilibrium heel and the first downflooding angle, with NaN
 * meaning not available. MinFreeboard fills in the freeboard part by asking the solver for the
 * freeboard at each key point. Evaluate then turns the curve and the inputs into criterion
 * results, using the curve helpers of StabilityCriteriaEvaluator.
 */
using TorriTra;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Inputs the critical-value evaluation needs beyond the GZ curve.
    /// </summary>
    internal sealed class DamageCriteriaInputs
    {
        public bool   IsDamaged             = true;
        /// <summary>
        /// NaN means no key-point freeboard was found, and Evaluate then leaves the freeboard
        /// criterion undecided.
        /// </summary>
        public double MinFreeboard_m        = double.NaN;
        public string MinFreeboardPoint;              // where that minimum was measured, for the report
        public double EquilibriumHeelDeg    = 0;
        /// <summary>
        /// NaN means there is no downflooding angle, so the range ends at vanishing stability
        /// alone.
        /// </summary>
        public double FirstDownfloodingAngleDeg = double.NaN;
        public string DamageCaseName;
    }

    /// <summary>
    /// Damage-stability equilibrium verification. Kept here rather than inside
    /// <see cref="DamageStabilitySolver"/> deliberately: this is policy applied
    /// to the solver's output — bound to NhsCriteriaSettings so the user can adapt it.
    /// </summary>
    internal static class DamageStabilityCriteriaEvaluator
    {
        private const string Sec = "11.3 Damage Stability";

        /// <summary>
        /// Returns an empty list when damage stability is disabled. Otherwise the freeboard and
        /// equilibrium-angle checks always come first, followed by range, max GZ and area. When the
        /// curve is unusable, those last three carry no verdict.
        /// </summary>
        public static List<CriterionResult> Evaluate(List<double> anglesDeg, List<double> gz_m, DamageCriteriaInputs inp)
        {
            var list = new List<CriterionResult>();
            if (!NhsCriteriaSettings.EnableDamageStability) return list;
            inp = inp ?? new DamageCriteriaInputs();

            // A usable curve needs at least two angles and one GZ value for each angle.
            bool hasCurve = anglesDeg != null && gz_m != null && anglesDeg.Count >= 2 && anglesDeg.Count == gz_m.Count;

            // 1. Freeboard above the equilibrium waterline at the key points.
            var fb = new CriterionResult(Sec, "11.3.1.1 Equilibrium waterline")
            { Required = NhsCriteriaSettings.DamageMinFreeboard_m, Comparison = ">=", Unit = "m" };
            // A null Pass leaves the verdict open instead of failing the check.
            if (double.IsNaN(inp.MinFreeboard_m))
            {
                fb.Pass = null; fb.Note = "No key points defined — add openings on the Downflooding Points tab";
            }
            else
            {
                fb.Actual = inp.MinFreeboard_m;
                fb.Pass   = inp.MinFreeboard_m >= NhsCriteriaSettings.DamageMinFreeboard_m;
                fb.Note   = string.IsNullOrWhiteSpace(inp.MinFreeboardPoint) ? null
                            : "governing point: " + inp.MinFreeboardPoint;
            }
            list.Add(fb);

            // 2. The equilibrium heel stays within the limit.
            double h = Math.Abs(inp.EquilibriumHeelDeg);
            // The heel is taken as an absolute value, so port and starboard heel are judged alike,
            // and this check runs even without a curve.
            list.Add(new CriterionResult(Sec, "11.3.1.4 Equilibrium angle")
            { Required = NhsCriteriaSettings.DamageEquilibriumHeelMax_deg, Comparison = "<=",
              Actual = h, Unit = "deg", Pass = h <= NhsCriteriaSettings.DamageEquilibriumHeelMax_deg });

            if (!hasCurve)
            {
                list.Add(NotAnalysed("11.3.1.4 Range of positive stability", NhsCriteriaSettings.DamageRangeMin_deg,  ">=", "deg", "No damaged GZ curve"));
                list.Add(NotAnalysed("11.3.1.4 Value of max. GZ",            NhsCriteriaSettings.DamageMaxGZMin_m,    ">=", "m",   "No damaged GZ curve"));
                list.Add(NotAnalysed("11.3.1.4 GZ area under curve",         NhsCriteriaSettings.DamageAreaMin_mrad,  ">=", "m·rad", "No damaged GZ curve"));
                return list;
            }

            double last  = anglesDeg[anglesDeg.Count - 1];
            double vanish = StabilityCriteriaEvaluator.AngleOfVanishingStability(anglesDeg, gz_m);
            // When GZ never reaches zero in the sampled range, the last sampled angle serves as
            // the vanishing angle.
            if (double.IsNaN(vanish)) vanish = last;                 // curve still positive at the last sampled angle
            double dfd = inp.FirstDownfloodingAngleDeg;
            // The effective end of the range is min(first downflooding, vanishing),
            // and neither may precede the equilibrium.
            double eq  = h;
            // Worked case: equilibrium 3°, vanishing 48°, downflooding 35° and last angle 60° give
            // upper 35°, range 32° and the note "3° to 35° (limited by first downflooding angle)".
            // When upper is at or below the equilibrium, the range is clamped to 0.
            double upper = double.IsNaN(dfd) ? vanish : Math.Min(dfd, vanish);
            upper = Math.Min(upper, last);
            string rangeNote = upper <= eq + 1e-9
                ? string.Format("no positive range above the equilibrium angle ({0:0.#}°)", eq)
                : string.Format("{0:0.#}° to {1:0.#}° ", eq, upper) +
                  (double.IsNaN(dfd) ? "(limited by vanishing stability; no downflooding angle available)"
                   : dfd <= vanish ? "(limited by first downflooding angle)" : "(limited by vanishing stability)");

            double range = Math.Max(upper - eq, 0.0);
            list.Add(new CriterionResult(Sec, "11.3.1.4 Range of positive stability")
            { Required = NhsCriteriaSettings.DamageRangeMin_deg, Comparison = ">=",
              Actual = range, Unit = "deg", Pass = range >= NhsCriteriaSettings.DamageRangeMin_deg,
              Note = rangeNote });

            double peakAngle;
            double peakWithin;
            // This call only finds the angle of the highest GZ between the equilibrium and the
            // last angle; its return value is discarded. That angle, clamped between the
            // equilibrium and upper, closes the window for the reported maximum; e.g. a peak at
            // 40° with upper at 35° gives a window of 3° to 35°.
            StabilityCriteriaEvaluator.FindMaxGZ(anglesDeg, gz_m, eq, Math.Max(eq, last), out peakWithin);
            double peakInRange = Math.Min(upper, Math.Max(eq, peakWithin));
            var peak = new CriterionResult(Sec, "11.3.1.4 Value of max. GZ")
            { Required = NhsCriteriaSettings.DamageMaxGZMin_m, Comparison = ">=", Unit = "m" };
            if (peakInRange <= eq + 1e-9)
            {
                peak.Pass = false; peak.Actual = 0; peak.Note = "No positive range above the equilibrium angle";
            }
            else
            {
                // max-GZ within the effective positive-GZ window (NOT max over the whole curve)
                double maxV = StabilityCriteriaEvaluator.FindMaxGZ(anglesDeg, gz_m, eq, peakInRange, out peakAngle);
                peak.Actual = maxV;
                peak.Pass   = maxV >= NhsCriteriaSettings.DamageMaxGZMin_m;
                peak.Note   = string.Format("occurs at {0:0.#}°; window {1:0.#}° to {2:0.#}°", peakAngle, eq, peakInRange);
            }
            list.Add(peak);

            // The area is integrated over the same equilibrium-to-upper window as the range.
            double area = StabilityCriteriaEvaluator.IntegrateGZ(anglesDeg, gz_m, eq, upper);
            list.Add(new CriterionResult(Sec, "11.3.1.4 GZ area under curve")
            { Required = NhsCriteriaSettings.DamageAreaMin_mrad, Comparison = ">=",
              Actual = area, Unit = "m·rad", Pass = area >= NhsCriteriaSettings.DamageAreaMin_mrad,
              Note = rangeNote });
            return list;
        }

        /// <summary>
        /// Builds a criterion that has its limit but no actual value and a null verdict.
        /// </summary>
        private static CriterionResult NotAnalysed(string name, double required, string cmp, string unit, string note)
        {
            return new CriterionResult(Sec, name)
            { Required = required, Comparison = cmp, Unit = unit, Pass = null, Note = note };
        }

        /// <summary>
        /// Minimum freeboard among the key points at the given flooded state,
        /// and the name of the point where it occurs.
        /// </summary>
        public static void MinFreeboard(DamageStabilitySolver solver, DamagedFloatState st,
                                        IList<Tuple<string, Point3d>> keyPointsModel,
                                        out double minFb, out string atName)
        {
            // The outputs start as NaN and null, and callers get those values when the state is
            // invalid or no key point yields a freeboard.
            minFb = double.NaN; atName = null;
            if (solver == null || !st.Valid || keyPointsModel == null || keyPointsModel.Count == 0) return;
            foreach (var kp in keyPointsModel)
            {
                double fb = solver.FreeboardOf(st, kp.Item2);
                if (double.IsNaN(fb)) continue;
                // Points with a NaN freeboard are skipped, and the strict comparison keeps the
                // earliest point on a tie.
                if (double.IsNaN(minFb) || fb < minFb) { minFb = fb; atName = kp.Item1; }
            }
        }
    }
}
