/*
 * Hull floating calculations and their UI in Rhino. The geometry helpers cut a mesh with a plane
 * into joined curves, build rectangular planar breps from curve bounding boxes, and reduce closed
 * sections to an area-weighted centroid or to second moments of area about a combined centroid.
 * The UI handlers switch the control between Displacement and Draft modes, run a custom Tab ring
 * over the visible input boxes, validate the hull and the numeric inputs before calling the
 * solvers, and keep the project, hull and condition choices in csAppConfig. The areas-curve button
 * first reuses cached slice areas, then the last solved float (the _lastFloat fields), and only
 * then runs a full solve.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using BrareLin.Logic.Handlers;
using BrareLin.Logic.Extensions;

namespace BrareLin.View.UserControls
{
    public partial class ucAutoFloat
    {
        /// <summary>
        /// Slices the mesh with the plane, turns each resulting polyline into a NURBS curve, and
        /// joins touching pieces with a gap of five times the model tolerance (0.001 gives 0.005).
        /// It returns an empty list, never null, when nothing intersects.
        /// </summary>
        private List<Curve> GetWaterlineCurves(Mesh mesh, Plane plane, Rhino.RhinoDoc doc)
        {
            var curves = new List<Curve>();

            // Düzlem kesiti al
            var intersections = Rhino.Geometry.Intersect.Intersection.MeshPlane(mesh, plane);
            // No intersection gives the caller an empty list instead of null.
            if (intersections == null || intersections.Length == 0)
                return curves;

            // PolyLine'ları NURBS curve'e çevir ve topla
            foreach (var section in intersections)
            {
                // A polyline with fewer than two points has no segment to convert.
                if (section == null || section.Count < 2)
                    continue;

                NurbsCurve nc = section.ToNurbsCurve();
                if (nc != null && nc.IsValid)
                    curves.Add(nc);
            }

            // Bitişik segmentleri birleştir
            var joined = Curve.JoinCurves(curves, doc.ModelAbsoluteTolerance * 5.0);
            // If joining yields nothing, the unjoined pieces are returned so the sections are not
            // lost.
            if (joined != null && joined.Length > 0)
                return joined.ToList();

            return curves;
        }

        /// <summary>
        /// Kesit çizgilerinden (planar curves) her birinin kendi düzlemindeki bounding box'ını alır.
        /// Bu bounding box boyutlarında dikdörtgen bir planar brep oluşturur.
        /// </summary>
        public static List<Brep> GetPlanarBoundingBreps(IEnumerable<Curve> curves, double inflate = 0.0)
        {
            // Each curve is handled on its own and yields at most one rectangle brep, so curves
            // that fail any check drop out and the result can be shorter than the input.
            var result = new List<Brep>();
            if (curves == null) return result;

            foreach (var crv in curves)
            {
                if (crv == null) continue;
                // Only curves that are planar within zero tolerance get a rectangle. Straight
                // lines and twisted curves are skipped.
                if (!crv.TryGetPlane(out Plane plane, RhinoMath.ZeroTolerance))
                    continue;

                // 1) Curve'i kendi plane'inden XY'ye transform et
                var c = crv.DuplicateCurve();
                // Mapping the curve's plane onto world XY lets an axis-aligned box be measured
                // along the curve plane's own X and Y axes, not along the world axes.
                var toXY = Transform.PlaneToPlane(plane, Plane.WorldXY);
                // The transform acts on the duplicate, so the caller's curve keeps its position.
                if (!c.Transform(toXY)) continue;

                // 2) XY'de bbox al
                var bbox = c.GetBoundingBox(true);
                // A curve that collapsed in the transform gives an invalid box and is skipped.
                if (!bbox.IsValid) continue;

                // Inflate grows the box by the amount on every side, so a 4 by 2 box with inflate
                // 0.5 becomes 5 by 3. The Z growth is discarded because the corners are built at Z
                // = 0.
                if (inflate != 0.0)
                {
                    bbox.Inflate(inflate);
                }
                // 3) Bbox sınırlarından curve oluştur
                var p0 = new Point3d(bbox.Min.X, bbox.Min.Y, 0);
                var p1 = new Point3d(bbox.Max.X, bbox.Min.Y, 0);
                var p2 = new Point3d(bbox.Max.X, bbox.Max.Y, 0);
                var p3 = new Point3d(bbox.Min.X, bbox.Max.Y, 0);

                // Repeating p0 closes the polyline, which the planar brep needs.
                var rectCurve = new Polyline(new[] { p0, p1, p2, p3, p0 });
                var nurbsRect = rectCurve.ToNurbsCurve();
                // The inverse mapping puts the rectangle back into the original curve's plane.
                var fromXY = Transform.PlaneToPlane(Plane.WorldXY, plane);
                nurbsRect.Transform(fromXY);

                // 4) Nurbs curve’den planar brep oluştur
                var breps = Brep.CreatePlanarBreps(nurbsRect, RhinoMath.ZeroTolerance);
                // Only the first brep is kept, which matches the single closed rectangle passed
                // in.
                if (breps != null && breps.Length > 0)
                    result.Add(breps[0]);
            }

            return result;
        }

        /// <summary>
        /// Area-weighted average of the centroids of the closed planar curves. Areas 2 at (0,0,0)
        /// and 6 at (4,0,0) give (8·3+0)/8... that is (2·0 + 6·4)/8 = 3, so (3,0,0). It returns
        /// Point3d.Unset for null, empty, or all-skipped input.
        /// </summary>
        public static Point3d ComputeCentroidFromClosedCurves(List<Curve> closedCurves)
        {
            if (closedCurves == null || closedCurves.Count == 0)
                return Point3d.Unset;

            double totalArea = 0.0;
            Point3d weightedSum = Point3d.Origin;

            foreach (var curve in closedCurves)
            {
                // Planarity and the area computation both use an absolute tolerance of 0.1 model
                // units.
                if (!curve.IsClosed || !curve.IsPlanar(0.1))
                    continue;

                // Area Mass Properties kullan
                AreaMassProperties massProps = AreaMassProperties.Compute(curve, 0.1);
                // Zero-area curves are skipped so they cannot take part in the weighting.
                if (massProps == null || massProps.Area == 0)
                    continue;

                totalArea += massProps.Area;
                weightedSum += massProps.Centroid * massProps.Area;
            }

            // Guards the division below when no curve contributed.
            if (totalArea == 0)
                return Point3d.Unset;

            return new Point3d(
                weightedSum.X / totalArea,
                weightedSum.Y / totalArea,
                weightedSum.Z / totalArea
            );
        }
        /// <summary>
        /// Returns {Ix, Iy, total area} and also hands back the same three values through the out
        /// parameters. The input pieces are joined with the default tolerance, and each closed
        /// joined loop adds its area, centroid and centroid-axis moments.
        /// </summary>
        public static double[] CalculateSecondMomentOfArea(List<Curve> curves, out double Ix, out double Iy, out double wparea)
        {
            Ix = 0;
            Iy = 0;
            wparea = 0;
            // 🔹 Parçaları birleştir
            Curve[] joinedCurves = Curve.JoinCurves(curves);

            // 🔹 Parçaların toplam alanını hesapla
            List<(double Area, Point3d Centroid, double Mx, double My)> sections = new List<(double, Point3d, double, double)>();

            foreach (var crv in joinedCurves)
            {
                if (crv != null && crv.IsClosed)
                {
                    // Open joined curves have no area and are never measured. Loops with
                    // non-positive area are dropped next.
                    AreaMassProperties areaProps = AreaMassProperties.Compute(crv);
                    if (areaProps == null || areaProps.Area <= 0) continue;

                    var momentsOfInertia = areaProps.CentroidCoordinatesMomentsOfInertia;
                    sections.Add((areaProps.Area, areaProps.Centroid, momentsOfInertia.X, momentsOfInertia.Y));
                }
            }

            // With no closed section, all three values stay zero.
            if (sections.Count == 0)
                return new double[3]{Ix, Iy, wparea};

            // 🔹 Ortak ağırlık merkezini hesapla
            double totalCentroidX = 0, totalCentroidY = 0;

            foreach (var (area, centroid, _, _) in sections)
            {
                wparea += area;
                totalCentroidX += centroid.X * area;
                totalCentroidY += centroid.Y * area;
            }

            // wparea is above zero here, because every kept section had a positive area.
            totalCentroidX /= wparea;
            totalCentroidY /= wparea;

            // 🔹 Merkezi aksa göre eylemsizlik momentlerini düzelt
            foreach (var (area, centroid, Mxx, Myy) in sections)
            {
                // Parallel-axis shift: each section adds its own centroidal moment plus its area
                // times the squared offset to the combined centroid. Area 2, own moment 1 and
                // offset 3 give 1 + 2·9 = 19.
                double dy = centroid.Y - totalCentroidY;
                double dx = centroid.X - totalCentroidX;
                Iy += (Mxx + area * dy * dy);
                Ix += (Myy + area * dx * dx);
            }

            // 🔹 Sonuç dizisi
            return new double[3]
            {
                Ix,
                Iy,
                wparea
            };
        }
        /// <summary>
        /// Shared mode switch. It clears old results and hides or shows the Displacement or Draft
        /// inputs and buttons. SuspendLayout batches the many visibility changes into one layout
        /// pass, at ResumeLayout.
        /// </summary>
        private void rBtn_CheckedChanged(object sender, EventArgs e)
        {
            ClearResults();
            groupBox1.SuspendLayout();
            if (rBtnDisplacement.Checked)
            {
                // Displacement mode
                cboxBringFromWeight.Visible = true;
                btnCrossArea.Visible = true;
                // Waterline Z & Trim visible only in Draft mode
                lblDraftZ.Visible = false;
                lblTrimAngle.Visible = false;
                tBoxDraft.Visible = false;
                tBoxTrim.Visible = false;

                // Displacement, LCB, KG, Density
                lblDisplacement.Visible = true;
                lblLcg.Visible = true;
                lblKg.Visible = true;
                lblFluidDensity.Visible = true;

                tbDisplacement.Visible = true;
                tbLCG.Visible = true;
                tbKG.Visible = true;
                tbDensity.Visible = true;

                btnCalculate.Visible = false;
                btnCalculateUpright.Visible = true;
                btnTrimmedFloat.Visible = true;
                BtnShowGZ.Visible = true;
                btnLimitKG.Visible = true;

                // The weight group boxes are only enabled here, never disabled, so their state
                // follows the check box if it is unchecked.
                if (cboxBringFromWeight.Checked)
                {
                    groupBoxConditionWeight.Enabled = true;
                    groupBoxProjectWeight.Enabled = true;
                }
            }
            else if (rBtnDraft.Checked)
            {
                // Draft mode
                btnCrossArea.Visible = false;
                cboxBringFromWeight.Visible = false;
                groupBoxConditionWeight.Enabled = false;
                groupBoxProjectWeight.Enabled = false;
                lblDraftZ.Visible = true;
                lblTrimAngle.Visible = true;
                tBoxDraft.Visible = true;
                tBoxTrim.Visible = true;

                // Displacement, LCB hidden ; KG, Density shown
                lblDisplacement.Visible = false;
                lblLcg.Visible = false;
                lblKg.Visible = true;
                lblFluidDensity.Visible = true;

                tbDisplacement.Visible = false;
                tbLCG.Visible = false;
                tbKG.Visible = true;
                tbDensity.Visible = true;

                btnCalculate.Visible = true;
                btnCalculateUpright.Visible = false;
                btnTrimmedFloat.Visible = false;
                BtnShowGZ.Visible = false;
                btnLimitKG.Visible = false;
            }

            // Runs after the mode branch so the tab order and hull buttons reflect the newly
            // chosen mode.
            ApplyTabOrder();
            RefreshHullButtons();
            groupBox1.ResumeLayout(true);
        }

        /// <summary>
        /// Takes every control out of the tab stops, then gives only the four inputs of the current
        /// mode TabIndex 0 to 3. KG and Density are always indices 2 and 3.
        /// </summary>
        private void ApplyTabOrder()
        {
            // TabStop = false: never allow keyboard tab cycling to stop here.
            rBtnDisplacement.TabStop = false;
            rBtnDraft.TabStop = false;
            cboxBringFromWeight.TabStop = false;
            cboxProject.TabStop = false;
            cboxConditionType.TabStop = false;
            btnSelectHull.TabStop = false;
            btnLoadHull.TabStop = false;
            btnCalculateUpright.TabStop = false;
            btnCalculate.TabStop = false;
            btnTrimmedFloat.TabStop = false;
            BtnShowGZ.TabStop = false;
            btnCrossArea.TabStop = false;
            btnLimitKG.TabStop = false;
            lstHydrostatics.TabStop = false;
            btnCopyTable.TabStop = false;
            btnExportCsv.TabStop = false;

            // Clear hidden input boxes so a stale TabStop does not break order.
            tbDisplacement.TabStop = false;
            tbLCG.TabStop = false;
            tBoxDraft.TabStop = false;
            tBoxTrim.TabStop = false;
            tbKG.TabStop = false;
            tbDensity.TabStop = false;

            // Any state other than Displacement checked falls into the Draft branch.
            if (rBtnDisplacement.Checked)
            {
                tbDisplacement.TabStop = true; tbDisplacement.TabIndex = 0;
                tbLCG.TabStop = true; tbLCG.TabIndex = 1;
                tbKG.TabStop = true; tbKG.TabIndex = 2;
                tbDensity.TabStop = true; tbDensity.TabIndex = 3;
            }
            else
            {
                tBoxDraft.TabStop = true; tBoxDraft.TabIndex = 0;
                tBoxTrim.TabStop = true; tBoxTrim.TabIndex = 1;
                tbKG.TabStop = true; tbKG.TabIndex = 2;
                tbDensity.TabStop = true; tbDensity.TabIndex = 3;
            }
            csLogger.debug(
                $"[TabOrder] ApplyTabOrder çalıştı (mode={(rBtnDisplacement.Checked ? "Displacement" : "Draft")}). " +
                $"Disp={tbDisplacement.TabIndex}, LCG={tbLCG.TabIndex}, KG={tbKG.TabIndex}, Density={tbDensity.TabIndex}, " +
                $"Draft={tBoxDraft.TabIndex}, Trim={tBoxTrim.TabIndex}");
        }

        /// <summary>
        /// The visible input boxes of the current mode, in tab order — the ring the
        /// custom tab navigation cycles through.
        /// </summary>
        private List<TextBox> GetTabOrderBoxes()
        {
            // The ring order is mode-specific: displacement, LCG (or draft, trim), then KG and
            // density. Boxes that are hidden or disabled are filtered out, so a disabled KG leaves
            // a ring of three.
            var ring = new List<TextBox>();
            if (rBtnDisplacement.Checked) { ring.Add(tbDisplacement); ring.Add(tbLCG); }
            else { ring.Add(tBoxDraft); ring.Add(tBoxTrim); }
            ring.Add(tbKG);
            ring.Add(tbDensity);
            return ring.Where(t => t != null && t.Visible && t.Enabled).ToList();
        }
        /// <summary>
        /// Custom Tab order navigation. WinForms Select() ignores TabIndex(because of TabStop = false),
        /// so Tab/Shift+Tab between input boxes is handled manually within the visible ring.
        /// </summary>
        private void WireTabNavigation()
        {
            // Removing each handler before adding it keeps exactly one subscription per box,
            // however often this is called.
            foreach (var t in new[] { tbDisplacement, tbLCG, tbKG, tbDensity, tBoxDraft, tBoxTrim })
            {
                if (t == null) continue;
                t.PreviewKeyDown -= InputBox_PreviewKeyDown; // prevent double attachment
                t.PreviewKeyDown += InputBox_PreviewKeyDown;
                t.KeyDown -= InputBox_KeyDown;
                t.KeyDown += InputBox_KeyDown;
            }
        }

        private void InputBox_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Marking Tab as an input key keeps the standard focus navigation from consuming it,
            // so it reaches InputBox_KeyDown.
            if (e.KeyCode == Keys.Tab) e.IsInputKey = true; // claim Tab at preview
        }

        private void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Tab) return;
            csLogger.debug($"[TabOrder] InputBox_KeyDown TETİKLENDİ. sender={(sender as Control)?.Name}, shift={e.Shift}");
            var ring = GetTabOrderBoxes();
            int i = ring.IndexOf(sender as TextBox);
            // A sender outside the current ring, such as a hidden box, is left to the default
            // behaviour.
            if (i < 0 || ring.Count == 0) return;

            // Wraps in both directions. In a ring of 4, Shift+Tab at index 0 gives (0-1+4)%4 = 3,
            // and Tab at index 3 gives 0.
            int next = e.Shift ? (i - 1 + ring.Count) % ring.Count : (i + 1) % ring.Count;
            ring[next].Focus();
            ring[next].SelectAll();
            // Handled plus SuppressKeyPress stop the Tab from also being typed into the box.
            e.Handled = true;
            e.SuppressKeyPress = true; // do not beep
        }

        /// <summary>
        /// Order matters here. The hull and the watertightness confirmation are checked before any
        /// parsing, and SaveCache runs only once all four values parse. The solver is called with
        /// its final flag set to true, and trim is shown as zero.
        /// </summary>
        private void btnCalculate_Click(object sender, EventArgs e)
        {
            WarnForInchMetric();
            if (csAppConfig.HullId == Guid.Empty)
            {
                MessageBox.Show("Please select a hull first.");
                return;
            }
            // Watertightness confirmation before any solver runs.
            if (!Logic.Handlers.csHullValidator.ConfirmBeforeCalc(null))
                return;
            // Short-circuits on the first field that does not parse, so a single message covers
            // any bad input.
            if (!tbDisplacement.Text.TryToNumber(out var disp) ||
                !tbKG.Text.TryToNumber(out var kg) ||
                !tbLCG.Text.TryToNumber(out var lcg) ||
                !tbDensity.Text.TryToNumber(out var density))
            {

                MessageBox.Show("Please enter valid numeric values.");
                return;
            }
            SaveCache();
            csLogger.debug("Starting upright hydrostatics calculation...");
            
            var results = CalculateTrimmedFloat(disp, density, kg, lcg, csAppConfig.HullId, out var draftOut, out var trimOut, true);
            // A null or empty result stops the handler before the labels and list are touched and
            // before PublishToDocument.
            if (results == null || results.Length == 0)
            {
                MessageBox.Show("Hydrostatics calculation failed. Please check hull watertightness / naked edges.");
                return;
            }
            lblResultDraft.Text = draftOut.ToStr(3);
            lblResultTrim.Text = "0.000";
            lstHydrostatics.Items.Clear();
            foreach (var item in results)
                lstHydrostatics.Items.Add(item);

            // Publishing happens only after the list has been filled from a successful solve.
            PublishToDocument();
        }

        /// <summary>
        /// Draft-mode calculation. It reads draft, trim in degrees, KG and density, solves at that
        /// fixed waterline, and echoes the entered draft and trim in the result labels.
        /// </summary>
        private void btnCalculate_Click_1(object sender, EventArgs e)
        {
            if (csAppConfig.HullId == Guid.Empty)
            {
                MessageBox.Show("Please select a hull first.");
                return;
            }
            // Same watertightness gate as the Displacement path.
            if (!Logic.Handlers.csHullValidator.ConfirmBeforeCalc(null))
                return;
            if (!tBoxDraft.Text.TryToNumber(out var draft) ||
                !tBoxTrim.Text.TryToNumber(out var trimDeg) ||
                !tbKG.Text.TryToNumber(out var kg) ||
                !tbDensity.Text.TryToNumber(out var density))
            {
                MessageBox.Show("Please enter valid numeric values.");
                return;
            }
            // The trim passed in is the value read from tBoxTrim, and the final flag is false.
            var results = CalculateFixedTrimmedFloat(kg, density, csAppConfig.HullId, draft, trimDeg, false);
            lblResultDraft.Text = draft.ToStr(3) ?? "";
            lblResultTrim.Text = trimDeg.ToStr(3) ?? "";
            lstHydrostatics.Items.Clear();
            foreach (var item in results)
                lstHydrostatics.Items.Add(item);
        }

        /// <summary>
        /// Mirrors the check box into csAppConfig.cBoxWeight and enables both weight groups to
        /// match.
        /// </summary>
        private void cboxBringFromWeight_CheckedChanged(object sender, EventArgs e)
        {
            ClearResults();
            csAppConfig.cBoxWeight = cboxBringFromWeight.Checked;
            groupBoxProjectWeight.Enabled = csAppConfig.cBoxWeight;
            groupBoxConditionWeight.Enabled = csAppConfig.cBoxWeight;

            // This check box only switches between the project/condition group
            // and its ghosted (empty) state.
            if (csAppConfig.cBoxWeight)
            {
                // Project-Based Weight is on: ensure the selected project is applied.
                if (cboxProject.SelectedValue != null &&
                    int.TryParse(cboxProject.SelectedValue.ToString(), out int projId))
                {
                    csAppConfig.yachtId = projId;
                }
                else
                {
                    csAppConfig.yachtId = -1; // no project selected → blank inputs
                }

            }
            else
            {
                // Turning off Project-Based Weight → back to primitive mode (no project).
                csAppConfig.cBoxWeight = false;
                groupBoxProjectWeight.Enabled = false;
                groupBoxConditionWeight.Enabled = false;
                csAppConfig.yachtId = -1;
                // Turning the option off also drops the active hull and marks none as selected, so
                // a calculation needs a new hull selection.
                csAppConfig.HullId = Guid.Empty;     // back to new/empty state
                lastHullId = Guid.Empty;
                csAppConfig.hullSelected = false;
            }
            RefreshHullButtons();
        }

        /// <summary>
        /// A cancelled dialog or a non-positive id leaves the project list and selection untouched.
        /// </summary>
        private void btnNewProject_Click(object sender, EventArgs e)
        {
            int newYachtId;
            using (var form = new Forms.FormNewProject())
            {
                if (form.ShowDialog(FindForm()) != DialogResult.OK)
                    return;
                newYachtId = form.NewYachtId;
            }
            if (newYachtId <= 0)
                return;

            // Refresh project list and select the new project
            loadComboBoxes();
            csAppConfig.SetLastYachtId(newYachtId);
            // A failed selection is only logged. The new id is already stored through
            // SetLastYachtId.
            try { cboxProject.SelectedValue = newYachtId; }
            catch (Exception ex)
            {
                csLogger.debug($"New project could not be selected in the combo: {ex.Message}");
            }
            RefreshHullButtons();
        }
        private void cboxProject_SelectedIndexChanged(object sender, EventArgs e)
        {
            ClearResults();
            if (cboxProject.SelectedValue == null)
                return;
            if (!int.TryParse(cboxProject.SelectedValue.ToString(), out int selectedId))
                return;
            // Compared before yachtId is overwritten. With yachtId 5, selecting 7 is a change,
            // while reselecting 5 keeps the current hull.
            bool projectChanged = selectedId != csAppConfig.yachtId;
            csAppConfig.projectName = cboxProject.Text;
            csAppConfig.yachtId = selectedId;
            csAppConfig.SetLastYachtId(selectedId);

            // The load cases of the chosen project are rebound with Name shown and ID as the
            // value.
            var conditions = TorriTra.DataAccessLayer.repoYacht.getLoadCasesByYachtId(csAppConfig.yachtId);
            cboxConditionType.DataSource = conditions;
            cboxConditionType.DisplayMember = "Name";
            cboxConditionType.ValueMember = "ID";

            // Switching to a DIFFERENT project must not parade the previous project's
            // hull: remove its 3D copy from the document and drop the active hull so
            // the new project starts from "no hull selected".
            if (projectChanged)
            {
                // Hull objects tagged as loaded are removed from the active document, and then the
                // hull selection, the cached hull id and the provider cache are reset.
                int removed = DeletePreviouslyLoadedHull(Rhino.RhinoDoc.ActiveDoc);
                if (removed > 0)
                    csLogger.debug($"Project changed: {removed} loaded hull object(s) removed from the document.");
                csAppConfig.hullSelected = false;
                csAppConfig.HullId = Guid.Empty;     // no hull on the new project
                lastHullId = Guid.Empty;
                csHullProvider.InvalidateCache();    // solver cache must not point at the old hull
                // The loaded hull's calculation drawings belonged to the PREVIOUS
                // project view — clear them WITH the hull (clean slate).
                ClearCalculationDrawings(Rhino.RhinoDoc.ActiveDoc);
            }
            RefreshHullButtons();
        }

        /// <summary>
        /// Copies the load case into the displacement, LCG and KG boxes with two decimals in the
        /// current culture. Missing arms show as 0.00, and density is left as entered.
        /// </summary>
        private void cboxConditionType_SelectedIndexChanged(object sender, EventArgs e)
        {
            ClearResults();
            var selectedItem = cboxConditionType.SelectedItem;
            if (selectedItem == null)
                return;
            var lc = selectedItem as TorriTra.LoadCase;
            tbDisplacement.Text = (TorriTra.csLoadCaseUnits.DisplacementTonnes(lc)).ToString("F2", System.Globalization.CultureInfo.CurrentCulture);
            tbLCG.Text = lc.Longitudinal_Arm.GetValueOrDefault().ToString("F2", System.Globalization.CultureInfo.CurrentCulture);
            tbKG.Text = lc.Vertical_Arm.GetValueOrDefault().ToString("F2", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Three levels of reuse, tried in order. First the slice areas cached for the same key,
        /// then slices cut from the last free-trim float, and then a full trimmed solve followed by
        /// another look at the float cache. DisplacementMode is the last resort.
        /// </summary>
        private void btnCrossArea_Click(object sender, EventArgs e)
        {
            WarnForInchMetric();
            // The areas-curve flow needs a hull and a watertight hull.
            if (csAppConfig.HullId == Guid.Empty)
            {
                MessageBox.Show("Please select a hull first.");
                return;
            }
            if (!Logic.Handlers.csHullValidator.ConfirmBeforeCalc(null))
                return;
            if (!tbDisplacement.Text.TryToNumber(out var disp) ||
                !tbKG.Text.TryToNumber(out var kg) ||
                !tbLCG.Text.TryToNumber(out var lcg) ||
                !tbDensity.Text.TryToNumber(out var density))
            {
                MessageBox.Show("Please enter valid input values.");
                return;
            }
            SaveCache();
            // Aynı girdilerle tekrar basınca (herhangi bir sekmede) eski eğriyi aç; girdi/hull değişince yeniden hesapla.
            var hullSigCurve = string.Join(",", csAppConfig.HullIds ?? new List<Guid>());
            // Invariant formatting keeps the key independent of the culture's decimal separator.
            // KG is not in the key, so changing only KG reuses the cached curve.
            var key = System.FormattableString.Invariant($"{disp}|{density}|{lcg}|{hullSigCurve}");
            if (_lastSliceAreas != null && key == _lastSliceKey && _lastSliceBbox.IsValid)
            {
                csLogger.debug("[AreasCurve] cached curve reused (inputs unchanged).");
                HydrostaticSolver.ShowSliceAreasWithOxyPlot(_lastSliceAreas, _lastSliceBbox.Min.X, _lastSliceBbox.Max.X);
                return;
            }
            // Reuse the last free-trim float when its inputs still match;
            // otherwise fall through to the full solve below.
            if (TryComputeSliceAreasFromCachedFloat(disp, density, lcg, out var hotAreas, out var hotBb))
            {
                _lastSliceAreas = hotAreas;
                _lastSliceBbox = hotBb;
                _lastSliceKey = key;
                HydrostaticSolver.ShowSliceAreasWithOxyPlot(hotAreas, hotBb.Min.X, hotBb.Max.X);
                return;
            }
            // Tam karina dengesi → mevcut Brep ile dilim alan eğrisi
            var results = CalculateTrimmedFloat(disp, density, kg, lcg, csAppConfig.HullId, out _, out _, false);
            if (results != null && TryComputeSliceAreasFromCachedFloat(disp, density, lcg, out var cachedAreas, out var fbb))
            {
                _lastSliceAreas = cachedAreas;
                _lastSliceBbox = fbb;
                _lastSliceKey = key;
                HydrostaticSolver.ShowSliceAreasWithOxyPlot(cachedAreas, fbb.Min.X, fbb.Max.X);
                return;
            }
            var (areas, bbox) = DisplacementMode(disp, density, kg, lcg, csAppConfig.HullId, out double _, out double _, false);
            if (areas != null && areas.Length > 0 && bbox.IsValid)
            {
                _lastSliceAreas = areas;
                _lastSliceBbox = bbox;
                _lastSliceKey = key;
            }
            // The plot is shown whether or not the result met the conditions for caching.
            HydrostaticSolver.ShowSliceAreasWithOxyPlot(areas, bbox.Min.X, bbox.Max.X);
        }
        /// <summary>
        /// Reuses the submerged breps of the last free-trim solve when nothing relevant changed.
        /// The first failing check is logged as the reason, and displacement, density and LCG must
        /// match to within 1e-9.
        /// </summary>
        private bool TryComputeSliceAreasFromCachedFloat(double displacement, double density, double lcg, out double[] areas, out BoundingBox fbb)
        {
            areas = null;
            fbb = BoundingBox.Empty;
            string miss = null;
            if (_lastFloatSubmerged == null) miss = "no float solved yet this session — run Calculate with Trim first";
            else if (_lastFloatUpright) miss = "last calculation was Upright; areas curve uses the free-trim float";
            else if (string.Join(",", csAppConfig.HullIds ?? new List<Guid>()) != _lastFloatHullSig) miss = "hull selection changed since the last float solve";
            else if (Math.Abs(displacement - _lastFloatDisp) > 1e-9) miss = $"displacement changed ({_lastFloatDisp.ToStr(3)} → {displacement.ToStr(3)})";
            else if (Math.Abs(density - _lastFloatDensity) > 1e-9) miss = $"density changed ({_lastFloatDensity.ToStr(3)} → {density.ToStr(3)})";
            else if (Math.Abs(lcg - _lastFloatLCG) > 1e-9) miss = $"LCG changed ({_lastFloatLCG.ToStr(3)} → {lcg.ToStr(3)})";
            if (miss != null)
            {
                csLogger.debug($"[AreasCurve] full solve: {miss}.");
                return false;
            }
            // The section tolerance is never below 0.01 model units.
            double tol = Math.Max(Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, 0.01);
            foreach (Brep b in _lastFloatSubmerged)
            {
                if (b != null && b.IsValid)
                    fbb.Union(b.GetBoundingBox(true));
            }
            if (!fbb.IsValid) return false;
            // Ten stations start at the minimum X with spacing length/10. For X from 0 to 20 that
            // is dx = 2 and stations 0, 2, ... 18, so the maximum X is not sampled.
            double x0 = fbb.Min.X;
            double dx = (fbb.Max.X - x0) / 10.0;
            // A float with no length along X cannot be sliced and falls back to the full solve.
            if (dx <= RhinoMath.ZeroTolerance) return false;
            var ar = new double[10];
            for (int i = 0; i < 10; i++)
            {
                double x = x0 + i * dx;
                // A plane with an X normal gives transverse sections at station x.
                var plane = new Plane(new Point3d(x, 0, 0), Vector3d.XAxis);
                double a = 0.0;
                foreach (Brep b in _lastFloatSubmerged)
                {
                    if (b == null || !b.IsValid) continue;
                    if (!Rhino.Geometry.Intersect.Intersection.BrepPlane(b, plane, tol, out Curve[] pieces, out _) ||
                        pieces == null || pieces.Length == 0) continue;
                    // Pieces are joined at ten times tol. If joining fails, the raw pieces are
                    // measured instead.
                    var jc = Curve.JoinCurves(pieces, tol * 10.0);
                    if (jc == null || jc.Length == 0) jc = pieces;
                    foreach (Curve f in jc)
                    {
                        if (f == null || !f.IsValid) continue;
                        Curve cc = f;
                        // An open section is closed on a copy only if its gap is within 100·tol,
                        // which is 1.0 for tol 0.01. Otherwise it adds no area.
                        if (!cc.IsClosed)
                        {
                            var dup = f.DuplicateCurve();
                            if (!dup.MakeClosed(tol * 100.0)) continue;
                            cc = dup;
                        }
                        var mp = AreaMassProperties.Compute(cc);
                        // Absolute areas are summed across every section and every submerged brep
                        // at the station.
                        if (mp != null) a += Math.Abs(mp.Area);
                    }
                }
                ar[i] = a;
            }
            csLogger.debug("[Perf][AreasCurve] reused the last float solution — exact Brep sections, no re-solve.");
            areas = ar;
            return true;
        }
        /// <summary>
        /// Deletes every document object carrying the LoadedHullTag user string and returns how
        /// many were deleted.
        /// </summary>
        private static int DeletePreviouslyLoadedHull(Rhino.RhinoDoc doc)
        {
            // User-string tagged objects only.
            var ids = doc.Objects
                .Where(o => o?.Attributes?.GetUserString(LoadedHullTag) != null)
                .Select(o => o.Id)
                .ToList();
            int deleted = 0;
            foreach (var id in ids)
                if (doc.Objects.Delete(id, true))
                    deleted++;
            // Only when something was deleted are the collected ids removed from HullIds and the
            // provider cache invalidated. A zero count leaves both untouched.
            if (deleted > 0)
            {
                // IDs are deleted from the session list → a half-switched project
                // can no longer list orphaned (now-deleted) 3D hulls.
                var loadedHullIds = new HashSet<Guid>(ids);
                csAppConfig.HullIds = (csAppConfig.HullIds ?? new List<Guid>())
                    .Where(id => !loadedHullIds.Contains(id)).ToList();
                csHullProvider.InvalidateCache(); // no stale doc objects in the solver cache
            }
            return deleted;
        }
    }
}
