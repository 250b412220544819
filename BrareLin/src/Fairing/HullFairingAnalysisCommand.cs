/*
 * Shows one option prompt for the fairing display, switches bad-point highlighting or the
 * curvature comb if that toggle was picked, and then writes all three numeric settings back to the
 * shared conduit. Sensitivity is shown multiplied by THRESHOLD_SCALE and divided back on save, and
 * the display lines are rebuilt before the views are redrawn.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;

namespace BrareLin.Fairing
{
    /// <summary>
    /// nhsHullFairingAnalysis
    ///
    /// Command-line options for the fairing analysis: bad-point highlighting and
    /// curvature comb visualisation, with sensitivity and comb settings.
    /// The display is rebuilt and redrawn after the options are applied.
    /// </summary>
    public class HullFairingAnalysisCommand : Command
    {
        public override string EnglishName => "nhsHullFairingAnalysis";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var conduit = BrareLinPlugin.Instance.Conduit;

            // Refused both when nothing is tracked and when surfaces are tracked but the conduit
            // is disabled.
            if (!conduit.Enabled || conduit.TrackedCount == 0)
            {
                RhinoApp.WriteLine("No surfaces tracked. Run nhsHullFairingToggle first.");
                return Result.Nothing;
            }

            var go = new GetOption();
            go.SetCommandPrompt("Hull Fairing Analysis");

            // The stored threshold is shown in thousandths, so 0.005 appears as 5; the 0.1 to 100
            // limits below therefore allow stored values from 0.0001 to 0.1.
            double  thDbl  = conduit.BadPointThreshold * THRESHOLD_SCALE;
            double  scale  = conduit.CombScale;
            int     dens   = conduit.CombDensity;

            var thOpt    = new OptionDouble(thDbl,  0.1, 100);
            var scaleOpt = new OptionDouble(scale,  0.1, 100);
            var densOpt  = new OptionInteger(dens,  5, 200);

            // Each toggle label names the state it switches to, so a BadPointsOff label means
            // highlighting is on now.
            int iBad  = go.AddOption(conduit.ShowBadPoints    ? "BadPointsOff" : "BadPointsOn");
            int iComb = go.AddOption(conduit.ShowCurvatureComb ? "CombOff"     : "CombOn");
            go.AddOptionDouble("Sensitivity", ref thOpt,  "0.1-100 (lower = stricter)");
            go.AddOptionDouble("CombScale",   ref scaleOpt);
            go.AddOptionInteger("CombDensity", ref densOpt);
            go.Get();

            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var selOpt = go.Option();
            // -1 when no option came back, which matches neither toggle index, so only the numeric
            // values below are applied.
            int idx = selOpt?.Index ?? -1;

            if (idx == iBad)
            {
                conduit.ShowBadPoints = !conduit.ShowBadPoints;
                RhinoApp.WriteLine($"Bad-point highlighting: {(conduit.ShowBadPoints ? "ON" : "OFF")}");
            }
            else if (idx == iComb)
            {
                conduit.ShowCurvatureComb = !conduit.ShowCurvatureComb;
                RhinoApp.WriteLine($"Curvature comb: {(conduit.ShowCurvatureComb ? "ON" : "OFF")}");
            }

            // Apply values from option fields (sensitivity is entered in ‰)
            conduit.BadPointThreshold = thOpt.CurrentValue / THRESHOLD_SCALE;
            // All three values are written back whichever option was chosen; fields the user left
            // alone were seeded from the conduit, so they keep their old values.
            conduit.CombScale         = scaleOpt.CurrentValue;
            conduit.CombDensity       = densOpt.CurrentValue;

            // Lines are rebuilt before the redraw so the redrawn views show the new settings and
            // toggles.
            conduit.RebuildLines();
            doc.Views.Redraw();

            if (conduit.ShowBadPoints)
                RhinoApp.WriteLine(
                    "Red dots mark control points that break smooth flow. " +
                    "Lower Sensitivity to catch subtler bumps.");

            return Result.Success;
        }

        private const double THRESHOLD_SCALE = 1000.0;
    }
}
