using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;
using BrareLin.Logic.Weight;
using TorriTra;
using TorriTra.DataAccessLayer;
using TorriTra.Objects;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using Color = System.Drawing.Color;

namespace BrareLin.View.EtoDialogs
{
    /// <summary>Edit the presets used by the Weights dialog.</summary>
    public class MaterialsDialog : Dialog<bool>
    {
        private List<MaterialDef> _items;
        private readonly List<MaterialDef> _openingState;

        private readonly GridView _grid;
        private readonly DropDown _filterDrop;
        private readonly SearchBox _searchBox;

        private readonly TextBox _nameBox;
        private readonly DropDown _typeDrop;
        private readonly TextBox _weightBox;
        private readonly Label _unitLabel;
        private readonly Button _addButton;
        private readonly Button _updateButton;
        private readonly Button _deleteButton;
        private MaterialDef _selected;

        private bool _loadingSelection;
        private const int SideBarWidth = 300;
        private const int ListMinWidth = 670;
        private bool _recalcReported;

        /// <summary>True if Save re-applied unit weights to layers in the document.</summary>
        public bool WeightsReapplied { get; private set; }

        /// <summary>The library was uploaded wholesale (Restore defaults), so the next Save must replace the stored list rather than upsert into it.</summary>
        private bool _libraryReplaced;

        /// <summary>True when the last intermediate save could not be stored.</summary>
        private bool _intermediateSaveFailed;

        /// <summary>Materials ticked "In project" for the current project.</summary>
        private readonly HashSet<MaterialDef> _inProject = new HashSet<MaterialDef>();

        /// <summary>False means the project has no selection, so every material counts as in the project.</summary>
        private bool _projectFiltered;

        public MaterialsDialog()
        {
            // Import the local library file into the company library once, before loading.
            AutoImportLocalLibrary();

            _items = MaterialStore.Load();
            // Deep copies of the library as it was on opening. Re-apply compares the edited list
            // against this snapshot, so edits made to the live objects in _items must not reach
            // it.
            _openingState = _items.Select(m => m.Clone()).ToList();

            Title = "Weight Presets";
            Padding = new Padding(12);
            Resizable = true;
            // Width must cover the list plus the sidebar.
            MinimumSize = new Size(SideBarWidth + ListMinWidth + 10 /*layout spacing*/ + 24 /*dialog padding*/, 520);

            _filterDrop = new DropDown { Width = 150 };
            _filterDrop.Items.Add("All types");
            _filterDrop.Items.Add("Area (kg/m2)");
            _filterDrop.Items.Add("Length (kg/m)");
            _filterDrop.SelectedIndex = 0;
            _filterDrop.SelectedIndexChanged += (s, e) => RefreshGrid();

            _searchBox = new SearchBox { PlaceholderText = "Search name...", Width = 180 };
            _searchBox.TextChanged += (s, e) => RefreshGrid();

            LoadProjectSelection();

            _grid = new GridView { Size = new Size(ListMinWidth, 380) };
            _grid.Columns.Add(ProjectColumn());
            _grid.Columns.Add(Col("Name", m => m.Name, 200));
            var materialColumn = Col("Material", MaterialOf, 130); // clickable; opens the material list
            _grid.Columns.Add(materialColumn);
            _grid.Columns.Add(Col("Type", m => m.TypeLabel, 80));
            _grid.Columns.Add(Col("Unit weight", m => m.UnitWeight.ToString("0.####", CultureInfo.InvariantCulture), 100));
            _grid.Columns.Add(Col("Unit", m => m.UnitLabel, 70));
            _grid.SelectionChanged += (s, e) => LoadSelectionIntoEditor();
            _grid.CellClick += (s, e) =>
            {
                if (e.GridColumn != materialColumn)
                    return;
                ShowMaterialMenu(e.Item as MaterialDef);
            };
            _grid.CellDoubleClick += (s, e) =>
            {
                // Without a project (yachtId ≤ 0) there is nowhere to store a selection, so
                // double-click does nothing.
                if (!(e.Item is MaterialDef hit) || csAppConfig.yachtId <= 0)
                    return;
                // Double-click narrows the project to this material alone and selects it.
                _projectFiltered = true;
                _inProject.Clear();
                _inProject.Add(hit);
                RefreshGrid(hit);
            };

            _nameBox = new TextBox();

            _typeDrop = new DropDown();
            _typeDrop.Items.Add("Area (kg/m2)");     // index 0 = Area
            _typeDrop.Items.Add("Length (kg/m)");    // index 1 = Length
            _typeDrop.SelectedIndex = 0;
            _typeDrop.SelectedIndexChanged += (s, e) => UpdateUnitLabel();

            _weightBox = new TextBox();
            _unitLabel = new Label { Text = WeightData.UnitLabel(WeightType.Area), VerticalAlignment = VerticalAlignment.Center };

            _addButton = new Button { Text = "Add as new" };
            _addButton.Click += (s, e) => AddNew();
            _updateButton = new Button { Text = "Update selected", Enabled = false };
            _updateButton.Click += (s, e) => UpdateSelected();
            _deleteButton = new Button { Text = "Delete", Enabled = false };
            _deleteButton.Click += (s, e) => DeleteSelected();
            var clearButton = new Button { Text = "Clear" };
            clearButton.Click += (s, e) => ClearEditor();

            var editorLayout = new TableLayout
            {
                Spacing = new Size(6, 6),
                Rows =
                {
                    new TableRow(new Label { Text = "Name:", VerticalAlignment = VerticalAlignment.Center }, new TableCell(_nameBox, true)),
                    new TableRow(new Label { Text = "Type:", VerticalAlignment = VerticalAlignment.Center }, new TableCell(_typeDrop, true)),
                    new TableRow(new Label { Text = "Unit weight:", VerticalAlignment = VerticalAlignment.Center },
                        new TableCell(new TableLayout { Spacing = new Size(6, 0), Rows = { new TableRow(new TableCell(_weightBox, true), _unitLabel) } }, true))
                }
            };

            var actionsLayout = new TableLayout
            {
                Spacing = new Size(6, 6),
                Rows =
                {
                    new TableRow(new TableCell(_addButton, true), new TableCell(_updateButton, true)),
                    new TableRow(new TableCell(_deleteButton, true), new TableCell(clearButton, true))
                }
            };

            var presetGroup = new GroupBox
            {
                Text = "Preset",
                Padding = new Padding(8),
                Content = new TableLayout
                {
                    Spacing = new Size(0, 8),
                    Rows = { new TableRow(editorLayout), new TableRow(actionsLayout) }
                }
            };

            var materialsButton = new Button { Text = "Materials..." };
            materialsButton.Click += (s, e) =>
            {
                new BaseMaterialsDialog(_items,
                    added =>
                    {
                        // Under a project filter, a newly created material would be hidden unless
                        // it is added to the set.
                        if (_projectFiltered)
                            _inProject.Add(added); // keep a material just created here visible under the filter it was created in
                    },
                    removed => _inProject.Remove(removed),
                    m => _projectFiltered ? _inProject.Contains(m) : true,
                    (m, on) => SetInProject(m, on))
                    .ShowModal(this);
                // The material dialog may change grades, so the cached beam grade map is reread on
                // the next cell draw.
                _beamMaterials = null;
                RefreshGrid();
            };

            var createBeamButton = new Button { Text = "Create beam..." };
            createBeamButton.Click += (s, e) =>
            {
                // The editors share one library: persist intermediate edits first, then reload ours afterwards.
                SaveIntermediate();
                if (_intermediateSaveFailed)
                    return;
                new BeamProfilesDialog(() =>
                {
                    // This reload runs while the beam editor is still open; the one after
                    // ShowModal covers edits made after the last callback.
                    _items = MaterialStore.Load(); // a preset edited inside the editor must appear in the grid
                    _beamMaterials = null;
                    LoadProjectSelection();
                    RefreshGrid();
                }).ShowModal(this);
                _items = MaterialStore.Load();
                _beamMaterials = null;
                LoadProjectSelection();
                RefreshGrid();
            };
            var createPlateButton = new Button { Text = "Create plate..." };
            createPlateButton.Click += (s, e) =>
            {
                SaveIntermediate();
                if (_intermediateSaveFailed)
                    return;
                new CreatePlateDialog().ShowModal(this);
                _items = MaterialStore.Load();
                LoadProjectSelection();
                RefreshGrid();
            };
            var restoreDefaultsButton = new Button { Text = "Restore defaults" };
            restoreDefaultsButton.Click += (s, e) =>
            {
                if (MessageBox.Show(this,
                        "Replace the whole list with the built-in defaults?\n\nThe material library is shared across your COMPANY: " +
                        "every custom material will be removed for everyone, and weight items linked to them stop updating " +
                        "automatically (their current weights are kept).",
                        "Restore defaults", MessageBoxButtons.YesNo, MessageBoxType.Warning) != DialogResult.Yes)
                    return;

                // Give surviving materials their database identity back, so stored weight items keep following THIS library
                // instead of only a name match.
                var restored = MaterialStore.Defaults();
                foreach (var d in restored)
                {
                    // Identity is copied only for defaults whose name and type match an existing
                    // row. Rows with no match keep no database link.
                    var old = MaterialStore.FindByNameType(_items, d.Name, d.Type);
                    if (old != null)
                    {
                        d.DbId = old.DbId;
                        d.LegacyId = old.LegacyId; // keep the link to weights logged before this database id existed
                        d.Id = old.Id;
                    }
                }

                // Carry the project selection over to the restored rows with the same name and type.
                if (_projectFiltered)
                {
                    // Restored rows are new objects, so the old set cannot match them by
                    // reference. They are matched on type and on the trimmed, case-insensitive
                    // name. Ticked custom materials absent from the defaults drop out.
                    var kept = restored
                        .Where(d => _inProject.Any(p => p.Type == d.Type && string.Equals((p.Name ?? "").Trim(), (d.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)))
                        .ToList();
                    _inProject.Clear();
                    foreach (var d in kept)
                        _inProject.Add(d);
                }

                _items = restored;
                // The next save must replace the stored list instead of upserting, otherwise
                // removed custom materials would survive in the store.
                _libraryReplaced = true;
                ClearEditor();
                RefreshGrid();
            };

            var libraryGroup = new GroupBox
            {
                Text = "Library",
                Padding = new Padding(8),
                Content = new TableLayout
                {
                    Spacing = new Size(6, 6),
                    Rows =
                    {
                        new TableRow(new TableCell(materialsButton, true)),
                        new TableRow(new TableCell(createBeamButton, true)),
                        new TableRow(new TableCell(createPlateButton, true)),
                        new TableRow(new TableCell(restoreDefaultsButton, true))
                    }
                }
            };

            // Display: colour the objects that have a defined weight; Preview applies it to the model right away.
            var colorCheck = new Eto.Forms.CheckBox { Text = "Color defined objects", Checked = ColorSettings.Enabled };
            var colorButton = new Button { Text = "Color: " + ColorSettings.ColorText() };
            colorButton.Click += (s, e) =>
            {
                Color c = ColorSettings.MarkColor;
                if (Dialogs.ShowColorDialog(ref c))
                {
                    ColorSettings.MarkColor = c;
                    colorButton.Text = "Color: " + ColorSettings.ColorText();
                }
            };
            var previewButton = new Button { Text = "Preview" };
            previewButton.Click += (s, e) => ColorSettings.ApplyAll(RhinoDoc.ActiveDoc, colorCheck.Checked == true);

            var displayGroup = new GroupBox
            {
                Text = "Display",
                Padding = new Padding(8),
                Content = new TableLayout
                {
                    Spacing = new Size(6, 6),
                    Rows =
                    {
                        new TableRow(new TableCell(colorCheck, true)),
                        new TableRow(new TableCell(colorButton, true)),
                        new TableRow(new TableCell(previewButton, true)),
                    }
                }
            };

            var okButton = new Button { Text = "Save && Close" };
            okButton.Click += (s, e) =>
            {
                // Save and immediately reflect the new presets on every layer that currently uses one.
                var saved = MaterialStore.Save(_items, _libraryReplaced);

                // The checkbox set is stored per project.
                if (!saved.Failed)
                    PersistProjectSelection();

                // This also runs on failure so the user sees the error message.
                ReapplyToDocument(saved);
                // On failure the dialog stays open so the edits can be saved again.
                if (saved.Failed)
                    return;

                // Store the chosen display setting and apply it when it is on now or was on before.
                bool want = colorCheck.Checked == true;
                bool wasEnabled = ColorSettings.Enabled;
                ColorSettings.Enabled = want;
                if (want || wasEnabled)
                    ColorSettings.ApplyAll(RhinoDoc.ActiveDoc, want);

                Close(true);
            };
            var cancelButton = new Button { Text = "Cancel" };
            cancelButton.Click += (s, e) =>
            {
                // Preview may have coloured the model, so it is reset to the stored setting, which
                // the dialog never changed.
                ColorSettings.ApplyAll(RhinoDoc.ActiveDoc, ColorSettings.Enabled); // back to the state on opening
                Close(false);
            };
            AbortButton = cancelButton;

            DefaultButton = okButton;

            // ---------- Select for project (bottom-left): apply the "In project" checkboxes to ALL presets ----------
            var selectAllButton = new Button
            {
                Text = "Select All Presets",
                Enabled = csAppConfig.yachtId > 0
            };
            selectAllButton.Click += (s, e) =>
            {
                // Clearing the focus is the stored "no filter" state, not an empty selection, so
                // every material counts again.
                _projectFiltered = false; // a cleared set means no filter
                _inProject.Clear();
                RefreshGrid(_selected);
            };

            // ---------- Left block : list + its "Show:" filter, with the project hint under the grid ----------
            var listFilterRow = new TableLayout
            {
                Spacing = new Size(8, 0),
                Rows =
                {
                    new TableRow(
                        new Label { Text = "Show:", VerticalAlignment = VerticalAlignment.Center },
                        _filterDrop,
                        _searchBox,
                        null)
                }
            };
            var leftColumn = new TableLayout
            {
                Spacing = new Size(8, 8),
                Rows =
                {
                    new TableRow(listFilterRow),
                    new TableRow(_grid) { ScaleHeight = true },
                    new TableRow(new TableCell(ProjectHintLabel()))
                }
            };

            var rightColumn = new TableLayout
            {
                Spacing = new Size(0, 8),
                Width = SideBarWidth, // pinned: an unscaled sidebar, never a horizontal scrollbar
                Rows =
                {
                    new TableRow(presetGroup),
                    new TableRow(libraryGroup),
                    new TableRow(displayGroup),
                    new TableRow { ScaleHeight = true }
                }
            };

            // The grid column scales with the dialog.
            Content = new TableLayout
            {
                Spacing = new Size(10, 10),
                Rows =
                {
                    new TableRow(
                        new TableLayout
                        {
                            Spacing = new Size(10, 0),
                            Rows = { new TableRow(new TableCell(leftColumn, true), rightColumn) }
                        }) { ScaleHeight = true },
                    new TableRow(
                        new TableLayout
                        {
                            Spacing = new Size(8, 0),
                            Rows = { new TableRow(selectAllButton, null, okButton, cancelButton) }
                        })
                }
            };

            RefreshGrid();

            // The same 1004 px width as the minimum, with a little more height, sets the initial
            // size once the window exists.
            LoadComplete += (s, e) => ClientSize = new Size(ListMinWidth + SideBarWidth + 10 /*layout spacing*/ + 24 /*dialog padding*/, 560);
        }

        /// <summary>
        /// Put a saved library on the document: run the weight re-apply, tell the user what will change,
        /// and push the same weights into ValvivelWeight when this document uses the database.
        /// </summary>
        private void ReapplyToDocument(MaterialSaveResult saved)
        {
            // A null result passes through and re-apply still runs.
            if (saved != null && saved.Failed)
            {
                csLogger.log("MaterialsDialog: material library save failed - " + saved.Error);
                MessageBox.Show(this,
                    "The material library could NOT be saved:\n\n" + saved.Error + "\n\nYour changes were not stored. Please try again.",
                    "Material library", MessageBoxType.Error);
                return;
            }

            // A re-apply failure must not hide the fact that the library itself was saved, so it
            // gets its own message.
            try
            {
                ReapplyCore(saved);
            }
            catch (Exception ex)
            {
                // Log and tell the user on screen as well.
                csLogger.log("MaterialsDialog: re-apply failed - " + ex.Message);
                MessageBox.Show(this,
                    "The material library was saved, but the model could not be updated:\n\n" + ex.Message,
                    "Update geometry weights", MessageBoxType.Error);
            }
            finally
            {
                // Keep the dots of rows the database recalculated in step with their new weight.
                RefreshDotsForDatabaseRecalc(saved);

                ReportDatabaseRecalc(saved);
                // This runs in finally so the stamp is acknowledged even when re-apply failed. Our
                // own write is then not taken later for another user's change.
                MaterialStore.AcknowledgeStamp(); // our own write bumped the stamp
            }
        }

        private void ReapplyCore(MaterialSaveResult saved)
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no open document there is nothing to re-apply, but the database recalculation
            // below still runs.
            if (doc == null)
                return;

            // Preview pass: find out how many objects the library change reaches before asking the user.
            var preview = csMaterialReapply.Apply(doc, _items, _openingState, true, false);

            if (!preview.Any)
            {
                // Nothing recalculates, but the layers may still have links worth writing
                if (preview.LayersLinked > 0 || preview.LayersRelinked > 0)
                    csMaterialReapply.Apply(doc, _items, _openingState, false, false);
                return;
            }

            var changed = csMaterialReapply.Describe(preview);
            // Only 12 lines are listed. For example, 15 changes show 12 plus "… and 3 more".
            var preview12 = string.Join("\n", changed.Take(12));
            if (changed.Count > 12)
                preview12 += string.Format("\n  … and {0} more", changed.Count - 12);

            var orphanNote = preview.OrphanLayers > 0
                ? string.Format("\n\n{0} layer(s) point to a material that no longer exists; they keep their current value.", preview.OrphanLayers)
                : "";

            if (MessageBox.Show(this,
                string.Format("{0} object(s) in this model use the material(s) you changed:\n\n{1}\n\n" +
                    "Update their weights now?\n\n(Layer names are kept; only the unit weight is re-applied. " +
                    "Choose No to leave the objects with their current values.){2}",
                    preview.ObjectsChanged, preview12, orphanNote),
                "Update geometry weights", MessageBoxButtons.YesNo, MessageBoxType.Question) != DialogResult.Yes)
            {
                // Declining keeps the current weights, but the links are still written. The last
                // argument is true here, unlike the full apply after Yes.
                if (preview.LayersLinked > 0 || preview.LayersRelinked > 0)
                    csMaterialReapply.Apply(doc, _items, _openingState, false, true);
                return;
            }

            var applied = csMaterialReapply.Apply(doc, _items, _openingState, false, false);
            // Reported to the caller only when layers really changed.
            WeightsReapplied = applied.LayersChanged > 0;

            OfferPushedRowRefresh(doc, applied, saved);
        }

        /// <summary>
        /// A library save recalculates weight items in the database; this refreshes the dot markers of those rows
        /// in the active document and the CG marker.
        /// </summary>
        private void RefreshDotsForDatabaseRecalc(MaterialSaveResult saved)
        {
            // Only rows the database save recalculated need new dots.
            if (saved == null || saved.Failed)
                return;
            if (saved.UpdatedRowIds.Count == 0)
                return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            int yachtId = csAppConfig.yachtId;
            if (yachtId <= 0)
                return;

            try
            {
                // One read: the freshly recalculated weight per row.
                var weightById = repoWeightInfo.GetWeightInfoByYachtId(yachtId).ToDictionary(w => w.ID);

                int refreshed = 0;
                // Distinct avoids refreshing the same dot twice.
                foreach (int rowId in saved.UpdatedRowIds.Distinct())
                {
                    if (weightById.TryGetValue(rowId, out var w)
                        && csWeightObjectLink.RefreshDotWeight(doc, rowId, yachtId, w.Weight))
                        refreshed++;
                }

                // The CG marker and redraw run only when at least one dot changed.
                if (refreshed > 0)
                {
                    csGeometryWeightHandler.UpdateCgMarker(doc);
                    doc.Views.Redraw();
                }
            }
            catch (Exception ex)
            {
                csLogger.log("MaterialsDialog: dot refresh after library recalc failed - " + ex.Message);
            }
        }

        private void ReportDatabaseRecalc(MaterialSaveResult saved)
        {
            if (saved == null || saved.Failed)
                return;
            if (saved.WeightRowsUpdated <= 0)
                return;
            // The message appears at most once per dialog session, though a session can save more
            // than once.
            if (_recalcReported)
                return; // one message per dialog session
            _recalcReported = true;
            MessageBox.Show(this,
                string.Format("{0} weight item(s) were updated automatically from the material library.\n\n🔄 IF VALVIVELWEIGHT IS CURRENTLY OPEN, PLEASE REFRESH THE DATA TO SEE THE CHANGES!", saved.WeightRowsUpdated),
                "Material library", MessageBoxType.Information);
        }

        /// <summary>
        /// Offer to recalculate weight items in ValvivelWeight that this document pushed and that still hold the
        /// previous weight (skipped by the library save). Offer-only, never automatic.
        /// </summary>
        private void OfferPushedRowRefresh(Rhino.RhinoDoc doc, csMaterialReapply.Result applied, MaterialSaveResult saved)
        {
            // No point asking when the save skipped no rows
            if (saved != null && saved.WeightRowsSkipped <= 0)
                return;
            if (applied == null || applied.ChangedObjectIds.Count == 0)
                return;

            int yachtId = csAppConfig.yachtId;
            if (yachtId <= 0)
                return;
            // Sample projects and a disabled database have no pushed rows to update.
            if (csSampleProject.IsSampleYacht(yachtId))
                return;
            if (csDbConfig.DatabaseDisabled)
                return;

            int stale;
            try
            {
                stale = csMaterialReapply.CountPushedRows(doc, yachtId, applied.ChangedObjectIds);
            }
            catch (Exception ex)
            {
                csLogger.debug("MaterialsDialog: pushed-row lookup failed - " + ex.Message);
                return;
            }
            if (stale <= 0)
                return;

            if (MessageBox.Show(this,
                    string.Format("{0} weight item(s) in ValvivelWeight were pushed from the updated objects and still hold the OLD weight.\n\nUpdate them now?", stale),
                    "Update ValvivelWeight", MessageBoxButtons.YesNo, MessageBoxType.Question) != DialogResult.Yes)
                return;

            try
            {
                int updated = csMaterialReapply.RefreshPushedRows(doc, yachtId, applied.ChangedObjectIds);
                MessageBox.Show(this,
                    string.Format("{0} weight item(s) updated.\n\n🔄 IF VALVIVELWEIGHT IS CURRENTLY OPEN, PLEASE REFRESH THE DATA TO SEE THE CHANGES!", updated),
                    "Update ValvivelWeight", MessageBoxType.Information);
            }
            catch (Exception ex)
            {
                csLogger.log("MaterialsDialog: ValvivelWeight refresh failed - " + ex.Message);
                MessageBox.Show(this, "Could not update ValvivelWeight: " + ex.Message, "Update ValvivelWeight", MessageBoxType.Error);
            }
        }

        /// <summary>Counts how many geometry layers and weight objects in the active document use a preset.</summary>
        private static void Usage(MaterialDef material, out int objects, out int layers)
        {
            objects = 0; layers = 0;
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
                return;
            csMaterialReapply.CountUsage(doc, material, out objects, out layers);
        }

        /// <summary>"Select for project" hint shown under the grid.</summary>
        private Label ProjectHintLabel()
        {
            string hint = csAppConfig.yachtId > 0
                ? "\"In project\" only shortens the material lists in Define Weight / Create Plate. Weights already assigned keep following their material either way."
                : "Select a project in the HydroStab panel to choose which materials it uses.";
            return new Label
            {
                Text = hint,
                Wrap = Eto.Forms.WrapMode.Word,
                TextColor = Eto.Drawing.SystemColors.DisabledText
            };
        }

        /// <summary>Stores the editor's current library without closing, for edits that must be on the database before another editor runs.</summary>
        private void SaveIntermediate()
        {
            var saved = MaterialStore.Save(_items, _libraryReplaced);
            // A failed write is shown to the user and the in-memory edits are kept for the caller.
            _intermediateSaveFailed = saved.Failed;
            if (saved.Failed)
            {
                ReapplyToDocument(saved);
                return;
            }
            // After this save the store already holds the replaced list, so later saves go back to
            // upserting.
            _libraryReplaced = false;
            // The project selection is stored only when the library write succeeded, so its ids
            // refer to stored materials.
            PersistProjectSelection();
        }

        /// <summary>The one-time import of the local library file into the company library.</summary>
        private static void AutoImportLocalLibrary()
        {
            // A null result means there was nothing to import.
            var result = MaterialStore.ImportLocalLibraryOnce();
            if (result == null)
                return;
            if (!string.IsNullOrEmpty(result.Error))
            {
                RhinoApp.WriteLine("[NHS] Local material library could not be imported: " + result.Error);
                return;
            }
            if (result.Inserted == 0)
                return;

            // Acknowledging our own insert keeps it from being taken as an outside change to the
            // library.
            MaterialStore.AcknowledgeStamp(); // our own insert bumped the stamp
            RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "[NHS] {0} material(s) from the local library added to the company library: {1}",
                result.Inserted, string.Join(", ", result.Added)));
        }

        /// <summary>The "In project" focus is per DATABASE PROJECT: list what this project uses and narrow the grid to it.</summary>
        private void LoadProjectSelection()
        {
            // The selection is stored per project. An empty list means no filter, not "no
            // materials".
            var ids = csAppConfig.GetProjectMaterialIds(csAppConfig.yachtId);
            _projectFiltered = ids.Count > 0;
            _inProject.Clear();
            if (!_projectFiltered)
                return;
            // Matching uses EffectiveId, so rows are found again after every reload, which creates
            // new objects.
            foreach (var m in _items)
                if (ids.Contains(m.EffectiveId))
                    _inProject.Add(m);
        }

        /// <summary>Saves the checkbox set by identity (project id + material id).</summary>
        private void PersistProjectSelection()
        {
            // Without a project the selection has nowhere to go and is not stored.
            if (csAppConfig.yachtId <= 0)
                return;
            // A cleared set means "no filter": that is the empty project list, whose dialogs already show everything.
            csAppConfig.SetProjectMaterialIds(csAppConfig.yachtId, _projectFiltered ? _inProject.Select(x => x.EffectiveId) : null);
        }

        /// <summary>Editable "In project" checkbox column. The first change switches on the per-project focus.</summary>
        private GridColumn ProjectColumn()
        {
            // Ticks can only be stored for a project, so the column is read-only otherwise.
            bool canSave = csAppConfig.yachtId > 0;
            return new GridColumn
            {
                HeaderText = "In project",
                Width = 70,
                Editable = canSave,
                DataCell = new CheckBoxCell
                {
                    Binding = Binding.Delegate<MaterialDef, bool?>(
                        m => !_projectFiltered || _inProject.Contains(m),
                        (m, v) => SetInProject(m, v ?? false))
                }
            };
        }

        /// <summary>Checkbox click: switch on per-project focus, then edit the set.</summary>
        private void SetInProject(MaterialDef m, bool on)
        {
            if (m == null)
                return;
            // With no focus yet, every material counts as in the project. The set is first filled
            // with all of them so that unticking one removes only that one.
            if (!_projectFiltered)
            {
                _projectFiltered = true;
                foreach (var d in _items) // first click materializes the focus...
                    _inProject.Add(d);    // ...with every material in it, so the click removes just its own
            }
            if (on) _inProject.Add(m);
            else _inProject.Remove(m);
        }

        // ---- "Material" column: click to link the preset to a material grade ----

        /// <summary>The linked grade shown in the Material column: the explicit tag when set, else derived from the name.</summary>
        private string MaterialOf(MaterialDef m)
        {
            // Volume presets are the grades themselves and have no grade column value.
            if (m == null || m.Type == WeightType.Volume)
                return "";
            if (!string.IsNullOrWhiteSpace(m.Material))
                return m.Material.Trim();
            string name = (m.Name ?? "").Trim();
            if (name.Length == 0)
                return "";
            if (m.Type == WeightType.Length)
            {
                // Beams read their grade from the beam profile library.
                return BeamMaterials().TryGetValue(name, out var grade) ? grade ?? "" : "";
            }
            // Plates are named "PL<thickness>-<grade>"
            if (name.Length > 2 && name.StartsWith("PL", StringComparison.OrdinalIgnoreCase) && char.IsDigit(name[2]))
            {
                // The dash must have text on both sides. "PL10-" and a leading dash yield no
                // grade.
                int d = name.IndexOf('-');
                if (d > 0 && d < name.Length - 1)
                    return name.Substring(d + 1);
            }
            return "";
        }

        /// <summary>Pops up the list of grades for a row; volume presets have none.</summary>
        private void ShowMaterialMenu(MaterialDef m)
        {
            if (m == null || m.Type == WeightType.Volume)
                return;

            string current = MaterialOf(m);

            // The project's volume materials are the grades, plus the current one.
            var grades = MaterialStore.LoadForProject(WeightType.Volume)
                .Select(x => x.Name)
                .Concat(new[] { current })
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no grades at all, no menu appears.
            if (grades.Count == 0)
                return;

            var menu = new ContextMenu();
            // "(none)" is offered only when there is something to clear. It applies an empty
            // grade.
            if (!string.IsNullOrEmpty(current))
            {
                var clear = new ButtonMenuItem { Text = "(none)" };
                clear.Click += (s, e) => ApplyMaterial(m, "");
                menu.Items.Add(clear);
                menu.Items.Add(new SeparatorMenuItem());
            }
            foreach (var g in grades)
            {
                // Each menu item's handler gets its own copy of the grade.
                string chosen = g;
                var item = new CheckMenuItem { Text = g, Checked = string.Equals(g, current, StringComparison.OrdinalIgnoreCase) };
                // Picking the grade already shown does nothing. The ordinal compare still lets a
                // case-only change of the same grade through.
                item.Click += (s, e) => { if (!string.Equals(current, chosen, StringComparison.Ordinal)) ApplyMaterial(m, chosen); };
                menu.Items.Add(item);
            }
            menu.Show(_grid);
        }

        /// <summary>Links a preset to a material grade.</summary>
        private void ApplyMaterial(MaterialDef m, string material)
        {
            m.Material = material ?? "";
            // A Length preset whose name matches a beam profile is handled entirely by the profile
            // store. The store reloads _items, so m is no longer in the list and nothing below may
            // touch it.
            if (m.Type == WeightType.Length && TryApplyBeamMaterial(m, m.Material))
                return; // the grade lives with the beam profile, not with the generic preset
            // Plates are named "PL<thickness>-<grade>" and their unit weight is derived from thickness x the grade's
            // density, so changing the grade renames the plate and updates the weight.
            if (m.Type == WeightType.Area)
                TryApplyPlateMaterial(m, m.Material);
            RefreshGrid(m);
            LoadSelectionIntoEditor();
        }

        /// <summary>Plate name thickness, i.e. "PL10-S355ML" is 10 mm. False for anything that is not a plate name.</summary>
        private static bool TryPlateThickness(string name, out double thickness)
        {
            thickness = 0;
            name = (name ?? "").Trim();
            if (name.Length <= 2 || !name.StartsWith("PL", StringComparison.OrdinalIgnoreCase))
                return false;

            // "PL10-S355ML" has its dash at index 4, so "10" is parsed. A dash at index 2 or
            // earlier, as in "PL-x", leaves no thickness, and a missing dash (-1) is also
            // rejected.
            int dash = name.IndexOf('-');
            if (dash <= 2)
                return false;

            // The invariant culture makes "12.5" parse the same on every system locale. Zero and
            // negative thicknesses are rejected.
            return double.TryParse(name.Substring(2, dash - 2), NumberStyles.Float,
                CultureInfo.InvariantCulture, out thickness) && thickness > 0;
        }

        /// <summary>Beams keep their grade on the beam profile, which is saved and synced back to its weight preset.</summary>
        private bool TryApplyBeamMaterial(MaterialDef m, string material)
        {
            // An empty grade is not pushed to the beam profile. The empty value stays only on the
            // preset object.
            if (string.IsNullOrEmpty(material))
                return false;

            var profiles = BeamProfileStore.Load();
            // The profile is found by its trimmed, case-insensitive name.
            var profile = profiles.FirstOrDefault(p => string.Equals((p.Name ?? "").Trim(), (m.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            // A null profile sends the caller on to the generic preset handling.
            if (profile == null)
                return false; // not a profile-library beam (e.g. a material preset with the Length type)

            // Unsaved preset edits are written first, because the profile sync writes the shared
            // store and the reload below would otherwise lose them.
            SaveIntermediate(); // keep the still-unsaved preset edits, then let the shared store do the one write
            if (_intermediateSaveFailed)
                return false;
            profile.Material = material;
            BeamProfileStore.Save(profiles);
            BeamProfileStore.SyncPresets(profiles);
            // The reload replaces every MaterialDef instance, so the project set has to be rebuilt
            // from identities and the grade cache dropped.
            _items = MaterialStore.Load();
            _beamMaterials = null; // the cached grade map must reread what was just saved
            LoadProjectSelection();
            RefreshGrid();
            return true;
        }

        /// <summary>Writes the graded name back onto a plate preset so the row says what the plate is made of.</summary>
        private void TryApplyPlateMaterial(MaterialDef m, string material)
        {
            if (string.IsNullOrEmpty(material))
                return;
            if (!TryPlateThickness(m.Name, out double thickness))
                return;

            // The grade must exist as a Volume preset in this dialog's list; its unit weight is
            // used as the density.
            var gradeMaterial = MaterialStore.FindByNameType(_items, material, WeightType.Volume);
            if (gradeMaterial == null)
                return; // grade unknown: leave both the name and the weight alone rather than write nonsense

            // "0.#" keeps at most one decimal: 10 becomes "PL10" and 12.5 becomes "PL12.5".
            string newName = "PL" + thickness.ToString("0.#", CultureInfo.InvariantCulture) + "-" + material;

            // Renaming onto an existing preset must not create two presets named the same
            var taken = MaterialStore.FindByNameType(_items, newName, WeightType.Area);
            // ReferenceEquals lets a plate keep its own name. This happens when the new grade
            // produces the name it already has.
            if (taken != null && !ReferenceEquals(taken, m))
            {
                MessageBox.Show(this, "\"" + newName + "\" already exists in the library. The material was changed but the name was kept.",
                    "Weight Presets", MessageBoxType.Warning);
                return;
            }

            m.Name = newName;
            // Unit weight is density × thickness in mm / 1000. For example, a grade of 7850 kg/m3
            // at 10 mm gives 78.5 kg/m2, rounded to 4 decimals.
            m.UnitWeight = Math.Round(gradeMaterial.UnitWeight * thickness / 1000.0, 4);
        }

        /// <summary>Grade per beam profile name, loaded once per dialog session instead of once per grid cell.</summary>
        private Dictionary<string, string> _beamMaterials;
        private Dictionary<string, string> BeamMaterials()
        {
            if (_beamMaterials != null)
                return _beamMaterials;
            _beamMaterials = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Rows of a library that fail to load stay out of the map. The empty map is cached, so
            // the read is not retried every draw.
            try
            {
                foreach (var b in BeamProfileStore.Load())
                {
                    // Blank names are skipped. Later duplicates overwrite earlier ones, ignoring
                    // case.
                    string key = (b.Name ?? "").Trim();
                    if (key.Length > 0)
                        _beamMaterials[key] = b.Material ?? "";
                }
            }
            catch { /* a beam library that cannot be read just shows no grade */ }
            return _beamMaterials;
        }

        // Read-only text column bound to a getter.
        private static GridColumn Col(string header, Func<MaterialDef, string> getter, int width)
        {
            return new GridColumn
            {
                HeaderText = header,
                Width = width,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Delegate<MaterialDef, string>(getter)
                }
            };
        }

        private void RefreshGrid(MaterialDef toSelect = null)
        {
            // Volume presets are not listed here.
            IEnumerable<MaterialDef> filtered = _items.Where(
                m => !(m.Type == WeightType.Volume));

            // The null guards allow refreshes before these controls exist. Indices 1 and 2 follow
            // the order of the "Show:" items.
            switch (_filterDrop?.SelectedIndex ?? 0)
            {
                case 1: filtered = filtered.Where(m => m.Type == WeightType.Area); break;
                case 2: filtered = filtered.Where(m => m.Type == WeightType.Length); break;
            }

            string needle = (_searchBox?.Text ?? "").Trim();
            if (needle.Length > 0)
                filtered = filtered.Where(m => (m.Name ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);

            // Area rows come before Length rows, each group sorted by name.
            var display = filtered.OrderBy(m => m.Type).ThenBy(m => m.Name).ToList();

            // The flag silences LoadSelectionIntoEditor while the data store is swapped. Without
            // it, the SelectionChanged events from the rebind would overwrite _selected and the
            // editor boxes.
            _loadingSelection = true;
            // Clearing the store first makes the grid rebind even when the same rows come back, so
            // edited cells redraw.
            _grid.DataStore = null;
            _grid.DataStore = display;
            _loadingSelection = false;

            var target = toSelect ?? _selected;
            // The target may be filtered out by type or search. In that case the selection is
            // dropped and Update/Delete are disabled, so a hidden row is never edited.
            int idx = target == null ? -1 : display.IndexOf(target);
            if (idx >= 0)
            {
                _grid.SelectRow(idx);
                _grid.ScrollToRow(idx);
            }
            else
            {
                _selected = null;
                UpdateButtonStates();
            }
        }

        private void LoadSelectionIntoEditor()
        {
            if (_loadingSelection)
                return;

            // A null selection is kept as well, which disables Update and Delete.
            _selected = _grid.SelectedItem as MaterialDef;
            if (_selected != null)
            {
                // The type change below would call UpdateUnitLabel itself. Guarding here keeps it
                // to the single explicit call after the boxes are filled.
                _loadingSelection = true;
                _nameBox.Text = _selected.Name;
                _typeDrop.SelectedIndex = TypeIndex(_selected.Type);
                // The editor shows the same format as the grid, up to 4 decimals and invariant, so
                // an unchanged value reads back the same.
                _weightBox.Text = _selected.UnitWeight.ToString("0.####", CultureInfo.InvariantCulture);
                _loadingSelection = false;
                UpdateUnitLabel();
            }
            UpdateButtonStates();
        }

        private void ClearEditor()
        {
            _selected = null;
            _loadingSelection = true;
            _grid.UnselectAll();
            _nameBox.Text = "";
            _weightBox.Text = "";
            _loadingSelection = false;
            UpdateUnitLabel();
            UpdateButtonStates();
            _nameBox.Focus();
        }

        private void UpdateButtonStates()
        {
            _updateButton.Enabled = _selected != null;
            _deleteButton.Enabled = _selected != null;
        }

        private void UpdateUnitLabel()
        {
            _unitLabel.Text = WeightData.UnitLabel(SelectedType());
        }

        private static int TypeIndex(WeightType type)
        {
            // Any type other than Length, Volume included, maps to the Area entry.
            return type == WeightType.Length ? 1 : 0;
        }

        private WeightType SelectedType()
        {
            return _typeDrop.SelectedIndex == 1 ? WeightType.Length : WeightType.Area;
        }

        /// <summary>True + the three values when the editor holds a usable preset.</summary>
        private bool ReadEditor(out string name, out WeightType type, out double weight)
        {
            name = (_nameBox.Text ?? "").Trim();
            type = SelectedType();
            weight = 0;

            if (name.Length == 0)
            {
                MessageBox.Show(this, "Enter a material name.", "Materials", MessageBoxType.Warning);
                return false;
            }

            // Zero is accepted as a unit weight; negative and unreadable values are rejected.
            if (!(_weightBox.Text ?? "").TryToNumber(out weight) || weight < 0)
            {
                MessageBox.Show(this, "Enter a valid unit weight.", "Materials", MessageBoxType.Warning);
                return false;
            }

            return true;
        }

        private MaterialDef Find(string name, WeightType type, MaterialDef except = null)
        {
            // The name match ignores case and does not trim, so "Steel" and "steel" of the same
            // type count as duplicates. Passing the selected row as except lets it keep its own
            // name.
            return _items.FirstOrDefault(m => !ReferenceEquals(m, except)
                                           && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)
                                           && m.Type == type);
        }

        private void AddNew()
        {
            if (!ReadEditor(out var name, out var type, out var weight))
                return;

            var existing = Find(name, type, null);
            if (existing != null)
            {
                if (MessageBox.Show(this, string.Format("\"{0}\" already exists as a {1} material.\nOverwrite its unit weight?", name, type),
                        "Materials", MessageBoxButtons.YesNo, MessageBoxType.Question) != DialogResult.Yes)
                    return;

                // An overwrite changes only the weight and leaves the project set as it is.
                existing.UnitWeight = weight;
                RefreshGrid(existing);
                return;
            }

            var added = new MaterialDef { Name = name, Type = type, UnitWeight = weight };
            _items.Add(added);
            if (_projectFiltered)
                _inProject.Add(added); // an "In project" material stays in the filtered view for the rest of the session
            RefreshGrid(added);
        }

        private void UpdateSelected()
        {
            if (_selected == null)
                return;
            if (!ReadEditor(out var name, out var type, out var weight))
                return;

            if (Find(name, type, _selected) != null)
            {
                MessageBox.Show(this, string.Format("Another {0} material is already named \"{1}\".", type, name),
                    "Materials", MessageBoxType.Warning);
                return;
            }

            // The ordinal compare treats a case-only change as a rename, because the layer link
            // depends on the exact name.
            bool renamed = !string.Equals((_selected.Name ?? "").Trim(), name, StringComparison.Ordinal);
            bool retyped = _selected.Type != type;

            // Weight-only edits skip the usage check and the relinking.
            if (renamed || retyped)
            {
                // A rename keeps the link to the layers; a TYPE change breaks it.
                Usage(_selected, out int usedObjects, out int usedLayers);
                if (usedObjects > 0)
                {
                    string what = retyped
                        ? string.Format("{0} object(s) use \"{1}\" ({2}).\n\nChanging the TYPE breaks that link: those layers keep " +
                          "their current values and will no longer follow this material.\n\nContinue?", usedObjects, _selected.Name, _selected.TypeLabel)
                        : string.Format("{0} object(s) use \"{1}\".\n\nRenaming keeps the link — their weights still follow this " +
                          "material — but the layer names on the objects are NOT renamed.\n\nContinue?",
                          usedObjects, _selected.Name);

                    if (MessageBox.Show(this, what, "Materials", MessageBoxButtons.YesNo, MessageBoxType.Warning) != DialogResult.Yes)
                        return;
                }

                // The link below needs the ORIGINAL name and type, so it runs before the assignments underneath.
                if (renamed && !retyped && _selected.DbId <= 0 && string.IsNullOrEmpty(_selected.Id))
                {
                    // A preset that was never saved has no identity yet, so give the layers one now.
                    var doc = Rhino.RhinoDoc.ActiveDoc;
                    if (doc != null && usedObjects > 0)
                        csMaterialReapply.LinkLegacyLayers(doc, _selected);
                    // The derived identity is stored as Id so the freshly linked layers and later
                    // saves agree on it.
                    _selected.Id = _selected.EffectiveId; // keep the layers' link stable while the row stays unsaved in this dialog
                }
                else if (renamed && !retyped && _selected.DbId > 0)
                {
                    var doc = Rhino.RhinoDoc.ActiveDoc;
                    if (doc != null && usedObjects > 0)
                        csMaterialReapply.LinkLegacyLayers(doc, _selected);
                }
            }

            _selected.Name = name;
            _selected.Type = type;
            _selected.UnitWeight = weight;
            RefreshGrid(_selected);
        }

        private void DeleteSelected()
        {
            var target = _selected;
            if (target == null)
                return;

            Usage(target, out int usedObjects, out int usedLayers);

            // Weight items in the database linked to this material stop updating once it is gone.
            int linkedRows = 0;
            // Only stored rows can have linked weight items.
            if (target.DbId > 0)
            {
                try { linkedRows = repoWeightMaterial.CountLinkedRows(target.DbId); }
                catch { /* the database is optional here; the question just drops the extra sentence */ }
            }

            string question = usedObjects > 0
                ? string.Format("Delete \"{0}\" ({1})?\n\n{2} object(s) in this model use it ({3} layer(s)). " +
                    "They KEEP their current unit weight, but will no longer be updated when materials change.",
                    target.Name, target.Type, usedObjects, usedLayers)
                : string.Format("Delete \"{0}\" ({1})?", target.Name, target.Type);

            if (linkedRows > 0)
            {
                question += string.Format("\n\n{0} weight item(s) across the company's projects are linked to this material. " +
                    "They keep their current weight but stop updating automatically.", linkedRows);
            }

            if (MessageBox.Show(this, question, "Materials", MessageBoxButtons.YesNo,
                    usedObjects > 0 ? MessageBoxType.Warning : MessageBoxType.Question) != DialogResult.Yes)
                return;

            // The deletion stays in the dialog's list until Save; Cancel keeps the stored library
            // as it is.
            _items.Remove(target);
            // Removing it here also keeps the deleted id out of the stored project selection.
            _inProject.Remove(target); // a deleted material must not linger in this project
            ClearEditor();
            RefreshGrid();
        }
    }
}
