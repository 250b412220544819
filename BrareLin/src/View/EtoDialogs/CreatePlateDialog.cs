/*
 * Builds an area-weight plate preset from a volume-weight material and a thickness in millimetres.
 * The constructor loads the material list once, sorted by name, and the dropdown index maps
 * straight into that list. TryGetValues turns the current selection and text into a material and a
 * positive thickness. Both the live preview and the OK handler use the same formula with 4-decimal
 * rounding. On OK the preset is created or updated in the full material store and saved, then
 * added to the project selection unless the save reported failure, and the dialog closes with
 * true.
 */
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Weight;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace BrareLin.View.EtoDialogs
{
    /// <summary>
    /// Composes a new plate preset out of a volume (kg/m3) material and a panel thickness:
    ///   total kg/m2 = material.UnitWeight (kg/m3) * thickness (mm) / 1000
    /// e.g. 7700 kg/m3 * 4 mm / 1000 = 30.8 kg/m2, preset named "PL4-Steel".
    /// The resulting preset is saved globally and added to the current project's selection.
    /// </summary>
    public class CreatePlateDialog : Dialog<bool>
    {
        private readonly DropDown _materialDrop;
        private readonly TextBox _thicknessBox;
        private readonly Label _resultLabel;

        /// <summary>
        /// Volume materials in name order; a dropdown index is an index into this list, so both
        /// must be filled from the same sequence.
        /// </summary>
        private readonly List<MaterialDef> _materials;

        /// <summary>Name of the plate preset created on OK (e.g. "PL4-Steel").</summary>
        public string PresetName { get; private set; }

        /// <summary>Area density of the new plate preset, kg/m2.</summary>
        public double KgPerM2 { get; private set; }

        /// <summary>Stable id of the material created/updated for the preset.</summary>
        public string PresetMaterialId { get; private set; }

        public CreatePlateDialog()
        {
            _materials = MaterialStore.LoadForProject(WeightType.Volume).OrderBy(m => m.Name).ToList();

            Title = "Create Plate";
            Padding = new Padding(12);
            MinimumSize = new Size(380, 0);

            _materialDrop = new DropDown();
            foreach (MaterialDef m in _materials) {
                _materialDrop.Items.Add(m.Name);
            }
            if (_materials.Count > 0) {
                _materialDrop.SelectedIndex = 0;
            }
            _materialDrop.SelectedIndexChanged += delegate { UpdateResult(); };

            // Defaults the thickness to 4 mm so the preview shows a result as soon as a material
            // exists.
            _thicknessBox = new TextBox { Text = "4" };
            _thicknessBox.TextChanged += delegate { UpdateResult(); };

            _resultLabel = new Label();
            // Fills the preview for the initial selection and default thickness, since both
            // handlers above are attached after those values are set and react only to later
            // changes.
            UpdateResult();

            var okBtn = new Button { Text = "OK" };
            okBtn.Click += delegate { OnOk(); };
            var cancelBtn = new Button { Text = "Cancel" };
            cancelBtn.Click += delegate { Close(false); };

            DefaultButton = okBtn;
            AbortButton = cancelBtn;

            Content = new TableLayout
            {
                Spacing = new Size(8, 8),
                Rows =
                {
                    new TableRow(new Label { Text = "Material:" }, _materialDrop),
                    new TableRow(new Label { Text = "Thickness [mm]:" }, _thicknessBox),
                    new TableRow(null, _resultLabel),
                    new TableRow(
                        null,
                        new TableLayout
                        {
                            Spacing = new Size(8, 0),
                            Rows = { new TableRow(null, okBtn, cancelBtn) }
                        })
                }
            };
        }

        private bool TryGetValues(out MaterialDef material, out double thickness)
        {
            material = null;
            thickness = 0;

            int idx = _materialDrop.SelectedIndex;
            // With an empty material list nothing is selected, so this check also covers a store
            // without volume materials.
            if (idx < 0 || idx >= _materials.Count) {
                return false;
            }
            material = _materials[idx];

            // Thickness must be strictly positive; zero, a negative value or unparsable text
            // leaves the preview at "-" and blocks OK.
            return (_thicknessBox.Text ?? "").TryToNumber(out thickness) && thickness > 0;
        }

        private void UpdateResult()
        {
            // Returns early while the label does not exist yet, so there is nothing to update.
            if (_resultLabel == null) {
                return;
            }
            if (TryGetValues(out var material, out double thickness)) {
                // Uses the same formula and rounding as OnOk, so the preview matches what gets
                // saved: 7700 kg/m3 and 4 mm give 7700 * 4 / 1000 = 30.8 kg/m2.
                double kgPerM2 = Math.Round(material.UnitWeight * thickness / 1000.0, 4);
                _resultLabel.Text = string.Format(
                    CultureInfo.InvariantCulture, "PL{0}-{1}  =  {2} kg/m2", thickness.ToString("0.#", CultureInfo.InvariantCulture), material.Name, kgPerM2);
            } else {
                _resultLabel.Text = "-";
            }
        }

        private void OnOk()
        {
            if (!TryGetValues(out MaterialDef material, out double thickness)) {
                MessageBox.Show(this, "Pick a material and enter a valid thickness.", "Create Plate", MessageBoxType.Warning);
                return;
            }

            KgPerM2 = Math.Round(material.UnitWeight * thickness / 1000.0, 4);
            // The "0.#" format keeps at most one decimal, so 4 gives "PL4-", 4.5 gives "PL4.5-"
            // and 4.04 also gives "PL4-"; thicknesses that print alike share one name, and a later
            // OK updates that existing preset.
            PresetName = "PL" + thickness.ToString("0.#", CultureInfo.InvariantCulture) + "-" + material.Name;

            // Save (or update) the preset globally and add it to the current project automatically.
            List<MaterialDef> all = MaterialStore.Load();
            // The lookup uses name and area type in the full store, not only this project's
            // materials, so an existing preset is reused instead of duplicated.
            MaterialDef existing = MaterialStore.FindByNameType(all, PresetName, WeightType.Area);
            if (existing == null) {
                existing = new MaterialDef { Name = PresetName, Type = WeightType.Area, UnitWeight = KgPerM2 };
                all.Add(existing);
            } else {
                // Only the unit weight is overwritten; the existing entry keeps its other fields.
                existing.UnitWeight = KgPerM2;
            }
            MaterialSaveResult saveResult = MaterialStore.Save(all, false);
            // The id is assigned whether or not the save succeeded; only the project selection
            // depends on the result, and a null result counts as success.
            PresetMaterialId = existing.EffectiveId;
            if (saveResult == null || !saveResult.Failed) {
                MaterialStore.AddToProjectSelection(new[] { PresetMaterialId });
            }

            // Closes with true even after a failed save, so callers always get the properties
            // filled.
            Close(true);
        }
    }
}
