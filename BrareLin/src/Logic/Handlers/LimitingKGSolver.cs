using System;
using System.Collections.Generic;
using System.Linq;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Finds the highest vertical position of the centre of gravity at which the enabled
    /// criteria are still satisfied. Raising the KG tilts the GZ curve: GZ(φ) decreases by
    /// (KG' − KG)·sin φ and the metacentric height by (KG' − KG).
    ///
    /// The satisfied set is not one interval. A criterion on GM fails all raised positions,
    /// while a threshold crossing of one on the GZ curve can recover at a later bisection
    /// midpoint. The search therefore brackets the limit by step doubling from the base KG
    /// and bisects inside that bracket.
    /// </summary>
    public static class LimitingKGSolver
    {
        public class Result
        {
            public bool Found;
            public double LimitKG_m;
            public double GMtAtLimit_m;
            public bool BaseKGPasses;
            public double Margin_m;
            public List<CriterionResult> CriteriaAtLimit;
            public string Message;
            public List<string> GoverningCriteria = new List<string>();
            public List<string> IgnoredKGIndependentFails = new List<string>();
        }

        const double Deg2Rad = Math.PI / 180.0;

        /// <summary>Bisection tolerance on KG, metres — a millimetre of KG is
        /// finer than any survey-accuracy GZ curve can support.</summary>
        public const double Tolerance_m = 0.001;

        public static Result Solve(List<double> anglesDeg, List<double> gz_m,
                                   double baseKG_m, double baseGMt_m,
                                   double displacementTonnes)
        {
            var res = new Result { LimitKG_m = double.NaN, GMtAtLimit_m = double.NaN };
            if (anglesDeg == null || gz_m == null || anglesDeg.Count < 2 || anglesDeg.Count != gz_m.Count)
            {
                res.Message = "Not enough GZ points to evaluate the criteria.";
                return res;
            }

            // The sines are computed once, because every KG probe shifts GZ by delta·sin φ at the
            // same angles.
            double[] sinPhi = anglesDeg.Select(a => Math.Sin(a * Deg2Rad)).ToArray();

            // Static boat context the evaluator would otherwise read itself;
            // captured once since it does not move with the KG.
            IsoEvalContext isoCtx = IsoEvalContext.Capture(double.NaN);

            // Evaluates the criteria for one constant KG: GZ(φ) shifted by (KG − baseKG)·sin φ,
            // GMt by (KG − baseKG).
            List<CriterionResult> EvalAt(double kg)
            {
                double delta = kg - baseKG_m;
                var gz = new List<double>(gz_m.Count);
                for (int i = 0; i < gz_m.Count; i++) gz.Add(gz_m[i] - delta * sinPhi[i]);
                // GM is only known from the base solve — shifted consistently; NaN stays NaN.
                double gmt = double.IsNaN(baseGMt_m) ? double.NaN : baseGMt_m - delta;
                return StabilityCriteriaEvaluator.Evaluate(anglesDeg, gz, gmt, displacementTonnes, isoCtx);
            }

            var baseRows = EvalAt(baseKG_m);
            // The probe 1 m above the base is used only to find out which rows respond to KG. Its
            // pass or fail result is never used.
            var probeRows = EvalAt(baseKG_m + 1.0);
            if (baseRows.Count == 0)
            {
                res.Message = "No stability criteria are enabled (check the Criteria settings).";
                return res;
            }

            // Row-wise sensitivity against a 1 m KG probe. A row whose actual value is unchanged
            // (unknown at both, or equal within 1e-9) does not respond to KG and is left out of
            // the search.
            HashSet<int> kgIndependent = new HashSet<int>();
            // Rows are matched by index, so this assumes both evaluations return the criteria in
            // the same order.
            for (int i = 0; i < baseRows.Count && i < probeRows.Count; i++)
            {
                bool unchangedActual = baseRows[i].Actual == null && probeRows[i].Actual == null
                    || (baseRows[i].Actual != null && probeRows[i].Actual != null
                        && Math.Abs(baseRows[i].Actual.Value - probeRows[i].Actual.Value) < 1e-9);
                if (unchangedActual)
                {
                    kgIndependent.Add(i);
                }
            }

            // Reported in base order as a warning only.
            for (int i = 0; i < baseRows.Count; i++)
            {
                if (kgIndependent.Contains(i) && baseRows[i].Pass == false)
                    res.IgnoredKGIndependentFails.Add(baseRows[i].Section + " — " + baseRows[i].Name);
            }

            bool KgDependentPasses(List<CriterionResult> rows)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    // Rows with no verdict (a null Pass) are treated as passing, so they never
                    // limit the KG.
                    if (rows[i].Pass == null || kgIndependent.Contains(i)) continue;
                    if (rows[i].Pass == false) return false;
                }
                return true;
            }

            bool PassesAt(double kg) => KgDependentPasses(EvalAt(kg));
            res.BaseKGPasses = KgDependentPasses(baseRows);

            const double kgFloor = 0.01; // a binding criterion failing below this is not a practical limit
            // The search cap is 30 m above the base KG plus the positive GM, or plus 10 m when GM
            // is unknown. Worked example: base KG 2 m and GM 1.2 m give a cap of 33.2 m.
            double hardCap = (double.IsNaN(baseGMt_m) ? baseKG_m + 10.0 : baseKG_m + Math.Max(baseGMt_m, 0.0)) + 30.0;
            const double coarseStep = 0.5;
            const int maxBisections = 100;

            double passKg;
            double failKg;

            if (res.BaseKGPasses)
            {
                // Step-doubling upper-bracket search. It only answers whether a failing
                // region is found before the cap; it cannot prove monotonicity.
                passKg = baseKG_m;
                failKg = double.NaN;
                // The steps double as 0.5, 1, 2 and so on, and each is added to the last passing
                // KG. From a base of 2 m the probes are 2.5, 3.5 and 5.5 m.
                for (double step = coarseStep; passKg + step <= hardCap; step *= 2.0)
                {
                    double candidate = passKg + step;
                    if (PassesAt(candidate))
                    {
                        passKg = candidate;
                    }
                    else
                    {
                        failKg = candidate;
                        break;
                    }
                }
                if (double.IsNaN(failKg))
                {
                    res.Message = $"Criteria still pass at KG = {hardCap:0.##} m — no limiting KG found below the search cap.";
                    return res;
                }
            }
            else
            {
                // Step-doubling descent to find a passing lower bound; the floor itself is the
                // last candidate. If even the floor fails, no KG satisfies the criteria.
                passKg = double.NaN;
                failKg = baseKG_m;
                // The descent stops before the candidate would fall below kgFloor. The floor
                // itself is then tested on its own afterwards.
                for (double step = coarseStep; failKg - step >= kgFloor; step *= 2.0)
                {
                    double candidate = failKg - step;
                    if (!PassesAt(candidate))
                    {
                        failKg = candidate;
                    }
                    else
                    {
                        passKg = candidate;
                        break;
                    }
                }
                if (double.IsNaN(passKg))
                {
                    if (PassesAt(kgFloor))
                    {
                        passKg = kgFloor;
                    }
                    else
                    {
                        res.Message = "The KG-dependent criteria fail even at KG ≈ 0 — the hull cannot satisfy the enabled criteria at this displacement/trim (check the heel range and criteria settings).";
                        return res;
                    }
                }
            }

            // Bisection inside [passKg, failKg].
            for (int pass = 0; pass < maxBisections && failKg - passKg > Tolerance_m; pass++)
            {
                double mid = 0.5 * (passKg + failKg);
                if (PassesAt(mid)) passKg = mid;
                else failKg = mid;
            }

            res.Found = true;
            // The reported limit is always the passing end of the bracket, so it lies at most
            // Tolerance_m below the true boundary.
            res.LimitKG_m = passKg;
            res.Margin_m = passKg - baseKG_m;
            res.GMtAtLimit_m = double.IsNaN(baseGMt_m) ? double.NaN : baseGMt_m - (passKg - baseKG_m);
            res.CriteriaAtLimit = EvalAt(passKg);
            // The governing criteria are the KG-dependent rows that fail at the failing end, just
            // above the limit.
            var onFail = EvalAt(failKg);
            for (int i = 0; i < onFail.Count; i++)
            {
                if (kgIndependent.Contains(i) || onFail[i].Pass != false) continue;
                res.GoverningCriteria.Add(onFail[i].Section + " — " + onFail[i].Name);
            }
            return res;
        }
    }
}
