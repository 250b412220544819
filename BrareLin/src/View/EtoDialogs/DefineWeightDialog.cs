using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using BrareLin.Logic.Weight;
using BrareLin.Logic.Extensions;

namespace BrareLin.View.EtoDialogs
{
    /// <summary>
    /// Modal dialog for Define Weight. Builds a list of material layers.
    /// The preset list follows the current type selection and is loaded from the
    /// material library. You can start from a preset and override the name and
    /// unit weight for this run. The presets checkbox writes new materials to the
    /// material library.
    /// </summary>
    public class DefineWeightDialog : Dialog<bool>
    {
        private List<MaterialDef> _library;
        private List<MaterialDef> _presets;
        private readonly WeightType _defaultType;
        private readonly ObservableCollection<WeightEntry> _entries =
            new ObservableCollection<WeightEntry>();

        private readonly GridView _grid;
        private readonly DropDown _presetDrop;
        private readonly TextBox _nameBox;
        private readonly DropDown _typeDrop;
        private readonly TextBox _weightBox;
        private readonly CheckBox _savePresets;
        private bool _suppressNameEvent;   // true while we set the name box programmatically
        private bool _suppressTypeReload;  // true while the type drop is updated from a selected entry

        // Carries a picked preset's id to TryReadFields: a layer keeps that id only if
        // the type and unit weight still match the pick.
        private string _pickedMaterialId;
        private double _pickedUnitWeight;

        /// <summary>The material layers. Filled when OK is pressed.</summary>
        public List<WeightEntry> Entries { get; private set; } = new List<WeightEntry>();

        /// <param name="existing">Layers to pre-fill on reopen, or null on the first run.</param>
        public DefineWeightDialog(WeightType defaultType, int objectCount,
            IEnumerable<WeightEntry> existing = null)
        {
            _defaultType = defaultType;
            _library = MaterialStore.Load();
            // Only presets of the starting type are listed. The full library in _library is what
            // the id lookups search.
            _presets = MaterialStore.LoadForProject(_defaultType);   // presets of the type

            // Copies each layer into a new WeightEntry, so edits and the id rewrites in
            // SaveNewPresets act on the copies, not on the caller's objects.
            if (existing != null)
                foreach (var e in existing)
                    _entries.Add(new WeightEntry(e.Name, e.Type, e.UnitWeight, e.MaterialId));

            // Pluralises the count: "1 object", "3 objects".
            Title = $"Define Weight - {objectCount} object{(objectCount == 1 ? "" : "s")}";
            Padding = new Padding(12);
            Resizable = false;
            MinimumSize = new Size(434, 0);

            // Grid bound to _entries. RefreshGrid swaps the whole DataStore after add/update/remove.
            _grid = new GridView
            {
                DataStore = _entries,
                Width = 410,
                Height = 130,
                ShowHeader = true,
                GridLines = GridLines.Horizontal,
            };
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Name",
                Width = 200,
                DataCell = new TextBoxCell { Binding = Binding.Delegate<WeightEntry, string>(e => e.Name) },
            });
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Type",
                Width = 70,
                DataCell = new TextBoxCell { Binding = Binding.Delegate<WeightEntry, string>(e => e.Type.ToString()) },
            });
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Unit weight",
                Width = 140,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Delegate<WeightEntry, string>(e =>
                        string.Format(CultureInfo.InvariantCulture, "{0} {1}", e.UnitWeight, e.UnitLabel)),
                },
            });
            _grid.SelectionChanged += (s, e) => LoadSelectionIntoFields();

            _nameBox = new TextBox();
            _weightBox = new TextBox();

            // Preset drop: first entry is a "<custom>" placeholder (sentinel -1 to _presets).
            _presetDrop = new DropDown();
            FillPresetDrop();
            _presetDrop.SelectedIndexChanged += (s, e) =>
            {
                // Item 0 is "<custom>", so the drop index minus one is the _presets index. For
                // example, drop index 3 is _presets[2], and index 0 gives -1.
                int i = _presetDrop.SelectedIndex - 1;  // -1 = "<custom>"
                _suppressNameEvent = true;
                // Picking a preset empties the name box, so the user types a run-specific name.
                // The preset's name is not copied.
                _nameBox.Text = "";
                _suppressNameEvent = false;
                // Out-of-range or "<custom>" yields null. That clears the pick and leaves the
                // weight box as it was.
                var p = i >= 0 && i < _presets.Count ? _presets[i] : null;
                _pickedMaterialId = p?.EffectiveId;
                _pickedUnitWeight = p?.UnitWeight ?? 0;
                if (p != null)
                    _weightBox.Text = p.UnitWeight.ToString(CultureInfo.InvariantCulture);
            };

            _typeDrop = new DropDown();
            _typeDrop.Items.Add("Area");
            _typeDrop.Items.Add("Volume");
            _typeDrop.Items.Add("Length");
            SetTypeDrop(_defaultType);
            _typeDrop.SelectedIndexChanged += (s, e) =>
            {
                // Set while LoadSelectionIntoFields moves the type drop. Without it, selecting a
                // row would reload the presets, reset the preset drop to "<custom>" and wipe the
                // picked id just copied from the row.
                if (_suppressTypeReload) return;
                // A type change invalidates any pick. The library is reloaded too, so FindById in
                // TryReadFields sees the same data the new preset list came from.
                _pickedMaterialId = null;
                _pickedUnitWeight = 0;
                _library = MaterialStore.Load();
                _presets = MaterialStore.LoadForProject(SelectedType());
                FillPresetDrop();
            };

            _savePresets = new CheckBox { Text = "Save new materials as presets" };

            var addBtn    = new Button { Text = "Add layer" };      addBtn.Click    += (s, e) => AddLayer();
            var updateBtn = new Button { Text = "Update selected" }; updateBtn.Click += (s, e) => UpdateSelected();
            var removeBtn = new Button { Text = "Remove selected" }; removeBtn.Click += (s, e) => RemoveSelected();
            var okBtn     = new Button { Text = "OK" };              okBtn.Click     += (s, e) => OnOk();
            var cancelBtn = new Button { Text = "Cancel" };          cancelBtn.Click += (s, e) => Close(false);
            DefaultButton = okBtn;
            AbortButton = cancelBtn;

            var fieldsLayout = new TableLayout
            {
                Spacing = new Size(8, 6),
                Rows =
                {
                  new TableRow(new TableCell(new Label { Text = "Type:",        VerticalAlignment = VerticalAlignment.Center }), new TableCell(_typeDrop,    true)),
                  new TableRow(new TableCell(new Label { Text = "Preset:",      VerticalAlignment = VerticalAlignment.Center }), new TableCell(_presetDrop,  true)),
                  new TableRow(new TableCell(new Label { Text = "Name:",        VerticalAlignment = VerticalAlignment.Center }), new TableCell(_nameBox,    true)),
                  new TableRow(new TableCell(new Label { Text = "Unit weight:",VerticalAlignment = VerticalAlignment.Center }), new TableCell(_weightBox,  true)),
                }
            };

            var layerButtons = new TableLayout
            {
                Spacing = new Size(8, 0),
                Rows = { new TableRow(addBtn, updateBtn, removeBtn, null) }
            };

            Content = new TableLayout
            {
                Spacing = new Size(8, 10),
                Rows =
                {
                    new TableRow(new TableCell(new Label { Text = "Layers on selection:" })),
                    new TableRow(new TableCell(_grid)),
                    fieldsLayout,
                    layerButtons,
                    new TableRow(new TableCell(_savePresets)),
                    new TableRow(null,
                                 new TableLayout
                                 {
                                     Spacing = new Size(8, 0),
                                     Rows = { new TableRow(null, okBtn, cancelBtn) }
                                 }),
                }
            };
        }

        private void RefreshGrid()
        {
            // Reassigning the same collection would not rebind. Nulling first forces the grid to
            // redraw replaced and removed rows.
            _grid.DataStore = null;        // force the GridView to rebind
            _grid.DataStore = _entries;
        }

        /// <summary>Re-populates the preset drop from _presets with the "<custom>" entry first.</summary>
        private void FillPresetDrop()
        {
            _presetDrop.Items.Clear();
            _presetDrop.Items.Add("<custom>");
            foreach (var p in _presets)
                _presetDrop.Items.Add(string.Format(CultureInfo.InvariantCulture, "{0}  ({1} {2})", p.Name, p.UnitWeight, p.UnitLabel));
            _presetDrop.SelectedIndex = 0;
        }

        private void SetTypeDrop(WeightType t)
        {
            // Indices must match the Items order added above: Area 0, Volume 1, Length 2.
            // SelectedType is the inverse mapping.
            _typeDrop.SelectedIndex = t == WeightType.Volume ? 1
                                   : t == WeightType.Area ? 0
                                   : 2;  // Length
        }

        private WeightType SelectedType()
        {
            switch (_typeDrop.SelectedIndex)
            {
                case 1:  return WeightType.Volume;   // Volume
                case 2:  return WeightType.Length;   // Length
                default: return WeightType.Area;     // Area
            }
        }

        /// <summary>Shows the selected layer's values in the editor fields.</summary>
        private void LoadSelectionIntoFields()
        {
            if (_grid.SelectedItem is WeightEntry sel)
            {
                // SetTypeDrop raises SelectedIndexChanged synchronously. The flag has to bracket
                // exactly that call.
                _suppressTypeReload = true;
                SetTypeDrop(sel.Type);
                _suppressTypeReload = false;

                _suppressNameEvent = true;
                _nameBox.Text = sel.Name;
                _weightBox.Text = sel.UnitWeight.ToString(CultureInfo.InvariantCulture);
                _suppressNameEvent = false;

                // Adopt the row's id and weight as the current pick. "Update selected" then keeps
                // the row's material link unless the user changes the type or weight.
                _pickedMaterialId = sel.MaterialId;
                _pickedUnitWeight = sel.UnitWeight;
            }
        }

        /// <summary>Reads the editor fields into an entry. False when invalid (and tells why).</summary>
        private bool TryReadFields(out WeightEntry entry)
        {
            entry = null;
            string name = (_nameBox.Text ?? "").Trim();
            // A name that is only whitespace counts as empty.
            if (name.Length == 0) { MessageBox.Show(this, "Please enter a name.", "Define Weight", MessageBoxType.Warning); return false; }

            // The unit weight must parse as a non-negative number.
            if (!((_weightBox.Text ?? "").TryToNumber(out double w)) || w < 0)
            { MessageBox.Show(this, "Please enter a valid unit weight.", "Define Weight", MessageBoxType.Warning); return false; }

            WeightType type = SelectedType();
            string materialId = null;
            // The picked preset's id is kept only while the type and unit weight still
            // match it; otherwise a library material with the same name, type and unit
            // weight supplies the id.
            var pre = MaterialStore.FindById(_library, _pickedMaterialId);
            // Both conditions must hold to keep the pick's id. The type drop could have moved to a
            // type the preset does not belong to, or the weight box could have been edited. The
            // 1e-9 tolerance absorbs round-tripping through text, so "7.85" parsed back still
            // matches 7.85.
            if (pre != null && pre.Type == type && Math.Abs(w - _pickedUnitWeight) <= 1e-9)
            {
                materialId = _pickedMaterialId;   // still the picked preset: keep the link
            }
            else
            {
                // Fallback for typed-in values. A name and type found in the library whose weight
                // also agrees within 1e-9 links to that material even though no preset was picked.
                var match = MaterialStore.FindByNameType(_library, name, type);
                if (match != null && Math.Abs(match.UnitWeight - w) <= 1e-9)
                    materialId = match.EffectiveId;  // values equal a preset: counts as that preset
            }

            entry = new WeightEntry(name, type, w, materialId);
            return true;
        }

        private void AddLayer()
        {
            if (!TryReadFields(out var e)) return;
            _entries.Add(e);
            RefreshGrid();
            // Selecting the new row fires SelectionChanged, which reloads the fields from it.
            _grid.SelectedRow = _entries.Count - 1;
        }

        private void UpdateSelected()
        {
            int i = _grid.SelectedRow;
            // SelectedRow is -1 when nothing is selected.
            if (i < 0 || i >= _entries.Count) { MessageBox.Show(this, "Select a layer to update.", "Define Weight", MessageBoxType.Warning); return; }
            if (!TryReadFields(out var e)) return;
            // The whole entry is replaced rather than mutated, so the grid shows the new values
            // after the rebind.
            _entries[i] = e;
            RefreshGrid();
            _grid.SelectedRow = i;
        }

        private void RemoveSelected()
        {
            int i = _grid.SelectedRow;
            // With no selection, nothing happens and no message is shown.
            if (i < 0 || i >= _entries.Count) return;
            _entries.RemoveAt(i);
            RefreshGrid();
        }

        private void OnOk()
        {
            // When no layer was added yet, flush the editor into the list so the entry
            // typed in the fields is not silently dropped. Only when the name is
            // non-empty: an untouched default dialog must not create a phantom layer.
            if (_entries.Count == 0
                && (_nameBox.Text ?? "").Trim().Length > 0)
            {
                // Invalid field values keep the dialog open, so the user sees the warning instead
                // of losing the layer.
                if (!TryReadFields(out var e)) return;
                _entries.Add(e);
            }

            // Saving runs before Entries is copied, because it rewrites MaterialId on the layers.
            if (_savePresets.Checked == true)
                SaveNewPresets();

            // Entries is only assigned here. After Cancel it stays the empty list.
            Entries = _entries.ToList();
            Close(true);
        }

        /// <summary>
        /// Adds every name+type pair not yet in the material library (edited unit
        /// weights win), saves the library and links the material ids back onto the layers.
        /// </summary>
        private void SaveNewPresets()
        {
            // Loaded fresh rather than taken from _library, so materials saved elsewhere since the
            // dialog opened are not overwritten.
            var lib = MaterialStore.Load();
            foreach (var e in _entries)
            {
                var m = MaterialStore.FindByNameType(lib, e.Name, e.Type);
                if (m == null)
                {
                    m = new MaterialDef { Name = e.Name, Type = e.Type, UnitWeight = e.UnitWeight };
                    lib.Add(m);
                }
                else if (m.UnitWeight != e.UnitWeight)
                {
                    m.UnitWeight = e.UnitWeight;
                }
                e.MaterialId = m.EffectiveId;
            }
            // The links are recomputed after saving, against the same lib that was just saved.
            var save = MaterialStore.Save(lib, false);

            // Entries keep an id only when a library material with the same name and
            // type has the same unit weight.
            foreach (var e in _entries)
            {
                // Layers whose weight no longer equals the library value lose their id instead of
                // pointing at a material with a different weight.
                var m = MaterialStore.FindByNameType(lib, e.Name, e.Type);
                e.MaterialId = m != null && Math.Abs(m.UnitWeight - e.UnitWeight) <= 1e-9
                    ? m.EffectiveId : null;
            }
            // Keeps later FindById and FindByNameType lookups in step with what was just saved.
            _library = lib;
            // A failed save must not add the entries to the project's preset selection.
            if (save == null || !save.Failed)
                MaterialStore.AddToProjectSelection(_entries.Select(e => e.MaterialId));
        }
    }
}
