using TorriTra.Tables;
using System.Collections.Generic;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Holds all computed results for one stability condition.
    /// </summary>
    public class StabilityConditionResult
    {
        public string Name { get; set; }
        /// <summary>
        /// Inputs are kept with the results so the report can show the loading condition these
        /// numbers were computed from.
        /// </summary>
        public GZReportInputs Inputs { get; set; }

        // GZ curve
        public List<double> Angles { get; set; }
        /// <summary>
        /// Gz is paired index by index with Angles, so both lists must keep the same length and
        /// order.
        /// </summary>
        public List<double> Gz { get; set; }

        // Criterion table
        public List<CriterionResult> Criteria { get; set; }

        // Scalar results
        public double InitialGMt { get; set; }
        public string GzImagePath { get; set; }

        /// <summary>
        /// First-downflooding angle in degrees. NaN if not determined.
        /// </summary>
        public double FirstDownfloodingAngleDeg { get; set; } = double.NaN;

        /// <summary>
        /// Flooded rooms. Item1 = room name, Item2 = heel angle in degrees.
        /// </summary>
        public List<System.Tuple<string, double>> FloodedRooms { get; set; }

        /// <summary>
        /// Heel angle (degrees) of the equilibrium position.
        /// </summary>
        public double EquilibriumHeelDeg { get; set; }

        /// <summary>
        /// Freeboard per key point. Item1 = name; Item2 = freeboard.
        /// </summary>
        public List<System.Tuple<string, double>> KeyPointFreeboards { get; set; }
        /// <summary>
        /// Paths to images drawn for the report.
        /// </summary>
        public string ProfileImagePath { get; set; }
        public string PlanImagePath { get; set; }
    }

    /// <summary>
    /// One row of the criterion table with optional pass/fail.
    /// </summary>
    public class CriterionResult
    {
        public string Section { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Required, Actual and Pass are nullable so a row can be shown without a limit, a value or
        /// a verdict.
        /// </summary>
        public double? Required { get; set; }
        public string Comparison { get; set; }
        public double? Actual { get; set; }
        public string Unit { get; set; }
        public bool? Pass { get; set; }
        public string Note { get; set; }

        /// <summary>
        /// Only section and name are required, and every other column stays null until set.
        /// </summary>
        public CriterionResult(string section, string name)
        {
            Section = section;
            Name = name;
        }
    }
}
