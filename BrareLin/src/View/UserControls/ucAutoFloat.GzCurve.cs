/*
 * Computes and publishes a hull's GZ (righting-arm) curve from the auto-float panel, and manages
 * the hull buttons and the hydrostatics list's export. The Show GZ handler parses density,
 * displacement, LCG and KG, asks for the heel sweep, and runs HydrostaticSolver once per side,
 * keeping the side with the lower peak GZ. Each heel result is streamed into lstHydrostatics as
 * the solver runs. The curve is then stamped into the active Rhino document's user text with extra
 * VPP values, checked with the VPP reader's own checks, and shown in a results form. The Limiting
 * KG handler runs the same solver from saved settings and reports through LimitingKGSolver. The
 * copy and CSV handlers read lstHydrostatics back, splitting each line at its first colon.
 */
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;
using BrareLin.View.Forms;
using BrareLin.View.UserControls;
using TorriTra;
using TorriTra.DataAccessLayer;
using TorriTra.Objects;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace BrareLin.View.UserControls
{
    public partial class ucAutoFloat : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Steps run in a fixed order: hull check, input parse, SaveCache, heel dialog, then the
        /// solver. Each failure returns before lstHydrostatics is cleared, so a cancelled dialog or
        /// bad input leaves the previous output on screen.
        /// </summary>
        private void BtnShowGZ_Click(object sender, EventArgs e)
        {
            WarnForInchMetric();

            // An empty Guid means no hull is selected, so there is nothing to float.
            if (csAppConfig.HullId == Guid.Empty)
            {
                System.Windows.Forms.MessageBox.Show("Please select a hull first.");
                return;
            }

            // Hull preconditions shared with the hydrostatics form.
            if (!csHullValidator.ConfirmBeforeCalc())
                return;

            // All four values must parse. The || chain stops at the first failure, and one message
            // covers every field.
            if (!tbDensity.Text.TryToNumber(out double density) ||
                !tbDisplacement.Text.TryToNumber(out double displacement) ||
                !tbLCG.Text.TryToNumber(out double lcg) ||
                !tbKG.Text.TryToNumber(out double kg))
            {
                System.Windows.Forms.MessageBox.Show("Please enter valid input values.");
                return;
            }

            // Flush form values before reading user settings so the
            // computation reflects any in-flight textbox edits.
            SaveCache();

            // Heel sweep / side / trim-mode picker. Confirm dispatches the sweep below.
            double heelFrom, heelTo, heelStep;
            Forms.HeelDirection direction;
            double committedDirection;
            GZTrimMode trimMode;
            double fixedTrim;
            using (var dlg = new FormHeelAngles())
            {
                if (dlg.ShowDialog(csRhinoUi.RhinoOwner) != DialogResult.OK)
                    return;                                      // Discard — leave prior dialog/state in place
                heelFrom = dlg.HeelFrom;
                heelTo = dlg.HeelTo;
                heelStep = dlg.HeelStep;
                direction = dlg.Direction;
                // Port maps to -1. Every other choice, Both included, maps to +1 and is used as
                // the first pass.
                committedDirection = direction == Forms.HeelDirection.Port ? -1.0 : 1.0;
                trimMode = dlg.TrimMode;
                fixedTrim = dlg.FixedTrim;
            }

            // TCG (transversal arm, m) from the load-case dropdown selection.
            double tcg = ((cboxConditionType.SelectedItem as LoadCase)?.Transversal_Arm) ?? 0.0;

            // The CG is built in millimetres from metre inputs, e.g. LCG 5.2 m, TCG 0 m, KG 1.4 m
            // gives (5200, 0, 1400). PublishGZToDocument divides X by 1000 to get LCG back in
            // metres.
            Point3d CG = new Point3d(lcg * 1000.0, tcg * 1000.0, kg * 1000.0);

            lstHydrostatics.Items.Clear();
            bool bothSides = direction == Forms.HeelDirection.Both;
            // With Both, the first pass always runs starboard (+1). The port pass further down may
            // later replace this sign.
            double directionSign = bothSides ? +1.0 : committedDirection;
            string sideLabel = bothSides ? "starboard" : committedDirection < 0 ? "port" : "starboard";
            // State which side the curves are computed for. For Both this is the
            // positive (starboard) pass; the port pass runs after, and the governing
            // side (lower max GZ) is then used for GZmax and all downstream output.
            lstHydrostatics.Items.Add($"GZ Curve ({sideLabel})" +
                (Math.Abs(tcg) > 1e-9 ? $"  [TCG = {tcg.ToString("0.###", CultureInfo.CurrentCulture)} m]" : ""));
            lstHydrostatics.Update();

            // Per-heel-angle callback streams GZ values into the live ListBox
            // so the user sees results as the solver progresses.
            Action<double, double> onAngle = (angle, gz) =>
            {
                lstHydrostatics.Items.Add($"Heel {angle.ToString("0.##", CultureInfo.CurrentCulture)} deg: {gz.ToString("0.####", CultureInfo.CurrentCulture)} m");
                lstHydrostatics.TopIndex = lstHydrostatics.Items.Count - 1;
                lstHydrostatics.Update();
            };

            // The GZ computation is shared with the Limiting KG button.
            if (!HydrostaticSolver.ComputeGZFromSelectedHull(
                    CG, density, displacement, csAppConfig.HullId,
                    heelFrom, heelTo, heelStep, directionSign, trimMode, fixedTrim,
                    out var userGzAngles, out var userGzValues, out var criteriaForm, out var trim_m, out var reportInputs, onAngle)
                || userGzAngles == null || userGzAngles.Count < 2)
            {
                return;
            }

            // For Both, a second pass runs at sign -1 and streams into the same list. If that pass
            // fails or returns fewer than two points, the starboard results stand and no governing
            // line is added.
            if (bothSides)
            {
                lstHydrostatics.Items.Add("GZ Curve (port)");
                lstHydrostatics.Update();
                if (HydrostaticSolver.ComputeGZFromSelectedHull(
                        CG, density, displacement, csAppConfig.HullId,
                        heelFrom, heelTo, heelStep, -1.0, trimMode, fixedTrim,
                        out var portAngles, out var portValues, out var portCriteria, out var portTrim, out var portReport, onAngle)
                    && portAngles != null && portAngles.Count >= 2)
                {
                    double portMax = portValues.Max();
                    // Port governs only when its peak is strictly lower; a tie keeps starboard.
                    // For example, starboard max 0.82 m and port max 0.79 m selects port. Its
                    // angles, values, criteria, trim and report then replace the starboard ones,
                    // and directionSign becomes -1 so the document stamp and VPP extras describe
                    // the same side.
                    if (portMax < userGzValues.Max())
                    {
                        // Port is the more restrictive side — govern by it.
                        userGzAngles = portAngles;
                        userGzValues = portValues;
                        criteriaForm = portCriteria;
                        trim_m = portTrim;
                        reportInputs = portReport;
                        sideLabel = "port (governing)";
                        directionSign = -1.0;
                    }
                    else
                    {
                        sideLabel = "starboard (governing)";
                    }
                    lstHydrostatics.Items.Add($"Governing side: {sideLabel}");
                    lstHydrostatics.Update();
                }
            }

            // Linear scan for the peak. The strict > keeps the first of equal maxima, so the lower
            // heel angle is reported. Starting at index 0 is valid because at least two points
            // were guaranteed above.
            int maxGzIndex = 0;
            for (int i = 1; i < userGzValues.Count; i++)
            {
                if (userGzValues[i] > userGzValues[maxGzIndex])
                    maxGzIndex = i;
            }

            lstHydrostatics.Items.Add("Angle of max GZ: " + userGzAngles[maxGzIndex].ToString("0.##", CultureInfo.CurrentCulture)
                + " deg (GZ = " + userGzValues[maxGzIndex].ToString("0.####", CultureInfo.CurrentCulture) + " m)");
            lstHydrostatics.TopIndex = lstHydrostatics.Items.Count - 1;
            lstHydrostatics.Update();

            // Final-position hydrostatics (upright equilibrium) shown under the
            // GZ curve when the result window opens.
            if (reportInputs?.HydrostaticLines != null && reportInputs.HydrostaticLines.Count > 0)
            {
                lstHydrostatics.Items.Add("--- Hydrostatics (upright) ---");
                foreach (var line in reportInputs.HydrostaticLines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        lstHydrostatics.Items.Add(line);
                }
                lstHydrostatics.TopIndex = lstHydrostatics.Items.Count - 1;
                lstHydrostatics.Update();
            }

            // Stamp the load-case name + weight overview onto the report
            // inputs (UI-side knowledge — the solver doesn't see the dropdown).
            try
            {
                // Load-case name and weight overview are added only when the dropdown holds a
                // LoadCase. Any exception is swallowed, so the report simply lacks these fields.
                if (reportInputs != null && cboxConditionType.SelectedItem is LoadCase selLC)
                {
                    reportInputs.LoadCaseName = selLC.Name;
                    reportInputs.WeightOverview = WeightOverviewBuilder.Build(selLC.ID);
                }
            }
            catch { }

            // Write NHS_GZCurve onto the document user text now that the
            // computation has completed.
            try
            {
                // The load condition label falls back to the combo box's Text when the selection
                // is not a LoadCase.
                bool wrote = PublishGZToDocument(userGzAngles, userGzValues, CG, density, displacement,
                    directionSign,
                    loadConditionLabel: (cboxConditionType.SelectedItem as LoadCase)?.Name ?? cboxConditionType.Text,
                    trimMode: trimMode, fixedTrim_m: fixedTrim);
                string gzStatus = wrote
                    ? $"NHS_GZCurve stamped to document user text ({userGzAngles.Count} points, {sideLabel}). Save the .3dm before reading it from another application."
                    : "NHS_GZCurve NOT stamped (document unavailable or curve too short) — see command line.";
                RhinoApp.WriteLine($"[HydroStab] {gzStatus}");
                lstHydrostatics.Items.Add(gzStatus);
                // VPP validation runs only after a successful write, against the document just
                // stamped.
                if (wrote)
                {
                    // Same checks the VPP reader applies:
                    // surface an unreadable/stale stamp here rather than in the VPP.
                    var vppIssues = csDocUserText.ValidateForVpp(RhinoDoc.ActiveDoc);
                    // An empty issue list means every reader check passed. Otherwise each issue
                    // goes to both the Rhino command line and the list, followed by a count.
                    if (vppIssues.Count == 0)
                    {
                        lstHydrostatics.Items.Add("VPP check: all reader checks pass.");
                    }
                    else
                    {
                        foreach (var issue in vppIssues)
                        {
                            RhinoApp.WriteLine($"[HydroStab][VPP] ⚠ {issue}");
                            lstHydrostatics.Items.Add($"VPP ⚠ {issue}");
                        }
                        lstHydrostatics.Items.Add($"VPP check: {vppIssues.Count} issue(s) — the VPP will reject or degrade this stamp (see above).");
                    }
                }
                lstHydrostatics.TopIndex = lstHydrostatics.Items.Count - 1;
            }
            catch (Exception ex)
            {
                // A publishing or validation exception is logged and does not stop the handler;
                // the results form below still opens.
                RhinoApp.WriteLine($"[HydroStab] NHS_GZCurve NOT stamped: {ex.Message}");
                csLogger.log($"[VPP] GZ publish failed: {ex.Message}");
            }

            // The form receives the governing side's data whenever the solver succeeded, whether
            // or not the stamp was written. Disposing it after the modal dialog closes releases
            // its resources.
            using (var formGZ = new FormGZResults(userGzAngles, userGzValues, criteriaForm, trim_m, reportInputs))
            {
                formGZ.ShowDialog(csRhinoUi.RhinoOwner);
            }
        }

        /// <summary>
        /// Writes the just-computed GZ curve into the document user text for the VPP.
        /// Inputs are the heel angles / GZ values the solver returned plus
        /// the UI-only context. Returns false (and leaves the document untouched)
        /// if there is no document or the curve is too short.
        /// </summary>
        private bool PublishGZToDocument(List<double> gzAngles, List<double> gzValues,
            Point3d CG, double density, double displacementTonnes, double directionSign,
            string loadConditionLabel, GZTrimMode trimMode = GZTrimMode.FreeToTrim,
            double fixedTrim_m = 0.0)
        {
            // Returns false without touching the document when there is no active document or
            // fewer than two angles.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || gzAngles == null || gzAngles.Count < 2)
                return false;

            // Snap a near-zero GZ at 0° heel to exactly zero.
            if (Math.Abs(gzAngles[0]) < 1e-9 && gzValues[0] != 0.0 && Math.Abs(gzValues[0]) <= 1e-3)
                gzValues = new List<double>(gzValues) { [0] = 0.0 };

            // Tangent GMt from the curve: GZ = GMt·sin(heel), so the first point
            // with heel > 0 gives GMt = GZ/sin(heel).
            double gMtFromCurve = double.NaN;
            // GMt comes from the first angle above 1e-6 only. For example, heel 2° with GZ 0.035 m
            // gives 0.035 / sin 2° ≈ 0.035 / 0.0349 ≈ 1.003 m. If no angle is positive, the value
            // stays NaN and is written as null.
            for (int i = 0; i < gzAngles.Count; i++)
            {
                if (gzAngles[i] > 1e-6)
                {
                    gMtFromCurve = gzValues[i] / Math.Sin(Rhino.RhinoMath.ToRadians(gzAngles[i]));
                    break;
                }
            }

            // Extra VPP values over the same heel sweep. A failure here never
            // invalidates the curve.
            HydrostaticSolver.VppGZExtras vppExtras = null;
            try
            {
                Brep _weldedForExtras;
                // The Brep out-parameter is not used. A null mesh leaves vppExtras null, which
                // prints the message below.
                var weldedForExtras = HydrostaticSolver.BuildWeldedHullMesh(out _weldedForExtras);
                if (weldedForExtras != null)
                    vppExtras = HydrostaticSolver.TryComputeVppExtras(weldedForExtras, CG, density, displacementTonnes, directionSign,
                        gzAngles, trimMode, fixedTrim_m);
                // The message prints only for a null result. A thrown exception skips it and is
                // logged at debug level instead; in both cases the curve is still stamped without
                // the extras.
                if (vppExtras == null)
                    RhinoApp.WriteLine("[HydroStab] VPP extras could not be computed (no usable float at any heel angle) — NHS_Vcg / NHS_HullSeparation / NHS_DemihullBeam and the Tier-2 curves were NOT stamped.");
            }
            catch (Exception ex) { csLogger.debug($"[VPP] extras skipped: {ex.Message}"); }

            // Downflooding angle from the current evaluation context.
            double downfloodingAngle = double.NaN;
            try
            {
                // Any failure capturing the evaluation context leaves the angle NaN, which is
                // written as null.
                downfloodingAngle = IsoEvalContext.Capture().MinDownfloodAngleDeg;
            }
            catch { }

            // Each optional value becomes null when the extras are missing or the value is NaN, so
            // a failed sub-computation never writes NaN into the document.
            var gzDoc = new csDocUserText.GZDocValues
            {
                GzAngles = gzAngles,
                Gz = gzValues,
                // Volume implied by the load case.
                GzDisplacedVolume = density > 0 ? displacementTonnes * 1000.0 / density : double.NaN,
                Vcg = vppExtras == null || double.IsNaN(vppExtras.VcgAboveWL_m) ? (double?)null : vppExtras.VcgAboveWL_m,
                HullSeparation = vppExtras == null || double.IsNaN(vppExtras.HullSeparation_m) ? (double?)null : vppExtras.HullSeparation_m,
                DemihullBeam = vppExtras == null || double.IsNaN(vppExtras.DemihullBeam_m) ? (double?)null : vppExtras.DemihullBeam_m,
                GMtFromCurve = double.IsNaN(gMtFromCurve) ? (double?)null : gMtFromCurve,
                WsAngles = vppExtras != null ? vppExtras.Angles : null,
                WettedSurface = vppExtras != null ? vppExtras.WettedSurface_m2 : null,
                HullFlyingAngle = vppExtras == null || double.IsNaN(vppExtras.HullFlyingAngleDeg) ? (double?)null : vppExtras.HullFlyingAngleDeg,
                WwAngles = (vppExtras != null && vppExtras.WindwardVolume_m3.Count >= 2) ? vppExtras.Angles : null,
                WindwardVolume = (vppExtras != null && vppExtras.WindwardVolume_m3.Count >= 2) ? vppExtras.WindwardVolume_m3 : null,
                DownfloodingAngle = double.IsNaN(downfloodingAngle) ? (double?)null : downfloodingAngle,
                WaterDensity = density > 0 ? density : (double?)null,
                LoadCondition = loadConditionLabel,
                DemihullVolume = vppExtras == null || double.IsNaN(vppExtras.DemihullVolume_m3) ? (double?)null : vppExtras.DemihullVolume_m3,
                DemihullWettedSurface = vppExtras == null || double.IsNaN(vppExtras.DemihullWettedSurface_m2) ? (double?)null : vppExtras.DemihullWettedSurface_m2,
                // LCG is x → metres.
                Lcg = CG.X / 1000.0,
            };
            // The result of WriteGZ is returned as is, so the caller's status line reflects the
            // write itself.
            return csDocUserText.WriteGZ(doc, gzDoc);
        }

        /// <summary>
        /// Read-only: runs the heel sweep at the entered KG and solves for the
        /// limiting KG. Shows the result in a MessageBox; never mutates TextBox values.
        /// </summary>
        private void BtnLimitKG_Click(object sender, EventArgs e)
        {
            // The KG probe follows the same checks and SaveCache step as BtnShowGZ_Click. It takes
            // its sweep from saved settings instead of showing the heel dialog.
            WarnForInchMetric();

            if (csAppConfig.HullId == Guid.Empty)
            {
                System.Windows.Forms.MessageBox.Show("Please select a hull first.");
                return;
            }

            if (!tbDensity.Text.TryToNumber(out double density) ||
                !tbDisplacement.Text.TryToNumber(out double displacement) ||
                !tbLCG.Text.TryToNumber(out double lcg) ||
                !tbKG.Text.TryToNumber(out double kg))
            {
                System.Windows.Forms.MessageBox.Show("Please enter valid input values.");
                return;
            }

            // Flush form values before reading user settings so the
            // limiting-KG probe reflects current in-flight textbox edits.
            SaveCache();

            double heelFrom = Properties.Settings.Default.GZHeelFrom;
            double heelTo = Properties.Settings.Default.GZHeelTo;
            double heelStep = Properties.Settings.Default.GZHeelStep;
            // A stored direction of 1 selects port (-1). Any other stored value runs the positive
            // side, and only one pass is made here.
            double committedDirection = Properties.Settings.Default.GZHeelDirection == 1 ? -1.0 : 1.0;
            // The stored integer is cast straight to GZTrimMode.
            var trimModeUser = (GZTrimMode)Properties.Settings.Default.GZTrimMode;
            double fixedTrimUser = Properties.Settings.Default.GZFixedTrim;

            // Heel sweep at the entered KG, then solve for the limiting KG.
            // TextBoxes are not mutated, so the user sees their own KG untouched
            // while the dialog reports the limit.
            // TCG from the load-case dropdown: see BtnShowGZ_Click.
            double tcg = ((cboxConditionType.SelectedItem as LoadCase)?.Transversal_Arm) ?? 0.0;
            Point3d CG = new Point3d(lcg * 1000.0, tcg * 1000.0, kg * 1000.0);
            // No streaming callback is passed, so the list is left unchanged. The criteria form
            // and report outputs are discarded because only angles, values and trim feed the
            // solver.
            if (!HydrostaticSolver.ComputeGZFromSelectedHull(
                    CG, density, displacement, csAppConfig.HullId,
                    heelFrom, heelTo, heelStep, committedDirection, trimModeUser, fixedTrimUser,
                    out var probeGzAngles, out var probeGzValues, out _, out double probeTrim,
                    out _, null, false))
            {
                return;
            }
            // A sweep with fewer than two points is dropped silently, without a message.
            if (probeGzAngles == null || probeGzAngles.Count < 2) return;

            // The solver receives the probe curve at the entered KG along with trim and
            // displacement. When it finds no limit, its own message is shown and nothing else.
            var info = LimitingKGSolver.Solve(probeGzAngles, probeGzValues, kg, probeTrim, displacement);
            if (!info.Found)
            {
                System.Windows.Forms.MessageBox.Show(info.Message, "Limiting KG");
                return;
            }

            // The margin carries an explicit sign, e.g. +0.123 or -0.045. The GMt line is omitted
            // when NaN, and each criteria list appears only when it is non-empty.
            string msg = $"Limiting KG = {info.LimitKG_m.ToString("0.###", CultureInfo.CurrentCulture)} m\n" +
                         $"Entered KG = {kg.ToString("0.###", CultureInfo.CurrentCulture)} m ({(info.BaseKGPasses ? "passes" : "FAILS")})\n" +
                         $"Margin = {info.Margin_m.ToString("+0.###;-0.###", CultureInfo.CurrentCulture)} m" +
                         (double.IsNaN(info.GMtAtLimit_m) ? "" : $"\nGMt at limit = {info.GMtAtLimit_m.ToString("0.###", CultureInfo.CurrentCulture)} m") +
                         (info.GoverningCriteria.Count > 0 ? $"\n\nGoverning criteria:\n  {string.Join("\n  ", info.GoverningCriteria)}" : "") +
                         (info.IgnoredKGIndependentFails.Count > 0 ? $"\n\nIgnored KG-independent failing criteria:\n  {string.Join("\n  ", info.IgnoredKGIndependentFails)}" : "");

            System.Windows.Forms.MessageBox.Show(msg, "Limiting KG");
        }

        /// <summary>
        /// Resets the global hull state and the hull provider cache. The Select button then reads
        /// Update or Select depending on whether the current yacht already has stored hull data.
        /// </summary>
        public void ClearHullSelection()
        {
            csAppConfig.HullId = Guid.Empty;
            csAppConfig.hullSelected = false;
            csHullProvider.InvalidateCache();

            bool hasHullData = repoYacht.HasHullData(csAppConfig.yachtId);

            btnSelectHull.BackColor = SystemColors.Control;
            if (hasHullData)
            {
                btnSelectHull.Text = "Update Hull";
            }
            else
            {
                btnSelectHull.Text = "Select Hull";
            }

            if (csAppConfig.HullId == Guid.Empty)
            {
                // The HullId was cleared above, so the Load button is always returned to its
                // default text and colour here.
                btnLoadHull.Text = "Load Hull";
                btnLoadHull.BackColor = SystemColors.Control;
            }
        }

        /// <summary>
        /// Keeps csAppConfig.hullSelected and lastHullId consistent with csAppConfig.HullId, then
        /// colours the Select button green only while a hull is set.
        /// </summary>
        private void RefreshHullSelectionUI()
        {
            if (csAppConfig.HullId != Guid.Empty)
            {
                csAppConfig.hullSelected = true;
                lastHullId = csAppConfig.HullId;

                btnSelectHull.BackColor = Color.LightGreen;
                btnSelectHull.Text = "Hull Selected ✔ (Click to Change)";
            }
            else
            {
                csAppConfig.hullSelected = false;
                lastHullId = Guid.Empty;

                btnSelectHull.BackColor = SystemColors.Control;
                btnSelectHull.Text = "Select Hull";
            }
        }



        /// <summary>
        /// Copies the list as tab-separated text for pasting into a spreadsheet.
        /// </summary>
        private void btnCopyTable_Click(object sender, EventArgs e)
        {
            if (lstHydrostatics.Items.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("There is no hydrostatics data to copy.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            StringBuilder sb = new StringBuilder();

            foreach (var item in lstHydrostatics.Items)
            {
                if (item != null)
                {
                    string line = item.ToString();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // The line splits at its first colon only. "Heel 10 deg: 0.1234 m" becomes
                        // "Heel 10 deg", a tab, then "0.1234 m". Lines without a colon, such as
                        // the section headers, are copied unchanged.
                        int colonIndex = line.IndexOf(':');
                        if (colonIndex > -1)
                        {
                            string key = line.Substring(0, colonIndex).Trim();
                            string value = line.Substring(colonIndex + 1).Trim();

                            sb.AppendLine($"{key}\t{value}");
                        }
                        else
                        {
                            sb.AppendLine(line);
                        }
                    }
                }
            }

            try
            {
                // Clipboard errors are caught and shown rather than thrown out of the handler.
                System.Windows.Forms.Clipboard.SetText(sb.ToString());
                System.Windows.Forms.MessageBox.Show("Hydrostatics table copied to clipboard.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Copy failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes the list as two quoted columns, split the same way as the clipboard copy.
        /// </summary>
        private void btnExportCsv_Click(object sender, EventArgs e)
        {
            if (lstHydrostatics.Items.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("There is no hydrostatics data to export.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "Export Hydrostatics CSV";
                sfd.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                sfd.FileName = "hydrostatics.csv";
                sfd.RestoreDirectory = true;

                if (sfd.ShowDialog(csRhinoUi.RhinoOwner) != DialogResult.OK)
                    return;

                try
                {
                    // Gets the OS regional list separator (e.g., ";" in many European locales, "," in US/UK)
                    string separator = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                    // Falls back to a comma when the culture reports no list separator.
                    if (string.IsNullOrEmpty(separator)) separator = ",";

                    List<string> csvLines = new List<string>();

                    // Add "sep=" as the first line so Excel automatically detects the correct separator on double-click open
                    csvLines.Add($"sep={separator}");

                    // Add Header with escaped quotes and dynamic separator
                    csvLines.Add($"\"Parameter\"{separator}\"Value\"");

                    foreach (var item in lstHydrostatics.Items)
                    {
                        if (item != null)
                        {
                            string line = item.ToString();
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                int colonIndex = line.IndexOf(':');
                                if (colonIndex > -1)
                                {
                                    // Escape quotes inside the property and value strings (CSV standard: double quotes are escaped as two double quotes)
                                    string property = line.Substring(0, colonIndex).Trim().Replace("\"", "\"\"");
                                    string val = line.Substring(colonIndex + 1).Trim().Replace("\"", "\"\"");

                                    csvLines.Add($"\"{property}\"{separator}\"{val}\"");
                                }
                                else
                                {
                                    // Items without a colon (like headers or plain text) are written in the first column, second column is empty
                                    string property = line.Replace("\"", "\"\"");
                                    csvLines.Add($"\"{property}\"{separator}\"\"");
                                }
                            }
                        }
                    }

                    // With Encoding.UTF8, WriteAllLines writes a byte-order mark before the sep=
                    // line. Any I/O failure, such as a locked file, is caught and reported below.
                    System.IO.File.WriteAllLines(sfd.FileName, csvLines, Encoding.UTF8);

                    // Unified file-write success popup
                    csLogger.msgBoxFileWritten($"CSV exported to:\n{sfd.FileName}", sfd.FileName);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("CSV export failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }



        /// <summary>
        /// Sets the hull buttons for four mutually exclusive cases, checked in this order: sample
        /// yacht, no weight-table mode (cBoxWeight false), a yacht without hull data, and a synced
        /// yacht. Each earlier case returns before the later ones.
        /// </summary>
        private void RefreshHullButtons()
        {

            bool cBoxWeight = csAppConfig.cBoxWeight;
            // A yacht counts as configured only if it has a positive id or is the sample yacht,
            // and stored hull data.
            bool yachtConfigured = (csAppConfig.yachtId > 0 || csSampleProject.IsSampleYacht(csAppConfig.yachtId)) && repoYacht.HasHullData(csAppConfig.yachtId);

            // The Select button is made visible again first, because an earlier sample-mode call
            // may have hidden it.
            btnSelectHull.Visible = true;

            // Sample project yacht: hull is pre-built and baked in. Hide the
            // 'Select/Update Hull' button entirely; 'Load Hull' becomes a
            // single LOAD/DONE action filling the panel width.
            bool isSample = csSampleProject.IsSampleYacht(csAppConfig.yachtId);
            if (isSample)
            {
                ApplyHullButtonLayout(sampleMode: true);
                // Promote Load Hull to a full-width single button by hiding Select.
                int left = btnSelectHull.Left;
                int right = btnLoadHull.Right;
                btnSelectHull.Visible = false;
                btnLoadHull.Location = new System.Drawing.Point(left, btnLoadHull.Top);
                btnLoadHull.Width = right - left;
                if (csAppConfig.hullSelected && csAppConfig.HullId != Guid.Empty)
                {
                    btnLoadHull.Text = "Hull Loaded ✔";
                    btnLoadHull.BackColor = Color.LightGreen;
                }
                else
                {
                    btnLoadHull.Text = "Load Hull";
                    btnLoadHull.BackColor = SystemColors.Control;
                }
                return;
            }

            // When cBoxWeight is false, only the Select button's state reflects the hull
            // selection; the Load button is not touched.
            if (!cBoxWeight)
            {
                ApplyHullButtonLayout(sampleMode: false);
                // Standalone user canvas: no yacht table / synced hull. Hull is selected here.
                if (csAppConfig.hullSelected && csAppConfig.HullId != Guid.Empty)
                {
                    btnSelectHull.Text = "Hull Selected ✔ (Click to Change)";
                    btnSelectHull.BackColor = Color.LightGreen;
                }
                else
                {
                    btnSelectHull.Text = "Select Hull";
                    btnSelectHull.BackColor = SystemColors.Control;
                }
                return;
            }

            if (!yachtConfigured)
            {
                ApplyHullButtonLayout(sampleMode: false);
                // No hull data configured for the yacht yet.
                btnSelectHull.Text = "Upload Hull";
                btnSelectHull.BackColor = SystemColors.Control;
                return;
            }

            // A synced yacht always shows Update Hull. The Load button turns green only when a
            // hull is both flagged as selected and has a non-empty id.
            ApplyHullButtonLayout(sampleMode: true);
            // Synced yacht hull.
            btnSelectHull.Text = "Update Hull";
            btnSelectHull.BackColor = SystemColors.Control;

            if (csAppConfig.hullSelected && csAppConfig.HullId != Guid.Empty)
            {
                btnLoadHull.Text = "Hull Loaded ✔";
                btnLoadHull.BackColor = Color.LightGreen;
            }
            else
            {
                btnLoadHull.Text = "Load Hull";
                btnLoadHull.BackColor = SystemColors.Control;
            }
        }
    }

}
