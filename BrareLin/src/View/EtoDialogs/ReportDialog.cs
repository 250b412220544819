/*
 * Shows weight results as a modeless Rhino window, grouping per-object results by name and type
 * into rows with summed weight and a weight-averaged centroid, sorted heaviest first. Picking grid
 * rows selects the source objects in the active document, or highlights them when they cannot be
 * selected, and fills a detail grid; double-clicking zooms to them. The "Push" checks pick rows
 * that are pushed to ValvivelWeight: the user picks a category, confirms any overwrites, then a
 * revision snapshot is saved and the source objects are auto-linked. Rows can also be exported to
 * CSV. ShowReport keeps at most one report open, and closing it clears highlights and runs the CG
 * marker callback when the checkbox is on.
 */
using Eto.Drawing;
using Eto.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Logic.Weight;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace BrareLin.View.EtoDialogs
{
    /// <summary>
    /// Row lookups for details, links and CSV go back to the raw results by matching name and the
    /// type's string form, the same key used to build the rows.
    /// </summary>
    public class ReportDialog : Form
    {
        /// <summary>
        /// Raw per-object results; each row's sources are found again here by name and type.
        /// </summary>
        private readonly List<WeightResult> _results;
        /// <summary>
        /// Grouped rows in descending weight order; the main grid's data store and the holder of
        /// the "Push" checks.
        /// </summary>
        private readonly List<ReportRow> _rows;
        /// <summary>
        /// Total weight as passed in; shown in the total label and the CSV TOTAL line, never
        /// recomputed from the rows.
        /// </summary>
        private readonly double _totalKg;
        private readonly Point3d _cg;
        /// <summary>
        /// Factor applied to centroid coordinates only when pushing; the grids and the CSV stay in
        /// model units.
        /// </summary>
        private readonly double _toMeters;
        private GridView _grid;
        private GridView _detailGrid;
        private Label _detailHeader;
        private CheckBox _markCg;
        /// <summary>
        /// True while HighlightDetailObject runs, so HighlightSelectedRowObjects returns early and
        /// keeps the detail grid as it is.
        /// </summary>
        private bool _syncingSelection;
        /// <summary>
        /// Objects highlighted without being selected; ClearHighlights un-highlights them, and
        /// ZoomToDocSelection includes them in its box.
        /// </summary>
        private readonly List<Guid> _manualHighlights = new List<Guid>();
        /// <summary>
        /// The report currently open; ShowReport replaces it.
        /// </summary>
        private static ReportDialog _instance;
        private Action _onClosedPlaceCgMarker;
        /// <summary>
        /// Set when a newer report replaces this one, so the old one places no CG marker as it
        /// closes.
        /// </summary>
        private bool _suppressCgOnClose;

        // Result of the user's choice: place a CG marker (point + dot) on layer NSH_CG or not.
        public bool PlaceCgMarker { get; private set; }

        /// <summary>
        /// Shows the weight report as a singleton dialog.
        /// </summary>
        public static void ShowReport(List<WeightResult> results, double totalKg, Point3d cg, double toMeters, Action placeCgMarker = null)
        {
            // _instance is cleared before the old window closes, so its Closed handler sees it is
            // no longer current and leaves _instance alone.
            var previousReport = _instance;
            _instance = null;
            if (previousReport != null)
            {
                // Any exception from closing the old window is ignored so that the new report
                // still opens.
                previousReport._suppressCgOnClose = true;
                try { previousReport.Close(); } catch { }
            }

            var form = new ReportDialog(results, totalKg, cg, toMeters);
            form._onClosedPlaceCgMarker = placeCgMarker;
            _instance = form;
            // Runs however the window closes: Close button, H key or the title bar.
            form.Closed += (s, e) =>
            {
                // Only the current report clears the static reference, so a late close of a
                // replaced report cannot drop the newer one.
                if (ReferenceEquals(_instance, form)) _instance = null;
                try
                {
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc != null)
                    {
                        // ClearHighlights also unselects every object in the document, not only
                        // those picked from the grid.
                        form.ClearHighlights(doc);
                        doc.Views.Redraw();
                    }
                }
                catch { }
                // The marker decision is read from the checkbox here, overriding any value set
                // earlier, and it is always false for a replaced report.
                form.PlaceCgMarker = !form._suppressCgOnClose && form._markCg != null && form._markCg.Checked == true;
                if (form.PlaceCgMarker && form._onClosedPlaceCgMarker != null)
                {
                    // A failing callback is logged and not rethrown, so closing still completes.
                    try { form._onClosedPlaceCgMarker(); }
                    catch (Exception ex) { csLogger.log("Weight report CG marker failed: " + ex.Message); }
                }
            };
            // CenterOnRhino runs after Show and leaves the position unchanged when either the
            // owner's or the form's size is not positive.
            var owner = RhinoEtoApp.MainWindow;
            if (owner != null) form.Owner = owner;
            form.Show();
            form.CenterOnRhino(owner);
            form.BringToFront();
        }

        // Open centered on the Rhino window: Location is set directly from the owner's bounds.
        private void CenterOnRhino(Window owner)
        {
            try
            {
                if (owner == null) return;
                var ob = owner.Bounds;
                if (ob.Width <= 0 || ob.Height <= 0) return;
                var sz = Size;
                if (sz.Width <= 0 || sz.Height <= 0) return;
                // Example: owner at (100, 50) sized 1600×900 and form 920×620 gives offsets 340
                // and 140, so Location (440, 190); a form larger than the owner gets offset 0 and
                // aligns with the owner's top-left corner.
                Location = new Eto.Drawing.Point(ob.X + Math.Max(0, (ob.Width - sz.Width) / 2), ob.Y + Math.Max(0, (ob.Height - sz.Height) / 2));
            }
            catch { }
        }

        /// <summary>
        /// toMeters defaults to 1.0, which means pushed coordinates are taken as already in meters.
        /// </summary>
        public ReportDialog(List<WeightResult> results, double totalKg, Point3d cg, double toMeters = 1.0)
        {
            _results = results;
            _totalKg = totalKg;
            _cg = cg;
            _toMeters = toMeters;

            // Each group sums weight and quantity and takes its centroid as the weight-weighted
            // mean: 10 kg at X=2 plus 30 kg at X=6 gives (20+180)/40 = 5. A group weighing 1e-12
            // kg or less keeps the origin to avoid dividing by zero. UnitWeight comes from the
            // group's first result, and MaterialId is set only when every result shares one.
            _rows = results
                .GroupBy(r => new { r.Name, r.Type })
                .Select(g =>
                {
                    double total = g.Sum(r => r.WeightKg);
                    Point3d centroid = Point3d.Origin;
                    if (total > 1e-12)
                    {
                        centroid = new Point3d(
                            g.Sum(r => r.Centroid.X * r.WeightKg) / total,
                            g.Sum(r => r.Centroid.Y * r.WeightKg) / total,
                            g.Sum(r => r.Centroid.Z * r.WeightKg) / total);
                    }
                    return new ReportRow
                    {
                        Name = g.Key.Name,
                        Type = g.Key.Type.ToString(),
                        Count = g.Count(),
                        Quantity = g.Sum(r => r.Quantity),
                        QuantityUnit = QtyUnit(g.Key.Type),
                        UnitWeight = g.First().UnitWeight,
                        WeightKg = total,
                        Centroid = centroid,
                        MaterialId = SharedMaterialId(g)
                    };
                })
                .OrderByDescending(r => r.WeightKg)
                .ToList();

            Title = "Weight Report";
            Padding = new Padding(12);
            Resizable = true;
            Maximizable = true;
            Minimizable = false;
            ShowInTaskbar = false;
            // The window cannot shrink below 760×560; it opens at a client size of 920×620.
            MinimumSize = new Size(760, 560);
            ClientSize = new Size(920, 620);

            // Only the "Push" column writes back to the row (its nullable Selected flag); every
            // other column shows text produced by a getter.
            _grid = new GridView { DataStore = _rows };
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Push",
                Editable = true,
                Width = 44,
                DataCell = new CheckBoxCell
                {
                    Binding = Binding.Delegate<ReportRow, bool?>(r => r.Selected, (r, v) => r.Selected = v)
                }
            });
            _grid.Columns.Add(Col("Name", r => r.Name, 140));
            _grid.Columns.Add(Col("Type", r => r.Type, 60));
            _grid.Columns.Add(Col("Count", r => r.Count.ToString(), 50));
            // Quantity is shown with three decimals plus its unit, for example "2.500 m2".
            _grid.Columns.Add(Col("Quantity", r => F(r.Quantity, 3) + " " + r.QuantityUnit, 100));
            _grid.Columns.Add(Col("Unit weight", r => F(r.UnitWeight, 3), 90));
            _grid.Columns.Add(Col("Weight (kg)", r => F(r.WeightKg, 2), 90));
            _grid.Columns.Add(Col("LCG", r => F(r.Centroid.X, 1), 70));
            _grid.Columns.Add(Col("TCG", r => F(r.Centroid.Y, 1), 70));
            _grid.Columns.Add(Col("VCG", r => F(r.Centroid.Z, 1), 70));

            // Changing the row selection re-selects objects in Rhino; double-clicking zooms to
            // them.
            _grid.SelectionChanged += (s, e) => HighlightSelectedRowObjects();
            _grid.CellDoubleClick += (s, e) => ZoomToDocSelection();

            _detailHeader = new Label { Text = "Selected objects: (click a row above)", Font = new Font(SystemFont.Bold) };
            // The detail grid starts empty and is refilled each time the main grid's selection
            // changes.
            _detailGrid = new GridView { DataStore = new List<DetailRow>(), Height = 150 };
            _detailGrid.Columns.Add(DCol("Object", r => string.IsNullOrEmpty(r.ObjectName) ? "(unnamed)" : r.ObjectName, 140));
            _detailGrid.Columns.Add(DCol("Layer", r => r.Layer, 100));
            _detailGrid.Columns.Add(DCol("Quantity", r => F(r.Quantity, 3) + " " + r.QuantityUnit, 100));
            _detailGrid.Columns.Add(DCol("Unit weight", r => F(r.UnitWeight, 3), 90));
            _detailGrid.Columns.Add(DCol("Weight (kg)", r => F(r.WeightKg, 2), 90));
            _detailGrid.Columns.Add(DCol("LCG", r => F(r.Centroid.X, 1), 70));
            _detailGrid.Columns.Add(DCol("TCG", r => F(r.Centroid.Y, 1), 70));
            _detailGrid.Columns.Add(DCol("VCG", r => F(r.Centroid.Z, 1), 70));
            _detailGrid.SelectionChanged += (s, e) => HighlightDetailObject();
            _detailGrid.CellDoubleClick += (s, e) => ZoomToDocSelection();

            // Total and CG are shown in model units with two decimals, using invariant formatting.
            var totalLabel = new Label
            {
                Text = string.Format("TOTAL: {0} kg      LCG: {1}   TCG: {2}   VCG: {3}  (model units)",
                    F(totalKg, 2), F(cg.X, 2), F(cg.Y, 2), F(cg.Z, 2)),
                Font = new Font(SystemFont.Bold)
            };
            // Checked by default, so closing places a CG marker unless the user unticks it.
            var markCg = new CheckBox
            {
                Text = "Place CG marker (point + dot on layer NSH_CG)",
                Checked = true
            };
            _markCg = markCg;
            var tipLabel = new Label
            {
                Text = "Tip: use All / None / Invert / Only selected to set the \"Push\" checks. To push a single row: click it in the list, then \"Only selected\".",
                TextColor = Colors.Gray
            };
            // The click runs the checks and the category dialog in PushToValvivelWeight.
            var btnPush = new Button { Text = "Push to ValvivelWeight..." };
            btnPush.ToolTip = "Pushes the selected rows (or all rows if none are selected) to ValvivelWeight.";
            btnPush.Click += (s, e) => PushToValvivelWeight();
            var btnExport = new Button { Text = "Export CSV..." };
            btnExport.Click += (s, e) => ExportCsv();
            var btnClose = new Button { Text = "Close" };
            // Sets the marker choice and closes; the Closed handler then decides whether the
            // marker is placed.
            btnClose.Click += (s, e) =>
            {
                PlaceCgMarker = markCg.Checked == true;
                Close();
            };
            var btnAll = new Button { Text = "All" };
            btnAll.ToolTip = "Check every row for push.";
            // Each selection button applies its rule to every row and then refreshes the grid.
            btnAll.Click += (s, e) => SetPushChecked(r => true);
            var btnNone = new Button { Text = "None" };
            btnNone.ToolTip = "Uncheck every row.";
            btnNone.Click += (s, e) => SetPushChecked(r => false);
            var btnInvert = new Button { Text = "Invert" };
            btnInvert.ToolTip = "Invert the push check of every row.";
            // A row whose check has never been set (null) counts as unchecked, so Invert checks
            // it.
            btnInvert.Click += (s, e) => SetPushChecked(r => !(r.Selected ?? false));
            var btnOnlySel = new Button { Text = "Only selected" };
            btnOnlySel.ToolTip = "Check only the row(s) highlighted in this list (click a row first).";
            btnOnlySel.Click += (s, e) => CheckOnlySelectedRows();
            // Pressing H closes the report, applying the CG marker choice.
            KeyDown += (s, e) =>
            {
                // Marking the key handled stops it from reaching other handlers after the window
                // closes.
                if (e.Key == Keys.H)
                {
                    e.Handled = true;
                    PlaceCgMarker = markCg.Checked == true;
                    Close();
                }
            };

            var exportRow = new TableLayout { Spacing = new Size(6, 0) };
            exportRow.Rows.Add(new TableRow(
                new Label { Text = "Push selection:", VerticalAlignment = VerticalAlignment.Center },
                btnAll, btnNone, btnInvert, btnOnlySel, null));

            var buttonRow = new TableLayout { Spacing = new Size(8, 0) };
            buttonRow.Rows.Add(new TableRow(null, btnPush, btnExport, btnClose));

            // Only the main grid's row scales in height, so resizing the window enlarges that list
            // while the detail grid stays 150 pixels high.
            Content = new TableLayout
            {
                Spacing = new Size(8, 8),
                Rows =
                {
                    new TableRow(_grid) { ScaleHeight = true },
                    _detailHeader,
                    _detailGrid,
                    exportRow,
                    tipLabel,
                    totalLabel,
                    markCg,
                    buttonRow
                }
            };
        }

        // --- Rhino selection <-> grid ---------------------------------------
        // Whether a Rhino command is currently running (e.g. a weighting/update command that
        // selects geometry and redraws). Interfering then would error and disturb that command.
        private static bool RhinoBusy()
        {
            // A running Rhino command counts as busy; if the check itself throws, Rhino is treated
            // as idle.
            try { return Rhino.Commands.Command.InCommand(); }
            catch { return false; }
        }

        // Remove the highlight drawn (without selecting) by a previous grid-row highlight.
        private void ClearHighlights(RhinoDoc doc)
        {
            // Unselects everything first, so each new grid selection replaces the previous Rhino
            // selection rather than adding to it.
            doc.Objects.UnselectAll();
            if (_manualHighlights.Count == 0) return;
            foreach (var id in _manualHighlights)
            {
                var ro = doc.Objects.FindId(id);
                if (ro != null) ro.Highlight(false);
            }
            _manualHighlights.Clear();
        }

        // Select the object; if that is impossible (locked layer or per-object locked),
        // highlight it visually instead so the user can still see what is linked. Returns true if highlighted instead.
        private bool SelectOrHighlight(RhinoDoc doc, Guid id)
        {
            // Returns false when the object could be selected normally; only a successful fallback
            // highlight returns true.
            if (doc.Objects.Select(id, true)) return false;
            var ro = doc.Objects.FindId(id);
            if (ro == null) return false;
            // Only ids whose highlight succeeded are recorded, so ClearHighlights undoes only what
            // this dialog did.
            if (ro.Highlight(true))
            {
                _manualHighlights.Add(id);
                return true;
            }
            return false;
        }

        // Selects (highlights) in the Rhino document the source object(s) of the row(s) selected in the grid.
        private void HighlightSelectedRowObjects()
        {
            if (_syncingSelection || _detailGrid == null) return; // ignore the programmatic change from HighlightDetailObject
            if (RhinoBusy()) return; // a command is running: re-selecting now would error and disturb it
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Clearing first means deselecting every row leaves nothing selected in Rhino and
            // empties the detail grid.
            ClearHighlights(doc);

            // With no grid or no selection the list is empty, which gives an empty detail grid and
            // the default header.
            var selectedRows = (_grid?.SelectedItems)?.Cast<ReportRow>().ToList() ?? new List<ReportRow>();
            var detail = new List<DetailRow>();
            int highlighted = 0;
            using (csRhinoUi.Busy())
            {
                foreach (var r in selectedRows)
                {
                    foreach (var res in _results)
                    {
                        // Same name-and-type key used when the rows were grouped, so the detail
                        // lists exactly that row's sources.
                        if (res.Name != r.Name || res.Type.ToString() != r.Type) continue;
                        if (SelectOrHighlight(doc, res.ObjectId)) highlighted++;
                        // An object removed from the document since weighing is listed as
                        // "(deleted)" with an empty layer.
                        var ro = doc.Objects.FindId(res.ObjectId);
                        detail.Add(new DetailRow
                        {
                            ObjectId = res.ObjectId,
                            ObjectName = ro == null ? "(deleted)" : ro.Name,
                            Layer = ro == null ? "" : doc.Layers[ro.Attributes.LayerIndex].Name,
                            Quantity = res.Quantity,
                            QuantityUnit = QtyUnit(res.Type),
                            UnitWeight = res.UnitWeight,
                            WeightKg = res.WeightKg,
                            Centroid = res.Centroid
                        });
                    }
                }
            }
            // A single redraw after the whole batch, not one per object.
            doc.Views.Redraw();

            _detailGrid.DataStore = detail;
            // Example: three objects of 12.5 kg in total, one of them locked, reads "3 object(s),
            // 12.50 kg total — highlighted in Rhino (1 locked — highlighted, not selected)".
            _detailHeader.Text = detail.Count == 0
                ? "Selected objects: (click a row above)"
                : string.Format("Selected objects: {0} object(s), {1} kg total — highlighted in Rhino{2}",
                    detail.Count, F(detail.Sum(d => d.WeightKg), 2),
                    highlighted > 0 ? string.Format(" ({0} locked — highlighted, not selected)", highlighted) : "");
        }

        // Selects (highlights) in the Rhino document the object selected in the detail grid.
        private void HighlightDetailObject()
        {
            if (RhinoBusy()) return; // a command is running: re-selecting now would error and disturb it
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var selectedRows = (_detailGrid?.SelectedItems)?.Cast<DetailRow>().ToList() ?? new List<DetailRow>();
            // An empty detail selection, such as right after the data store is replaced, leaves
            // the Rhino selection alone.
            if (selectedRows.Count == 0) return;
            // The flag is reset in finally, so an exception while selecting cannot leave the row
            // handler disabled.
            _syncingSelection = true;
            try
            {
                ClearHighlights(doc);
                foreach (var d in selectedRows) SelectOrHighlight(doc, d.ObjectId);
                doc.Views.Redraw();
            }
            finally
            {
                _syncingSelection = false;
            }
        }

        // Zoom in the Rhino view over the objects of the row(s) selected in the grids
        // (current Rhino selection + manual highlights). Nothing is modified.
        private void ZoomToDocSelection()
        {
            if (RhinoBusy()) return;
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            // The box covers both normally selected objects and objects only highlighted because
            // they are locked.
            var bbox = BoundingBox.Empty;
            foreach (var ro in doc.Objects.GetSelectedObjects(false, false))
                bbox.Union(ro.Geometry.GetBoundingBox(true));
            foreach (var id in _manualHighlights)
            {
                var ro = doc.Objects.FindId(id);
                if (ro != null && ro.Geometry != null) bbox.Union(ro.Geometry.GetBoundingBox(true));
            }
            // Nothing selected or highlighted leaves the box invalid and the view unchanged.
            if (!bbox.IsValid) return;
            // Pads each side by 10% of the diagonal: a diagonal of 20 units adds 2 units on every
            // side.
            bbox.Inflate(bbox.Diagonal.Length * 0.1);
            var view = doc.Views.ActiveView;
            if (view == null) return;
            view.ActiveViewport.ZoomBoundingBox(bbox);
            doc.Views.Redraw();
        }

        // Reassigning DataStore forces the grid to refresh the "Push" checks.
        private void RefreshGrid()
        {
            if (_grid == null) return;
            // Setting the same list again without null first may not repaint, so the data store is
            // cleared before it is reassigned.
            _grid.DataStore = null;
            _grid.DataStore = _rows;
        }

        // Sets the "Push" check of every row from the given rule.
        private void SetPushChecked(Func<ReportRow, bool> value)
        {
            // The rule receives the row so that Invert can read its current value.
            foreach (var r in _rows) r.Selected = value(r);
            RefreshGrid();
        }

        private void CheckOnlySelectedRows()
        {
            var selected = (_grid?.SelectedItems)?.Cast<ReportRow>().ToList() ?? new List<ReportRow>();
            // Without a highlighted row the user is told what to do and no check changes.
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Select one or more rows in the list first, then click \"Only selected\".",
                    "Push selection", MessageBoxType.Information);
                return;
            }
            // Highlighted rows become checked and every other row becomes unchecked.
            var set = new HashSet<ReportRow>(selected);
            foreach (var r in _rows) r.Selected = set.Contains(r);
            RefreshGrid();
        }

        /// <summary>
        /// Builds a detail-grid text column whose cell text comes from the getter; Col does the
        /// same for report rows.
        /// </summary>
        private static GridColumn DCol(string header, Func<DetailRow, string> getter, int width)
        {
            return new GridColumn
            {
                HeaderText = header,
                Width = width,
                DataCell = new TextBoxCell { Binding = Binding.Delegate(getter) }
            };
        }

        private static GridColumn Col(string header, Func<ReportRow, string> getter, int width)
        {
            return new GridColumn
            {
                HeaderText = header,
                Width = width,
                DataCell = new TextBoxCell { Binding = Binding.Delegate(getter) }
            };
        }

        /// <summary>
        /// The material id shared by every result in a report group (null when there are
        /// no materials or they mix).
        /// </summary>
        private static string SharedMaterialId(IEnumerable<WeightResult> group)
        {
            // Example: "Steel" and "STEEL" give "Steel" (first spelling, compared ignoring case);
            // "Steel" with an empty id, or "Steel" with "Alu", gives null, and an empty group also
            // gives null.
            string shared = null;
            foreach (var r in group)
            {
                if (string.IsNullOrEmpty(r.MaterialId)) return null;
                if (shared == null) shared = r.MaterialId;
                else if (!string.Equals(shared, r.MaterialId, StringComparison.OrdinalIgnoreCase)) return null;
            }
            return shared;
        }

        private static string QtyUnit(WeightType t)
        {
            // Area gives m2, Volume gives m3 and every other type gives m.
            switch (t)
            {
                case WeightType.Area: return "m2";
                case WeightType.Volume: return "m3";
                default: return "m";
            }
        }

        private static string F(double v, int digits)
        {
            // Fixed-point with invariant culture: 1234.5 with 2 digits gives "1234.50", with a dot
            // and no thousands separator.
            return v.ToString("F" + digits.ToString(), CultureInfo.InvariantCulture);
        }

        // Shows a modal dialog to enter the weight category for ValvivelWeight,
        // then maps the checked report rows to weight items and saves them in bulk.
        // Objects linked with csWeightObjectLink get their weight record updated instead
        // of adding a duplicate row.
        private void PushToValvivelWeight()
        {
            // Guards run in order: a project must be chosen, it must not be the sample project and
            // database access must be on; each failure shows a warning and pushes nothing.
            int yachtId = csAppConfig.yachtId;
            if (yachtId <= 0)
            {
                MessageBox.Show(this, "Select a project in the HydroStab panel first.",
                    "Push to ValvivelWeight", MessageBoxType.Warning);
                return;
            }
            if (TorriTra.Objects.csSampleProject.IsSampleYacht(yachtId))
            {
                MessageBox.Show(this, "The Sample Project is read-only; weights cannot be pushed to it.",
                    "Push to ValvivelWeight", MessageBoxType.Warning);
                return;
            }
            if (TorriTra.csDbConfig.DatabaseDisabled)
            {
                MessageBox.Show(this, "Database access is disabled; weights cannot be pushed.",
                    "Push to ValvivelWeight", MessageBoxType.Warning);
                return;
            }
            // An empty report returns without any message.
            if (_rows.Count == 0) return;

            // Push only the rows picked with the "Push" checkboxes in the Report.
            var rowsToPush = _rows.Where(r => r.Selected == true).ToList();
            // Nothing is pushed unless at least one row is ticked in the "Push" column.
            if (rowsToPush.Count == 0)
            {
                MessageBox.Show(this, "No rows are checked. Check at least one row in the \"Push\" column.",
                    "Push to ValvivelWeight", MessageBoxType.Warning);
                return;
            }
            // The count and total of the checked rows are shown in the category dialog; cancelling
            // it ends the push.
            var pushTotalKg = rowsToPush.Sum(r => r.WeightKg);
            var dlg = new PushToWeightDialog(rowsToPush.Count, pushTotalKg, csAppConfig.projectName);
            if (!dlg.ShowModal(this)) return;

            var doc = RhinoDoc.ActiveDoc;
            // A row's shared MaterialId is looked up in the library; a base material fills
            // WeightBaseMaterialId and any other fills WeightMaterialId, while an unknown or mixed
            // material leaves both null.
            var library = MaterialStore.Load();
            // One item per checked row: a blank name becomes "Geometry weight", the centroid is
            // scaled by _toMeters (X=12500 with 0.001 gives LCG 12.5), Quantity is always 1 and
            // MeasurePerUnit carries the row quantity only when it is positive.
            var items = rowsToPush.Select(r =>
            {
                var mat = MaterialStore.FindDbMaterial(library, r.MaterialId);
                return new TorriTra.DataAccessLayer.GeometryWeightPushItem
                {
                    Item = string.IsNullOrWhiteSpace(r.Name) ? "Geometry weight" : r.Name.Trim(),
                    WeightKg = r.WeightKg,
                    LCG = r.Centroid.X * _toMeters,
                    TCG = r.Centroid.Y * _toMeters,
                    VCG = r.Centroid.Z * _toMeters,
                    Quantity = 1,
                    LinkedWeightInfoId = ResolveLinkedWeightId(doc, yachtId, r),
                    WeightMaterialId = mat == null || mat.IsBase ? (int?)null : mat.DbId,
                    WeightBaseMaterialId = mat != null && mat.IsBase ? (int?)mat.DbId : (int?)null,
                    MeasurePerUnit = r.Quantity > 0 ? (double?)r.Quantity : null
                };
            }).ToList();

            try
            {
                // A row whose trace points at a deleted record (lost sync) falls back to the
                // by-name match below.
                var existingById = TorriTra.DataAccessLayer.repoWeightInfo
                    .GetItemNamesByIds(yachtId, items.Where(i => i.LinkedWeightInfoId.HasValue).Select(i => i.LinkedWeightInfoId.Value));
                // Linked ids that the lookup did not return lose their link, so these items fall
                // back to the by-name match.
                foreach (var i in items)
                    if (i.LinkedWeightInfoId.HasValue && !existingById.ContainsKey(i.LinkedWeightInfoId.Value))
                        i.LinkedWeightInfoId = null;

                // Only items without a valid link are matched by name.
                var existingByName = TorriTra.DataAccessLayer.repoWeightInfo
                    .FindExistingByItemNames(yachtId, items.Where(i => !i.LinkedWeightInfoId.HasValue).Select(i => i.Item));

                var overwritten = new List<string>();
                foreach (var i in items)
                {
                    if (i.LinkedWeightInfoId.HasValue)
                    {
                        // When the stored name differs from the pushed name, ignoring case, the
                        // line shows both so the user sees the rename that will be kept.
                        var nm = (existingById[i.LinkedWeightInfoId.Value] ?? "").Trim();
                        overwritten.Add(string.Equals(nm, i.Item, StringComparison.OrdinalIgnoreCase)
                            ? "  • " + i.Item
                            : string.Format("  • {0}  →  \"{1}\" (renamed in ValvivelWeight)", i.Item, nm));
                    }
                    else if (existingByName.ContainsKey(TorriTra.DataAccessLayer.repoWeightInfo.NormalizeItemName(i.Item)))
                    {
                        overwritten.Add("  • " + i.Item);
                    }
                }
                // Duplicate lines are merged and at most 12 are listed: 15 entries show 12 lines
                // plus "… and 3 more".
                overwritten = overwritten.Distinct().ToList();
                if (overwritten.Count > 0)
                {
                    var overwrittenList = string.Join("\n", overwritten.Take(12));
                    if (overwritten.Count > 12) overwrittenList += string.Format("\n  … and {0} more", overwritten.Count - 12);
                    var answer = MessageBox.Show(this, string.Format(
                        "{0} item(s) already exist in ValvivelWeight for this project:\n\n{1}\n\nThese will be UPDATED (weight, CG, quantity and category overwritten; names renamed in ValvivelWeight are kept). New items will be added as usual.\n\nContinue?",
                        overwritten.Count, overwrittenList), "Push to ValvivelWeight", MessageBoxButtons.YesNo, MessageBoxType.Warning);
                    // Any answer other than Yes cancels before anything is written.
                    if (answer != DialogResult.Yes) return;
                }

                // The by-name matches are passed along together with the chosen category and
                // subcategory, so matched names are updated in place.
                var pushResult = TorriTra.DataAccessLayer.repoWeightInfo.UpsertGeometryWeights(
                    yachtId, dlg.SelectedCategoryName, dlg.SelectedCategoryId, dlg.SelectedSubCategoryId,
                    items, existingByName);

                // When nothing was inserted or updated, no revision is saved and no objects are
                // linked.
                if (pushResult.InsertedIds.Count + pushResult.UpdatedIds.Count == 0)
                {
                    MessageBox.Show(this, "Nothing was pushed.", "Push to ValvivelWeight", MessageBoxType.Warning);
                    return;
                }

                // Safety net: save the weight table as a new revision right away (only if anything
                // was actually added or updated), so the push can always be undone via
                // ValvivelWeight -> Revision manager. Updated items are new "versions" of
                // their own and need no separate snapshot row.
                var newRev = TorriTra.DataAccessLayer.repoRevision.CreateWeightSnapshot(
                    yachtId, "update by hydrostab", "HydroStab", false, pushResult.InsertedIds);
                // A non-positive revision number means no snapshot was reported, and the note is
                // left out.
                var revNote = newRev > 0 ? string.Format("Saved as Revision {0}.", newRev) : "";

                // Auto-link: the source objects of the pushed rows are linked to the
                // weight points just created, so the report->marker trace survives.
                var linked = AutoLinkPushedObjects(yachtId, pushResult, rowsToPush);
                var linkNote = linked > 0
                    ? string.Format("\n{0} source object(s) auto-linked to the pushed weight points.", linked) : "";

                MessageBox.Show(this, string.Format(
                    "{0} item(s) added, {1} updated in ValvivelWeight under \"{2}\".\n{3}{4}" +
                    "\n\n🔄 IF VALVIVELWEIGHT IS CURRENTLY OPEN, PLEASE REFRESH THE DATA TO SEE THE CHANGES!",
                    pushResult.InsertedIds.Count, pushResult.UpdatedIds.Count, dlg.SelectedCategoryName, revNote, linkNote),
                    "Push to ValvivelWeight", MessageBoxType.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not push weights:\n" + ex.Message,
                    "Push to ValvivelWeight", MessageBoxType.Error);
            }
        }

        /// <summary>
        /// The ValvivelWeight info id a row targets: the common link of its REPRESENTATIVE
        /// source object — that object's own link when it has one, otherwise the single link that
        /// all of its sources share. The representative is the source that shares its name AND
        /// type with the row; if there is none, the row's FIRST source (report order) — never a
        /// source linked elsewhere that merely shares the name, whose link would then be
        /// removed from that source.
        /// </summary>
        private System.Nullable<int> ResolveLinkedWeightId(RhinoDoc doc, int yachtId, ReportRow row)
        {
            // Without a document or a row there is no link to resolve.
            if (doc == null || row == null) return null;
            // 0 means no link found yet; only positive ids count as links.
            int shared = 0;
            var rowName = (row.Name ?? "").Trim();
            foreach (var res in _results)
            {
                if (res.Name != row.Name || res.Type.ToString() != row.Type) continue;
                var ro = doc.Objects.FindId(res.ObjectId);
                if (ro == null) continue;
                var linkedId = csWeightObjectLink.GetLinkedWeightId(ro, yachtId);
                if (!linkedId.HasValue) continue;
                // When the object stores the name of the entry it was linked to, that name must
                // equal the row name (trimmed, ignoring case), otherwise this source is skipped.
                var linkedName = (ro.Attributes.GetUserString("NHS_LinkEntryName") ?? "").Trim();
                if (linkedName.Length > 0)
                {
                    if (!string.Equals(linkedName, rowName, StringComparison.OrdinalIgnoreCase)) continue;
                }
                else
                {
                    List<WeightEntry> entries;
                    // Without a stored entry name, a source carrying more than one weight entry is
                    // skipped.
                    if (WeightData.TryReadMany(ro, out entries) && entries.Count > 1) continue;
                }
                // All counted sources must agree: links 42 and 42 give 42, while 42 and 57 give
                // null, so the row is treated as unlinked.
                if (shared == 0) shared = linkedId.Value;
                else if (shared != linkedId.Value) return null;
            }
            return shared > 0 ? (int?)shared : null;
        }

        // After a push, links the source objects of the pushed rows to the weight points they became,
        // so the marker traces them. Host objects are never modified. Returns the number of objects linked.
        private int AutoLinkPushedObjects(int yachtId, TorriTra.DataAccessLayer.GeometryWeightPushResult pushResult, List<ReportRow> rowsToPush)
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no returned item ids, nothing is linked and 0 is returned.
            if (doc == null || pushResult.IdsByItem.Count == 0) return 0;

            int linked = 0;
            var processed = new HashSet<Guid>();
            foreach (var r in rowsToPush)
            {
                // The same blank-name fallback as the pushed item, normalized the same way, so the
                // id lookup matches what was upserted.
                var itemName = string.IsNullOrWhiteSpace(r.Name) ? "Geometry weight" : r.Name.Trim();
                int weightId;
                // Rows whose item has no returned id are skipped, so their objects get no link and
                // no baseline.
                if (!pushResult.IdsByItem.TryGetValue(TorriTra.DataAccessLayer.repoWeightInfo.NormalizeItemName(itemName), out weightId)) continue;
                foreach (var res in _results)
                {
                    if (res.Name != r.Name || res.Type.ToString() != r.Type) continue;
                    // Each object is handled at most once across all rows, even when it matches
                    // more than one row.
                    if (!processed.Add(res.ObjectId)) continue;
                    var ro = doc.Objects.FindId(res.ObjectId);
                    if (ro == null) continue;
                    var existing = csWeightObjectLink.GetLinkedWeightId(ro, yachtId);
                    if (existing.HasValue && existing.Value != weightId) continue; // keep a different existing link
                    // Only links that report success are counted.
                    if (csWeightObjectLink.LinkObjectToWeight(doc, ro, weightId, yachtId, entryName: itemName))
                        linked++;
                }
                // The new link is exactly what was pushed: record it as the baseline right away,
                // so it is not reported as a change later (the push already replaced the item's
                // measured data with the report values).
                csWeightObjectLink.MarkLinkBaseline(doc, weightId, yachtId);
            }
            return linked;
        }

        private void ExportCsv()
        {
            // Cancelling the save dialog writes nothing.
            var dlg = new SaveFileDialog { Title = "Export weight report" };
            dlg.Filters.Add(new FileFilter("CSV file", ".csv"));
            dlg.FileName = "weight_report.csv";
            if (dlg.ShowDialog(this) != DialogResult.Ok) return;

            var sb = new StringBuilder();
            // First section: one semicolon-separated line per grouped row, in grid order, with
            // four decimals for quantity and unit weight and three for weight and CG.
            sb.AppendLine("Group;Type;Count;Quantity;QuantityUnit;UnitWeight;WeightKg;LCG;TCG;VCG");
            foreach (var r in _rows)
            {
                sb.AppendLine(string.Join(";",
                    r.Name, r.Type, r.Count.ToString(CultureInfo.InvariantCulture), F(r.Quantity, 4),
                    r.QuantityUnit, F(r.UnitWeight, 4), F(r.WeightKg, 3),
                    F(r.Centroid.X, 3), F(r.Centroid.Y, 3), F(r.Centroid.Z, 3)));
            }
            sb.AppendLine();
            // Second section: one line per raw result, with the object id first.
            sb.AppendLine("ObjectId;Name;Type;Quantity;UnitWeight;WeightKg;LCG;TCG;VCG");
            foreach (var r in _results)
            {
                sb.AppendLine(string.Join(";",
                    r.ObjectId.ToString(), r.Name, r.Type.ToString(), F(r.Quantity, 4), F(r.UnitWeight, 4), F(r.WeightKg, 3),
                    F(r.Centroid.X, 3), F(r.Centroid.Y, 3), F(r.Centroid.Z, 3)));
            }
            sb.AppendLine();
            // Five empty fields place the total weight under the WeightKg column of the per-object
            // section, followed by the CG coordinates.
            sb.AppendLine(string.Join(";", "TOTAL", "", "", "", "", F(_totalKg, 3),
                F(_cg.X, 3), F(_cg.Y, 3), F(_cg.Z, 3)));

            try
            {
                // Encoding.UTF8 writes a byte-order mark before the text.
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                if (MessageBox.Show(this, "Report saved:\n" + dlg.FileName + "\n\nOpen it now?",
                        "Export CSV", MessageBoxButtons.YesNo, MessageBoxType.Question) == DialogResult.Yes)
                {
                    csLogger.openFile(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                // Write errors are reported here; the open prompt appears only after a successful
                // save.
                MessageBox.Show(this, "Could not save file:\n" + ex.Message, "Export CSV", MessageBoxType.Error);
            }
        }
    }
}
