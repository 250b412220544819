/*
 * Gathers and validates the fields for a new weight item and hands them back through read-only
 * properties. Categories are loaded once for the company. Choosing a category reloads its
 * subcategories into a second dropdown whose first entry is "(none)", so subcategory indexes are
 * shifted by one when read back. Confirm checks the fields top to bottom, then warns about the
 * first invalid one and focuses it. Only when all checks pass does it copy the values into the
 * properties and close with true; Cancel closes with false and leaves them unset.
 */
using BrareLin.Logic.Extensions;
using TorriTra;
using TorriTra.DataAccessLayer;
using System;
using System.Collections.Generic;
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;

namespace BrareLin.View.EtoDialogs
{
    /// <summary>
    /// Collects the data for a new weight item of the current project: name, category,
    /// optional subcategory, unit weight, margin and centre of gravity.
    /// </summary>
    public class CreateWeightItemDialog : Dialog<bool>
    {
        /// <summary>
        /// Categories in the order returned; the category dropdown index maps directly into this
        /// list.
        /// </summary>
        private readonly List<Category> _categories;
        /// <summary>
        /// Subcategories of the current category, in step with the dropdown entries after "(none)";
        /// it starts empty so Confirm's bounds check holds before any reload.
        /// </summary>
        private List<SubCategoryRow> _subCategories = new List<SubCategoryRow>();

        private readonly TextBox _tbItem;
        private readonly DropDown _cbCategory;
        private readonly DropDown _cbSubCategory;
        private readonly Label _lblSubCategory;
        private readonly TextBox _tbWeight;
        private readonly TextBox _tbMargin;
        private readonly TextBox _tbLcg;
        private readonly TextBox _tbTcg;
        private readonly TextBox _tbVcg;

        /// <summary>
        /// These properties are set only by a successful Confirm; after Cancel they keep their
        /// defaults (null or 0).
        /// </summary>
        public string ItemName { get; private set; }
        public string SelectedCategoryName { get; private set; }
        public int SelectedCategoryId { get; private set; }
        /// <summary>
        /// Null when "(none)" is chosen, which includes every category without subcategories.
        /// </summary>
        public int? SelectedSubCategoryId { get; private set; }
        public double WeightKg { get; private set; }
        public double MarginPercent { get; private set; }
        public double Lcg { get; private set; }
        public double Tcg { get; private set; }
        public double Vcg { get; private set; }

        public CreateWeightItemDialog(string projectName)
        {
            Title = "Create Weight Item";
            Padding = new Padding(12);
            Resizable = false;
            MinimumSize = new Size(400, 0);

            var lblContext = new Label
            {
                Text = string.Format(CultureInfo.InvariantCulture, "A new weight item will be added to project \"{0}\".", projectName ?? ""),
                Wrap = WrapMode.Word
            };
            var lblHint = new Label
            {
                Text = "Quantity comes from the linked geometry: the item starts as 1 pc, and matching it with Rhino objects " +
                       "sets the quantity to the number of linked objects (total weight = unit weight × quantity).",
                Wrap = WrapMode.Word,
                TextColor = SystemColors.DisabledText
            };

            _categories = repoCategory.GetCategoriesForCompany();
            _tbItem = new TextBox();
            _cbCategory = new DropDown();
            _cbSubCategory = new DropDown();
            _lblSubCategory = new Label { Text = "Subcategory:", VerticalAlignment = VerticalAlignment.Top };
            _tbWeight = new TextBox();
            // Margin and the centre-of-gravity fields default to 0, while unit weight starts empty
            // and fails validation until it is filled.
            _tbMargin = new TextBox { Text = "0" };
            _tbLcg = new TextBox { Text = "0" };
            _tbTcg = new TextBox { Text = "0" };
            _tbVcg = new TextBox { Text = "0" };

            foreach (Category c in _categories) {
                _cbCategory.Items.Add(c.Name);
            }
            // Attaching the handler before selecting the first category lets that selection fill
            // the subcategory list.
            _cbCategory.SelectedIndexChanged += delegate { ReloadSubCategories(); };
            if (_categories.Count > 0) {
                _cbCategory.SelectedIndex = 0;
            } else {
                // With no categories nothing is selected, so the reload runs directly, leaving
                // only "(none)" and hiding the subcategory row.
                ReloadSubCategories();
            }

            var btnCreate = new Button { Text = "Create" };
            btnCreate.Click += delegate { Confirm(); };
            var btnCancel = new Button { Text = "Cancel" };
            btnCancel.Click += delegate { Close(false); };

            DefaultButton = btnCreate;
            AbortButton = btnCancel;

            Content = new TableLayout
            {
                Spacing = new Size(8, 10),
                Rows =
                {
                    lblContext,
                    new TableLayout
                    {
                        Spacing = new Size(8, 8),
                        Rows =
                        {
                            Row("Item name:", _tbItem),
                            Row("Category:", _cbCategory),
                            new TableRow(
                                new TableCell(_lblSubCategory),
                                new TableCell(_cbSubCategory, true)),
                            Row("Unit weight (kg):", _tbWeight),
                            Row("Margin (%):", _tbMargin),
                            Row("LCG (m):", _tbLcg),
                            Row("TCG (m):", _tbTcg),
                            Row("VCG (m):", _tbVcg)
                        }
                    },
                    lblHint,
                    new TableLayout
                    {
                        Spacing = new Size(8, 0),
                        Rows = { new TableRow(null, btnCreate, btnCancel) }
                    }
                }
            };
        }

        /// <summary>
        /// Pairs a top-aligned label with a control cell that scales to take the spare width.
        /// </summary>
        private static TableRow Row(string label, Control control)
        {
            return new TableRow(
                new TableCell(new Label { Text = label, VerticalAlignment = VerticalAlignment.Top }),
                new TableCell(control, true));
        }

        private void ReloadSubCategories()
        {
            // Clears the list and re-adds "(none)" on each call, so entry 0 always means no
            // subcategory and entry i+1 is _subCategories[i].
            _cbSubCategory.Items.Clear();
            _cbSubCategory.Items.Add("(none)");

            int catIdx = _cbCategory.SelectedIndex;
            // An out-of-range category index yields an empty list without calling the repository.
            _subCategories = (catIdx >= 0 && catIdx < _categories.Count)
                ? repoSubCategory.GetByMainCategory(_categories[catIdx].ID)
                : new List<SubCategoryRow>();

            foreach (SubCategoryRow sc in _subCategories) {
                _cbSubCategory.Items.Add(sc.Name);
            }
            // Resets to "(none)" on every category change, so a subcategory of the previous
            // category cannot stay selected.
            _cbSubCategory.SelectedIndex = 0;

            // The row is hidden when there are no subcategories, but index 0 still holds "(none)",
            // so Confirm reads a null subcategory.
            bool hasSub = _subCategories.Count > 0;
            _lblSubCategory.Visible = hasSub;
            _cbSubCategory.Visible = hasSub;
        }

        private void Warn(string message)
        {
            MessageBox.Show(this, message, "Create Weight Item", MessageBoxType.Warning);
        }

        private void Confirm()
        {
            // The name is trimmed, so input made only of spaces counts as empty.
            string name = (_tbItem.Text ?? "").Trim();
            if (name.Length == 0) {
                Warn("Please enter an item name.");
                _tbItem.Focus();
                return;
            }

            int catIdx = _cbCategory.SelectedIndex;
            // Gives one message for a company without any categories and another for a missing
            // selection.
            if (catIdx < 0 || catIdx >= _categories.Count) {
                Warn(_categories.Count == 0
                    ? "No categories found for this company.\nCreate a category in ValvivelWeight first."
                    : "Please select a category.");
                return;
            }

            double weight;
            // Unit weight must be above 0, while the margin below may be 0.
            if (!_tbWeight.Text.TryToNumber(out weight) || weight <= 0) {
                Warn("Please enter a valid unit weight in kg (greater than 0).");
                _tbWeight.Focus();
                return;
            }

            double margin;
            // Margin is a percentage and may be 0 but not negative.
            if (!_tbMargin.Text.TryToNumber(out margin) || margin < 0) {
                Warn("Please enter a valid margin percentage (0 or more).");
                _tbMargin.Focus();
                return;
            }

            double lcg;
            // Centre-of-gravity coordinates accept any parsed number, including 0 and negatives.
            if (!_tbLcg.Text.TryToNumber(out lcg)) {
                Warn("Please enter a valid LCG (m).");
                _tbLcg.Focus();
                return;
            }
            double tcg;
            if (!_tbTcg.Text.TryToNumber(out tcg)) {
                Warn("Please enter a valid TCG (m).");
                _tbTcg.Focus();
                return;
            }
            double vcg;
            if (!_tbVcg.Text.TryToNumber(out vcg)) {
                Warn("Please enter a valid VCG (m).");
                _tbVcg.Focus();
                return;
            }

            // Reached only after every check passed; nothing is assigned before this point, so a
            // failed attempt leaves the properties untouched.
            ItemName = name;
            SelectedCategoryName = _categories[catIdx].Name;
            SelectedCategoryId = _categories[catIdx].ID;
            // Subtracts one for the "(none)" entry: index 0 gives -1 and so null, and index 2
            // gives _subCategories[1].
            int subIdx = _cbSubCategory.SelectedIndex - 1;
            SelectedSubCategoryId = (subIdx >= 0 && subIdx < _subCategories.Count) ? (int?)_subCategories[subIdx].ID : null;
            WeightKg = weight;
            MarginPercent = margin;
            Lcg = lcg;
            Tcg = tcg;
            Vcg = vcg;
            Close(true);
        }
    }
}
