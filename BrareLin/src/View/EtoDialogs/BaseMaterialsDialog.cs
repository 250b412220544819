/*
 * Edits the volume-density entries of a shared material list in place, showing them in a
 * name-sorted grid beside an editor panel. Selecting a row loads it into the editor through
 * LoadSelection, and _selected holds that row for the handlers. Add, update and delete first
 * validate input with ReadEditor, then change the list, call any supplied callbacks, and finish
 * with RefreshGrid, which rebinds the grid and either reselects a given entry or clears the
 * editor. Renaming an entry re-links the non-volume entries that name it, and deleting warns about
 * linked presets and project rows before removing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Weight;
using TorriTra.DataAccessLayer;

namespace BrareLin.View.EtoDialogs
{
    /// <summary>
    /// Dialog for managing the library of base materials (volume densities) from which
    /// plate and beam presets are built.
    /// </summary>
    public class BaseMaterialsDialog : Dialog
    {
        /// <summary>
        /// The caller's list is changed directly by add, remove and rename, so those changes land
        /// in the same list object the caller passed; a null argument gets a private empty list
        /// instead.
        /// </summary>
        private readonly List<MaterialDef> _library;
        /// <summary>
        /// Optional callbacks run right after an entry is added to or removed from _library; either
        /// may be null.
        /// </summary>
        private readonly Action<MaterialDef> _onAdded;
        private readonly Action<MaterialDef> _onRemoved;
        /// <summary>
        /// When null, the "In project" column is not created at all.
        /// </summary>
        private readonly Func<MaterialDef, bool?> _isInProject;
        /// <summary>
        /// When null, the "In project" column is shown but is not editable.
        /// </summary>
        private readonly Action<MaterialDef, bool> _setInProject;

        private readonly GridView _grid;
        private readonly TextBox _nameBox;
        private readonly TextBox _weightBox;
        private readonly Button _addButton;
        private readonly Button _updateButton;
        private readonly Button _deleteButton;

        /// <summary>
        /// The entry currently loaded in the editor; null when no row is selected, and Update and
        /// Delete then return without doing anything.
        /// </summary>
        private MaterialDef _selected;

        public BaseMaterialsDialog(List<MaterialDef> library, Action<MaterialDef> onAdded = null, Action<MaterialDef> onRemoved = null, Func<MaterialDef, bool?> isInProject = null, Action<MaterialDef, bool> setInProject = null)
        {
            _library = library ?? new List<MaterialDef>();
            _onAdded = onAdded;
            _onRemoved = onRemoved;
            _isInProject = isInProject;
            _setInProject = setInProject;

            Title = "Materials";
            Padding = new Padding(12);
            Resizable = true;
            MinimumSize = new Size(560, 420);

            _grid = new GridView { Size = new Size(300, 340) };

            if (_isInProject != null)
            {
                _grid.Columns.Add(new GridColumn
                {
                    HeaderText = "In project",
                    Width = 70,
                    Editable = _setInProject != null,
                    DataCell = new CheckBoxCell
                    {
                        Binding = Binding.Delegate<MaterialDef, bool?>(m => _isInProject(m), (m, v) => { _setInProject?.Invoke(m, v == true); })
                    }
                });
            }

            _grid.Columns.Add(new GridColumn { HeaderText = "Name", Width = 190, DataCell = new TextBoxCell { Binding = Binding.Delegate<MaterialDef, string>(m => m.Name) } });
            // Invariant culture with "0.####" prints at most four decimals and drops trailing
            // zeros, e.g. 7850.0 shows "7850" and 2.70001 shows "2.7".
            _grid.Columns.Add(new GridColumn { HeaderText = "kg/m3", Width = 90, DataCell = new TextBoxCell { Binding = Binding.Delegate<MaterialDef, string>(m => m.UnitWeight.ToString("0.####", CultureInfo.InvariantCulture)) } });
            _grid.SelectionChanged += (s, e) => LoadSelection();

            _nameBox = new TextBox();
            _weightBox = new TextBox();

            _addButton = new Button { Text = "Add as new" };
            _addButton.Click += (s, e) => AddNew();

            _updateButton = new Button { Text = "Update selected", Enabled = false };
            _updateButton.Click += (s, e) => UpdateSelected();

            _deleteButton = new Button { Text = "Delete", Enabled = false };
            _deleteButton.Click += (s, e) => DeleteSelected();

            Button clearButton = new Button { Text = "Clear" };
            clearButton.Click += (s, e) => ClearEditor();

            Button closeButton = new Button { Text = "Close" };
            closeButton.Click += (s, e) => Close();
            // Close is both default and abort button, so Enter or Escape activates it.
            DefaultButton = closeButton;
            AbortButton = closeButton;

            GroupBox editor = new GroupBox
            {
                Text = "Material",
                Padding = new Padding(8),
                Content = new TableLayout
                {
                    Spacing = new Size(8, 8),
                    Rows =
                    {
                        new TableRow(new TableCell(new Label { Text = "Name:", VerticalAlignment = VerticalAlignment.Center }), new TableCell(_nameBox, true)),
                        new TableRow(new TableCell(new Label { Text = "Unit weight:", VerticalAlignment = VerticalAlignment.Center }), new TableCell(new TableLayout { Spacing = new Size(6, 0), Rows = { new TableRow(new TableCell(_weightBox, true), new TableCell(new Label { Text = "kg/m3", VerticalAlignment = VerticalAlignment.Center })) } }, true)),
                        new TableRow(new TableCell(_addButton, true), new TableCell(_updateButton, true)),
                        new TableRow(new TableCell(_deleteButton, true), new TableCell(clearButton, true)),
                        new TableRow { ScaleHeight = true }
                    }
                }
            };

            Content = new TableLayout
            {
                Spacing = new Size(10, 8),
                Rows =
                {
                    new TableRow { ScaleHeight = true, Cells = { new TableCell(_grid, true), new TableCell(editor, false) } },
                    new TableRow(
                        new TableCell(new Label
                        {
                            Text = "Plate and beam presets are built from these densities — manage them with \"Create plate...\" / \"Create beam...\".",
                            TextColor = SystemColors.DisabledText
                        }),
                        new TableCell(new TableLayout { Spacing = new Size(8, 0), Rows = { new TableRow(null, closeButton) } }, false))
                }
            };

            // The first fill passes no selection, so it also clears the editor and focuses the
            // name box.
            RefreshGrid();
        }

        /// <summary>
        /// Only volume-type entries are listed, ordered case-insensitively; preset entries stay in
        /// _library but are hidden. A new list is built on each call, so grid row indexes match
        /// this snapshot.
        /// </summary>
        private List<MaterialDef> Volumes() => _library.Where(m => m.Type == WeightType.Volume).OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();

        private void RefreshGrid(MaterialDef toSelect = null)
        {
            List<MaterialDef> volumes = Volumes();
            _grid.DataStore = null;
            _grid.DataStore = volumes;
            if (toSelect == null)
            {
                ClearEditor();
                return;
            }
            // The match is by reference rather than by name, so the exact object is reselected; if
            // it is not among the volumes, no row is selected.
            int i = volumes.FindIndex(m => ReferenceEquals(m, toSelect));
            if (i >= 0)
                _grid.SelectRow(i);
        }

        private void LoadSelection()
        {
            // The cast yields null when nothing is selected, and the Update and Delete buttons
            // follow that.
            _selected = _grid.SelectedItem as MaterialDef;
            bool has = _selected != null;
            _updateButton.Enabled = has;
            _deleteButton.Enabled = has;
            // With no selection the editor text is left as it is, so values already typed are
            // kept.
            if (!has)
                return;
            _nameBox.Text = _selected.Name;
            _weightBox.Text = _selected.UnitWeight.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private void ClearEditor()
        {
            _selected = null;
            _grid.UnselectAll();
            _nameBox.Text = "";
            _weightBox.Text = "";
            _updateButton.Enabled = false;
            _deleteButton.Enabled = false;
            _nameBox.Focus();
        }

        /// <summary>
        /// Returns false after showing a warning; the out values are only meaningful when it
        /// returns true.
        /// </summary>
        private bool ReadEditor(out string name, out double weight)
        {
            weight = 0.0;
            name = (_nameBox.Text ?? "").Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(this, "Enter a material name.", "Materials", MessageBoxType.Warning);
                return false;
            }
            // Text that does not parse, as well as zero or negative values such as "0" or "-5", is
            // rejected.
            if (!(_weightBox.Text ?? "").TryToNumber(out weight) || weight <= 0.0)
            {
                MessageBox.Show(this, "Enter a unit weight greater than zero (kg/m3).", "Materials", MessageBoxType.Warning);
                return false;
            }
            return true;
        }

        private void AddNew()
        {
            if (!ReadEditor(out string name, out double weight))
                return;
            // A name already used by a volume entry is refused, and the existing row is selected
            // instead so the user can see it.
            MaterialDef existing = MaterialStore.FindByNameType(_library, name, WeightType.Volume);
            if (existing != null)
            {
                MessageBox.Show(this, "\"" + name + "\" already exists.", "Materials", MessageBoxType.Warning);
                RefreshGrid(existing);
                return;
            }
            MaterialDef dm = new MaterialDef { Name = name, Type = WeightType.Volume, UnitWeight = weight };
            _library.Add(dm);
            // The callback runs after the entry is in _library and before the grid is rebuilt.
            _onAdded?.Invoke(dm);
            RefreshGrid(dm);
        }

        private void UpdateSelected()
        {
            MaterialDef sel = _selected;
            if (sel == null)
                return;
            if (!ReadEditor(out string name, out double weight))
                return;
            MaterialDef clash = MaterialStore.FindByNameType(_library, name, WeightType.Volume);
            // A match with the selected entry itself is allowed, so changing only the weight of an
            // entry passes this check.
            if (clash != null && !ReferenceEquals(clash, sel))
            {
                MessageBox.Show(this, "\"" + name + "\" already exists.", "Materials", MessageBoxType.Warning);
                return;
            }
            string priorName = (sel.Name ?? "").Trim();
            // The ordinal comparison treats a case-only change such as "steel" to "Steel" as a
            // rename, so the case-insensitive relink below still runs for it.
            if (!string.Equals(priorName, name, StringComparison.Ordinal))
            {
                // Renaming this base material also re-links any presets pointing at the old name.
                foreach (MaterialDef def in _library)
                {
                    // Only non-volume entries (presets) carry a Material link, so volume entries
                    // are skipped.
                    if (def.Type == WeightType.Volume)
                        continue;
                    if (string.Equals((def.Material ?? "").Trim(), priorName, StringComparison.OrdinalIgnoreCase))
                        def.Material = name;
                }
            }
            sel.Name = name;
            sel.UnitWeight = weight;
            // The updated entry is reselected; its row can move because the grid is sorted by
            // name.
            RefreshGrid(sel);
        }

        private void DeleteSelected()
        {
            MaterialDef sel = _selected;
            if (sel == null)
                return;

            // Plate/beam presets built from this density keep their current UnitWeight but go stale
            // (no longer recalculate when the density changes) -- the user should know.
            int linked = _library.Count(m => m.Type != WeightType.Volume && string.Equals((m.Material ?? "").Trim(), sel.Name, StringComparison.OrdinalIgnoreCase));

            // Weight items already added to a project reference this material; removing the entry
            // leaves their stored unit weight untouched (a snapshot), but they stop recalculating.
            int inProject = 0;
            // The project-usage count is only queried for entries with a positive DbId.
            if (sel.DbId > 0)
            {
                // If the query throws, the count stays 0, and the prompt omits the project
                // warning.
                try { inProject = repoWeightMaterial.CountLinkedBaseRows(sel.DbId); } catch { }
            }

            string msg = "Delete \"" + sel.Name + "\"?";
            // Each count adds its own paragraph, e.g. linked = 2 appends a sentence about 2
            // preset(s).
            if (linked > 0)
                msg += string.Format("\n\n{0} plate/beam preset(s) were built from this material. They keep their current unit weight but can no longer be recalculated from it.", linked);
            if (inProject > 0)
                msg += string.Format("\n\n{0} weight item(s) across the company's projects are linked to this material. They keep their current weight but stop updating automatically.", inProject);

            // A Warning icon is shown when anything is linked, otherwise a Question; any answer
            // other than Yes cancels.
            if (MessageBox.Show(this, msg, "Materials", MessageBoxButtons.YesNo, (linked > 0 || inProject > 0) ? MessageBoxType.Warning : MessageBoxType.Question, MessageBoxDefaultButton.Default) != DialogResult.Yes)
                return;

            // The entry is removed before the callback runs, then RefreshGrid with no argument
            // clears the selection and the editor.
            _library.Remove(sel);
            _onRemoved?.Invoke(sel);
            RefreshGrid();
        }
    }
}
