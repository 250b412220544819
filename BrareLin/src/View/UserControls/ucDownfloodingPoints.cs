/*
 * Lets a user record downflooding points for the selected yacht, show them as tagged text dots in
 * the Rhino document, write moved dots back to the database and compute each point's immersion
 * angle. RefreshProjectContext runs on Load and on the global refresh button, and it fills the
 * load-case combo and the point list on a background task. Every edit goes through
 * repoDownfloodingPoint and is followed by ReloadList and, in most handlers, ShowPoints, so
 * _points, the list view and the dots are rebuilt from the database. Dots carry user strings that
 * let DeleteDots and btnSync_Click find them again and match each one to its row.
 */
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;
using BrareLin.Logic.Theme;
using BrareLin.View.Forms;
using TorriTra;
using TorriTra.DataAccessLayer;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BrareLin.View.UserControls
{
    /// <summary>
    /// Editor for downflooding points — the openings where water first enters the
    /// vessel. Points are stored in metres (LCG / TCG / VCG) in the DownfloodingPoint
    /// table and drawn in the model as TextDots; the model works in millimetres, so
    /// dots are placed at ×1000.
    /// The Compute button floats the vessel at the selected load case and computes
    /// the heel angle at which each point immerses (see HydrostaticSolver).
    /// </summary>
    public partial class ucDownfloodingPoints : UserControl, IProjectAwareTab
    {
        /// <summary>
        /// These user-string keys are written onto every dot by DrawPoint and read back by
        /// DeleteDots and btnSync_Click. Changing a key or the "1" marker value means dots drawn
        /// earlier are no longer recognised. LayerName is the layer EnsureLayer looks up or creates
        /// for the dots.
        /// </summary>
        private const string TagKey = "DownfloodPoint";
        private const string YachtKey = "YachtID";
        private const string IdKey = "DFPID";
        private const string LayerName = "NA_DOWNFLOODING";

        /// <summary>
        /// Bumped on every LoadTabDataAsync call, so only the newest background load may write into
        /// the controls.
        /// </summary>
        private int _loadingToken;

        /// <summary>
        /// In-memory copy of the rows for the current yacht, in database order. The list view, the
        /// dots and the compute step all read it, and btnCompute_Click pairs solver results with it
        /// by index.
        /// </summary>
        private List<DownfloodingPoint> _points = new List<DownfloodingPoint>();

        public ucDownfloodingPoints()
        {
            InitializeComponent();
            // The refresh button calls RefreshProjectContext, the same path used on Load.
            ucAutoFloatTabControl.AddGlobalRefreshButton(this, RefreshProjectContext);

            // Lays out the three add buttons as a row inside groupAdd, and the two lower button
            // rows against the width of btnSync.
            csResponsiveLayout.WireRowToContainer(groupAdd, 3, 5, btnAddClick, btnAddSelect, btnAddCoord);
            csResponsiveLayout.WireRowToReference(btnSync, 5, btnShow, btnHide, btnUpdate);
            csResponsiveLayout.WireRowToReference(btnSync, 5, btnDelete, btnDeleteAll);

            // A double-click on a row opens the edit dialog for that single selected point.
            lvPoints.DoubleClick += (s, e) => EditSelected();
        }

        #region IProjectAwareTab

        public void RefreshProjectContext()
        {
            lblProjectName.Text = string.IsNullOrEmpty(csAppConfig.projectName) ? "Not Selected" : csAppConfig.projectName;
            // A yachtId of -1 means no project. Adding is enabled at once, while compute and point
            // management stay disabled until the background load finishes.
            bool has = csAppConfig.yachtId != -1;
            groupAdd.Enabled = has;
            LoadTabDataAsync(has);
        }

        private void LoadTabDataAsync(bool hasProject)
        {
            int yachtId = csAppConfig.yachtId;
            // Example: two quick refreshes take tokens 1 and 2; when the first load completes, its
            // callback sees 1 != 2 and discards its stale results.
            int token = ++_loadingToken;

            if (!hasProject)
            {
                // With no project, the tab is cleared synchronously and no database read is
                // started.
                cboLoadCase.DataSource = null;
                _points = new List<DownfloodingPoint>();
                lvPoints.Items.Clear();
                groupCompute.Enabled = false;
                groupPoints.Enabled = false;
                return;
            }

            groupCompute.Enabled = false;
            groupPoints.Enabled = false;

            System.Threading.Tasks.Task.Run(() =>
            {
                List<LoadCase> cases = null;
                List<DownfloodingPoint> points = null;
                // Each read has its own try, so a failed load-case read still lets the points
                // load. A failed read leaves null, which becomes an empty combo or an empty list
                // below.
                try { cases = repoYacht.getLoadCasesByYachtId(yachtId); }
                catch (Exception ex) { csLogger.debug("[Downflooding] load case read failed: " + ex.Message); }
                try { points = repoDownfloodingPoint.GetByYachtId(yachtId); }
                catch (Exception ex) { csLogger.log("[Downflooding] point read failed: " + ex.Message); }

                try
                {
                    // The control can be closed while the task runs. BeginInvoke needs a live
                    // handle, and any exception from a handle destroyed in between is swallowed by
                    // the outer catch.
                    if (IsDisposed || !IsHandleCreated) return;
                    // The result is marshalled to the UI thread because the combo, the list view
                    // and _points belong to the control.
                    BeginInvoke((Action)(() =>
                    {
                        if (token != _loadingToken) return;
                        BindLoadCases(cases);
                        _points = points ?? new List<DownfloodingPoint>();
                        PopulatePointsList();
                        groupCompute.Enabled = true;
                        groupPoints.Enabled = true;
                    }));
                }
                catch (Exception) { /* tab disposed during load */ }
            });
        }

        #endregion

        private void ucDownfloodingPoints_Load(object sender, EventArgs e)
        {
            RefreshProjectContext();
        }

        #region Data

        private void BindLoadCases(List<LoadCase> cases)
        {
            // Clearing DataSource first drops the old binding. When there are no cases the combo
            // stays empty, so btnCompute_Click finds no SelectedItem and stops.
            cboLoadCase.DataSource = null;
            if (cases != null && cases.Count > 0)
            {
                cboLoadCase.DataSource = cases;
                cboLoadCase.DisplayMember = "Name";
                cboLoadCase.ValueMember = "ID";
            }
        }

        /// <summary>Re-reads the points for the current project from the database.</summary>
        private void ReloadList()
        {
            // Without a project the list is emptied rather than querying with -1.
            if (csAppConfig.yachtId == -1)
            {
                _points = new List<DownfloodingPoint>();
                lvPoints.Items.Clear();
                return;
            }

            try
            {
                _points = repoDownfloodingPoint.GetByYachtId(csAppConfig.yachtId);
            }
            catch (Exception ex)
            {
                // If the read fails, the list is shown as empty rather than keeping rows that may
                // be out of date.
                _points = new List<DownfloodingPoint>();
                csLogger.log("[Downflooding] Could not read points from the database: " + ex.Message);
            }

            PopulatePointsList();
        }

        private void PopulatePointsList()
        {
            // Rebuilds every row from _points. The first column holds the ID (the designer gives
            // it zero width), and Tag stores the ID as an int, which btnDelete_Click and
            // EditSelected cast back.
            lvPoints.Items.Clear();
            foreach (DownfloodingPoint p in _points)
            {
                ListViewItem item = new ListViewItem(p.ID.ToString(CultureInfo.InvariantCulture));
                item.SubItems.Add(p.Name ?? "");
                item.SubItems.Add(p.LCG.ToStr(3));
                item.SubItems.Add(p.TCG.ToStr(3));
                item.SubItems.Add(p.VCG.ToStr(3));
                // Points whose angle was never computed, or whose angle was cleared, show "-" in
                // the angle and side columns.
                item.SubItems.Add(p.DownfloodingAngle.HasValue ? p.DownfloodingAngle.Value.ToStr(1) : "-");
                item.SubItems.Add(p.Side ?? "-");
                item.Tag = p.ID;
                lvPoints.Items.Add(item);
            }
        }

        #endregion

        #region Points — Add, Show, Hide, Update, Sync, Delete

        /// <summary>
        /// Guard used by every handler that writes to the database or needs a yacht. It shows a
        /// message and returns false when yachtId is -1.
        /// </summary>
        private bool RequireProject()
        {
            if (csAppConfig.yachtId == -1)
            {
                csLogger.msgBox("Please select a project on the Hydrostatics tab first.");
                return false;
            }
            return true;
        }

        /// <summary>Pick one or more points in the Rhino model (stored in metres).</summary>
        private void btnAddClick_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;

            // Picks repeat until GetPoint returns anything other than a point, such as Enter
            // through AcceptNothing or Esc. Each pick is saved to the database right away.
            int added = 0;
            while (true)
            {
                GetPoint gp = new GetPoint();
                gp.SetCommandPrompt("Pick a downflooding point (Enter/Esc to finish)");
                gp.AcceptNothing(true);
                GetResult res = gp.Get();
                if (res != GetResult.Point) break;

                Point3d p = gp.Point();
                // Model coordinates are millimetres, so a pick at X = 12500 becomes LCG 12.5 m.
                // Passing the running count keeps default names distinct, because _points is not
                // reloaded inside the loop: with 3 stored points the picks are named DF4, DF5 and
                // so on.
                if (AddPointMeters(p.X / 1000.0, p.Y / 1000.0, p.Z / 1000.0, NextDefaultName(added)))
                    added++;
            }

            // The list and the dots are refreshed once after the loop, and only when at least one
            // insert succeeded.
            if (added > 0)
            {
                ReloadList();
                ShowPoints();
                csLogger.msgBox(string.Format("Added {0} downflooding point(s).", added));
            }
        }

        /// <summary>Select points already in the Rhino model (or any object — centre used).</summary>
        private void btnAddSelect_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;

            GetObject go = new GetObject();
            go.SetCommandPrompt("Select point(s) or object(s) to use as downflooding points");
            // Any of these geometry types may be chosen. Points give their exact location; for
            // everything else the centre of the bounding box is used.
            go.GeometryFilter = ObjectType.Point | ObjectType.PointSet | ObjectType.Curve | ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            // At least one object is required, and 0 as the maximum allows any number.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Rhino.Commands.Result.Success) return;

            int added = 0;
            for (int i = 0; i < go.ObjectCount; i++)
            {
                RhinoObject obj = go.Object(i).Object();
                // Objects that cannot be resolved are skipped instead of stopping the whole batch.
                if (obj == null) continue;

                Point3d pt;
                if (obj.Geometry is Point rp)
                {
                    pt = rp.Location;
                }
                else
                {
                    BoundingBox bb = obj.Geometry.GetBoundingBox(true);
                    // An invalid bounding box has no usable centre, so that object adds no point.
                    if (!bb.IsValid) continue;
                    pt = bb.Center;
                }

                if (AddPointMeters(pt.X / 1000.0, pt.Y / 1000.0, pt.Z / 1000.0, NextDefaultName(added)))
                    added++;
            }

            if (added > 0)
            {
                ReloadList();
                ShowPoints();
                csLogger.msgBox(string.Format("Added {0} downflooding point(s).", added));
            }
        }

        /// <summary>Enter LCG / TCG / VCG directly (in metres).</summary>
        private void btnAddCoord_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;

            // The dialog opens with the next default name and zero for all coordinates and ISO
            // data; its values are taken as metres, so no mm conversion is applied.
            using (FormDownfloodingPoint frm = new FormDownfloodingPoint(NextDefaultName(0), 0, 0, 0, 0, 0, false))
            {
                if (frm.ShowDialog(csRhinoUi.RhinoOwner) != DialogResult.OK) return;

                if (AddPointMeters(frm.Lcg, frm.Tcg, frm.Vcg, frm.PointName, frm.OpeningAreaCm2, frm.RecessVolumeM3, frm.QuickDraining))
                {
                    ReloadList();
                    ShowPoints();
                }
            }
        }

        private string NextDefaultName(int offset)
        {
            // Example: with 5 points loaded and offset 0 the name is DF6. The name comes from the
            // count only, not from the names already stored.
            int n = _points.Count + offset + 1;
            return "DF" + n.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Inserts a point in metres. Returns true on success.</summary>
        private bool AddPointMeters(double lcg, double tcg, double vcg, string name, double openingAreaCm2 = 0, double recessVolumeM3 = 0, bool quickDraining = false)
        {
            // Any repository exception is reported to the user and turned into false, so batch
            // callers move on to the next item without counting it.
            try
            {
                DownfloodingPoint p = new DownfloodingPoint
                {
                    YachtID = csAppConfig.yachtId,
                    Name = name,
                    LCG = lcg,
                    TCG = tcg,
                    VCG = vcg,
                    OpeningArea_cm2 = openingAreaCm2,
                    RecessVolume_m3 = recessVolumeM3,
                    QuickDrainingRecess = quickDraining,
                    LastEdit = DateTime.Now
                };

                // Success means the insert returned a positive value; zero or less counts as
                // failure.
                return repoDownfloodingPoint.Insert(p) > 0;
            }
            catch (Exception ex)
            {
                csLogger.msgBox("Could not save the point to the database:\n" + ex.Message);
                return false;
            }
        }

        private void btnShow_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;
            // Reloading before drawing makes the dots show the database as it is now, not an older
            // copy.
            ReloadList();
            ShowPoints();
        }

        /// <summary>Alias of Show — redraws every point from the database.</summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;
            ReloadList();
            ShowPoints();
        }

        private void btnHide_Click(object sender, EventArgs e)
        {
            // Works without a selected project. It removes only the dots tagged with the current
            // yachtId.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            DeleteDots(doc);
            doc.Views.Redraw();
        }

        /// <summary>
        /// (Re)draws all downflooding points for the current yacht as text dots on a
        /// dedicated layer, replacing any previously drawn ones.
        /// </summary>
        private void ShowPoints()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Old dots are removed before drawing, so repeated Show calls do not stack duplicates.
            DeleteDots(doc);

            int layerIndex = EnsureLayer(doc);

            foreach (DownfloodingPoint p in _points)
                DrawPoint(doc, p, layerIndex);

            doc.Views.Redraw();
        }

        private void DrawPoint(RhinoDoc doc, DownfloodingPoint p, int layerIndex)
        {
            // Metres from the database are scaled to millimetre model units, the reverse of the
            // /1000 used when points are added or synced.
            Point3d pt = new Point3d(p.LCG * 1000.0, p.TCG * 1000.0, p.VCG * 1000.0);
            string txt = p.Name ?? "DF";
            // When an angle is stored, it is shown on a second line of the dot label.
            if (p.DownfloodingAngle.HasValue)
                txt += "\n" + p.DownfloodingAngle.Value.ToStr(1) + "°";

            ObjectAttributes attr = new ObjectAttributes { LayerIndex = layerIndex };
            // These three tags are what DeleteDots and btnSync_Click filter and match on.
            attr.SetUserString(TagKey, "1");
            attr.SetUserString(YachtKey, csAppConfig.yachtId.ToString(CultureInfo.InvariantCulture));
            attr.SetUserString(IdKey, p.ID.ToString(CultureInfo.InvariantCulture));

            doc.Objects.AddTextDot(new TextDot(txt, pt), attr);
        }

        /// <summary>Deletes the downflooding dots belonging to the CURRENT yacht.</summary>
        private void DeleteDots(RhinoDoc doc)
        {
            // Dots are matched on the marker and the yacht tag, so dots drawn for other yachts on
            // the same layer are kept.
            string expected = csAppConfig.yachtId.ToString(CultureInfo.InvariantCulture);
            var dots = doc.Objects
                .Where(o => o.ObjectType == ObjectType.TextDot
                         && o.Attributes.GetUserString(TagKey) == "1"
                         && o.Attributes.GetUserString(YachtKey) == expected)
                .ToList();

            // The matches are collected with ToList before deleting, so the document's object
            // table is not changed while it is being enumerated.
            foreach (RhinoObject o in dots)
                doc.Objects.Delete(o, true);
        }

        private int EnsureLayer(RhinoDoc doc)
        {
            // The layer is looked up by its full path; a negative index means it does not exist
            // yet, so it is created.
            int idx = doc.Layers.FindByFullPath(LayerName, -1);
            if (idx >= 0) return idx;
            return doc.Layers.Add(LayerName, System.Drawing.Color.DarkOrange);
        }

        /// <summary>
        /// Reads every downflooding dot's current position from the model and writes
        /// any that were moved back to the DownfloodingPoint table (metres), then
        /// re-reads the list.
        ///
        /// Each dot carries the point's ID as a user-string tag at the point it was
        /// created, so a dot that was moved in the model can still be matched back to
        /// its database row.
        /// </summary>
        private void btnSync_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Lookup of the rows in memory by ID. ToDictionary needs the IDs in _points to be
            // distinct.
            Dictionary<int, DownfloodingPoint> byId = _points.ToDictionary(p => p.ID, p => p);
            int moved = 0;

            string expected = csAppConfig.yachtId.ToString(CultureInfo.InvariantCulture);
            var dots = doc.Objects
                .Where(o => o.ObjectType == ObjectType.TextDot
                         && o.Attributes.GetUserString(TagKey) == "1"
                         && o.Attributes.GetUserString(YachtKey) == expected)
                .ToList();

            foreach (RhinoObject obj in dots)
            {
                // Dots without a numeric ID tag, or whose ID is not in the loaded list, are
                // skipped, so they are never written.
                if (!(obj.Geometry is TextDot dot)) continue;
                if (!int.TryParse(obj.Attributes.GetUserString(IdKey), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int id)) continue;
                if (!byId.TryGetValue(id, out DownfloodingPoint p)) continue;

                // dot.Point is in mm (model units).
                double newLcg = dot.Point.X / 1000.0;
                double newTcg = dot.Point.Y / 1000.0;
                double newVcg = dot.Point.Z / 1000.0;

                // The tolerance is 0.1 mm. A dot moved from X = 12500 to 12500.05 mm differs by
                // 0.00005 m and is not counted as moved.
                const double eps = 0.0001; // metres
                bool differs = Math.Abs(newLcg - p.LCG) >= eps ||
                               Math.Abs(newTcg - p.TCG) >= eps ||
                               Math.Abs(newVcg - p.VCG) >= eps;
                if (!differs) continue;

                try
                {
                    // The stored name is passed back unchanged, so only the position is updated.
                    repoDownfloodingPoint.UpdatePosition(id, csAppConfig.yachtId,
                        p.Name, newLcg, newTcg, newVcg);
                    moved++;
                }
                catch (Exception ex) { csLogger.log("[Downflooding] Sync update failed: " + ex.Message); }
            }

            // The dots are not redrawn here, so they stay where the user moved them. The list then
            // shows the saved coordinates.
            ReloadList();
            csLogger.msgBox(moved > 0
                ? string.Format("Synced {0} moved point(s) to the database.", moved)
                : "No moved points detected.");
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;

            if (lvPoints.SelectedItems.Count == 0)
            {
                csLogger.msgBox("Select one or more points in the list first.");
                return;
            }

            // The selected items are copied into their own list first, so the loop works on a
            // fixed set of rows.
            foreach (ListViewItem item in lvPoints.SelectedItems.Cast<ListViewItem>().ToList())
            {
                int id = (int)item.Tag;
                // Each delete is tried on its own; one failure is logged and the remaining rows
                // are still deleted.
                try { repoDownfloodingPoint.Delete(id, csAppConfig.yachtId); }
                catch (Exception ex) { csLogger.log("[Downflooding] Delete failed: " + ex.Message); }
            }

            ReloadList();
            ShowPoints();
        }

        private void btnDeleteAll_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;

            // The count comes from the list in memory, which is also the number shown in the
            // confirmation prompt.
            if (_points.Count == 0)
            {
                csLogger.msgBox("There are no points to delete.");
                return;
            }

            if (!csLogger.confirm(string.Format("Delete all {0} downflooding point(s) for this project?", _points.Count)))
                return;

            // The list and the dots are rebuilt even if the delete fails, so they show whatever
            // the database still holds.
            try { repoDownfloodingPoint.DeleteAll(csAppConfig.yachtId); }
            catch (Exception ex) { csLogger.msgBox("Delete all failed:\n" + ex.Message); }

            ReloadList();
            ShowPoints();
        }

        /// <summary>Double-click a row to edit its position / name and opening data.</summary>
        private void EditSelected()
        {
            // Only a single selection opens the dialog. The row is looked up in _points by the ID
            // stored in Tag.
            if (lvPoints.SelectedItems.Count != 1) return;
            int id = (int)lvPoints.SelectedItems[0].Tag;
            DownfloodingPoint p = _points.FirstOrDefault(x => x.ID == id);
            if (p == null) return;

            using (FormDownfloodingPoint frm = new FormDownfloodingPoint(p.Name, p.LCG, p.TCG, p.VCG, p.OpeningArea_cm2, p.RecessVolume_m3, p.QuickDrainingRecess))
            {
                if (frm.ShowDialog(csRhinoUi.RhinoOwner) != DialogResult.OK) return;

                try
                {
                    // Position and opening data are saved by two calls. If the first throws, the
                    // second is not attempted.
                    repoDownfloodingPoint.UpdatePosition(id, csAppConfig.yachtId, frm.PointName, frm.Lcg, frm.Tcg, frm.Vcg);
                    repoDownfloodingPoint.UpdateIsoData(id, csAppConfig.yachtId, frm.OpeningAreaCm2, frm.RecessVolumeM3, frm.QuickDraining);
                }
                catch (Exception ex) { csLogger.msgBox("Update failed:\n" + ex.Message); }

                ReloadList();
                ShowPoints();
            }
        }

        #endregion

        #region Calculation — downflooding angle of every point

        /// <summary>
        /// Builds the welded hull, floats the vessel at the selected load case and
        /// computes the downflooding angle of every point. Results are saved per
        /// point through repoDownfloodingPoint.UpdateAngle.
        /// </summary>
        private void btnCompute_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;

            // The unit check runs only when a document is open; the ×1000 scaling below assumes
            // millimetre model units.
            if (RhinoDoc.ActiveDoc != null && RhinoDoc.ActiveDoc.ModelUnitSystem != UnitSystem.Millimeters)
            {
                csLogger.msgBox("Please change the model unit system to millimetres for calculations.");
                return;
            }

            if (csAppConfig.HullId == Guid.Empty)
            {
                csLogger.msgBox("Please select a hull on the Hydrostatics tab first.");
                return;
            }

            // Reloading right before the run keeps _points in the same order as the points list
            // passed to the solver, which the save loop relies on.
            ReloadList();
            if (_points.Count == 0)
            {
                csLogger.msgBox("Add at least one downflooding point first.");
                return;
            }

            LoadCase lc = cboLoadCase.SelectedItem as LoadCase;
            if (lc == null)
            {
                csLogger.msgBox("Select a load case to float the vessel at.");
                return;
            }

            // A displacement of zero or less cannot be floated, so the run stops before the hull
            // is built.
            double displacementTonnes = csLoadCaseUnits.DisplacementTonnes(lc);
            if (displacementTonnes <= 0)
            {
                csLogger.msgBox("The selected load case has no (positive) displacement.");
                return;
            }

            // Load-case arms that are null are taken as 0 m.
            double lcb = lc.Longitudinal_Arm ?? 0.0;
            double tcb = lc.Transversal_Arm ?? 0.0;
            double vcb = lc.Vertical_Arm ?? 0.0;

            double density = Properties.Settings.Default.formAutoFloatFluidDensity;
            // A density setting of zero or less falls back to 1025.
            if (density <= 0) density = 1025.0;

            // Text that cannot be parsed, or a value that is zero or negative, falls back to the
            // default. For example "-5" gives 90 degrees and "0" gives a 5 degree step.
            double maxHeel = tbMaxHeel.Text.TryToNumber(out double mh) && mh > 0 ? mh : 90.0;
            double step = tbStep.Text.TryToNumber(out double st) && st > 0 ? st : 5.0;

            Point3d cob = new Point3d(lcb * 1000.0, tcb * 1000.0, vcb * 1000.0);
            List<Point3d> points = _points.Select(p => new Point3d(p.LCG * 1000.0, p.TCG * 1000.0, p.VCG * 1000.0)).ToList();

            Mesh mesh = HydrostaticSolver.BuildWeldedHullMesh(out Brep weldedBrep, true);
            // If no hull mesh is built, the method returns with no message of its own.
            if (mesh == null) return;

            List<HydrostaticSolver.DownfloodingPointResult> results;
            HydrostaticSolver.DownfloodingRunInfo info;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // The wait cursor is set only for the solver call, and the finally block restores
                // it even when the call throws.
                results = HydrostaticSolver.CalculateDownfloodingAngles(mesh, cob, density, displacementTonnes, points, maxHeel, step, out info);
            }
            catch (Exception ex)
            {
                csLogger.msgBox("Downflooding calculation failed:\n" + ex.Message);
                return;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }

            if (info.Status != HydrostaticSolver.DownfloodingStatus.Ok && info.Status != HydrostaticSolver.DownfloodingStatus.Cancelled)
            {
                // The run failed: clear the stored angles so the list doesn't claim
                // something that was never re-computed.
                foreach (DownfloodingPoint p in _points)
                {
                    // Passing null for both angle and side removes the stored result, so the list
                    // shows "-" for that point.
                    try { repoDownfloodingPoint.UpdateAngle(p.ID, csAppConfig.yachtId, null, null); }
                    catch (Exception ex) { csLogger.debug("[Downflooding] UpdateAngle: " + ex.Message); }
                }
                ReloadList();
                ShowPoints();

                csLogger.msgBox(string.IsNullOrEmpty(info.Message)
                    ? "The downflooding angles could not be computed. See the Rhino command line for details."
                    : info.Message + "\n\nSee the Rhino command line for the full float diagnostics.");
                return;
            }

            // When the run was cancelled, the results from before Esc are kept and no summary is
            // shown.
            bool cancelled = (info.Status == HydrostaticSolver.DownfloodingStatus.Cancelled);

            // Save every point: its angle (immersed points only) or NULL. Once the run
            // was cancelled, points that did not immerse keep their previous angle.
            for (int i = 0; i < results.Count && i < _points.Count; i++)
            {
                // Example: if a run is cancelled after the first point immerses at 42 degrees,
                // only that point is written and the others keep their old values. In a full run a
                // point that does not immerse is written as null.
                if (cancelled && !results[i].Immersed) continue;

                DownfloodingPoint p = _points[i];
                double? newAngle = results[i].Immersed ? (double?)results[i].AngleDeg : null;
                string side = results[i].Immersed ? results[i].Side : null;

                try { repoDownfloodingPoint.UpdateAngle(p.ID, csAppConfig.yachtId, newAngle, side); }
                catch (Exception ex) { csLogger.debug("[Downflooding] UpdateAngle: " + ex.Message); }
            }

            // The dots are redrawn so their labels show the new angles.
            ReloadList();
            ShowPoints();

            if (cancelled)
            {
                csLogger.msgBox("Cancelled — only the angles computed before you pressed Esc were saved.");
                return;
            }

            // Summary.
            int immersed = results.Count(r => r.Immersed);
            var governing = results.Where(r => r.Immersed).OrderBy(r => r.AngleDeg).FirstOrDefault();

            // The summary gives the point count, how many immerse within the max heel, and the
            // upright draft and trim reported by the solver.
            string summary = string.Format("Computed downflooding angles for {0} point(s).\n", results.Count)
                           + string.Format("{0} immerse within {1}°.\n\n", immersed, maxHeel.ToStr(0))
                           + "Floated at Δ = " + displacementTonnes.ToStr(2) + " t, draft " + info.UprightDraft_m.ToStr(3)
                           + " m, trim " + info.UprightTrimDeg.ToStr(2) + "° upright.";
            if (governing.Immersed)
                summary += "\n\nGoverning (first) downflooding angle: " + governing.AngleDeg.ToStr(1) + "° (" + governing.Side + ").";

            csLogger.msgBox(summary);
        }

        #endregion
    }
}
