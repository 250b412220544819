/*
 * Shows weight points in a modal dialog as a two-level tree, with category nodes holding item
 * nodes whose Tag is the WeightInfo ID. The constructor lays out the controls and builds the tree
 * once, and every edit of the filter box rebuilds the whole tree from _items. OK is enabled only
 * while an item node is selected. OK, Enter or a double-click all go through TryAccept, which
 * records the ID and node text and closes with DialogResult.OK. With a positive yacht ID, a create
 * button adds an item interactively, reloads _items, clears the filter and selects the new node.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TorriTra;
using TorriTra.DataAccessLayer;

namespace BrareLin.View.Forms
{
    /// <summary>
    /// Picker listing weight points grouped by category. Categories are displayed in their
    /// saved Sort Order and can be filtered by item or category name.
    /// </summary>
    public class FormWeightPointPicker : Form
    {
        private readonly TextBox _txtFilter;
        private readonly TreeView _tree;
        private readonly Button _btnOk;
        private readonly Button _btnCancel;
        private Button _btnCreate;
        /// <summary>
        /// Holds the caller's list by reference, so the in-place refresh in CreateWeightItem also
        /// changes that list.
        /// </summary>
        private readonly List<WeightInfo> _items;
        /// <summary>
        /// Keys are looked up through repoCategory.NormalizeKey, so they must be in that normalized
        /// form; a caller-supplied dictionary keeps its own comparer.
        /// </summary>
        private readonly Dictionary<string, int> _categoryOrder; // trimmed name → Sort Order
        private readonly int _yachtId;

        /// <summary>WeightInfo.ID of the chosen point, or null if cancelled.</summary>
        public int? SelectedWeightInfoId { get; private set; }

        /// <summary>Display text of the chosen point, or null if cancelled.</summary>
        public string SelectedItemName { get; private set; }

        /// <param name="yachtId">Current yacht — enables the "+ Create Weight Item" button.
        /// Pass &lt;= 0 to hide it.</param>
        public FormWeightPointPicker(List<WeightInfo> items,
                                     Dictionary<string, int> categoryOrder = null,
                                     int yachtId = -1)
        {
            _items         = items ?? new List<WeightInfo>();
            _categoryOrder = categoryOrder ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _yachtId       = yachtId;

            Text             = "Select Weight Point — Valvivel Stability";
            Width            = 460;
            Height           = 620;
            StartPosition    = FormStartPosition.CenterScreen;
            MinimizeBox      = false;
            ShowInTaskbar    = false;
            // Any failure to load the icon is ignored so the dialog still opens.
            try { Icon = BrareLin.Properties.Resources.Logo5_icon; } catch { }

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 46 };
            var buttons = new FlowLayoutPanel
            {
                Dock          = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                Padding       = new Padding(0, 8, 10, 0)
            };
            // Starts disabled until UpdateOkState sees an item node selected.
            _btnOk     = new Button { Text = "OK",     Width = 90, Height = 30, Enabled = false };
            // Cancel closes through DialogResult alone, leaving both selection properties null.
            _btnCancel = new Button { Text = "Cancel", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
            _btnOk.Click += (_, __) => TryAccept();
            // The right-to-left flow places the first-added Cancel at the far right, with OK to
            // its left.
            buttons.Controls.Add(_btnCancel);
            buttons.Controls.Add(_btnOk);
            bottom.Controls.Add(buttons);

            // Left side of the bar — only meaningful when there's a yacht to own the new row.
            if (_yachtId > 0)
            {
                var leftButtons = new FlowLayoutPanel
                {
                    Dock          = DockStyle.Left,
                    FlowDirection = FlowDirection.LeftToRight,
                    AutoSize      = true,
                    Padding       = new Padding(10, 8, 0, 0)
                };
                _btnCreate = new Button { Text = "+ Create Weight Item…", AutoSize = true, Height = 30 };
                _btnCreate.Click += (_, __) => CreateWeightItem();
                leftButtons.Controls.Add(_btnCreate);
                bottom.Controls.Add(leftButtons);
            }

            var filterPanel = new Panel { Dock = DockStyle.Top, Height = 38 };
            var lbl = new Label { Text = "Filter:", AutoSize = true, Left = 10, Top = 11 };
            _txtFilter = new TextBox
            {
                Left   = 56,
                Top    = 8,
                Width  = 372,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _txtFilter.TextChanged += (_, __) => BuildTree(_txtFilter.Text);
            filterPanel.Controls.Add(lbl);
            filterPanel.Controls.Add(_txtFilter);

            _tree = new TreeView
            {
                Dock          = DockStyle.Fill,
                HideSelection = false,
                FullRowSelect = true,
                ShowLines     = true
            };
            _tree.AfterSelect         += (_, __) => UpdateOkState();
            _tree.NodeMouseDoubleClick += (_, __) => TryAccept();

            // Docking is laid out from the last-added control, so the bottom bar and filter panel
            // claim their edges first and the tree fills the remaining space.
            Controls.Add(_tree);
            Controls.Add(filterPanel);
            Controls.Add(bottom);
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;

            BuildTree(null);
        }

        // ---------- Tree ----------

        /// <summary>
        /// Level 0 = category (in Sort Order), level 1 = individual weight point.
        /// </summary>
        private void BuildTree(string filter)
        {
            // A null or whitespace-only filter shows every item.
            string f = (filter ?? "").Trim();
            _tree.BeginUpdate();
            _tree.Nodes.Clear();

            // Matches case-insensitive substrings of item or category, so "deck" matches category
            // "Upper Deck".
            IEnumerable<WeightInfo> filtered = _items.Where(w =>
                string.IsNullOrEmpty(f)
                || (w.Item ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                || (w.Category ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0);

            // Blank categories gather under "(Uncategorized)". Trimming merges " Hull" with
            // "Hull", but grouping is case-sensitive. With orders {Hull:1, Deck:2}, the groups
            // Deck, Misc and Hull sort as Hull, Deck, Misc, because unlisted names go last and are
            // ordered alphabetically among themselves.
            var groups = filtered
                .GroupBy(w => string.IsNullOrWhiteSpace(w.Category) ? "(Uncategorized)" : w.Category.Trim())
                .OrderBy(g => CategoryOrderOf(g.Key))
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

            foreach (var group in groups)
            {
                // The count is of items remaining after filtering.
                var catNode = new TreeNode($"{group.Key}  ({group.Count()})");
                foreach (var w in group.OrderBy(x => x.Item, StringComparer.OrdinalIgnoreCase))
                {
                    string label   = string.IsNullOrWhiteSpace(w.Item) ? "(no name)" : w.Item.Trim();
                    // Weight is divided by 1000 and shown with one decimal in the invariant
                    // culture, e.g. 12345 becomes "12.3".
                    string weightT = (w.Weight / 1000.0).ToString("F1",
                        System.Globalization.CultureInfo.InvariantCulture);
                    // Only item nodes get an int Tag, which is how IsItemNode tells them from
                    // category nodes.
                    catNode.Nodes.Add(new TreeNode($"{label}  —  {weightT}T") { Tag = w.ID });
                }
                _tree.Nodes.Add(catNode);
            }

            // Without a filter the categories stay collapsed.
            if (!string.IsNullOrEmpty(f)) _tree.ExpandAll();
            _tree.EndUpdate();
            // Clearing the nodes drops the selection, so the OK state must be re-evaluated.
            UpdateOkState();
        }

        private int CategoryOrderOf(string categoryName)
        {
            string k = repoCategory.NormalizeKey(categoryName);
            // An empty key or an unknown category yields int.MaxValue, placing it after all
            // ordered categories.
            return (k.Length > 0 && _categoryOrder.TryGetValue(k, out int order))
                ? order
                : int.MaxValue;
        }

        private static bool IsItemNode(TreeNode n) => n != null && n.Tag is int;

        private void UpdateOkState()
        {
            _btnOk.Enabled = IsItemNode(_tree.SelectedNode);
        }

        private void TryAccept()
        {
            var node = _tree.SelectedNode;
            // Category nodes carry no Tag, so a double-click or Enter on them does nothing.
            if (!(node?.Tag is int id)) return;
            SelectedWeightInfoId = id;
            // This is the full label including the weight suffix, e.g. "Anchor  —  1.2T", not the
            // bare item name.
            SelectedItemName     = node.Text;
            DialogResult         = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Inline "+ Create Weight Item" — opens <c>csWeightPointDot</c> for the current yacht,
        /// then re-reads the list, refreshes the tree and selects the new row.
        /// </summary>
        private void CreateWeightItem()
        {
            int? newId = Logic.Weight.csWeightPointDot.CreateInteractive(_yachtId, false);
            // A null or non-positive ID means nothing was created.
            if (!newId.HasValue || newId.Value <= 0) return;

            try
            {
                var fresh = repoWeightInfo.GetWeightInfoByYachtId(_yachtId);
                _items.Clear();
                _items.AddRange(fresh);
            }
            catch { /* leave _items as-is; the new row won't show until the dialog re-opens */ }

            // Clearing a non-empty filter already triggers a rebuild through TextChanged; the
            // explicit BuildTree covers a filter that was already empty.
            _txtFilter.Text = "";
            BuildTree(null);
            // The filter was cleared so the new row is visible; if the reload failed, no node
            // matches and the selection is left unchanged.
            SelectItemById(newId.Value);
            _tree.Focus();
        }

        /// <summary>Walks the tree and selects (and scrolls to) the node carrying this WeightInfo.ID.</summary>
        private void SelectItemById(int id)
        {
            foreach (TreeNode parent in _tree.Nodes)
            {
                foreach (TreeNode child in parent.Nodes)
                {
                    if (child.Tag is int tag && tag == id)
                    {
                        // Categories are collapsed when there is no filter, so the parent must be
                        // opened to reveal the child.
                        parent.Expand();
                        _tree.SelectedNode = child;
                        child.EnsureVisible();
                        UpdateOkState();
                        return;
                    }
                }
            }
        }
    }
}
