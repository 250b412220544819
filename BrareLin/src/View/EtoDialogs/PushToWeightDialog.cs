/*
 * Shows a modal dialog that returns true only after the user confirms a category, and false on
 * Cancel. It fills one drop-down from the company's categories and refills the subcategory
 * drop-down whenever the category changes. On confirm it copies the chosen category name and ID,
 * and the optional subcategory ID, into public properties before closing. Both lists are indexed
 * in step with their drop-downs, except that subcategory items are shifted by one for a leading
 * "(none)" entry.
 */
using System.Collections.Generic;
using System.Globalization;
using Eto.Forms;

namespace BrareLin.View.EtoDialogs
{
    public class PushToWeightDialog : Dialog<bool>
    {
        /// <summary>
        /// Kept in the same order as _cbCategory items, so a drop-down index reads this list
        /// directly.
        /// </summary>
        private readonly List<TorriTra.Category> _categories;
        /// <summary>
        /// Replaced on every reload; entry i matches drop-down item i + 1 because item 0 is
        /// "(none)".
        /// </summary>
        private List<TorriTra.DataAccessLayer.SubCategoryRow> _subCategories = new List<TorriTra.DataAccessLayer.SubCategoryRow>();

        private readonly DropDown _cbCategory;
        private readonly DropDown _cbSubCategory;
        private readonly Label _lblSubCategory;

        public string SelectedCategoryName { get; private set; }
        public int SelectedCategoryId { get; private set; }
        /// <summary>
        /// Null when "(none)" is chosen or the category has no subcategories.
        /// </summary>
        public int? SelectedSubCategoryId { get; private set; }

        public PushToWeightDialog(int itemCount, double totalKg, string projectName)
        {
            Title = "Push to ValvivelWeight";
            Padding = new Eto.Drawing.Padding(12);
            Resizable = false;
            ClientSize = new Eto.Drawing.Size(400, 150);

            var lblInfo = new Label
            {
                Text = string.Format(CultureInfo.InvariantCulture,
                    "{0} item(s), total {1:0.00} kg will be added to project \"{2}\".", itemCount, totalKg, projectName ?? ""),
                Wrap = WrapMode.Word
            };

            _cbCategory = new DropDown();
            _cbSubCategory = new DropDown();
            _lblSubCategory = new Label { Text = "Subcategory:", VerticalAlignment = VerticalAlignment.Center };
            _categories = TorriTra.DataAccessLayer.repoCategory.GetCategoriesForCompany();
            foreach (var cat in _categories)
                _cbCategory.Items.Add(cat.Name);

            // Attached before the initial selection below, which relies on setting SelectedIndex
            // to fill the subcategory list.
            _cbCategory.SelectedIndexChanged += (s, e) => ReloadSubCategories();

            // With no categories nothing gets selected, so the reload is called directly; it
            // leaves only "(none)" and hides the subcategory row.
            if (_categories.Count > 0)
                _cbCategory.SelectedIndex = 0;
            else
                ReloadSubCategories();

            var btnPush = new Button { Text = "Push" };
            btnPush.Click += (s, e) => Confirm();

            var btnCancel = new Button { Text = "Cancel" };
            btnCancel.Click += (s, e) => Close(false);

            // Enter activates Push and Escape activates Cancel.
            DefaultButton = btnPush;
            AbortButton = btnCancel;

            Content = new TableLayout
            {
                Spacing = new Eto.Drawing.Size(8, 10),
                Rows =
                {
                    new TableRow(lblInfo),
                    new TableLayout
                    {
                        Spacing = new Eto.Drawing.Size(8, 8),
                        Rows =
                        {
                            new TableRow(
                                new TableCell(new Label { Text = "Category:", VerticalAlignment = VerticalAlignment.Center }),
                                new TableCell(_cbCategory, true)
                            ),
                            new TableRow(
                                new TableCell(_lblSubCategory),
                                new TableCell(_cbSubCategory, true)
                            )
                        }
                    },
                    new TableRow { ScaleHeight = true },
                    new TableLayout
                    {
                        Spacing = new Eto.Drawing.Size(8, 0),
                        Rows =
                        {
                            new TableRow(
                                null,
                                new TableCell(btnPush),
                                new TableCell(btnCancel)
                            )
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Rebuilds the subcategory drop-down for the current category, always putting "(none)"
        /// first.
        /// </summary>
        private void ReloadSubCategories()
        {
            _cbSubCategory.Items.Clear();
            _cbSubCategory.Items.Add("(none)");

            int idx = _cbCategory.SelectedIndex;
            // An out-of-range index, such as -1 when nothing is selected, yields an empty list
            // instead of a lookup.
            _subCategories = idx >= 0 && idx < _categories.Count
                ? TorriTra.DataAccessLayer.repoSubCategory.GetByMainCategory(_categories[idx].ID)
                : new List<TorriTra.DataAccessLayer.SubCategoryRow>();

            foreach (var sub in _subCategories)
                _cbSubCategory.Items.Add(sub.Name);

            // Resets the choice to "(none)", so a category change discards any earlier subcategory
            // pick.
            _cbSubCategory.SelectedIndex = 0;

            // Hides the label and drop-down when only "(none)" exists.
            bool has = _subCategories.Count > 0;
            _lblSubCategory.Visible = has;
            _cbSubCategory.Visible = has;
        }

        private void Confirm()
        {
            int ci = _cbCategory.SelectedIndex;
            // On failure the dialog stays open. The message tells apart an empty category list
            // from a missing selection.
            if (ci < 0 || ci >= _categories.Count)
            {
                MessageBox.Show(this,
                    _categories.Count == 0
                        ? "No categories found for this company.\nCreate a category in ValvivelWeight first."
                        : "Please select a category.",
                    "Push to ValvivelWeight",
                    MessageBoxType.Warning);
                return;
            }

            SelectedCategoryName = _categories[ci].Name;
            SelectedCategoryId = _categories[ci].ID;

            // Removes the "(none)" offset: item 2 gives si = 1, which is _subCategories[1]; item 0
            // gives -1, which is null.
            int si = _cbSubCategory.SelectedIndex - 1;
            SelectedSubCategoryId = (si >= 0 && si < _subCategories.Count)
                                    ? (int?)_subCategories[si].ID
                                    : null;

            // The only place the dialog closes with a true result.
            Close(true);
        }
    }
}
