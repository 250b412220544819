using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrareLin.Logic.Handlers.Assumptions
{
    /// <summary>
    /// What one damage run assumed beyond the case itself: method, water density, Lpp, heel
    /// sweep, trim mode, the damage limits in force, the rule set graded and the flooded rooms as
    /// they were defined. Stored on the damage case as one line, printed in the report as lines.
    /// </summary>
    internal sealed class DamageAssumptions
    {
        /// <summary>Water density (kg/m³).</summary>
        public double Density { get; set; }
        /// <summary>Length between perpendiculars (m); 0 = not given.</summary>
        public double LppM { get; set; }
        public double HeelFromDeg { get; set; }
        public double HeelToDeg { get; set; }
        public double HeelStepDeg { get; set; }
        public GZTrimMode TrimMode { get; set; }

        /// <summary>Damage limits at the time of the run; NaN when damage checks were off.</summary>
        public double MinFreeboardM { get; set; } = double.NaN;
        public double MaxEquilibriumHeelDeg { get; set; } = double.NaN;
        public double MinRangeDeg { get; set; } = double.NaN;
        public double MinMaxGZM { get; set; } = double.NaN;
        public double MinAreaMRad { get; set; } = double.NaN;

        /// <summary>Fingerprint of the flooded rooms (<see cref="DamageCaseStamp"/>).</summary>
        public string RoomStamp { get; set; }
        /// <summary>One line per flooded room, as defined at the run.</summary>
        public List<string> RoomLines { get; set; } = new List<string>();
        /// <summary>The rule sets of the criteria graded, joined with " + ".</summary>
        public string RuleSet { get; set; }
        public DateTime RunAt { get; set; }

        /// <summary>
        /// The run's own settings plus the damage limits now in force, stamped with the time.
        /// </summary>
        public static DamageAssumptions FromSettings(double density, double lppM, double heelFromDeg,
                                                     double heelToDeg, double heelStepDeg, GZTrimMode trimMode)
        {
            DamageAssumptions a = new DamageAssumptions
            {
                Density     = density,
                LppM        = lppM,
                HeelFromDeg = heelFromDeg,
                HeelToDeg   = heelToDeg,
                HeelStepDeg = heelStepDeg,
                TrimMode    = trimMode,
                RunAt       = DateTime.Now
            };
            if (NhsCriteriaSettings.EnableDamageStability)
            {
                a.MinFreeboardM         = NhsCriteriaSettings.DamageMinFreeboard_m;
                a.MaxEquilibriumHeelDeg = NhsCriteriaSettings.DamageEquilibriumHeelMax_deg;
                a.MinRangeDeg           = NhsCriteriaSettings.DamageRangeMin_deg;
                a.MinMaxGZM             = NhsCriteriaSettings.DamageMaxGZMin_m;
                a.MinAreaMRad           = NhsCriteriaSettings.DamageAreaMin_mrad;
            }
            return a;
        }

        private static string F(double v, string format = "0.###")
        {
            return v.ToString(format, CultureInfo.InvariantCulture);
        }

        private string TrimText
        {
            get { return TrimMode == GZTrimMode.FreeToTrim ? "free to trim" : "trim fixed at the damaged equilibrium"; }
        }

        private string LimitsText
        {
            get
            {
                if (double.IsNaN(MinFreeboardM)) return "damage checks off";
                return "freeboard >= " + F(MinFreeboardM) + " m, equilibrium heel <= " + F(MaxEquilibriumHeelDeg, "0.#")
                     + " deg, range >= " + F(MinRangeDeg, "0.#") + " deg, max. GZ >= " + F(MinMaxGZM)
                     + " m, area >= " + F(MinAreaMRad, "0.####") + " m.rad";
            }
        }

        /// <summary>
        /// The assumptions in one line, kept on the damage case and shown as a tooltip.
        /// </summary>
        public string OneLine
        {
            get
            {
                List<string> parts = new List<string>
                {
                    "Lost buoyancy",
                    "density " + F(Density, "0.#") + " kg/m3",
                    LppM > 0.0 ? "Lpp " + F(LppM) + " m" : "Lpp not given",
                    "heel " + F(HeelFromDeg, "0.#") + "-" + F(HeelToDeg, "0.#") + " deg step " + F(HeelStepDeg, "0.#"),
                    TrimText,
                    "limits: " + LimitsText
                };
                if (!string.IsNullOrWhiteSpace(RuleSet)) parts.Add("rule set " + RuleSet);
                return string.Join("; ", parts);
            }
        }

        /// <summary>The assumptions as report lines, the flooded rooms last.</summary>
        public IEnumerable<string> ToLines()
        {
            List<string> lines = new List<string>
            {
                "Damage method: lost buoyancy (constant displacement)",
                "Water density: " + F(Density, "0.#") + " kg/m^3",
                "Lpp: " + (LppM > 0.0 ? F(LppM) + " m" : "not given"),
                "Heel sweep: " + F(HeelFromDeg, "0.#") + " to " + F(HeelToDeg, "0.#") + " deg, step " + F(HeelStepDeg, "0.#") + " deg",
                "Trim: " + TrimText,
                "Damage limits: " + LimitsText
            };
            if (!string.IsNullOrWhiteSpace(RuleSet)) lines.Add("Rule set: " + RuleSet);
            lines.Add("Calculated: " + RunAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            foreach (string r in RoomLines ?? new List<string>())
                lines.Add("Room as defined - " + r);
            return lines;
        }
    }
}
