/*
 * Two plain property holders: one gathers a report's loading condition, heel sweep, trim settings,
 * hydrostatic text lines, load case name and weight overview, and the other describes one weight
 * overview row. Neither type has logic beyond deriving the heel direction text from the sign of
 * DirectionSign.
 */
using System.Collections.Generic;

namespace BrareLin.Logic.Handlers
{
    public class GZReportInputs
    {
        public double Displacement { get; set; }
        public double KG { get; set; }
        public double LCG { get; set; }
        public double Density { get; set; }
        public double HeelFrom { get; set; }
        public double HeelTo { get; set; }
        public double HeelStep { get; set; }
        public double DirectionSign { get; set; }     // negative = port, otherwise starboard
        public string TrimSetup { get; set; }
        public GZTrimMode TrimMode { get; set; }
        public double FixedTrim { get; set; }
        public string DirectionText
        {
            // Only a strictly negative sign gives "Port": -1 gives "Port", while 0 and 1 both give
            // "Starboard".
            get { return DirectionSign < 0.0 ? "Port" : "Starboard"; }
        }
        /// <summary>
        /// Like WeightOverview, this list starts as null until a caller assigns it.
        /// </summary>
        public List<string> HydrostaticLines { get; set; }
        public string LoadCaseName { get; set; }
        public List<WeightOverviewRow> WeightOverview { get; set; }
    }

    /// <summary>One row of the load-case weight overview.</summary>
    public class WeightOverviewRow
    {
        public string Name { get; set; }
        public bool IsSection { get; set; }
        public bool IsSubtotal { get; set; }
        public bool IsSpacer { get; set; }
        /// <summary>
        /// Each figure is nullable, so a row can carry any subset of the values, including none.
        /// </summary>
        public double? LoadPercent { get; set; }
        public double? SG { get; set; }
        public double? WeightMT { get; set; }
        public double? VolumeM3 { get; set; }
        public double? LCG { get; set; }
        public double? TCG { get; set; }
        public double? VCG { get; set; }
        public double? FSM { get; set; }
    }
}
