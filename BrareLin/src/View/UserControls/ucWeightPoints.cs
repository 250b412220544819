/*
 * Keeps a Rhino side panel in step with the active project's weight data. It lists load cases,
 * draws weight records as tagged TextDots (one per item, or one per category at the weighted
 * centre) and links scene objects to those records. Moved dots or linked objects are written back
 * to the weight database between before and after revision snapshots. A second list shows
 * per-object weight definitions, measured for the current selection or as an unmeasured
 * whole-document inventory, under a TOTAL row. Dots are recognised only by their user strings
 * (WeightPoint, YachtID, PointMode, WeightInfoID, Category). An idle watcher compares database
 * stamps when Rhino regains focus; several actions record the new stamp afterwards so that watcher
 * does not refresh again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;
using BrareLin.Logic.Weight;
using BrareLin.View.Forms;
using TorriTra;
using TorriTra.DataAccessLayer;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrareLin.View.UserControls {
    /// <summary>
    /// The public members called from outside are RefreshProjectContext, PopulateDefinedWeights,
    /// HasUnsyncedMovedPoints, PerformSync and loadLvLoadCase. Everything else is driven by the
    /// panel's own controls, by Rhino selection events and by the idle watcher.
    /// </summary>
    public class ucWeightPoints : System.Windows.Forms.UserControl, IProjectAwareTab {

        // ---- auto refresh (foreground + ValvivelWeight change) ---------------

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Used with GetForegroundWindow: the window's owning process id is compared with this
        /// process, so any Rhino window counts as foreground, not only this panel.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// Read once when the type is first used; the process id does not change while Rhino runs.
        /// </summary>
        private static readonly uint _ownPid = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;

        /// <summary>
        /// Starts true, so the first idle ticks while Rhino already has focus are not taken as a
        /// return to Rhino. Only a false→true change triggers a check.
        /// </summary>
        private bool _wasForeground = true;
        /// <summary>
        /// MinValue lets the very first regained focus pass the two-second rate limit.
        /// </summary>
        private DateTime _lastAutoRefreshCheck = DateTime.MinValue;
        /// <summary>
        /// Last weight stamp seen for _lastStampYachtId. The idle watcher compares against it, and
        /// actions that write weight data overwrite it so their own change is not picked up as an
        /// outside change.
        /// </summary>
        private string _lastWeightStamp;
        /// <summary>
        /// -1 means no project recorded yet. The first stamp seen for a project is only stored and
        /// never triggers a refresh, so switching projects does not redraw by itself.
        /// </summary>
        private int _lastStampYachtId = -1;
        /// <summary>
        /// Same first-sight rule as _lastStampYachtId, but for the material library's company. A
        /// change of company only acknowledges the stamp and does not reapply.
        /// </summary>
        private int _lastMaterialCompanyId = -1;

        /// Dots hidden by "Isolate selected"; shown again by RestoreIsolatedDots.
        private readonly HashSet<Guid> _isolatedDots = new HashSet<Guid>();

        /// True while isolation is hiding/showing dots (keeps it from re-entering).
        private bool _isolating;

        /// The panel that receives the Rhino selection events (hooked once, statically).
        private static bool _selEventsHooked;
        /// <summary>
        /// The last instance that hooked the Defined Weights list. The static Rhino selection
        /// handlers notify only this panel; it is cleared on handle destruction only if it still
        /// points at that instance.
        /// </summary>
        private static ucWeightPoints _activeDefinedPanel;

        /// <summary>
        /// InitializeComponent must run first, because icon setup and button-pair layout read the
        /// designer controls. RhinoApp.Idle is a static event, so the handler is removed when the
        /// handle is destroyed; otherwise the disposed panel would keep receiving idle calls.
        /// </summary>
        public ucWeightPoints() {
            InitializeComponent();
            ApplyButtonIcons();
            WireResponsiveButtonRows();
            // Toggling Item/Category mode re-runs the button state. Sync, Link and Unlink are then
            // left enabled in both modes.
            rbItemBased.CheckedChanged += (s, e) => UpdateSyncButtonState();
            rbCategoryBased.CheckedChanged += (s, e) => UpdateSyncButtonState();
            UpdateSyncButtonState();
            RhinoApp.Idle += OnIdleAutoRefresh;
            HandleDestroyed += (s, e) => RhinoApp.Idle -= OnIdleAutoRefresh;
        }

        /// True when Rhino is the foregrounded application (any of its windows).
        private static bool IsAppForeground() {
            // GetForegroundWindow returns zero when no window is foreground, for example while
            // focus is changing. That case counts as not foreground.
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero) return false;
            uint pid;
            GetWindowThreadProcessId(fg, out pid);
            return pid == _ownPid;
        }

        ///<summary>Rhino.RhinoApp.Idle: on app re-activation (rate-limited to 1 check / 2 s),
        /// re-apply the Material Library when its stamp changed and refresh the weight points
        /// or their linked names when the weight stamp changed.</summary>
        private void OnIdleAutoRefresh(object sender, EventArgs e) {
            // Idle fires very often, so the cheap foreground test runs first. Database work is
            // reached only on a regained-focus transition.
            try {
                bool foreground = IsAppForeground();
                // Example: the user switches to another application (false), then back to Rhino
                // (true); that tick is the regain, and the ticks after it are not.
                bool regained = foreground && !_wasForeground;
                // Updated on every tick before any early return, so transitions are tracked even
                // while the rate limit blocks a check.
                _wasForeground = foreground;
                if (!regained) return;
                // A second regain within two seconds is dropped, not postponed. _wasForeground has
                // already moved to true, so that activation does not come back later.
                if ((DateTime.Now - _lastAutoRefreshCheck).TotalSeconds < 2) return;
                _lastAutoRefreshCheck = DateTime.Now;

                AutoRefreshOnActivate();
            }
            catch (Exception ex) {
                // Errors are logged and swallowed so a database or document failure does not
                // escape into Rhino's idle event. The next regained focus tries again.
                csLogger.log("Weight auto-refresh failed: " + ex.Message);
            }
        }

        /// <summary>Material library changed → re-apply it to the weight layers directly
        /// (no confirmation popup).</summary>
        private void AutoReapplyMaterials(RhinoDoc doc) {
            // Material reapplication only runs when the material store reads from the database.
            if (!MaterialStore.UseDatabase) return;

            string stamp;
            // A failed stamp read skips this activation quietly; the weight-stamp part of
            // AutoRefreshOnActivate still runs afterwards.
            try { stamp = repoWeightMaterial.GetStamp(); }
            catch { return; }
            if (string.IsNullOrEmpty(stamp)) return;

            // Never compare stamps across databases — switching yachts/tenants
            // must NOT rewrite geometry weight layers against another catalog.
            if (_lastMaterialCompanyId != csDbConfig.companyId) {
                _lastMaterialCompanyId = csDbConfig.companyId;
                MaterialStore.AcknowledgedStamp = stamp;
                return;
            }

            if (stamp == MaterialStore.AcknowledgedStamp) return;

            try {
                // Both caches are dropped before Load, so Load and later weight lookups read the
                // new library, not the copy cached before the stamp changed.
                MaterialStore.InvalidateCache();
                WeightData.InvalidateLibraryCache();
                var materials = MaterialStore.Load();          // empty DB → keep current names

                // The stamp is not acknowledged here, so an empty or missing library is checked
                // again on the next activation.
                if (materials == null || materials.Count == 0) return;

                // The reapply is one undo step. The finally block closes the undo record even if
                // Apply throws.
                uint undoId = doc.BeginUndoRecord("Material library update");
                csMaterialReapply.Result result;
                try { result = csMaterialReapply.Apply(doc, materials, null, false, false); }
                finally { doc.EndUndoRecord(undoId); }

                // The stamp is acknowledged only after Apply returned. If Apply throws, the catch
                // skips this line and the next activation tries again.
                MaterialStore.AcknowledgedStamp = stamp;

                if (result.LayersChanged > 0)
                    RhinoApp.WriteLine("[NHS] {0} weight layer(s) updated from the material library.",
                        result.LayersChanged);
            }
            catch (Exception ex) {
                csLogger.log("Material auto-reapply failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the material check first, whatever the project; the weight-stamp comparison below
        /// needs a selected project (yachtId &gt; 0).
        /// </summary>
        private void AutoRefreshOnActivate() {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            AutoReapplyMaterials(doc);

            if (csAppConfig.yachtId <= 0) return;

            string stamp = repoWeightInfo.GetWeightStamp(csAppConfig.yachtId);
            if (string.IsNullOrEmpty(stamp)) return;

            // First sight of this project: record its stamp and stop, so opening a project does
            // not count as a data change.
            if (_lastStampYachtId != csAppConfig.yachtId) {
                _lastStampYachtId = csAppConfig.yachtId;
                _lastWeightStamp = stamp;
                return;
            }

            // The stamp is stored before any redraw, so a failure below does not make the next
            // activation retry the same change.
            if (stamp == _lastWeightStamp) return;
            _lastWeightStamp = stamp;

            // With dots shown, RedrawCurrentYachtPoints runs with its defaults: it respects the
            // category filter and draws records that have no dot yet.
            if (AreWeightDotsShown(doc)) {
                // RedrawCurrentYachtPoints also syncs the dots' names with ValvivelWeight.
                RedrawCurrentYachtPoints();
                RhinoApp.WriteLine("[NHS] Weight points auto-refreshed (ValvivelWeight data changed).");
                return;
            }

            // Points are hidden — still push renamed weights to the object layers.
            List<WeightInfo> weightRecs = repoWeightInfo.GetWeightInfoByYachtId(csAppConfig.yachtId);
            int renamed = csWeightObjectLink.SyncNamesFromWeights(doc, csAppConfig.yachtId, weightRecs);
            if (renamed > 0) {
                doc.Views.Redraw();
                RhinoApp.WriteLine("[NHS] Weight name(s) auto-refreshed (ValvivelWeight data changed).");
            }
        }

        /// <summary>
        /// Each call passes a glyph code and a colour to csButtonIcons.Apply. Buttons that share an
        /// action look share a glyph, such as the three select buttons.
        /// </summary>
        private void ApplyButtonIcons() {
            csButtonIcons.Apply(btnShowPoints,   '\uE707', csButtonIcons.Green);
            csButtonIcons.Apply(btnHidePoints,   '\uE711', csButtonIcons.Red);

            // Reuse the refresh image of ucLoadCases — just drop the text.
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ucLoadCases));
            btnUpdatePoints.BackgroundImage =
                (System.Drawing.Image)resources.GetObject("btnRefresh.BackgroundImage");
            btnUpdatePoints.BackgroundImageLayout = ImageLayout.Center;
            // The text is cleared so it does not draw over the centred background image.
            btnUpdatePoints.Text = "";

            csButtonIcons.Apply(btnSyncWeights,            '\uE895', csButtonIcons.Blue);
            csButtonIcons.Apply(btnLinkObject,             '\uE71B', csButtonIcons.Neutral);
            csButtonIcons.Apply(btnCreateWeightItem,       '\uE710', csButtonIcons.Green);
            csButtonIcons.Apply(btnSelectUnlinked,         '\uE8B3', csButtonIcons.Neutral);
            csButtonIcons.Apply(btnUnlinkObject,           '\uE738', csButtonIcons.Red);
            csButtonIcons.Apply(btnUnlinkAll,              '\uE74D', csButtonIcons.Red);
            csButtonIcons.Apply(btnDefineWeight,           '\uE8EC', csButtonIcons.Green);
            csButtonIcons.Apply(btnMatchWeight,            '\uE8C8', csButtonIcons.Neutral);
            csButtonIcons.Apply(btnClearWeight,            '\uE74D', csButtonIcons.Red);
            csButtonIcons.Apply(btnSelectUnassigned,       '\uE8B3', csButtonIcons.Neutral);
            csButtonIcons.Apply(btnCalculateWeight,        '\uE8EF', csButtonIcons.Blue);
            csButtonIcons.Apply(btnWeightMaterials,        '\uE8F1', csButtonIcons.Purple);
            csButtonIcons.Apply(btnBeamProfiles,           '\uE90F', csButtonIcons.Purple);
            csButtonIcons.Apply(btnCreatePlate,            '\uE7C3', csButtonIcons.Purple);
            csButtonIcons.Apply(btnPreviewBeams,           '\uE890', csButtonIcons.Blue);
            csButtonIcons.Apply(btnBakeBeams,              '\uE74E', csButtonIcons.Orange);
            csButtonIcons.Apply(btnClearBeamPreview,       '\uE894', csButtonIcons.Red);
            csButtonIcons.Apply(btnShowGeomPoints,         '\uE707', csButtonIcons.Green);
            csButtonIcons.Apply(btnHideGeomPoints,         '\uE711', csButtonIcons.Red);
            csButtonIcons.Apply(btnSelectAllUnassigned,    '\uE8B3', csButtonIcons.Orange);
        }

        /// <summary>
        /// btnSyncWeights and btnCalculateWeight are anchored left and right in the designer, so
        /// they stretch with the panel. Their SizeChanged then re-splits the half-width buttons
        /// below them. The two direct calls size the pairs once at startup.
        /// </summary>
        private void WireResponsiveButtonRows() {
            btnSyncWeights.SizeChanged += (s, e) => LayoutWeightPointRows();
            btnCalculateWeight.SizeChanged += (s, e) => LayoutGeometryRows();
            LayoutWeightPointRows();
            LayoutGeometryRows();
        }

        private void LayoutWeightPointRows() {
            LayoutButtonPair(btnSyncWeights, btnShowPoints, btnHidePoints);
            LayoutButtonPair(btnSyncWeights, btnUnlinkObject, btnUnlinkAll);
        }

        private void LayoutGeometryRows() {
            LayoutButtonPair(btnCalculateWeight, btnDefineWeight, btnMatchWeight);
            LayoutButtonPair(btnCalculateWeight, btnClearWeight, btnSelectUnassigned);
            LayoutButtonPair(btnCalculateWeight, btnWeightMaterials, btnBeamProfiles);
            LayoutButtonPair(btnCalculateWeight, btnCreatePlate, btnPreviewBeams);
            LayoutButtonPair(btnCalculateWeight, btnBakeBeams, btnClearBeamPreview);
            LayoutButtonPair(btnCalculateWeight, btnShowGeomPoints, btnHideGeomPoints);
        }

        private const int PairGutter = 5;

        /// <summary>
        /// Splits the reference button's span into two halves with a 5-pixel gutter. Example:
        /// reference 6..285 (279 px) gives halves of (279−5)/2 = 137: left at 6, width 137; right
        /// at 148, width 137. With an odd remainder the right button gets the extra pixel.
        /// </summary>
        private static void LayoutButtonPair(Control reference, Control left, Control right) {
            int left0 = reference.Left;
            int right0 = reference.Right;
            int total = right0 - left0;
            // A span of 7 px or less (for example before layout) leaves both buttons as they are
            // instead of giving them zero or negative widths.
            if (total <= PairGutter + 2) return;

            int halfWidth = (total - PairGutter) / 2;
            left.Left = left0;
            left.Width = halfWidth;
            right.Left = left0 + halfWidth + PairGutter;
            right.Width = right0 - right.Left;
        }

        // Sync/Link/Unlink stay usable in both point modes.
        private void UpdateSyncButtonState() {
            btnSyncWeights.Enabled = true;
            btnLinkObject.Enabled = true;
            btnUnlinkObject.Enabled = true;
            btnUnlinkAll.Enabled = true;
        }
        /// <summary>
        /// Rebuilds the load-case list from the database for the current project. The first column
        /// holds the ID; the designer gives that column zero width. Missing arms are shown as 0.
        /// </summary>
        public void loadLvLoadCase() {
            lvLoadCase.Items.Clear();
            foreach (LoadCase lc in repoYacht.getLoadCasesByYachtId(csAppConfig.yachtId)) {
                var item = new ListViewItem(lc.ID.ToString());

                item.SubItems.Add(lc.Name);
                item.SubItems.Add(csLoadCaseUnits.DisplacementTonnes(lc).ToStr(2));
                item.SubItems.Add((lc.Longitudinal_Arm ?? 0).ToStr(2));
                item.SubItems.Add((lc.Transversal_Arm ?? 0).ToStr(2));
                item.SubItems.Add((lc.Vertical_Arm ?? 0).ToStr(2));
                lvLoadCase.Items.Add(item);
            }
        }

        /// <summary>
        /// -1 is the only value treated as "no project". lblProjectName gets "Not Selected" here,
        /// overwriting the name RefreshProjectContext set just before.
        /// </summary>
        private void setVisibilitiesAndEnables() {
            if (csAppConfig.yachtId == -1) {
                lvLoadCase.Enabled = false;
                groupBox1.Enabled = false;
                lblProjectName.Text = "Not Selected";
            } else {
                lvLoadCase.Enabled = true;
                groupBox1.Enabled = true;
            }
        }

        // ---- weight-point category filter (dropdown) ------------------------

        private const string AllCategoriesLabel = "<All>";
        /// <summary>
        /// Set while PopulatePointCategoryFilter rebuilds the items. Without it, changing the
        /// selected index during the rebuild would run the handler that deletes every weight dot.
        /// </summary>
        private bool _suppressCategoryFilterEvent;

        /// <summary>Current category filter: null means "<All>".</summary>
        private string SelectedPointCategory {
            // Missing control, empty selection and the "<All>" entry all map to null, which every
            // filter method here reads as "no filter".
            get {
                if (cbPointCategory == null) return null;
                var selected = cbPointCategory.SelectedItem as string;
                if (string.IsNullOrEmpty(selected) || selected == AllCategoriesLabel) return null;
                return selected;
            }
        }

        /// <summary>
        /// Fills the dropdown from the DISTINCT categories of the active project's
        /// WeightInfo records. Keeps the current selection when that category still
        /// exists; otherwise resets to "<All>".
        /// </summary>
        private void PopulatePointCategoryFilter() {
            if (cbPointCategory == null) return;

            // Read before the items are cleared, because clearing resets the selection.
            string previous = SelectedPointCategory;

            var categories = new List<string>();
            if (csAppConfig.yachtId > 0) {
                try {
                    // Categories are trimmed, blanks are dropped and case-insensitive duplicates
                    // collapse to the first spelling. Example: "Deck", "deck " and "" give one
                    // entry, "Deck", sorted with the others.
                    categories = repoWeightInfo.GetWeightInfoByYachtId(csAppConfig.yachtId)
                        .Select(w => (w.Category ?? "").Trim())
                        .Where(c => c.Length > 0)
                        .Distinct(StringComparer.CurrentCultureIgnoreCase)
                        .OrderBy(c => c, StringComparer.CurrentCulture)
                        .ToList();
                }
                catch (Exception ex) {
                    // On failure the list stays empty, so the dropdown offers only "<All>".
                    csLogger.log("Weight point category filter could not be loaded: " + ex.Message);
                }
            }

            _suppressCategoryFilterEvent = true;
            try {
                cbPointCategory.BeginUpdate();
                cbPointCategory.Items.Clear();
                cbPointCategory.Items.Add(AllCategoriesLabel);
                foreach (var category in categories)
                    cbPointCategory.Items.Add(category);

                // Index 0 is "<All>". The search starts at 1 and compares case-insensitively, so a
                // previous "deck" reselects "Deck".
                int target = 0;
                if (previous != null) {
                    for (int i = 1; i < cbPointCategory.Items.Count; i++) {
                        if (string.Equals((string)cbPointCategory.Items[i], previous,
                                StringComparison.CurrentCultureIgnoreCase)) {
                            target = i;
                            break;
                        }
                    }
                }
                cbPointCategory.SelectedIndex = target;

                // The message appears only when a filter was active and its category is gone.
                // Events are suppressed, so this reset to "<All>" does not clear the drawn dots.
                if (previous != null && target == 0)
                    RhinoApp.WriteLine(
                        "[NHS] Weight point filter reset to all categories — \"{0}\" no longer exists in this project.",
                        previous);

                cbPointCategory.EndUpdate();
            }
            finally {
                _suppressCategoryFilterEvent = false;
            }
        }

        /// <summary>
        /// Narrows WeightInfo records to the selected filter category (case-insensitive).
        /// </summary>
        private List<WeightInfo> FilterRecordsByCategory(List<WeightInfo> recs) {
            // Null filter or null list returns the same list unchanged. Otherwise a new list holds
            // records whose trimmed category equals the filter, ignoring case.
            string cat = SelectedPointCategory;
            if (cat == null || recs == null) return recs;   // <All>: no change

            return recs.Where(r => string.Equals((r.Category ?? "").Trim(), cat,
                StringComparison.CurrentCultureIgnoreCase)).ToList();
        }

        /// <summary>
        /// True when the dot belongs to the selected filter category, judged by the
        /// category stamped into the dot's user-string.
        /// </summary>
        private static bool DotInCategoryFilter(RhinoObject o, string cat) {
            // A null filter accepts every dot. A dot with no Category user string compares as ""
            // and so never matches a named filter.
            if (cat == null) return true;
            string stamped = (o.Attributes.GetUserString("Category") ?? "").Trim();
            return string.Equals(stamped, cat, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Restamps already-drawn Item dots whose Category user-string differs from
        /// the CURRENT weight record category, so the filter still finds a dot whose
        /// record moved to another category. No geometry changes.
        /// </summary>
        private static int SyncDotCategories(RhinoDoc doc, List<WeightInfo> allRecs) {
            // Returns how many dots were restamped; 0 for no document, no records, no Item dots or
            // nothing to change.
            if (doc == null || allRecs == null || allRecs.Count == 0) return 0;
            string yacht = csAppConfig.yachtId.ToString();

            // Current category per record id, for this yacht.
            var recById = new Dictionary<int, WeightInfo>();
            // Indexed by record id; a duplicate id keeps the last record.
            foreach (var w in allRecs) recById[w.ID] = w;

            var itemDots = csWeightObjectLink.AllObjects(doc)
                .Where(o => o.ObjectType == ObjectType.TextDot
                            && o.Attributes.GetUserString("WeightPoint") == "1"
                            && o.Attributes.GetUserString("YachtID") == yacht
                            && o.Attributes.GetUserString("PointMode") == "Item")
                .ToList();
            if (itemDots.Count == 0) return 0;

            var toRestamp = new List<KeyValuePair<RhinoObject, string>>();
            foreach (var dot in itemDots) {
                // Dots whose WeightInfoID does not parse, or whose record is not in allRecs, are
                // left alone.
                if (!int.TryParse(dot.Attributes.GetUserString("WeightInfoID"),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                    continue;
                WeightInfo rec;
                if (!recById.TryGetValue(id, out rec)) continue;
                string newCat = (rec.Category ?? "").Trim();
                // A record with a blank category does not clear the dot's stamp; the old category
                // stays.
                if (newCat.Length == 0) continue;
                string cur = (dot.Attributes.GetUserString("Category") ?? "").Trim();
                // Ordinal comparison, so a change of case alone is restamped. Example: dot "deck",
                // record "Deck" → restamped to "Deck".
                if (!string.Equals(cur, newCat, StringComparison.Ordinal))
                    toRestamp.Add(new KeyValuePair<RhinoObject, string>(dot, newCat));
            }
            if (toRestamp.Count == 0) return 0;

            int done = 0;
            // All restamps form one undo step. The attributes are duplicated and set as a new
            // copy, and only successful ModifyAttributes calls are counted.
            uint undo = doc.BeginUndoRecord("NHS weight point categories");
            try {
                foreach (var pair in toRestamp) {
                    var attr = pair.Key.Attributes.Duplicate();
                    attr.SetUserString("Category", pair.Value);
                    if (doc.Objects.ModifyAttributes(pair.Key, attr, true)) done++;
                }
            }
            finally { doc.EndUndoRecord(undo); }
            return done;
        }

        /// <summary>
        /// Drops records that are ALREADY drawn so Show Points only fills in what
        /// is still missing instead of stacking a second dot on top of an unchanged point.
        ///
        /// When <paramref name="categoryBased"/> is false: a record is skipped when
        /// an Item dot of that weight record id is already in the document.
        ///
        /// When <paramref name="categoryBased"/> is true: match on CATEGORY, not id,
        /// because a category dot is one aggregate for many records.
        /// </summary>
        private static List<WeightInfo> DropAlreadyDrawn(RhinoDoc doc, List<WeightInfo> recs,
                bool categoryBased) {
            // Returns the same list when there are no records or no dots for this project.
            if (doc == null || recs == null || recs.Count == 0) return recs;
            string yacht = csAppConfig.yachtId.ToString();

            var existing = csWeightObjectLink.AllObjects(doc).Where(o =>
                    o.ObjectType == ObjectType.TextDot
                    && o.Attributes.GetUserString("WeightPoint") == "1"
                    && o.Attributes.GetUserString("YachtID") == yacht)
                .ToList();
            if (existing.Count == 0) return recs;

            // In Category mode only Category dots count, and every record of a drawn category is
            // dropped. DrawCategoryBased then has no group for that category. Item dots are
            // ignored here, so a category still gets a dot even when its items are drawn.
            if (categoryBased) {
                var drawnCats = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                foreach (var o in existing) {
                    var a = o.Attributes;
                    if (a.GetUserString("PointMode") != "Category") continue;
                    drawnCats.Add((a.GetUserString("Category") ?? "").Trim());
                }
                if (drawnCats.Count == 0) return recs;
                return recs.Where(r => !drawnCats.Contains((r.Category ?? "").Trim())).ToList();
            }

            // In Item mode only Item dots with a parsable WeightInfoID count; Category dots do not
            // stop an item from being drawn.
            var drawnIds = new HashSet<int>();
            foreach (var o in existing) {
                var a = o.Attributes;
                if (a.GetUserString("PointMode") != "Item") continue;
                if (int.TryParse(a.GetUserString("WeightInfoID"),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                    drawnIds.Add(id);
            }
            if (drawnIds.Count == 0) return recs;
            return recs.Where(r => !drawnIds.Contains(r.ID)).ToList();
        }
        /// <summary>
        /// Ignored during PopulatePointCategoryFilter. A user change deletes every weight dot in
        /// the document, of any project, so the next Show Points draws only the new scope.
        /// </summary>
        private void cbPointCategory_SelectedIndexChanged(object sender, EventArgs e) {
            if (_suppressCategoryFilterEvent) return;

            // Clear the points drawn under the old filter; the next Show / Refresh
            // draws exactly the new scope.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            int removed = (doc == null) ? 0 : HideAllWeightPoints(doc);

            string label = SelectedPointCategory;
            RhinoApp.WriteLine(label == null
                ? "[NHS] Weight point filter: all categories."
                : "[NHS] Weight point filter: \"" + label
                  + "\" — Show / Refresh now apply to this category only.");
            if (removed > 0)
                RhinoApp.WriteLine(
                    "[NHS] {0} weight point(s) cleared from the screen — press Show Points to draw the new scope.",
                    removed);
        }

        /// <summary>
        /// One dot per category at the weight-weighted centre, margin included. Example: 100 kg
        /// with 10 % margin at LCG 2 plus 50 kg at LCG 5 gives 110 + 50 = 160 kg and LCG (220 +
        /// 250)/160 = 2.9375. Margin is passed as 0 because the total already contains it.
        /// </summary>
        private void DrawCategoryBased(List<WeightInfo> weightRecs) {
            foreach (var grp in weightRecs.GroupBy(w => w.Category)) {
                double totalW = 0, sumLcg = 0, sumTcg = 0, sumVcg = 0;
                foreach (var w in grp) {
                    double marginKg = w.Weight * (w.Margin.GetValueOrDefault() / 100.0);
                    double wWithM = w.Weight + marginKg;
                    totalW += wWithM;
                    sumLcg += wWithM * w.LCG;
                    sumTcg += wWithM * w.TCG;
                    sumVcg += wWithM * w.VCG;
                }
                // A category whose total is zero is skipped, which also avoids dividing by zero.
                if (totalW == 0) continue;

                DrawSinglePoint(grp.Key, null, totalW, 0, sumLcg / totalW, sumTcg / totalW, sumVcg / totalW,
                    csAppConfig.yachtId);
            }
        }

        /// <summary>
        /// Creates one weight point dot and returns its id. Does NOT redraw the view
        /// per dot; callers redraw once.
        /// </summary>
        private Guid DrawSinglePoint(string category, string item, double weight, double margin,
                double lcg, double tcg, double vcg, int yachtId, int? weightInfoId = null) {
            return csWeightPointDot.Draw(category, item, weight, margin, lcg, tcg, vcg, yachtId, weightInfoId);
        }

        /// <summary>
        /// Draws the whole batch, then redraws the active document's views once.
        /// </summary>
        private void DrawWeightPoints(List<WeightInfo> weightRecs, bool categoryBased) {
            if (categoryBased) DrawCategoryBased(weightRecs);
            else DrawItemBased(weightRecs);
            RhinoDoc.ActiveDoc.Views.Redraw(); // once for the whole batch
        }

        /// <summary>
        /// One dot per record, with margin kept separate and the record id stamped so later passes
        /// can match the dot back to its record.
        /// </summary>
        private void DrawItemBased(List<WeightInfo> weightRecs) {
            foreach (var w in weightRecs) {
                DrawSinglePoint(w.Category, w.Item, w.Weight, w.Margin.GetValueOrDefault(), w.LCG, w.TCG, w.VCG,
                    csAppConfig.yachtId, w.ID);
            }
        }

        // --- UI wiring ---

        private void btnShowPoints_Click(object sender, EventArgs e) {
            // The Busy scope wraps the whole show pass.
            using (csRhinoUi.Busy()) {
                ShowPointsCore();
            }
        }

        /// <summary>
        /// Draws the weight points of the current filter scope that are not drawn yet,
        /// makes the scoped dots visible and puts linked dots on their objects.
        /// </summary>
        private void ShowPointsCore() {
            // The order matters. Categories are restamped first so the filter and the visibility
            // pass find re-categorised Item dots. Isolation is undone before drawing. Only dots
            // not yet drawn are created. Dots in scope that were hidden by hand are then shown,
            // and linked dots are moved onto their objects last.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            List<WeightInfo> allRecs = repoWeightInfo.GetWeightInfoByYachtId(csAppConfig.yachtId);
            long tDb = sw.ElapsedMilliseconds;

            // The stopwatch readings after each step feed the [Perf] line below. Each figure there
            // is the difference between two readings.
            SyncDotCategories(doc, allRecs);
            long tSyncCat = sw.ElapsedMilliseconds;

            List<WeightInfo> scoped = FilterRecordsByCategory(allRecs);
            RestoreIsolatedDots(doc);
            long tRestore = sw.ElapsedMilliseconds;

            int inScope = scoped == null ? 0 : scoped.Count;
            // The radio button is read at click time, so the mode decides both the dedupe rule and
            // how new dots are drawn.
            scoped = DropAlreadyDrawn(doc, scoped, rbCategoryBased.Checked);
            int toDraw = scoped == null ? 0 : scoped.Count;
            long tDrop = sw.ElapsedMilliseconds;

            DrawWeightPoints(scoped, rbCategoryBased.Checked);
            long tDraw = sw.ElapsedMilliseconds;

            string cat = SelectedPointCategory;
            if (cat != null)
                RhinoApp.WriteLine(
                    "[NHS] Show Points — category \"{0}\": {1} record(s) in scope, {2} new point(s) drawn.",
                    cat, inScope, toDraw);

            // Covers dots hidden by hand or on switched-off layers, which DropAlreadyDrawn counted
            // as drawn and so did not recreate.
            EnsureScopedDotsVisible(doc, SelectedPointCategory);
            long tVisible = sw.ElapsedMilliseconds;

            AdoptMissingLinkBaselines(RhinoDoc.ActiveDoc);
            long tBaselines = sw.ElapsedMilliseconds;

            PlaceLinkedDotsOnObjects(RhinoDoc.ActiveDoc);
            long tTotal = sw.ElapsedMilliseconds;

            RhinoApp.WriteLine(string.Format(
                "[Perf] Show Points: {0} ms total — db {1} | syncCat {2} | restoreIso {3} | dropDrawn {4} | draw {5} ({6} dots) | ensureVisible {7} | baselines {8} | placeLinked {9}.",
                tTotal, tDb, tSyncCat - tDb, tRestore - tSyncCat, tDrop - tRestore, tDraw - tDrop, toDraw,
                tVisible - tDraw, tBaselines - tVisible, tTotal - tBaselines));
        }

        /// <summary>
        /// Shows hidden dots of the current scope and switches their layer chain back on.
        /// </summary>
        private void EnsureScopedDotsVisible(RhinoDoc doc, string cat) {
            // yachtId ≤ 0 means no project, so nothing is shown.
            if (doc == null || csAppConfig.yachtId <= 0) return;
            string yacht = csAppConfig.yachtId.ToString(CultureInfo.InvariantCulture);

            int shownDots = 0;
            int shownLayers = 0;
            var visitedLayers = new HashSet<int>();
            foreach (var o in csWeightObjectLink.AllObjects(doc)) {
                if (o == null || o.ObjectType != ObjectType.TextDot) continue;
                var a = o.Attributes;
                if (a.GetUserString("WeightPoint") != "1" || a.GetUserString("YachtID") != yacht) continue;
                if (!DotInCategoryFilter(o, cat)) continue;

                if (o.IsHidden) {
                    // The dot leaves the isolation set once it is shown here, so the set keeps
                    // only dots that isolation itself is still hiding.
                    _isolatedDots.Remove(o.Id);
                    if (doc.Objects.Show(o.Id, true)) shownDots++;
                }

                int layerIndex = a.LayerIndex;
                // Each dot layer is handled once. Dots sharing a layer skip the walk after the
                // first one.
                if (layerIndex < 0 || !visitedLayers.Add(layerIndex)) continue;

                Layer layer = doc.Layers[layerIndex];
                // Walks from the dot's layer up through its parents, turning on every hidden layer
                // and its persistent visibility. A child layer stays hidden while a parent is off.
                while (layer != null) {
                    if (!layer.IsVisible) {
                        layer.IsVisible = true;
                        layer.SetPersistentVisibility(true);
                        shownLayers++;
                    }
                    layer = layer.ParentLayerId == Guid.Empty ? null : doc.Layers.FindId(layer.ParentLayerId);
                }
            }

            if (shownDots > 0 || shownLayers > 0) {
                doc.Views.Redraw();
                RhinoApp.WriteLine("[NHS] Show Points: {0} hidden weight point(s) and {1} weight layer(s) made visible.",
                    shownDots, shownLayers);
            }
        }

        /// <summary>Puts every linked weight point dot on the combined centre of its objects.</summary>
        private static int PlaceLinkedDotsOnObjects(RhinoDoc doc) {
            // Returns the number of dots placed. The command-line report is written even when
            // nothing was placed.
            if (doc == null || csAppConfig.yachtId <= 0) return 0;

            int yachtId = csAppConfig.yachtId;
            int linkedPoints;
            int placed = csWeightObjectLink.RepositionAllLinkedDots(doc, yachtId, out linkedPoints);
            if (placed > 0) doc.Views.Redraw();

            RhinoApp.WriteLine("[NHS] {0} linked weight point(s) found, {1} dot(s) placed on their objects.",
                linkedPoints, placed);
            return placed;
        }

        /// <summary>Records a move baseline for linked weight points that have none yet, so
        /// Sync only lists real moves in Rhino.</summary>
        private void AdoptMissingLinkBaselines(RhinoDoc doc) {
            // Wrapped in an undo record, which is ended only when BeginUndoRecord returned a
            // nonzero serial. Failures are logged at debug level only, so Show Points and the
            // refresh carry on.
            if (doc == null || csAppConfig.yachtId <= 0) return;

            uint undo = doc.BeginUndoRecord("NHS weight link baseline");
            try {
                int adopted = csWeightObjectLink.AdoptMissingBaselines(doc, csAppConfig.yachtId);
                if (adopted > 0)
                    RhinoApp.WriteLine("[NHS] {0} linked weight point(s) got a move baseline. From now on only real moves in Rhino are listed by Sync Moved Points.",
                        adopted);
            }
            catch (Exception ex) {
                csLogger.debug("[NHS] baseline adopt failed: " + ex.Message);
            }
            finally {
                if (undo > 0) doc.EndUndoRecord(undo);
            }
        }

        /// <summary>
        /// Result of a Select-Unlinked-Points pass, shared by the Select Unlinked Points
        /// button and Select All Unassigned.
        /// </summary>
        private struct UnlinkedPointsResult {
            public bool   Ran;
            public string Note;               // set when the pass could not run (no project, no records)
            public int    Records;            // weight records in this project
            public int    Unlinked;           // ... with no linked object
            public int    Selected;           // highlighted
            public int    Missing;            // no dot in the document for them
            public int    LinkedObjects;      // objects linked to this project's weights
            public int    HiddenLinkObjects;  // of those: hidden objects or ones on an off layer
            public int    OrphanLinks;        // links pointing at record ids that no longer exist
            public int    Unhidden;           // hidden dots switched back on
            public int    LinkedShown;        // linked dots (left unselected)
            public int    BlockTrapped;       // unlinked points whose object is in a block definition
            public int    LayersRestored;     // NA_WEIGHTS layers switched back on / unlocked
            public int    NotSelectable;      // dots Rhino refused to select (locked object / off layer)

            /// <summary>
            /// The dialog text. Example: Records 12, Unlinked 3, Selected 2, Missing 1 → "3 of 12
            /// weight point(s) have no linked object", "2 unlinked dot(s) highlighted yellow", and
            /// a note that 1 of them has no dot.
            /// </summary>
            public string Summary() {
                if (!Ran) return Note;
                if (Unlinked == 0)
                    return string.Format("All {0} weight point(s) are linked to at least one object.", Records);

                string orphanNote = Missing > 0
                    ? string.Format("\n{0} of them have no dot in the document, so they could not be selected.", Missing)
                    : "";
                if (OrphanLinks > 0)
                    orphanNote += string.Format("\n\nWarning: {0} object link(s) point to weight records that no " +
                        "longer exist in this project (IDs were regenerated, e.g. by an old Restore Revision). " +
                        "Run the nhsRepairWeightLinks command to fix them automatically by item name.", OrphanLinks);
                if (BlockTrapped > 0)
                    orphanNote += string.Format("\n\nWarning: {0} point(s) look unlinked because their linked " +
                        "object was moved INSIDE a block definition by the Block command. Link the block " +
                        "instance instead — see the command line.", BlockTrapped);
                string shelvesNote = "";
                if (LayersRestored > 0)
                    shelvesNote += string.Format("\n\n{0} NA_WEIGHTS layer(s) were switched back on / unlocked " +
                        "so the dots could be shown and selected.", LayersRestored);
                if (NotSelectable > 0)
                    shelvesNote += string.Format("\n\nWarning: {0} dot(s) exist in the document but Rhino refused " +
                        "to select them (locked object, locked layer or a layer that is still off). See the command line.",
                        NotSelectable);

                return string.Format("{0} of {1} weight point(s) have no linked object.\n", Unlinked, Records) +
                       string.Format("{0} unlinked dot(s) highlighted yellow, ", Selected) +
                       string.Format("{0} linked dot(s) shown unselected.{1}\n\n", LinkedShown, orphanNote + shelvesNote) +
                       "Their names are listed in the Rhino command line.";
            }

            /// <summary>
            /// A one-line version for the combined Select All Unassigned dialog. The warnings are
            /// shortened to bracketed pointers to the command line.
            /// </summary>
            public string OneLine() {
                if (!Ran) return Note;
                if (Unlinked == 0)
                    return string.Format("all {0} point(s) are linked to an object.", Records);
                string note  = Missing > 0 ? string.Format(" ({0} have no dot, not selectable)", Missing) : "";
                string stale = OrphanLinks > 0
                    ? string.Format("  [{0} stale link(s) — see command line]", OrphanLinks) : "";
                string shelf = NotSelectable > 0
                    ? string.Format("  [{0} dot(s) locked / on an off layer — see command line]", NotSelectable) : "";
                return string.Format("{0} of {1} point(s) have no linked object — ", Unlinked, Records) +
                       string.Format("{0} highlighted yellow, {1} linked shown{2}.{3}{4}",
                                     Selected, LinkedShown, note, stale, shelf);
            }
        }

        /// <summary>
        /// Only -1 counts as "no project" here. When every record is linked, the result returns
        /// before any dot is drawn, unhidden or selected.
        /// </summary>
        private ucWeightPoints.UnlinkedPointsResult SelectUnlinkedPoints(RhinoDoc doc, bool unselectFirst, string perfTag) {
            var result = new UnlinkedPointsResult();
            if (doc == null) { result.Note = "No active Rhino document."; return result; }
            if (csAppConfig.yachtId == -1) { result.Note = "Please select a project first."; return result; }

            int yachtId = csAppConfig.yachtId;
            List<WeightInfo> weightRecs = repoWeightInfo.GetWeightInfoByYachtId(yachtId);
            if (weightRecs == null || weightRecs.Count == 0) { result.Note = "This project has no weight items."; return result; }

            result.Ran = true;
            result.Records = weightRecs.Count;

            var total = System.Diagnostics.Stopwatch.StartNew();

            // One pass over the document: links and item dots together.
            csWeightObjectLink.ProjectScan scan;
            using (csRhinoUi.Busy()) {
                // One scan of the document gives the linked weight ids, the Item dots by record
                // id, and counts of hidden and block-trapped links.
                scan = csWeightObjectLink.ScanLinksAndItemDots(doc, yachtId);
            }
            HashSet<int> linkedIds = scan.LinkedWeightIds;
            // This dictionary is extended below with newly drawn dots, so unhiding and selecting
            // also reach them.
            Dictionary<int, RhinoObject> dotById = scan.ItemDotsById;

            result.LinkedObjects = scan.LinkedObjects;
            result.HiddenLinkObjects = scan.HiddenLinkObjects;
            RhinoApp.WriteLine(
                string.Format("[NHS] Links found: {0} object(s) on {1} weight point(s)", scan.LinkedObjects, scan.LinkedWeightIds.Count) +
                (scan.HiddenLinkObjects > 0
                    ? string.Format(" — {0} of them hidden or on an off layer (still counted as linked).", scan.HiddenLinkObjects)
                    : "."));
            result.BlockTrapped = scan.BlockTrappedWeightIds.Count;
            if (scan.BlockTrappedLinks > 0)
                RhinoApp.WriteLine(
                    string.Format("[NHS] {0} link(s) sit on objects INSIDE block definitions ", scan.BlockTrappedLinks) +
                    string.Format("({0} weight point(s) affected: ", scan.BlockTrappedWeightIds.Count) +
                    string.Join(", ", scan.BlockTrappedWeightIds.OrderBy(i => i).Take(40)) +
                    "). These cannot be tracked — link the block INSTANCE to the point instead.");

            // Links pointing at record ids that no longer exist in this project.
            var recIds = new HashSet<int>(weightRecs.Select(r => r.ID));
            // Linked ids with no record in this project. They are reported but do not count as
            // linked records, because the unlinked list is built from records.
            List<int> orphanLinks = linkedIds.Where(id => !recIds.Contains(id)).OrderBy(id => id).ToList();
            result.OrphanLinks = orphanLinks.Count;
            if (orphanLinks.Count > 0)
                RhinoApp.WriteLine(
                    string.Format("[NHS] {0} link(s) reference weight records that no longer exist ", orphanLinks.Count) +
                    "in this project (record ids: " + string.Join(", ", orphanLinks.Take(40)) +
                    (orphanLinks.Count > 40 ? ", …" : "") + "). Run nhsRepairWeightLinks to re-attach them by item name.");

            // A record counts as linked when any object carries its id, including hidden objects
            // and objects on off layers.
            var unlinked = weightRecs.Where(r => !linkedIds.Contains(r.ID)).ToList();
            result.Unlinked = unlinked.Count;
            if (unlinked.Count == 0) {
                total.Stop();
                return result;
            }

            // A weight point can be "unlinked" while its dot is not in the document. Offer to
            // draw the missing dots so linked and unlinked points can be compared.
            var noDot = weightRecs.Where(r => !dotById.ContainsKey(r.ID)).ToList();
            if (noDot.Count > 0) {
                int unlinkedNoDot = noDot.Count(r => !linkedIds.Contains(r.ID));
                if (csLogger.confirm(
                        string.Format("{0} of {1} weight point(s) have no linked object.\n", unlinked.Count, weightRecs.Count) +
                        string.Format("{0} point(s) are not drawn yet ", noDot.Count) +
                        string.Format("({0} of them unlinked).\n\n", unlinkedNoDot) +
                        "Draw the missing dots now, so linked and unlinked points can be compared?")) {
                    using (csRhinoUi.Busy()) {
                        foreach (var w in noDot) {
                            Guid dotId = DrawSinglePoint(w.Category, w.Item, w.Weight, w.Margin.GetValueOrDefault(),
                                w.LCG, w.TCG, w.VCG, yachtId, w.ID);
                            if (dotId != Guid.Empty) {
                                var created = doc.Objects.FindId(dotId);
                                if (created != null) dotById[w.ID] = created;
                            }
                        }
                    }
                    // Newly drawn dots of linked points go onto their objects.
                    PlaceLinkedDotsOnObjects(doc);
                }
            }

            // Counted after the optional draw, so declining the prompt leaves those records as
            // Missing and unselectable.
            result.Missing = unlinked.Count(r => !dotById.ContainsKey(r.ID));

            // Dots can be hidden by isolation or by hand; switch them back on.
            RestoreIsolatedDots(doc);
            int unhidden = 0;
            using (csRhinoUi.Busy()) {
                foreach (var kv in dotById) {
                    RhinoObject dot = kv.Value;
                    if (dot == null || dot.Attributes.Visible) continue;
                    if (doc.Objects.Show(dot.Id, true)) unhidden++;
                }
            }
            result.Unhidden = unhidden;

            // A dot on a hidden or locked layer cannot be selected — make the layer chain usable.
            result.LayersRestored = EnsureDotsSelectable(doc, dotById.Values);

            int selected = 0;
            var notSelectable = new List<string>();
            using (csRhinoUi.Busy()) {
                // false for Select All Unassigned, so the geometry it selected just before stays
                // selected.
                if (unselectFirst) doc.Objects.UnselectAll();
                // No redraw per dot — one redraw for the whole batch.
                foreach (var w in unlinked) {
                    RhinoObject dotObj;
                    if (!dotById.TryGetValue(w.ID, out dotObj) || dotObj == null) continue;

                    // Select(id, true) returns false when Rhino refuses the object (locked
                    // object / locked layer / layer off). Verify IsSelected afterwards.
                    if (doc.Objects.Select(dotObj.Id, true)) {
                        selected++;
                        continue;
                    }

                    // Re-read through the document's own table: the object we hold may be a
                    // stale copy of the record.
                    RhinoObject live = doc.Objects.FindId(dotObj.Id);
                    if (live != null && live.IsSelected(false) > 0) {
                        selected++;
                        continue;
                    }
                    notSelectable.Add(string.IsNullOrWhiteSpace(w.Item) ? w.Category : w.Item);
                }
                doc.Views.Redraw(); // once for the whole batch
            }
            result.Selected = selected;
            result.NotSelectable = notSelectable.Count;
            if (notSelectable.Count > 0)
                RhinoApp.WriteLine(
                    string.Format("[NHS] {0} weight point dot(s) could not be selected ", notSelectable.Count) +
                    "(locked object or locked/off layer): " + string.Join(", ", notSelectable.Take(40)) +
                    (notSelectable.Count > 40 ? ", …" : "") +
                    ". Unlock them in the Layers panel, then run the button again.");

            // Linked dots are NOT selected on purpose - leave them exactly as they are.
            result.LinkedShown = weightRecs.Count(r => linkedIds.Contains(r.ID) && dotById.ContainsKey(r.ID));

            // Name the points in the command line too, so a highlighted dot can be identified.
            string names = string.Join(", ", unlinked.Take(40).Select(r =>
                string.IsNullOrWhiteSpace(r.Item) ? r.Category : r.Item));
            string more = unlinked.Count > 40 ? string.Format(", … +{0} more", unlinked.Count - 40) : "";
            RhinoApp.WriteLine(
                string.Format("[NHS] Weight points with no linked object ({0} of {1}): {2}{3}",
                    unlinked.Count, weightRecs.Count, names, more));

            total.Stop();
            RhinoApp.WriteLine(string.Format("[Perf] {0}: {1} ms ", perfTag, total.ElapsedMilliseconds) +
                               string.Format("({0} object(s) scanned, {1} weight record(s)).", scan.ScannedObjects, weightRecs.Count));

            return result;
        }

        /// <summary>
        /// Unlocks the given dots and walks up each dot's layer chain, switching every hidden
        /// or locked layer back on, so Rhino can show and select the dots. Returns how many
        /// layers had to change.
        /// </summary>
        private static int EnsureDotsSelectable(RhinoDoc doc, IEnumerable<RhinoObject> dots) {
            if (doc == null || dots == null) return 0;

            int restored = 0;
            var visited = new HashSet<int>();
            foreach (var dot in dots) {
                if (dot == null) continue;

                // Rhino refuses to select a locked object.
                try {
                    if (dot.IsLocked) doc.Objects.Unlock(dot.Id, true);
                } catch { /* best-effort; the dot may have been replaced */ }

                int layerIndex;
                try { layerIndex = dot.Attributes.LayerIndex; }
                catch { continue; }

                int guard = 0;
                while (layerIndex >= 0 && layerIndex < doc.Layers.Count && guard++ < 64) {
                    if (!visited.Add(layerIndex)) break;   // already fixed via another dot

                    Layer L;
                    try { L = doc.Layers[layerIndex]; } catch { break; }
                    if (L == null || L.IsDeleted) break;

                    bool changed = false;
                    // A layer counts as restored when it was hidden, locked or both. Modify and
                    // ForceLayerVisible are each best-effort.
                    if (!L.IsVisible) { L.IsVisible = true; changed = true; }
                    if (L.IsLocked) { L.IsLocked = false; changed = true; }
                    if (changed) {
                        try { doc.Layers.Modify(L, L.Index, true); } catch { }
                        try { doc.Layers.ForceLayerVisible(L.Id); } catch { }
                        restored++;
                    }

                    Guid parentId = L.ParentLayerId;
                    if (parentId == Guid.Empty) break;
                    Layer parent = doc.Layers.FindId(parentId);
                    if (parent == null) break;
                    layerIndex = parent.Index;
                }
            }

            if (restored > 0) {
                RhinoApp.WriteLine(
                    "[NHS] {0} NA_WEIGHTS layer(s) were off or locked — switched back on so the weight point dots can be shown and selected.",
                    restored);
                doc.Views.Redraw();
            }
            return restored;
        }

        /// <summary>
        /// Despite its label, this deletes the dots; Show Points rebuilds them from the records.
        /// </summary>
        private void btnHidePoints_Click(object sender, EventArgs e) {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            int removed = HideAllWeightPoints(doc);
            if (removed == 0) {
                RhinoApp.WriteLine("[NHS] No weight points are shown.");
                return;
            }

            RhinoApp.WriteLine(
                "[NHS] Hide Points: {0} weight point(s) removed from the screen.", removed);
        }

        /// <summary>
        /// Deletes every weight point dot in the document (all projects).
        /// </summary>
        private int HideAllWeightPoints(RhinoDoc doc) {
            // Deletes every TextDot with WeightPoint = "1", of any project, and drops its
            // isolation entry so RestoreIsolatedDots does not later try to show a deleted id.
            if (doc == null) return 0;

            var existing = csWeightObjectLink.AllObjects(doc)
                .Where(o => o.ObjectType == ObjectType.TextDot
                            && o.Attributes.GetUserString("WeightPoint") == "1")
                .ToList();
            if (existing.Count == 0) return 0;

            foreach (var old in existing) {
                _isolatedDots.Remove(old.Id);   // deleted dot → no stale isolation entry
                doc.Objects.Delete(old, true);
            }

            doc.Views.Redraw();
            return existing.Count;
        }

        /// <summary>
        /// The button is disabled while the shared refresh runs and re-enabled in finally, so a
        /// double click cannot start a second refresh.
        /// </summary>
        private void btnUpdatePoints_Click(object sender, EventArgs e) {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // One step: reload the project context through the shared refresh gate,
            // then redraw (or clean up) the weight points.
            btnUpdatePoints.Enabled = false;
            try {
                ucAutoFloatTabControl.RunGlobalRefresh(() => RefreshProjectContext());
            }
            finally {
                btnUpdatePoints.Enabled = true;
            }

            // Points hidden → no drawing, but still sync names and record the weight stamp so an
            // Idle activation doesn't immediately re-run the whole refresh.
            if (!AreWeightDotsShown(doc)) {
                if (csAppConfig.yachtId > 0) {
                    List<WeightInfo> weightRecs = repoWeightInfo.GetWeightInfoByYachtId(csAppConfig.yachtId);
                    int renamed = csWeightObjectLink.SyncNamesFromWeights(doc, csAppConfig.yachtId, weightRecs);
                    if (renamed > 0) doc.Views.Redraw();

                    // The stamp is recorded here because nothing is drawn in this branch. The next
                    // regained focus then compares against current data.
                    _lastWeightStamp = repoWeightInfo.GetWeightStamp(csAppConfig.yachtId);
                    _lastStampYachtId = csAppConfig.yachtId;
                }
                csLogger.debug(
                    "[NHS] Refresh with points hidden: data refreshed, nothing drawn.");
                return;
            }

            using (csRhinoUi.Busy()) {
                RedrawCurrentYachtPoints();
            }
        }

        /// <summary>
        /// True when at least one weight dot of the current project exists. The category filter is
        /// not considered.
        /// </summary>
        private bool AreWeightDotsShown(RhinoDoc doc) {
            if (doc == null) return false;
            return doc.Objects.Any(o =>
                o.ObjectType == ObjectType.TextDot
                && o.Attributes.GetUserString("WeightPoint") == "1"
                && o.Attributes.GetUserString("YachtID") == csAppConfig.yachtId.ToString());
        }

        /// <summary>
        /// Refreshes the current yacht's weight points in place: a dot whose record still
        /// exists gets its label updated, a dot whose record is gone is removed, and (when
        /// <paramref name="drawMissing"/> is true) records without a dot get one. Geometry is
        /// never touched.
        /// </summary>
        private void RedrawCurrentYachtPoints(
            bool ignoreCategoryFilter = false, bool drawMissing = true) {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Dots switched off by isolation come back when the points are drawn again.
            if (drawMissing) RestoreIsolatedDots(doc);

            List<WeightInfo> weightRecs = repoWeightInfo.GetWeightInfoByYachtId(csAppConfig.yachtId);
            // Names are pushed for every record of the project, whatever the filter.
            int nameSync = csWeightObjectLink.SyncNamesFromWeights(doc, csAppConfig.yachtId, weightRecs);
            if (nameSync > 0)
                RhinoApp.WriteLine(
                    "[NHS] {0} object weight layer name(s) updated from ValvivelWeight.", nameSync);

            // Record move baselines for linked points that have none, so only real moves in
            // Rhino are treated as moves.
            AdoptMissingLinkBaselines(doc);

            // Restamps dot categories before the filter selects dots, so a re-categorised dot is
            // judged under its new category.
            SyncDotCategories(doc, weightRecs);        // keep re-categorised dots on the right category
            string drawFilter = ignoreCategoryFilter ? null : SelectedPointCategory;
            List<WeightInfo> scoped = (drawFilter == null)
                ? weightRecs
                : FilterRecordsByCategory(weightRecs);

            // Only dots of the FILTERED category. The other categories keep their dots.
            var drawnDots = csWeightObjectLink.AllObjects(doc)
                .Where(o => o.ObjectType == ObjectType.TextDot
                            && o.Attributes.GetUserString("WeightPoint") == "1"
                            && o.Attributes.GetUserString("YachtID") == csAppConfig.yachtId.ToString()
                            && DotInCategoryFilter(o, drawFilter))
                .ToList();

            if (rbCategoryBased.Checked) UpdateCategoryDotsInPlace(doc, drawnDots, scoped, drawMissing);
            else UpdateItemDotsInPlace(doc, drawnDots, scoped, drawMissing);

            doc.Views.Redraw();

            // Re-stamp so the Idle watcher does not see a stamp mismatch on foreground return
            // and trigger a redundant second refresh.
            if (drawFilter == null) {
                _lastWeightStamp = repoWeightInfo.GetWeightStamp(csAppConfig.yachtId);
                _lastStampYachtId = csAppConfig.yachtId;
            }

            // Re-apply the isolation state right after the dots were patched.
            if (drawMissing && chkIsolatePoint != null && chkIsolatePoint.Checked)
                PopulateDefinedWeights();
        }

        /// <summary>
        /// Keeps the Item dots Rhino already has: a dot for a record that still exists gets its
        /// label updated; one whose record is gone is removed. With drawMissing, records with no
        /// dot yet are drawn.
        /// </summary>
        private void UpdateItemDotsInPlace(RhinoDoc doc, List<RhinoObject> dots,
                List<WeightInfo> weightRecs, bool drawMissing = true) {
            var recById = new Dictionary<string, WeightInfo>();
            foreach (var w in weightRecs)
                recById[w.ID.ToString(CultureInfo.InvariantCulture)] = w;

            var handled = new HashSet<string>();
            foreach (var dotObj in dots) {
                string wid = dotObj.Attributes.GetUserString("WeightInfoID");
                WeightInfo rec;
                if (string.IsNullOrEmpty(wid) || !recById.TryGetValue(wid, out rec)) {
                    _isolatedDots.Remove(dotObj.Id);   // deleted dot → no stale isolation entry
                    doc.Objects.Delete(dotObj, true);
                    continue;
                }
                handled.Add(wid);

                double wWithMargin = rec.Weight * (1 + rec.Margin.GetValueOrDefault() / 100.0);
                UpdateDotLabel(doc, dotObj, rec.Item ?? rec.Category, wWithMargin);
            }

            // Without drawMissing, records with no dot stay undrawn.
            if (!drawMissing) return;

            foreach (var w in weightRecs) {
                if (handled.Contains(w.ID.ToString(CultureInfo.InvariantCulture))) continue;
                DrawSinglePoint(w.Category, w.Item, w.Weight, w.Margin.GetValueOrDefault(), w.LCG, w.TCG, w.VCG,
                    csAppConfig.yachtId, w.ID);
            }
        }

        /// <summary>
        /// Totals are keyed by category, with null read as "". A dot is kept only when it is not an
        /// Item dot and its Category string matches a key exactly. Zero-weight categories have no
        /// key, so their dots are deleted. Kept dots get a new label only; their position is not
        /// moved to a changed CG.
        /// </summary>
        private void UpdateCategoryDotsInPlace(RhinoDoc doc, List<RhinoObject> dots,
                List<WeightInfo> weightRecs, bool drawMissing = true) {
            // Aggregate the combined weight and weighted-average CG per category.
            var totals = new Dictionary<string, double[]>();
            foreach (var grp in weightRecs.GroupBy(w => w.Category ?? "")) {
                double totalW = 0, sumLcg = 0, sumTcg = 0, sumVcg = 0;
                foreach (var w in grp) {
                    double wWithM = w.Weight * (1 + w.Margin.GetValueOrDefault() / 100.0);
                    totalW += wWithM;
                    sumLcg += wWithM * w.LCG;
                    sumTcg += wWithM * w.TCG;
                    sumVcg += wWithM * w.VCG;
                }
                if (totalW == 0) continue;
                totals[grp.Key] = new double[] { totalW, sumLcg / totalW, sumTcg / totalW, sumVcg / totalW };
            }

            var handled = new HashSet<string>();
            foreach (var dotObj in dots) {
                string cat = dotObj.Attributes.GetUserString("Category");
                double[] catTotals;
                // A category dot whose category no longer exists (or one left over from Item mode)
                // is removed.
                if (dotObj.Attributes.GetUserString("PointMode") == "Item" || cat == null || !totals.TryGetValue(cat, out catTotals)) {
                    _isolatedDots.Remove(dotObj.Id);   // deleted dot → no stale isolation entry
                    doc.Objects.Delete(dotObj, true);
                    continue;
                }
                handled.Add(cat);
                UpdateDotLabel(doc, dotObj, cat, catTotals[0]);
            }

            if (!drawMissing) return;

            // Categories with no dot in the list get one at their weighted centre, with margin 0
            // because the total already includes it.
            foreach (var kv in totals) {
                if (handled.Contains(kv.Key)) continue;
                DrawSinglePoint(kv.Key, null, kv.Value[0], 0, kv.Value[1], kv.Value[2], kv.Value[3],
                    csAppConfig.yachtId);
            }
        }

        /// <summary>
        /// Rewrites a dot's text when it differs; Replace() keeps the id, name, user strings
        /// and links.
        /// </summary>
        private static void UpdateDotLabel(RhinoDoc doc, RhinoObject dotObj, string name, double weightWithMarginKg) {
            var dot = dotObj.Geometry as TextDot;
            if (dot == null) return;

            string label = name + "\n" + csWeightPointDot.FormatWeightLabel(weightWithMarginKg);
            if (!string.Equals(dot.Text, label, StringComparison.Ordinal)) {
                var replacement = (TextDot)dot.Duplicate();
                replacement.Text = label;
                doc.Objects.Replace(dotObj.Id, replacement);
            }
        }

        /// <summary>
        /// Item mode only. A dot pass writes moved unlinked Item dots; an object pass writes linked
        /// weights whose objects moved since their baseline. The user confirms the diff, then the
        /// writes happen between a 'before' and an 'after' revision snapshot.
        /// </summary>
        private void btnSyncWeights_Click(object sender, EventArgs e) {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            if (csAppConfig.yachtId == -1) {
                csLogger.msgBox("Please select a project first.");
                return;
            }

            if (rbCategoryBased.Checked) {
                csLogger.msgBox("Sync Moved Points → Weight is not available in Category mode.\n" +
                                "Switch to \"Item\" mode, Show Points, move them, then Sync.");
                return;
            }

            List<RhinoObject> dots = csWeightObjectLink.AllObjects(doc)
                .Where(o => o.ObjectType == ObjectType.TextDot
                         && o.Attributes.GetUserString("WeightPoint") == "1"
                         && o.Attributes.GetUserString("YachtID") == csAppConfig.yachtId.ToString())
                .ToList();

            List<KeyValuePair<RhinoObject, int>> links =
                csWeightObjectLink.EnumerateLinks(doc, csAppConfig.yachtId).ToList();

            if (dots.Count == 0 && links.Count == 0) {
                csLogger.msgBox("No weight points or linked objects found.\n" +
                                "Use \"Show Points\" first (then move the dots), or link an object with " +
                                "\"Link Object to Weight Point\" and move it.");
                return;
            }

            var changes = new List<WeightPositionChange>();
            // One row per change, matched by WeightInfoID, so the accepted dialog rows can filter
            // changes.
            var moveRows = new List<FormSyncSummary.MoveRow>();   // matches changes[]/accepted rows by WeightInfoID
            // Each weight id is written at most once.
            var synced = new HashSet<int>();   // weight ids already covered by a dot
            int skippedCategory = 0, noMatch = 0, noId = 0, driftIgnored = 0;

            // Group the links by weight point once, so the object pass below never re-scans the
            // whole document per weight point.
            Dictionary<int, List<RhinoObject>> linksByWeight = links
                .GroupBy(p => p.Value)
                .ToDictionary(g => g.Key, g => g.Select(p => p.Key).ToList());

            var recById = new Dictionary<int, WeightInfo>();
            foreach (WeightInfo w0 in repoWeightInfo.GetWeightInfoByYachtId(csAppConfig.yachtId))
                recById[w0.ID] = w0;

            // ---------------- dot pass (moved Item dots) ----------------
            foreach (var obj in dots) {
                var dot = obj.Geometry as TextDot;
                if (dot == null) continue;

                // Dot coordinates are divided by 1000 before comparison with the record. Example:
                // X = 12500 gives LCG 12.5.
                double lcg = dot.Point.X / 1000.0;
                double tcg = dot.Point.Y / 1000.0;
                double vcg = dot.Point.Z / 1000.0;

                string mode = obj.Attributes.GetUserString("PointMode");
                string idStr = obj.Attributes.GetUserString("WeightInfoID");

                if (mode != "Item") { skippedCategory++; continue; }  // category points are skipped

                int weightId;
                if (!int.TryParse(idStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out weightId)) { noId++; continue; }

                WeightInfo w;
                if (!recById.TryGetValue(weightId, out w)) { noMatch++; continue; }
                // A linked weight is skipped here and left to the object pass; its dot position is
                // not written.
                if (linksByWeight.ContainsKey(weightId)) continue;  // this weight is owned by its linked objects

                synced.Add(weightId);
                double dwl = lcg - w.LCG, dwt = tcg - w.TCG, dwv = vcg - w.VCG;
                // A move under 0.0001 on every axis is not a change.
                if (Math.Abs(dwl) < 0.0001 && Math.Abs(dwt) < 0.0001 && Math.Abs(dwv) < 0.0001) {
                    continue;
                }
                changes.Add(new WeightPositionChange { IsCategory = false, WeightInfoID = weightId,
                    LCG = lcg, TCG = tcg, VCG = vcg });
                moveRows.Add(new FormSyncSummary.MoveRow { WeightInfoID = weightId, Category = w.Category, Item = w.Item,
                    OldLcg = w.LCG, OldTcg = w.TCG, OldVcg = w.VCG, NewLcg = lcg, NewTcg = tcg, NewVcg = vcg, FromLinkedObject = false });
            }

            // ---------------- object pass (linked objects) ----------------
            // A linked object carries its own geometry, so its combined centroid is the weight
            // point wherever it is in the scene — no dot needed.
            foreach (var kv in linksByWeight) {
                int weightId = kv.Key;
                if (synced.Contains(weightId)) continue;          // a dot already wins

                WeightInfo w;
                if (!recById.TryGetValue(weightId, out w)) { noMatch++; continue; }

                csWeightObjectLink.ObjectCg cg = csWeightObjectLink.ComputeCombinedCg(doc, kv.Value);
                if (!cg.Valid) continue;

                // Only a real move since the baseline counts; a mere difference from the record is reported.
                if (!csWeightObjectLink.HasMovedSinceBaseline(doc, kv.Value, cg, 0.0001, false)) {
                    if (Math.Abs(cg.Lcg - w.LCG) >= 0.0001 || Math.Abs(cg.Tcg - w.TCG) >= 0.0001 ||
                        Math.Abs(cg.Vcg - w.VCG) >= 0.0001)
                        driftIgnored++;
                    continue;
                }

                synced.Add(weightId);
                changes.Add(new WeightPositionChange { IsCategory = false, WeightInfoID = weightId,
                    LCG = cg.Lcg, TCG = cg.Tcg, VCG = cg.Vcg });
                moveRows.Add(new FormSyncSummary.MoveRow { WeightInfoID = weightId, Category = w.Category, Item = w.Item,
                    OldLcg = w.LCG, OldTcg = w.TCG, OldVcg = w.VCG, NewLcg = cg.Lcg, NewTcg = cg.Tcg, NewVcg = cg.Vcg, FromLinkedObject = true });
            }
            if (driftIgnored > 0)
                RhinoApp.WriteLine("[NHS] {0} linked weight point(s) differ from the project values but were " +
                    "NOT moved in Rhino. Run nhsSyncWeightFromObjects if you want to adopt the geometry positions.",
                    driftIgnored);

            // Pre-write diff confirm. Cancel aborts BEFORE the DB write, the revision snapshots
            // and all scene changes.
            if (changes.Count > 0) {
                List<FormSyncSummary.MoveRow> acceptedRows;
                try {
                    using (var formSync = new FormSyncSummary(moveRows)) {
                        if (formSync.ShowDialog(csRhinoUi.RhinoOwner) != DialogResult.OK) return;
                        acceptedRows = formSync.AcceptedRows;
                    }
                } catch (Exception ex) {
                    csLogger.debug("[SyncConfirm] form failed: " + ex);
                    // If the dialog cannot be shown, every row is accepted and the sync goes ahead
                    // without confirmation.
                    acceptedRows = moveRows;   // form unavailable → accept all rows
                }
                if (acceptedRows == null || acceptedRows.Count == 0) return;

                var acceptedIds = new HashSet<int>(acceptedRows.Select(r => r.WeightInfoID));
                changes = changes.Where(c => acceptedIds.Contains(c.WeightInfoID)).ToList();
                if (changes.Count == 0) return;
            }

            // --- Revision traceability ---
            // create "before" snapshot, apply, then "after" snapshot.
            int revBeforeID = 0;
            int revAfterID  = 0;

            int updated = 0;
            if (changes.Count > 0) {
                try {
                    csLogger.debug("[Revision] Creating 'before' snapshot.");
                    // A failed 'before' snapshot is reported but does not stop the write.
                    revBeforeID = repoRevision.CreateWeightSnapshot(csAppConfig.yachtId, "before update by hydrostab", "HydroStab", false, null, true);
                    csLogger.debug("[Revision] 'before' snapshot created (Revision #" + revBeforeID + ").");
                }
                catch (Exception revEx) {
                    csLogger.log("[Revision] 'before' snapshot ERROR: " + revEx);
                    csLogger.msgBox("Creating the 'before' revision snapshot failed:\n" + revEx.Message);
                }

                try {
                    // A failed write returns at once. A 'before' snapshot may already exist, but
                    // no 'after' snapshot is made.
                    updated = repoWeightInfo.ApplyPositionChanges(csAppConfig.yachtId, changes);
                } catch (Exception ex) {
                    csLogger.log("Sync ApplyPositionChanges failed: " + ex);
                    csLogger.msgBox("Sync failed:\n" + ex.Message);
                    return;
                }

                // Every synced record gets a fresh move baseline — dot pass and linked-object
                // pass alike.
                foreach (var ch in changes)
                    csWeightObjectLink.MarkLinkBaseline(doc, ch.WeightInfoID, csAppConfig.yachtId);

                // Put the dots of the written records onto their new record positions.
                if (updated > 0) {
                    int placed = csWeightObjectLink.PlaceDotsAtRecords(doc, csAppConfig.yachtId,
                        changes.Select(c => c.WeightInfoID));
                    if (placed > 0) doc.Views.Redraw();
                }

                // Labels of all this project's dots are updated, every category, without drawing
                // new dots. This runs only when Item dots existed at the start.
                if (updated > 0 && dots.Count > 0)
                    RedrawCurrentYachtPoints(true, false);
            }

            // Create the "after" snapshot AFTER the changes are applied.
            if (changes.Count > 0) {
                try {
                    csLogger.debug("[Revision] Creating 'after' snapshot.");
                    revAfterID = repoRevision.CreateWeightSnapshot(csAppConfig.yachtId, "update by hydrostab", "HydroStab", false, null, false);
                    csLogger.debug("[Revision] 'after' snapshot created (Revision #" + revAfterID + ").");
                }
                catch (Exception revEx) {
                    csLogger.log("[Revision] 'after' snapshot ERROR: " + revEx);

                    csLogger.msgBox("Creating the revision snapshot failed:\n" + revEx.Message);
                }
            }

            if (changes.Count > 0) {
                string revNote;
                // With both snapshots both numbers are shown, with only 'after' one. When the
                // 'after' snapshot failed, no revision number is shown.
                if (revBeforeID > 0 && revAfterID > 0) {
                    revNote = string.Format("\nRevisions created: #{0} (before) and #{1} (after).",
                        revBeforeID, revAfterID);
                }
                else if (revAfterID > 0) {
                    revNote = string.Format("\nRevision #{0} created.", revAfterID);
                }
                else {
                    revNote = "";
                }

                csLogger.msgBox(string.Format("Synced {0} point(s) → {1} weight record(s) updated.", changes.Count, updated)
                                + revNote);
                return;
            }

            string msg;
            // When nothing changed, the first matching reason wins: no matching record, then only
            // category points, then dots without an id.
            if (noMatch > 0) {
                msg = string.Format("{0} moved point(s) have no matching weight record for this project.\n", noMatch) +
                      "Click \"Show Points\" in Item mode to redraw dots from the current project, then move and Sync again.";
            } else if (skippedCategory > 0) {
                msg = "No Item points moved (Category points are skipped).";
            } else if (noId > 0) {
                msg = "Moved point(s) found, but they have no WeightInfo ID to write back to.\n" +
                      "Re-run \"Show Points\" in Item mode so dots are mapped to records.";
            } else {
                msg = "No moved points detected.";
            }
            if (driftIgnored > 0)
                msg += string.Format(CultureInfo.InvariantCulture,
                    "\n\n{0} linked point(s) differ from the project values but were not moved in Rhino.\n" +
                    "Run nhsSyncWeightFromObjects to adopt the geometry positions.", driftIgnored);

            csLogger.msgBox(msg + "\n(No revision created — check the Rhino command line for the reason.)");
        }

        /// <summary>
        /// The helper creates the record and its dot. A null id means it was cancelled or failed,
        /// and the stamp is left alone.
        /// </summary>
        private void btnCreateWeightItem_Click(object sender, EventArgs e) {
            // Creates the weight record and draws its dot.
            int? id = csWeightPointDot.CreateInteractive(csAppConfig.yachtId, true);
            if (!id.HasValue) return;

            // Record the new weight stamp so the Idle watcher does not refresh again.
            _lastWeightStamp = repoWeightInfo.GetWeightStamp(csAppConfig.yachtId);
            _lastStampYachtId = csAppConfig.yachtId;
        }

        /// <summary>
        /// Links block instances to one Item weight point. A pick on a dot or from a list gives the
        /// record id; the instances come from the preselection or a prompt. Objects already linked
        /// elsewhere are moved after confirmation. Afterwards dot position, baseline, quantity and
        /// CG are updated for the target and for every point that lost an object.
        /// </summary>
        private void btnLinkObject_Click(object sender, EventArgs e) {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            if (csAppConfig.yachtId == -1) {
                csLogger.msgBox("Please select a project first.");
                return;
            }

            int yachtId = csAppConfig.yachtId;

            // Block instances selected beforehand are captured here, before the dot prompt
            // below changes the selection.
            List<RhinoObject> objectsToLink = doc.Objects.GetSelectedObjects(false, false)
                .Where(o => o != null && o.ObjectType == ObjectType.InstanceReference).ToList();

            GetObject go = new GetObject();
            go.SetCommandPrompt("Select the weight point (Item dot)");
            go.GeometryFilter = ObjectType.TextDot;
            go.SubObjectSelect = false;
            int listOpt = go.AddOption("List");

            int weightInfoId = 0;
            var fromList = false;
            RhinoObject pickedDot = null;

            // Pick a dot, or choose "List" to pick the weight point from the project's records.
            for (;;) {
                var pick = go.Get();

                if (pick == GetResult.Option) {
                    if (go.Option().Index != listOpt) continue;

                    var allRecs = repoWeightInfo.GetWeightInfoByYachtId(yachtId);
                    var savedOrder = repoCategory.GetCategoryOrderByYacht(yachtId);

                    using (var picker = new FormWeightPointPicker(allRecs, savedOrder, yachtId)) {
                        if (picker.ShowDialog(csRhinoUi.RhinoOwner) != DialogResult.OK) return;
                        if (!picker.SelectedWeightInfoId.HasValue) return;
                        weightInfoId = picker.SelectedWeightInfoId.Value;
                    }

                    fromList = true;
                    break;
                }

                // Any other result, such as cancel, ends the command without changes.
                if (pick != GetResult.Object) return;

                pickedDot = go.Object(0).Object();
                break;
            }

            if (!fromList) {
                if (pickedDot == null) return;

                // The picked dot must be a weight dot of this project, in Item mode, with a
                // parsable WeightInfoID.
                if (pickedDot.Attributes.GetUserString("WeightPoint") != "1"
                    || pickedDot.Attributes.GetUserString("YachtID") != yachtId.ToString(CultureInfo.InvariantCulture)) {
                    csLogger.msgBox("That dot is not a weight point of the current project.");
                    return;
                }

                if (pickedDot.Attributes.GetUserString("PointMode") != "Item") {
                    csLogger.msgBox("Only Item-based points can be linked. " +
                                    "Switch to \"Item\" mode, Show Points, then link.");
                    return;
                }

                if (!int.TryParse(pickedDot.Attributes.GetUserString("WeightInfoID"), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out weightInfoId)) {
                    csLogger.msgBox("This dot has no WeightInfo id and cannot be linked.");
                    return;
                }
            } else if (csWeightObjectLink.FindWeightDot(doc, weightInfoId, yachtId) == null) {
                // List mode may choose a weight row that is not drawn yet; draw its dot.
                // Existing dots are not moved or duplicated.
                var allRecs = repoWeightInfo.GetWeightInfoByYachtId(yachtId);
                var selectedRecord = allRecs.FirstOrDefault(w => w.ID == weightInfoId);
                if (selectedRecord == null) {
                    csLogger.msgBox("Selected weight record could not be found.");
                    return;
                }

                DrawSinglePoint(selectedRecord.Category, selectedRecord.Item,
                    selectedRecord.Weight, selectedRecord.Margin.GetValueOrDefault(),
                    selectedRecord.LCG, selectedRecord.TCG, selectedRecord.VCG,
                    yachtId, selectedRecord.ID);
                doc.Views.Redraw();
            }

            // Without a preselection, prompt for the block instances to link.
            if (objectsToLink.Count == 0) {
                GetObject objs = new GetObject();
                objs.SetCommandPrompt("Select block object(s) to match with this weight point");
                objs.GeometryFilter = ObjectType.InstanceReference;
                objs.SubObjectSelect = false;
                // At least one instance, with no upper limit.
                objs.GetMultiple(1, 0);
                if (objs.CommandResult() != Result.Success) return;

                for (int i = 0; i < objs.ObjectCount; i++) {
                    var o = objs.Object(i).Object();
                    if (o != null) objectsToLink.Add(o);
                }
            }

            // One record density shared by the link below.
            var linkDensity = csWeightObjectLink.GetWeightRowDensity(yachtId, weightInfoId);

            // Re-linking an object that already carries another point's link must MOVE it,
            // not stack a second link onto the same object.
            var linkObjs = new List<RhinoObject>();
            var affectedPoints = new HashSet<int>();
            foreach (var o in objectsToLink) {
                if (o == null) continue;
                int? otherId = csWeightObjectLink.GetLinkedWeightId(o, yachtId);
                // An object linked to a different point is moved only after confirmation. Its old
                // point then sits on its remaining objects' centre with a new baseline, or goes
                // back to its record position when no object is left.
                if (otherId.HasValue && otherId.Value != weightInfoId) {
                    if (!csLogger.confirm(
                            string.Format("This object is already linked to weight point #{0}.\n", otherId.Value)
                            + string.Format("Move it to weight point #{0}?", weightInfoId)))
                        continue;   // leave this object on its existing link

                    csWeightObjectLink.ClearLink(doc, o);

                    // The old point moves to its remaining objects' centre — or, when this was
                    // the last linked object, back to its record.
                    var old = csWeightObjectLink.FindObjectsForWeight(doc, otherId.Value, yachtId);
                    if (old.Any()) {
                        csWeightObjectLink.RepositionDotToObject(doc, null, otherId.Value, yachtId);
                        csWeightObjectLink.MarkLinkBaseline(doc, otherId.Value, yachtId);
                    }
                    else
                        csWeightObjectLink.ResetDotToRecord(doc, otherId.Value, yachtId);
                    affectedPoints.Add(otherId.Value);
                }
                linkObjs.Add(o);
            }
            // Nothing to link when every object was declined or null.
            if (linkObjs.Count == 0) return;

            int linked = csWeightObjectLink.LinkObjectsToWeight(doc, linkObjs,
                weightInfoId, yachtId, linkDensity);
            if (linked == 0) { csLogger.msgBox("Linking failed."); return; }

            // Move the point onto its objects.
            csWeightObjectLink.RepositionDotToObject(doc, null, weightInfoId, yachtId);
            csWeightObjectLink.MarkLinkBaseline(doc, weightInfoId, yachtId);

            // Connectors of this project are removed after repositioning.
            csWeightObjectLink.RemoveConnectors(doc, yachtId);

            // Quantity/weight follow the number of linked objects, and LCG/TCG/VCG are read from
            // the objects' combined centre.
            var qty = csWeightObjectLink.ApplyLinkedQuantity(doc, yachtId, weightInfoId);

            // Points that lost an object are updated too.
            affectedPoints.Remove(weightInfoId);
            if (affectedPoints.Count > 0)
                csWeightObjectLink.ApplyLinkedQuantities(doc, yachtId, affectedPoints);

            bool cgWritten = csWeightObjectLink.AdoptCgFromObjects(doc, yachtId, weightInfoId);
            foreach (var oid in affectedPoints)
                csWeightObjectLink.AdoptCgFromObjects(doc, yachtId, oid);

            doc.Views.Redraw();

            // The stamp is recorded only when quantity or CG were written, so the idle watcher
            // does not report this command's own change.
            if (qty.Written || cgWritten) {
                _lastWeightStamp = repoWeightInfo.GetWeightStamp(yachtId);
                _lastStampYachtId = yachtId;
            }

            string msg = string.Format("Matched {0} object(s) with weight point #{1}.\n", linked, weightInfoId)
                       + "The dot now sits on their combined centre and follows them when moved.";
            if (cgWritten) msg += "\nLCG/TCG/VCG updated to the objects' combined centre.";
            if (qty.Written)
                msg += string.Format(CultureInfo.InvariantCulture,
                    "\n\nQuantity set to {0} pc, weight {1:0.##} kg ({2:0.##} kg × {0}).",
                    qty.Quantity, qty.Weight, qty.UnitWeight);

            csLogger.msgBox(msg);
        }

        /// <summary>
        /// Unlinks one picked object (Brep, mesh, block instance or extrusion) from its weight
        /// point in this project, then rebalances that point.
        /// </summary>
        private void btnUnlinkObject_Click(object sender, EventArgs e) {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            if (csAppConfig.yachtId == -1) {
                csLogger.msgBox("Please select a project first.");
                return;
            }

            int yachtId = csAppConfig.yachtId;

            GetObject go = new GetObject();
            go.SetCommandPrompt("Select the linked object to unlink");
            go.GeometryFilter = ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.Get();
            if (go.CommandResult() != Result.Success) return;

            RhinoObject obj = go.Object(0).Object();
            int? linkedId = csWeightObjectLink.GetLinkedWeightId(obj, yachtId);
            if (linkedId == null) {
                csLogger.msgBox("That object is not linked to a weight point of this project.");
                return;
            }

            csWeightObjectLink.ClearLink(doc, obj);

            // With other objects left, the dot moves to their centre and gets a new baseline, and
            // the CG is taken from them. With none left, the dot goes back to its record position.
            bool hasObjects = csWeightObjectLink.FindObjectsForWeight(doc, linkedId.Value, yachtId).Any();
            if (hasObjects) {
                // Other objects remain: the dot moves to their combined centre.
                csWeightObjectLink.RepositionDotToObject(doc, null, linkedId.Value, yachtId);
                csWeightObjectLink.MarkLinkBaseline(doc, linkedId.Value, yachtId);
            }

            // Quantity follows the objects that are still linked: 0 left → back to 1 pc.
            var qty = csWeightObjectLink.ApplyLinkedQuantity(doc, yachtId, linkedId.Value);

            bool cgWritten = false;
            if (hasObjects)
                cgWritten = csWeightObjectLink.AdoptCgFromObjects(doc, yachtId, linkedId.Value);
            else
                csWeightObjectLink.ResetDotToRecord(doc, linkedId.Value, yachtId);

            csWeightObjectLink.RemoveConnectors(doc, yachtId);
            doc.Views.Redraw();

            if (qty.Written || cgWritten) {
                _lastWeightStamp = repoWeightInfo.GetWeightStamp(yachtId);
                _lastStampYachtId = yachtId;
            }

            string msg = string.Format("Unlinked object from weight point #{0}.", linkedId.Value);
            if (qty.Written)
                msg += string.Format(CultureInfo.InvariantCulture,
                    "\nQuantity is now {0} pc, weight {1:0.##} kg.", qty.Quantity, qty.Weight);
            csLogger.msgBox(msg);
        }

        /// <summary>
        /// Clears Rhino's selection first, then selects the unlinked point dots and shows the
        /// summary dialog.
        /// </summary>
        private void btnSelectUnlinked_Click(object sender, EventArgs e) {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            csLogger.msgBox(SelectUnlinkedPoints(doc, true, "Select Unlinked Points").Summary());
        }

        /// <summary>
        /// Removes every weight-object link of the current project.
        /// </summary>
        private void btnUnlinkAll_Click(object sender, EventArgs e) {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            if (csAppConfig.yachtId == -1) {
                csLogger.msgBox("Please select a project first.");
                return;
            }

            int yachtId = csAppConfig.yachtId;

            var allLinks = csWeightObjectLink.EnumerateLinks(doc, yachtId).ToList();
            if (allLinks.Count == 0) {
                csLogger.msgBox("There are no weight-object links to remove.");
                return;
            }

            if (!csLogger.confirm(string.Format("Remove all {0} weight-object link(s) for this project?", allLinks.Count))) return;

            int removed = csWeightObjectLink.UnlinkAllLinks(doc, yachtId);
            doc.Views.Redraw();

            _lastWeightStamp = repoWeightInfo.GetWeightStamp(yachtId);
            _lastStampYachtId = yachtId;

            csLogger.msgBox(string.Format("Removed {0} weight-object link(s).\n", removed)
                          + "The freed items are back to 1 pc (weight = unit weight).");
        }

        // --- sync entry points ---

        /// <summary>
        /// Live evaluation against the CURRENT document: true when at least one unlinked Item
        /// dot differs from its weight record by ≥ 0.0001 m on any axis, or a linked point's
        /// objects moved since their baseline — i.e. Sync would actually apply a change.
        /// </summary>
        public bool HasUnsyncedMovedPoints() {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) {
                csLogger.debug("[UnsyncCheck] no active doc");
                return false;
            }
            if (csAppConfig.yachtId == -1) {
                csLogger.debug("[UnsyncCheck] no yacht selected");
                return false;
            }

            var recById = new Dictionary<int, WeightInfo>();
            foreach (var w0 in repoWeightInfo.GetWeightInfoByYachtId(csAppConfig.yachtId))
                recById[w0.ID] = w0;
            if (recById.Count == 0) {
                csLogger.debug("[UnsyncCheck] no weight records for yacht");
                return false;
            }

            // A weight point owned by links is judged on its combined CG, not on its own dot.
            var judgedByDot = new HashSet<int>();
            var linksByWeight = csWeightObjectLink.EnumerateLinks(doc, csAppConfig.yachtId)
                .GroupBy(p => p.Value)
                .ToDictionary(g => g.Key, g => g.Select(p => p.Key).ToList());

            var dots = csWeightObjectLink.AllObjects(doc).Where(o =>
                o.ObjectType == ObjectType.TextDot
                && o.Attributes.GetUserString("WeightPoint") == "1"
                && o.Attributes.GetUserString("YachtID") == csAppConfig.yachtId.ToString()).ToList();
            csLogger.debug(string.Format("[UnsyncCheck] yacht={0}, dots={1}",
                csAppConfig.yachtId, dots.Count));
            foreach (var obj in dots) {
                var dot = obj.Geometry as TextDot;
                if (dot == null) continue;
                if (obj.Attributes.GetUserString("PointMode") != "Item") continue;
                int weightId;
                if (!int.TryParse(obj.Attributes.GetUserString("WeightInfoID"),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out weightId)) continue;
                WeightInfo w;
                if (!recById.TryGetValue(weightId, out w)) continue;
                // Linked weights are left to the baseline check below, even when their dot has
                // moved.
                if (linksByWeight.ContainsKey(weightId)) continue;   // judged below, on the links
                judgedByDot.Add(weightId);
                double dl = dot.Point.X / 1000.0 - w.LCG;
                double dt = dot.Point.Y / 1000.0 - w.TCG;
                double dv = dot.Point.Z / 1000.0 - w.VCG;
                if (Math.Abs(dl) >= 0.0001 || Math.Abs(dt) >= 0.0001 || Math.Abs(dv) >= 0.0001) {
                    csLogger.debug(string.Format(
                        "[UnsyncCheck] moved dot id={0} dL={1:F4} dT={2:F4} dV={3:F4}",
                        weightId, dl, dt, dv));
                    return true;
                }
            }

            foreach (var kv in linksByWeight) {
                int weightId = kv.Key;
                if (judgedByDot.Contains(weightId)) continue;
                if (!recById.ContainsKey(weightId)) continue;
                var cg = csWeightObjectLink.ComputeCombinedCg(doc, kv.Value);
                // Baseline-first — raw distance would keep reporting a difference forever after viewing.
                if (cg.Valid && csWeightObjectLink.HasMovedSinceBaseline(doc, kv.Value, cg, 0.0001, false)) {
                    csLogger.debug(string.Format(
                        "[UnsyncCheck] moved linked obj id={0} (baseline delta)", weightId));
                    return true;
                }
            }
            csLogger.debug("[UnsyncCheck] no moved points detected");
            return false;
        }

        /// <summary>Programmatic Sync trigger; runs the same code as the Sync Moved Points button.</summary>
        public void PerformSync() {
            btnSyncWeights_Click(this, EventArgs.Empty);
        }

        // --- Geometry weight methods (category-independent) ---

        private void btnDefineWeight_Click(object sender, EventArgs e) {
            // The geometry handlers change weight definitions, so the list is rebuilt afterwards;
            // Select Unassigned changes only the selection and does not rebuild it.
            csGeometryWeightHandler.DefineWeight(RhinoDoc.ActiveDoc);
            PopulateDefinedWeights();
        }

        private void btnMatchWeight_Click(object sender, EventArgs e) {
            csGeometryWeightHandler.MatchWeight(RhinoDoc.ActiveDoc);
            PopulateDefinedWeights();
        }

        private void btnClearWeight_Click(object sender, EventArgs e) {
            csGeometryWeightHandler.ClearWeight(RhinoDoc.ActiveDoc);
            PopulateDefinedWeights();
        }

        private void btnSelectUnassigned_Click(object sender, EventArgs e) {
            csGeometryWeightHandler.SelectUnassigned(RhinoDoc.ActiveDoc);
        }

        /// <summary>
        /// Selects geometry that needs a weight definition AND weight point dots that have no
        /// linked object, reported in one dialog.
        /// </summary>
        private void btnSelectAllUnassigned_Click(object sender, EventArgs e) {
            // Selects geometry first, then points with unselectFirst false so the geometry
            // selection survives. Both results go into one dialog.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var total = System.Diagnostics.Stopwatch.StartNew();

            int geometrySelected;
            using (csRhinoUi.Busy()) {
                geometrySelected = csGeometryWeightHandler.SelectUnassigned(doc, true);
            }

            UnlinkedPointsResult points = SelectUnlinkedPoints(doc, false, "Select All Unassigned (points)");

            RhinoApp.WriteLine(string.Format("[Perf] Select All Unassigned: {0} ms total.", total.ElapsedMilliseconds));

            csLogger.msgBox("Select All Unassigned\n\n" +
                string.Format("Geometry: {0} object(s) with no weight definition selected.\n", geometrySelected) +
                "Weight points: " + points.OneLine() +
                "\n\nDetails are listed in the Rhino command line.");
        }

        private void btnCalculateWeight_Click(object sender, EventArgs e) {
            csGeometryWeightHandler.CalculateWeight(RhinoDoc.ActiveDoc);
        }

        private void btnShowGeomPoints_Click(object sender, EventArgs e) {
            csGeometryWeightHandler.ShowGeometryPoints(RhinoDoc.ActiveDoc);
        }

        private void btnHideGeomPoints_Click(object sender, EventArgs e) {
            csGeometryWeightHandler.HideGeometryPoints(RhinoDoc.ActiveDoc);
        }

        /// <summary>
        /// ShowMaterials returns whether the library changed; the list is rebuilt only then.
        /// </summary>
        private void btnWeightMaterials_Click(object sender, EventArgs e) {
            // The form writes the library itself; the list is refreshed when it reports a change.
            if (csGeometryWeightHandler.ShowMaterials())
                PopulateDefinedWeights();
        }

        private void btnBeamProfiles_Click(object sender, EventArgs e) {
            csGeometryWeightHandler.ShowBeamProfiles();
        }

        private void btnCreatePlate_Click(object sender, EventArgs e) {
            csGeometryWeightHandler.CreatePlate(RhinoDoc.ActiveDoc);
        }

        private void btnPreviewBeams_Click(object sender, EventArgs e) {
            csGeometryWeightHandler.PreviewBeams(RhinoDoc.ActiveDoc, BeamPreviewMode.Preview);
        }

        private void btnBakeBeams_Click(object sender, EventArgs e) {
            csGeometryWeightHandler.PreviewBeams(RhinoDoc.ActiveDoc, BeamPreviewMode.Bake);
        }

        private void btnClearBeamPreview_Click(object sender, EventArgs e) {
            csGeometryWeightHandler.PreviewBeams(RhinoDoc.ActiveDoc, BeamPreviewMode.Clear);
        }

        /// <summary>
        /// Hooks the selection events before the first populate, so later selection changes reach
        /// this panel.
        /// </summary>
        private void ucWeightPoints_Load(object sender, EventArgs e) {
            HookDefinedWeightsToSelection();
            RefreshProjectContext();
        }

        // ------------------------------------------------------------------
        // Defined Weights — the per-object weight list
        // ------------------------------------------------------------------

        private enum DefinedRowKind { Geometry, Undefined, Link, Total }

        /// <summary>One row of the Defined Weights list; kept in the ListViewItem's Tag.</summary>
        private sealed class DefinedWeightRow {
            public DefinedRowKind Kind;
            public Guid ObjectId;
            public string ObjectLabel;

            public string Name;
            public WeightType Type;
            public double UnitWeight;
            public string UnitLabel;

            public bool HasMeasure;
            public double Quantity;
            public double WeightKg;

            public bool HasCg;
            public double Lcg, Tcg, Vcg;

            public int LinkId;
            public string LinkCategory;
            public string LinkItem;
            public int LinkQuantity;
            public double LinkUnitWeight;

            public bool Undefined { get { return Kind == DefinedRowKind.Undefined; } }
        }

        /// <summary>
        /// All rows of the last build. ApplyDefinedFilter rebuilds the ListView from this list for
        /// each search term without reading the document again.
        /// </summary>
        private readonly List<DefinedWeightRow> _definedAll = new List<DefinedWeightRow>();

        /// True while the list shows the current Rhino selection rather than the whole document.
        private bool _definedFromSelection;

        /// True when the selection was long enough that we skipped the quantity calculation.
        private bool _definedMeasureSkipped;

        /// Values of the rows currently shown (filtered or not) — the TOTAL row's number.
        private double _definedShownKg;
        private int _definedShownUnmeasured;
        private bool _definedShownHasCg;
        private double _definedShownLcg;
        private double _definedShownTcg;
        private double _definedShownVcg;
        /// <summary>
        /// Null when the list has no rows; UpdateTotalRowForSelection then does nothing.
        /// </summary>
        private ListViewItem _definedTotalItem;
        /// <summary>
        /// Created on first use and then reused for every TOTAL row.
        /// </summary>
        private System.Drawing.Font _definedBoldFont;

        /// Keeps SelectedIndexChanged from feeding our own selection back into Rhino.
        private bool _suppressSelectionSync;

        /// True when the Rhino selection changed while this panel was not visible.
        /// Cleared by populate, which runs on open and on explicit refresh.
        private bool _definedDirty;

        /// True while one deferred refresh is queued on the UI thread (coalesces a rapid
        /// burst of select/deselect events into a single geometry pass).
        private bool _definedRefreshQueued;

        /// One-time event hookup for the Defined Weights panel.
        private bool _definedHooked;

        /// True when the list currently holds the whole-document inventory.
        private bool _definedDocListBuilt;

        /// Hard caps on per-selection work done inside Rhino's selection event.
        private const int MaxMeasuredSelection = 2000;      // rows with a full quantity calc
        /// <summary>
        /// Selections above 2000 objects are not measured at all. Below that, measuring stops for
        /// the remaining objects once 4000 ms have passed.
        /// </summary>
        private const int MeasureBudgetMs = 4000;           // stop calculating past this even under the cap

        /// <summary>
        /// Runs once per instance. The Rhino selection events are static and hooked once per
        /// process, and each newly hooked panel takes over _activeDefinedPanel. On handle
        /// destruction, isolated dots are shown again so they do not stay hidden without their
        /// panel.
        /// </summary>
        private void HookDefinedWeightsToSelection() {
            if (_definedHooked) return;
            _definedHooked = true;
            _activeDefinedPanel = this;

            HandleDestroyed += (s, e) => {
                try { RestoreIsolatedDots(RhinoDoc.ActiveDoc); } catch { }
                if (_activeDefinedPanel == this) _activeDefinedPanel = null;
            };

            lvDefinedWeights.ShowItemToolTips = true;
            lvDefinedWeights.DoubleClick += lvDefinedWeights_DoubleClick;
            // Refits columns only when the client width really changed and no fit is in progress;
            // setting column widths can itself raise SizeChanged.
            lvDefinedWeights.SizeChanged += (s, e) => {
                if (_fittingColumns) return;
                if (lvDefinedWeights.ClientSize.Width == _lastFitWidth) return;
                FitDefinedColumns();
            };
            // A panel that missed selection changes while hidden rebuilds once when it becomes
            // visible.
            VisibleChanged += (s, e) => {
                if (Visible && _definedDirty) PopulateDefinedWeights();
            };

            if (!_selEventsHooked) {
                _selEventsHooked = true;
                RhinoDoc.SelectObjects += (s, e) => NotifyDefinedPanel();
                RhinoDoc.DeselectObjects += (s, e) => NotifyDefinedPanel();
                RhinoDoc.DeselectAllObjects += (s, e) => NotifyDefinedPanel();
            }
        }

        /// <summary>
        /// Called for every select, deselect and deselect-all event. Without an active panel
        /// nothing happens.
        /// </summary>
        private static void NotifyDefinedPanel() {
            var panel = _activeDefinedPanel;
            if (panel != null) panel.QueueDefinedRefresh();
        }

        /// <summary>
        /// A burst of events queues one rebuild through BeginInvoke, which needs a live handle.
        /// Events raised by the panel's own select, hide and show calls are ignored. If BeginInvoke
        /// throws, the flag is reset so later events can queue.
        /// </summary>
        private void QueueDefinedRefresh() {
            if (_suppressSelectionSync) return;
            if (IsDisposed || !IsHandleCreated) return;
            if (_definedRefreshQueued) return;

            _definedRefreshQueued = true;
            try {
                BeginInvoke(new MethodInvoker(() => {
                    _definedRefreshQueued = false;
                    if (IsDisposed) return;
                    // A hidden panel only marks itself dirty; VisibleChanged rebuilds later.
                    if (!Visible) {
                        _definedDirty = true;
                        return;
                    }
                    PopulateDefinedWeights(true);
                }));
            }
            catch {
                _definedRefreshQueued = false;
            }
        }

        /// <summary>
        /// "Isolate selected": hides every weight point dot that does not belong to the
        /// weight points linked to the selected objects, and shows them again otherwise.
        /// </summary>
        private void ApplyPointIsolation(RhinoDoc doc, List<RhinoObject> selected) {
            // _isolating blocks re-entry. Isolation is undone when the box is unchecked, when
            // there is no project, or when no selected object is linked.
            if (doc == null || _isolating) return;

            if (chkIsolatePoint == null || !chkIsolatePoint.Checked) {
                RestoreIsolatedDots(doc);
                return;
            }

            int yachtId = csAppConfig.yachtId;
            if (yachtId == -1) {
                RestoreIsolatedDots(doc);
                return;
            }

            var keepIds = new HashSet<int>();
            if (selected != null) {
                foreach (var ro in selected) {
                    // Selected dots are ignored, so selecting a dot does not isolate.
                    if (ro == null || ro.ObjectType == ObjectType.TextDot) continue;
                    int? linkedId = csWeightObjectLink.GetLinkedWeightId(ro, yachtId);
                    if (linkedId.HasValue) keepIds.Add(linkedId.Value);
                }
            }
            if (keepIds.Count == 0) {
                RestoreIsolatedDots(doc);
                return;
            }

            // Categories of the kept records. Example: a selected object linked to record #42 in
            // "Deck" keeps Item dot 42 and the "Deck" category dot visible.
            var keepCats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var recById = GetWeightRecordMap(yachtId);
            if (recById != null) {
                foreach (int id in keepIds) {
                    WeightInfo rec;
                    if (recById.TryGetValue(id, out rec) && !string.IsNullOrWhiteSpace(rec.Category))
                        keepCats.Add(rec.Category.Trim());
                }
            }

            string yacht = yachtId.ToString(CultureInfo.InvariantCulture);
            var toHide = new List<Guid>();
            var toShow = new List<Guid>();
            using (csRhinoUi.Busy()) {
                foreach (var ro in csWeightObjectLink.AllObjects(doc)) {
                    if (ro == null || ro.ObjectType != ObjectType.TextDot) continue;
                    var a = ro.Attributes;
                    if (a.GetUserString("WeightPoint") != "1" || a.GetUserString("YachtID") != yacht) continue;

                    // Only dots that are visible and not yet tracked are hidden and recorded. Dots
                    // hidden by other means are left alone, and tracked dots that belong again are
                    // shown.
                    if (DotBelongsToSelection(a, keepIds, keepCats)) {
                        if (_isolatedDots.Remove(ro.Id)) toShow.Add(ro.Id);
                    }
                    else if (a.Visible && !_isolatedDots.Contains(ro.Id)) {
                        _isolatedDots.Add(ro.Id);
                        toHide.Add(ro.Id);
                    }
                }
            }

            if (toHide.Count == 0 && toShow.Count == 0) return;

            // Selection sync is suppressed while hiding and showing, so events raised by these
            // calls are not queued as a rebuild. The previous value is restored afterwards.
            _isolating = true;
            bool prevSuppress = _suppressSelectionSync;
            _suppressSelectionSync = true;
            try {
                foreach (var id in toHide) doc.Objects.Hide(id, true);
                foreach (var id in toShow) doc.Objects.Show(id, true);
            }
            finally {
                _suppressSelectionSync = prevSuppress;
                _isolating = false;
            }
            doc.Views.Redraw();
        }

        /// <summary>
        /// Item dots match by record id, Category dots by trimmed category. Any other mode returns
        /// false, so such dots are hidden while isolating.
        /// </summary>
        private static bool DotBelongsToSelection(ObjectAttributes a, HashSet<int> keepIds, HashSet<string> keepCats) {
            string mode = a.GetUserString("PointMode");
            if (mode == "Item") {
                int id;
                return int.TryParse(a.GetUserString("WeightInfoID"), NumberStyles.Integer,
                           CultureInfo.InvariantCulture, out id)
                       && keepIds.Contains(id);
            }
            if (mode == "Category") {
                string cat = (a.GetUserString("Category") ?? "").Trim();
                return cat.Length > 0 && keepCats.Contains(cat);
            }
            return false;
        }

        /// <summary>Shows every dot hidden by the isolation again.</summary>
        private void RestoreIsolatedDots(RhinoDoc doc) {
            if (_isolatedDots.Count == 0) return;

            var ids = _isolatedDots.ToList();
            _isolatedDots.Clear();
            if (doc == null) return;

            _isolating = true;
            bool prevSuppress = _suppressSelectionSync;
            _suppressSelectionSync = true;
            try {
                foreach (var id in ids) doc.Objects.Show(id, true);
            }
            finally {
                _suppressSelectionSync = prevSuppress;
                _isolating = false;
            }
            doc.Views.Redraw();
        }

        /// <summary>
        /// Unchecking shows the isolated dots at once; the rebuild then applies isolation again for
        /// the current state.
        /// </summary>
        private void chkIsolatePoint_CheckedChanged(object sender, EventArgs e) {
            if (!chkIsolatePoint.Checked) RestoreIsolatedDots(RhinoDoc.ActiveDoc);
            PopulateDefinedWeights();
        }

        /// Rebuilds the rows from the document.
        /// - selected present → rows of the selected objects only (measured)
        /// - nothing selected  → an inventory of every object with a weight type
        public void PopulateDefinedWeights() {
            PopulateDefinedWeights(fromSelectionEvent: false);
        }

        /// <summary>
        /// A deselect that leaves the inventory current only re-applies isolation and skips the
        /// rebuild.
        /// </summary>
        private void PopulateDefinedWeights(bool fromSelectionEvent) {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            var selected = new List<RhinoObject>();
            if (doc != null)
                foreach (var ro in doc.Objects.GetSelectedObjects(false, false))
                    if (ro != null) selected.Add(ro);

            if (fromSelectionEvent && selected.Count == 0 && !_definedFromSelection
                    && _definedDocListBuilt && !_definedDirty) {
                // Deselect while the inventory is already shown: only re-apply isolation.
                ApplyPointIsolation(doc, selected);
                return;
            }

            _definedDirty = false;
            _definedAll.Clear();
            _definedMeasureSkipped = false;
            // Selection mode is decided by whether anything is selected at this moment.
            _definedFromSelection = selected.Count > 0;
            _definedDocListBuilt = false;
            // Isolation follows every rebuild, so hidden dots always match the current selection.
            ApplyPointIsolation(doc, selected);

            bool withMeasure;
            IDisposable busy;
            if (_definedFromSelection) {
                withMeasure = selected.Count <= MaxMeasuredSelection;
                if (!withMeasure) {
                    // Over the selection cap: show the rows without quantities.
                    _definedMeasureSkipped = true;
                }
                busy = csRhinoUi.Busy();
                try { BuildDefinedRows(doc, selected, includeUndefined: true, measure: withMeasure, withLinks: true); }
                finally { if (busy != null) busy.Dispose(); }
            }
            else if (doc != null) {
                // Whole document: every object that carries a weight type.
                var all = new List<RhinoObject>();
                // The inventory holds only objects with a non-empty NSH_Type user string, is never
                // measured, has no link rows and is sorted by name ignoring case.
                foreach (var ro in doc.Objects) {
                    if (ro == null) continue;
                    if (!string.IsNullOrEmpty(ro.Attributes.GetUserString("NSH_Type")))
                        all.Add(ro);
                }
                busy = csRhinoUi.Busy();
                try { BuildDefinedRows(doc, all, includeUndefined: false, measure: false, withLinks: false); }
                finally { if (busy != null) busy.Dispose(); }

                _definedAll.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                _definedDocListBuilt = true;
            }

            ApplyDefinedFilter();
        }

        /// <summary>Reads the weight definition(s) of each object and optionally computes
        /// quantity + CG. Kept free of UI refresh calls.</summary>
        private void BuildDefinedRows(RhinoDoc doc, IEnumerable<RhinoObject> objects,
                bool includeUndefined, bool measure, bool withLinks) {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Quantities are computed in the document unit system; CG is shown in METERS.
            double toMeters = (doc != null)
                ? Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters)
                : 1.0;

            int yachtIdNow = csAppConfig.yachtId;
            Dictionary<int, WeightInfo> recById = null;   // built lazily, only if a link exists

            foreach (var ro in objects) {
                if (ro == null) continue;
                string label = DefinedObjectLabel(doc, ro);

                if (withLinks && yachtIdNow != -1) {
                    int? linkedId = csWeightObjectLink.GetLinkedWeightId(ro, yachtIdNow);
                    if (linkedId != null) {
                        if (recById == null) recById = GetWeightRecordMap(yachtIdNow);
                        WeightInfo rec;
                        if (recById != null && recById.TryGetValue(linkedId.Value, out rec))
                            _definedAll.Add(BuildLinkRow(ro, label, rec));
                    }
                }

                List<WeightEntry> defs;
                if (!WeightData.TryReadMany(ro, out defs) || defs.Count == 0) {
                    if (includeUndefined)
                        _definedAll.Add(new DefinedWeightRow {
                            Kind = DefinedRowKind.Undefined, ObjectId = ro.Id,
                            ObjectLabel = label, Name = "(no weight defined)",
                        });
                    continue;
                }

                // Once the budget has run out, the remaining objects are listed without
                // measurement and the header shows "measure limit hit".
                bool doMeasure = measure && sw.ElapsedMilliseconds < MeasureBudgetMs;
                if (measure && !doMeasure) _definedMeasureSkipped = true;

                List<WeightResult> results = null;
                if (doMeasure && doc != null) {
                    // A failed measure is logged and leaves that object's rows unmeasured.
                    try { results = GeometryWeightCalculator.ComputeAll(doc, ro).ToList(); }
                    catch (Exception ex) { csLogger.debug("[DefinedWeights] measure failed: " + ex.Message); }
                }

                foreach (var def in defs) {
                    var row = new DefinedWeightRow {
                        Kind = DefinedRowKind.Geometry,
                        ObjectId = ro.Id,
                        ObjectLabel = label,
                        Name = string.IsNullOrWhiteSpace(def.Name) ? "(unnamed)" : def.Name,
                        Type = def.Type,
                        UnitWeight = def.UnitWeight,
                        UnitLabel = def.UnitLabel,
                    };

                    if (results != null) {
                        // Match by type + name; a matched result is consumed.
                        int mi = results.FindIndex(r => r.Type == def.Type && r.Name == def.Name);
                        WeightResult m = mi >= 0 ? results[mi] : null;
                        if (mi >= 0) results.RemoveAt(mi);

                        if (m != null) {
                            row.HasMeasure = true;
                            row.Quantity = m.Quantity;
                            row.WeightKg = m.WeightKg;
                            row.HasCg = true;
                            row.Lcg = m.Centroid.X * toMeters;
                            row.Tcg = m.Centroid.Y * toMeters;
                            row.Vcg = m.Centroid.Z * toMeters;
                        }
                    }
                    _definedAll.Add(row);
                }
            }
        }

        /// <summary>
        /// The name is Item, else Category, else "weight point #id", shown behind an arrow.
        /// Quantity defaults to 1 and weight and CG come from the record, so HasMeasure is true.
        /// </summary>
        private static DefinedWeightRow BuildLinkRow(RhinoObject ro, string label, WeightInfo rec) {
            string name = string.IsNullOrWhiteSpace(rec.Item) ? rec.Category : rec.Item;
            if (string.IsNullOrWhiteSpace(name))
                name = "weight point #" + rec.ID.ToString(CultureInfo.InvariantCulture);

            return new DefinedWeightRow {
                Kind = DefinedRowKind.Link,
                ObjectId = ro.Id,
                ObjectLabel = label,
                Name = "→ " + name,
                LinkId = rec.ID,
                LinkCategory = rec.Category ?? "",
                LinkItem = rec.Item ?? "",
                LinkQuantity = rec.Quantity.GetValueOrDefault(1),
                LinkUnitWeight = rec.UnitWeight.GetValueOrDefault(),
                HasCg = true, Lcg = rec.LCG, Tcg = rec.TCG, Vcg = rec.VCG,
                WeightKg = rec.Weight, HasMeasure = true,
            };
        }

        // Selection events can fire many times per second; caching the weight records keeps
        // that from becoming one database query per event. Refetched when the weight stamp
        // changes, checked at most every few seconds.
        private static int _defLinkRecYacht = -1;
        /// <summary>
        /// Time of the last stamp check; together with the 3-second lifetime it limits database
        /// stamp reads during selection bursts.
        /// </summary>
        private static DateTime _defLinkRecChecked = DateTime.MinValue;
        private static readonly TimeSpan DefLinkRecTtl = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Within 3 s for the same project the cache is returned without a query. After that the
        /// stamp is read; an unchanged stamp keeps the cache for another 3 s, and a changed stamp
        /// or another project reloads it. Failure returns null, which callers treat as "no
        /// records".
        /// </summary>
        private static Dictionary<int, WeightInfo> GetWeightRecordMap(int yachtId) {
            try {
                // The cache is static, so it is keyed by yacht as well.
                bool sameYacht = _defLinkRecs != null && _defLinkRecYacht == yachtId;
                if (sameYacht && DateTime.UtcNow - _defLinkRecChecked < DefLinkRecTtl)
                    return _defLinkRecs;

                string stamp = repoWeightInfo.GetWeightStamp(yachtId);
                _defLinkRecChecked = DateTime.UtcNow;
                if (sameYacht && _defLinkRecStamp == stamp)
                    return _defLinkRecs;

                var recs = repoWeightInfo.GetWeightInfoByYachtId(yachtId);
                var map = new Dictionary<int, WeightInfo>();
                if (recs != null) foreach (var w in recs) map[w.ID] = w;
                _defLinkRecs = map;
                _defLinkRecYacht = yachtId;
                _defLinkRecStamp = stamp;
                return map;
            }
            catch (Exception ex) {
                csLogger.debug("[DefinedWeights] weight records unavailable: " + ex.Message);
                return null;
            }
        }

        private static Dictionary<int, WeightInfo> _defLinkRecs;
        private static string _defLinkRecStamp;

        /// <summary>Object name + layer name, so a selection spanning several layers is readable.</summary>
        private static string DefinedObjectLabel(RhinoDoc doc, RhinoObject ro) {
            string n = (ro.Name ?? "").Trim();
            if (n.Length == 0) n = ro.ObjectType.ToString();

            string layer = "";
            try {
                int li = ro.Attributes.LayerIndex;
                if (doc != null && li >= 0 && li < doc.Layers.Count)
                    layer = doc.Layers[li].Name;
            }
            catch { }

            return layer.Length > 0 ? (n + "  ·  " + layer) : n;
        }

        /// <summary>Numbers in the invariant culture with at most the given number of decimals.</summary>
        private static string DefinedNum(double v, int maxDecimals) {
            // NaN or infinity shows a dash. Trailing zeros are dropped: 3.10 with 2 decimals gives
            // "3.1", and 2.0 gives "2", using invariant culture.
            if (double.IsNaN(v) || double.IsInfinity(v)) return "—";
            string fmt = maxDecimals <= 0 ? "0" : "0." + new string('#', maxDecimals);
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Guards against re-entry, because setting column widths can raise SizeChanged while a fit
        /// is in progress.
        /// </summary>
        private bool _fittingColumns;
        /// <summary>
        /// Client width at the last fit; the SizeChanged handler skips fits at the same width.
        /// </summary>
        private int _lastFitWidth = -1;

        /// <summary>Fits the value columns to their content (capped) and gives the remaining
        /// width to the name column.</summary>
        private void FitDefinedColumns() {
            if (_fittingColumns) return;
            var lv = lvDefinedWeights;
            if (lv.Columns.Count < 2) return;
            _fittingColumns = true;
            try { FitDefinedColumnsCore(lv); }
            finally {
                _lastFitWidth = lv.ClientSize.Width;
                _fittingColumns = false;
            }
        }

        /// <summary>
        /// Width -1 sizes each value column to its content. The result is at least the header plus
        /// 14 px and at most 56 px. The name column takes what is left minus 4 px, but never less
        /// than 60. Example: client width 279 and values 200 → name 75.
        /// </summary>
        private static void FitDefinedColumnsCore(ListView lv) {
            // Compact widths for every VALUE column (header included); every pixel the value
            // columns do not use belongs to the name.
            const int ValueMax = 56;

            int valuesSum = 0;
            for (int i = 1; i < lv.Columns.Count; i++) {
                var c = lv.Columns[i];
                int hdr = TextRenderer.MeasureText(c.Text, lv.Font).Width + 14;
                int fitWidth = hdr;
                if (lv.Items.Count > 0) {
                    c.Width = -1;
                    fitWidth = Math.Max(c.Width, hdr);
                }
                c.Width = Math.Min(fitWidth, ValueMax);
                valuesSum += c.Width;
            }

            int reserve = 4;                                         // list border
            int nameFit = lv.ClientSize.Width - valuesSum - reserve;
            lv.Columns[0].Width = Math.Max(60, nameFit);
        }

        private void ApplyDefinedFilter() {
            // The search matches Name or ObjectLabel as a case-insensitive substring; empty shows
            // every row.
            string term = (txtSearchDefined.Text ?? "").Trim();

            lvDefinedWeights.BeginUpdate();
            try {
                lvDefinedWeights.Items.Clear();
                lvDefinedWeights.Groups.Clear();
                // Groups per object appear only in selection mode; the inventory is a flat list.
                lvDefinedWeights.ShowGroups = _definedFromSelection;

                var groups = new Dictionary<Guid, ListViewGroup>();
                int shownItems = 0, unmeasured = 0;
                int linkShown = 0;
                double kg = 0, linkKg = 0, cgW = 0, sumLcg = 0, sumTcg = 0, sumVcg = 0;

                foreach (var row in _definedAll) {
                    if (term.Length > 0
                        && (row.Name ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0
                        && (row.ObjectLabel ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    var it = MakeDefinedItem(row);
                    if (_definedFromSelection) {
                        ListViewGroup g;
                        if (!groups.TryGetValue(row.ObjectId, out g)) {
                            g = new ListViewGroup(row.ObjectLabel);
                            groups[row.ObjectId] = g;
                            lvDefinedWeights.Groups.Add(g);
                        }
                        it.Group = g;
                    }
                    lvDefinedWeights.Items.Add(it);
                    // Linked weight point rows are record values: counted separately, never
                    // added to the geometry total or its CG.
                    if (row.Kind == DefinedRowKind.Link) {
                        linkShown++;
                        linkKg += row.WeightKg;
                        continue;
                    }

                    shownItems++;
                    // Unmeasured Geometry rows are counted as n/m; Undefined rows add neither
                    // weight nor count.
                    if (row.HasMeasure) { kg += row.WeightKg; }
                    else if (row.Kind == DefinedRowKind.Geometry) { unmeasured++; }

                    // The CG is weighted by measured weight, and rows with zero weight are left
                    // out. Example: 10 kg at LCG 2 and 30 kg at LCG 6 → LCG 5.
                    if (row.HasMeasure && row.HasCg && row.WeightKg > 0) {
                        cgW += row.WeightKg;
                        sumLcg += row.Lcg * row.WeightKg;
                        sumTcg += row.Tcg * row.WeightKg;
                        sumVcg += row.Vcg * row.WeightKg;
                    }
                }

                _definedShownHasCg = cgW > 1e-12;
                if (_definedShownHasCg) {
                    _definedShownLcg = sumLcg / cgW;
                    _definedShownTcg = sumTcg / cgW;
                    _definedShownVcg = sumVcg / cgW;
                }
                _definedShownKg = kg;
                // The unmeasured count is used only in selection mode; the inventory is unmeasured
                // by design.
                _definedShownUnmeasured = _definedFromSelection ? unmeasured : 0;
                AppendTotalRow(kg, linkKg, _definedShownUnmeasured, anyRows: (shownItems + linkShown) > 0);
                UpdateDefinedHeader(groups.Count, shownItems, kg, linkShown, linkKg);
            }
            finally {
                lvDefinedWeights.EndUpdate();
            }

            // Fit AFTER EndUpdate, so the value columns are sized for the new rows.
            FitDefinedColumns();
        }

        /// <summary>
        /// Column order matches the designer: Name, Type, Unit, Qty, kg, LCG, TCG, VCG. The row
        /// goes in Tag for the selection and double-click handlers.
        /// </summary>
        private static ListViewItem MakeDefinedItem(DefinedWeightRow row) {
            var it = new ListViewItem(row.Name);

            if (row.Kind == DefinedRowKind.Link) {
                // The object name carries the arrow, the remaining columns describe the
                // linked weight point.
                it.SubItems.Add("Point");
                it.SubItems.Add(row.LinkUnitWeight > 0 ? DefinedNum(row.LinkUnitWeight, 2) : "—");
                it.SubItems.Add(DefinedNum(row.LinkQuantity, 0));
                it.SubItems.Add(DefinedNum(row.WeightKg, 2));
                it.ForeColor = Color.FromArgb(38, 92, 170);
            }
            else {
                it.SubItems.Add(row.Undefined ? "—" : row.Type.ToString());
                it.SubItems.Add(row.Undefined ? "—" : DefinedNum(row.UnitWeight, 2));
                it.SubItems.Add(row.HasMeasure ? DefinedNum(row.Quantity, 3) : "—");
                it.SubItems.Add(row.HasMeasure ? DefinedNum(row.WeightKg, 2) : "—");
                if (row.Undefined) it.ForeColor = Color.Gray;
            }

            it.SubItems.Add(row.HasCg ? DefinedNum(row.Lcg, 2) : "—");
            it.SubItems.Add(row.HasCg ? DefinedNum(row.Tcg, 2) : "—");
            it.SubItems.Add(row.HasCg ? DefinedNum(row.Vcg, 2) : "—");
            it.Tag = row;
            it.ToolTipText = DefinedTooltip(row);
            return it;
        }

        /// <summary>Sum of the rows currently shown. Only weight is summed — adding pipe
        /// length to a pipe volume would be a nonsense number.</summary>
        private void AppendTotalRow(double kg, double linkKg, int unmeasured, bool anyRows) {
            _definedTotalItem = null;
            if (!anyRows) return;

            if (_definedBoldFont == null)
                _definedBoldFont = new System.Drawing.Font(lvDefinedWeights.Font, FontStyle.Bold);

            var it = new ListViewItem("TOTAL");
            it.SubItems.Add("");
            it.SubItems.Add("");
            it.SubItems.Add(unmeasured > 0 ? unmeasured.ToString() + " n/m" : "");
            it.SubItems.Add(TotalText(kg, unmeasured));
            it.SubItems.Add(_definedShownHasCg ? DefinedNum(_definedShownLcg, 2) : "—");
            it.SubItems.Add(_definedShownHasCg ? DefinedNum(_definedShownTcg, 2) : "—");
            it.SubItems.Add(_definedShownHasCg ? DefinedNum(_definedShownVcg, 2) : "—");
            it.Tag = new DefinedWeightRow { Kind = DefinedRowKind.Total };
            it.Font = _definedBoldFont;
            it.BackColor = Color.FromArgb(238, 241, 245);

            var sb = new System.Text.StringBuilder();
            sb.Append("Geometry weights: ").Append(DefinedNum(kg, 2)).AppendLine(" kg");
            if (unmeasured > 0)
                sb.Append(unmeasured).AppendLine(" row(s) could not be measured — this total is a lower bound.");
            if (_definedShownHasCg)
                sb.Append("Combined CG (m): L ").Append(DefinedNum(_definedShownLcg, 3))
                  .Append("  ·  T ").Append(DefinedNum(_definedShownTcg, 3))
                  .Append("  ·  V ").AppendLine(DefinedNum(_definedShownVcg, 3));
            if (linkKg > 0)
                sb.Append("Linked weight points: ").Append(DefinedNum(linkKg, 2))
                  .AppendLine(" kg (analytics records — NOT added to the geometry total)");
            sb.Append("Select rows to see their subtotal here.");
            it.ToolTipText = sb.ToString();

            // Whole-document inventory is not measured, so its TOTAL row shows no numbers.
            if (!_definedFromSelection) {
                it.SubItems[3].Text = "";
                it.SubItems[4].Text = "—";
                it.SubItems[5].Text = "—";
                it.SubItems[6].Text = "—";
                it.SubItems[7].Text = "—";
                it.ToolTipText = "Select objects in Rhino to measure quantities and get a total.";
            }

            // Pinned to the bottom, in its own group, so the total never looks like it belongs
            // to an object.
            if (_definedFromSelection) {
                var g = new ListViewGroup("Total");
                lvDefinedWeights.Groups.Add(g);
                it.Group = g;
            }
            lvDefinedWeights.Items.Add(it);
            _definedTotalItem = it;
        }

        private static string TotalText(double kg, int unmeasured) {
            // Example: 120.5 kg with 2 unmeasured rows → "≥ 120.5", since the real total can only
            // be higher.
            return (unmeasured > 0 ? "≥ " : "") + DefinedNum(kg, 2);
        }

        /// <summary>Updates the TOTAL row to the selected rows; with no rows selected it shows
        /// the total of all shown rows.</summary>
        private void UpdateTotalRowForSelection() {
            var it = _definedTotalItem;
            if (it == null || it.ListView == null) return;

            if (!_definedFromSelection) {
                return;
            }

            double kg = 0;
            double cgW = 0, sumLcg = 0, sumTcg = 0, sumVcg = 0;
            int count = 0, unmeasured = 0;
            foreach (ListViewItem sel in lvDefinedWeights.SelectedItems) {
                var row = sel.Tag as DefinedWeightRow;
                if (row == null || row.Kind == DefinedRowKind.Total) continue;
                // Link rows are record values, not geometry — never part of the subtotal.
                if (row.Kind == DefinedRowKind.Link) continue;

                count++;
                if (row.HasMeasure) kg += row.WeightKg;
                else unmeasured++;

                if (row.HasMeasure && row.HasCg && row.WeightKg > 0) {
                    cgW += row.WeightKg;
                    sumLcg += row.Lcg * row.WeightKg;
                    sumTcg += row.Tcg * row.WeightKg;
                    sumVcg += row.Vcg * row.WeightKg;
                }
            }

            if (count == 0) {
                it.Text = "TOTAL";
                it.SubItems[3].Text = _definedShownUnmeasured > 0 ? _definedShownUnmeasured.ToString() + " n/m" : "";
                it.SubItems[4].Text = TotalText(_definedShownKg, _definedShownUnmeasured);
                // Restore the whole-list CG.
                it.SubItems[5].Text = _definedShownHasCg ? DefinedNum(_definedShownLcg, 2) : "—";
                it.SubItems[6].Text = _definedShownHasCg ? DefinedNum(_definedShownTcg, 2) : "—";
                it.SubItems[7].Text = _definedShownHasCg ? DefinedNum(_definedShownVcg, 2) : "—";
                return;
            }

            it.Text = "TOTAL (" + count.ToString() + " selected)";
            it.SubItems[3].Text = unmeasured > 0 ? unmeasured.ToString() + " n/m" : "";
            it.SubItems[4].Text = TotalText(kg, unmeasured);
            bool hasCg = cgW > 1e-12; 
            it.SubItems[5].Text = hasCg ? DefinedNum(sumLcg / cgW, 2) : "—";
            it.SubItems[6].Text = hasCg ? DefinedNum(sumTcg / cgW, 2) : "—";
            it.SubItems[7].Text = hasCg ? DefinedNum(sumVcg / cgW, 2) : "—";
        }

        /// <summary>
        /// Link tooltips say the figures come from the weight record; geometry tooltips give the
        /// definition, quantity with unit (m2, m3, or m for any other type), weight and CG.
        /// </summary>
        private static string DefinedTooltip(DefinedWeightRow row) {
            if (row.Kind == DefinedRowKind.Total) return "Sum of the rows above.";

            if (row.Kind == DefinedRowKind.Link) {
                // The number shown here comes from the weight RECORD, not from the
                // object's own geometry — say so.
                var lb = new System.Text.StringBuilder();
                lb.AppendLine(row.ObjectLabel);
                lb.AppendLine("Linked to weight point #" + row.LinkId.ToString());
                if (!string.IsNullOrWhiteSpace(row.LinkCategory)) lb.AppendLine("Category: " + row.LinkCategory);
                if (!string.IsNullOrWhiteSpace(row.LinkItem)) lb.AppendLine("Item: " + row.LinkItem);
                lb.AppendLine("Objects on this point: " + row.LinkQuantity.ToString());
                if (row.LinkUnitWeight > 0)
                    lb.AppendLine("Unit weight: " + DefinedNum(row.LinkUnitWeight, 3) + " kg");
                lb.AppendLine("Record weight: " + DefinedNum(row.WeightKg, 2) + " kg");
                lb.Append("CG (m)   L ").Append(DefinedNum(row.Lcg, 3))
                  .Append("  ·  T ").Append(DefinedNum(row.Tcg, 3))
                  .Append("  ·  V ").Append(DefinedNum(row.Vcg, 3));
                return lb.ToString();
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(row.ObjectLabel);

            if (row.Undefined) {
                sb.Append("No weight definition — use \"Define Weight\".");
                return sb.ToString();
            }

            sb.AppendLine(row.Name + "  (" + row.Type.ToString() + ")");
            sb.Append("Unit weight: ").Append(DefinedNum(row.UnitWeight, 3)).Append(" ").AppendLine(row.UnitLabel);

            if (row.HasMeasure) {
                string qtyUnit = row.Type == WeightType.Area ? "m2"
                               : row.Type == WeightType.Volume ? "m3" : "m";
                sb.Append("Quantity: ").Append(DefinedNum(row.Quantity, 4)).Append(" ").AppendLine(qtyUnit);
                sb.Append("Weight: ").Append(DefinedNum(row.WeightKg, 2)).AppendLine(" kg");
                if (row.HasCg)
                    sb.Append("CG (m)   L ").Append(DefinedNum(row.Lcg, 3))
                      .Append("  ·  T ").Append(DefinedNum(row.Tcg, 3))
                      .Append("  ·  V ").Append(DefinedNum(row.Vcg, 3));
            }
            else {
                sb.Append("Quantity/weight not measured.");
            }
            return sb.ToString();
        }

        /// <summary>
        /// In selection mode the row count is shown as "layers" and the linked points appear
        /// separately. The inventory shows only its row count.
        /// </summary>
        private void UpdateDefinedHeader(int objectCount, int rowCount, double totalKg,
                int linkCount, double linkKg) {
            if (_definedFromSelection) {
                groupBox3.Text = "Selected Weights";
                var sb = new System.Text.StringBuilder();
                sb.Append(objectCount).Append(objectCount == 1 ? " object · " : " objects · ");
                sb.Append(rowCount).Append(rowCount == 1 ? " layer · " : " layers · ");
                sb.Append(TotalText(totalKg, _definedShownUnmeasured)).Append(" kg");
                if (linkCount > 0) {
                    sb.Append(" · ").Append(linkCount).Append(linkCount == 1 ? " linked point (" : " linked points (")
                      .Append(DefinedNum(linkKg, 2)).Append(" kg)");
                }
                if (_definedMeasureSkipped) sb.Append(" · measure limit hit");
                lblDefinedSummary.Text = sb.ToString();
                return;
            }

            groupBox3.Text = "Defined Weights";
            lblDefinedSummary.Text = rowCount == 0
                ? "No weight definitions in this document."
                : string.Format(CultureInfo.InvariantCulture, "Whole document · {0} row{1} — select objects to inspect",
                    rowCount, rowCount == 1 ? "" : "s");
        }

        private void txtSearchDefined_TextChanged(object sender, EventArgs e) {
            ApplyDefinedFilter();
        }

        private void btnRefreshDefined_Click(object sender, EventArgs e) {
            PopulateDefinedWeights();
        }

        /// <summary>
        /// In selection mode the list already mirrors Rhino, so only the TOTAL row changes. In the
        /// inventory, picked rows, Link rows included, replace Rhino's selection. Suppression stops
        /// the selection events from rebuilding the list, which would switch it to selection mode.
        /// </summary>
        private void lvDefinedWeights_SelectedIndexChanged(object sender, EventArgs e) {
            UpdateTotalRowForSelection();   // the click itself only changes the selection — no rebuild

            // Rows built from the Rhino selection already mirror it; only the whole-document
            // inventory pushes the picked rows back into Rhino.
            if (_definedFromSelection) {
                return;
            }

            if (lvDefinedWeights.SelectedItems.Count == 0) return;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            _suppressSelectionSync = true;
            try {
                doc.Objects.UnselectAll();
                foreach (ListViewItem it in lvDefinedWeights.SelectedItems) {
                    var row = it.Tag as DefinedWeightRow;
                    if (row == null || row.Kind == DefinedRowKind.Total) continue;
                    doc.Objects.Select(row.ObjectId, true);
                }
                doc.Views.Redraw();
            }
            finally { _suppressSelectionSync = false; }
        }

        /// <summary>
        /// Zooms to the object's bounding box, enlarged by 15 % of its diagonal but at least ten
        /// times the model tolerance. Example: a 2000-unit diagonal grows by 300 on each side.
        /// </summary>
        private void lvDefinedWeights_DoubleClick(object sender, EventArgs e) {
            if (lvDefinedWeights.SelectedItems.Count == 0) return;

            var row = lvDefinedWeights.SelectedItems[0].Tag as DefinedWeightRow;
            if (row == null || row.Kind == DefinedRowKind.Total) return;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            RhinoObject ro = doc.Objects.FindId(row.ObjectId);
            if (ro == null || ro.Geometry == null) return;

            BoundingBox bbox = ro.Geometry.GetBoundingBox(true);
            if (!bbox.IsValid) return;

            bbox.Inflate(Math.Max(bbox.Diagonal.Length * 0.15, doc.ModelAbsoluteTolerance * 10));
            RhinoView view = doc.Views.ActiveView;
            if (view == null) return;

            view.ActiveViewport.ZoomBoundingBox(bbox);
            doc.Views.Redraw();
        }

        /// <summary>
        /// Keeps the whole panel in step with the active project: label + controls + LoadCase
        /// list from the database, the weight-point category filter and the Defined Weights list.
        /// </summary>
        public void RefreshProjectContext() {
            lblProjectName.Text = csAppConfig.projectName;
            setVisibilitiesAndEnables();
            loadLvLoadCase();
            PopulatePointCategoryFilter();
            PopulateDefinedWeights();
        }

        // ------------------------------------------------------------------
        // Designer
        // ------------------------------------------------------------------

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Category mode is checked at start. The ID column of the load-case list has zero width.
        /// At runtime LayoutButtonPair overrides the bounds of the paired buttons set here.
        /// </summary>
        private void InitializeComponent() {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.rbItemBased = new System.Windows.Forms.RadioButton();
            this.chkIsolatePoint = new System.Windows.Forms.CheckBox();
            this.rbCategoryBased = new System.Windows.Forms.RadioButton();
            this.lblPointFilter = new System.Windows.Forms.Label();
            this.cbPointCategory = new System.Windows.Forms.ComboBox();
            this.btnUpdatePoints = new System.Windows.Forms.Button();
            this.btnHidePoints = new System.Windows.Forms.Button();
            this.btnShowPoints = new System.Windows.Forms.Button();
            this.btnSyncWeights = new System.Windows.Forms.Button();
            this.btnLinkObject = new System.Windows.Forms.Button();
            this.btnUnlinkObject = new System.Windows.Forms.Button();
            this.btnUnlinkAll = new System.Windows.Forms.Button();
            this.btnCreateWeightItem = new System.Windows.Forms.Button();
            this.btnSelectUnlinked = new System.Windows.Forms.Button();
            this.lvLoadCase = new System.Windows.Forms.ListView();
            this.colID = new System.Windows.Forms.ColumnHeader();
            this.colType = new System.Windows.Forms.ColumnHeader();
            this.colWeight = new System.Windows.Forms.ColumnHeader();
            this.colLcg = new System.Windows.Forms.ColumnHeader();
            this.colTcg = new System.Windows.Forms.ColumnHeader();
            this.colVcg = new System.Windows.Forms.ColumnHeader();
            this.lblProjectName = new System.Windows.Forms.Label();
            this.lblProject = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnDefineWeight = new System.Windows.Forms.Button();
            this.btnMatchWeight = new System.Windows.Forms.Button();
            this.btnClearWeight = new System.Windows.Forms.Button();
            this.btnSelectUnassigned = new System.Windows.Forms.Button();
            this.btnCalculateWeight = new System.Windows.Forms.Button();
            this.btnWeightMaterials = new System.Windows.Forms.Button();
            this.btnBeamProfiles = new System.Windows.Forms.Button();
            this.btnCreatePlate = new System.Windows.Forms.Button();
            this.btnPreviewBeams = new System.Windows.Forms.Button();
            this.btnBakeBeams = new System.Windows.Forms.Button();
            this.btnClearBeamPreview = new System.Windows.Forms.Button();
            this.btnShowGeomPoints = new System.Windows.Forms.Button();
            this.btnHideGeomPoints = new System.Windows.Forms.Button();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.btnSelectAllUnassigned = new System.Windows.Forms.Button();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.txtSearchDefined = new System.Windows.Forms.TextBox();
            this.btnRefreshDefined = new System.Windows.Forms.Button();
            this.lvDefinedWeights = new System.Windows.Forms.ListView();
            this.colDefName = new System.Windows.Forms.ColumnHeader();
            this.colDefType = new System.Windows.Forms.ColumnHeader();
            this.colDefUnit = new System.Windows.Forms.ColumnHeader();
            this.colDefQty = new System.Windows.Forms.ColumnHeader();
            this.colDefWeight = new System.Windows.Forms.ColumnHeader();
            this.colDefLcg = new System.Windows.Forms.ColumnHeader();
            this.colDefTcg = new System.Windows.Forms.ColumnHeader();
            this.colDefVcg = new System.Windows.Forms.ColumnHeader();
            this.lblDefinedSummary = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnCreateWeightItem);
            this.groupBox1.Controls.Add(this.btnSelectUnlinked);
            this.groupBox1.Controls.Add(this.btnUnlinkObject);
            this.groupBox1.Controls.Add(this.btnUnlinkAll);
            this.groupBox1.Controls.Add(this.btnLinkObject);
            this.groupBox1.Controls.Add(this.btnSyncWeights);
            this.groupBox1.Controls.Add(this.chkIsolatePoint);
            this.groupBox1.Controls.Add(this.rbItemBased);
            this.groupBox1.Controls.Add(this.rbCategoryBased);
            this.groupBox1.Controls.Add(this.lblPointFilter);
            this.groupBox1.Controls.Add(this.cbPointCategory);
            this.groupBox1.Controls.Add(this.btnHidePoints);
            this.groupBox1.Controls.Add(this.btnShowPoints);
            this.groupBox1.Location = new System.Drawing.Point(3, 224);
            this.groupBox1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(291, 248);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Weight Points";
            // 
            // rbItemBased
            // 
            this.rbItemBased.AutoSize = true;
            this.rbItemBased.Location = new System.Drawing.Point(83, 19);
            this.rbItemBased.Name = "rbItemBased";
            this.rbItemBased.Size = new System.Drawing.Size(45, 17);
            this.rbItemBased.TabIndex = 4;
            this.rbItemBased.Text = "Item";
            this.rbItemBased.UseVisualStyleBackColor = true;
            // 
            // rbCategoryBased
            // 
            this.rbCategoryBased.AutoSize = true;
            this.rbCategoryBased.Checked = true;
            this.rbCategoryBased.Location = new System.Drawing.Point(10, 19);
            this.rbCategoryBased.Name = "rbCategoryBased";
            this.rbCategoryBased.Size = new System.Drawing.Size(70, 17);
            this.rbCategoryBased.TabIndex = 3;
            this.rbCategoryBased.TabStop = true;
            this.rbCategoryBased.Text = "Category ";
            this.rbCategoryBased.UseVisualStyleBackColor = true;
            // 
            // chkIsolatePoint
            // 
            this.chkIsolatePoint.AutoSize = true;
            this.chkIsolatePoint.Location = new System.Drawing.Point(146, 20);
            this.chkIsolatePoint.Name = "chkIsolatePoint";
            this.chkIsolatePoint.Size = new System.Drawing.Size(103, 17);
            this.chkIsolatePoint.TabIndex = 10;
            this.chkIsolatePoint.Text = "Isolate selected";
            this.chkIsolatePoint.UseVisualStyleBackColor = true;
            this.chkIsolatePoint.CheckedChanged += new System.EventHandler(this.chkIsolatePoint_CheckedChanged);
            // 
            // lblPointFilter
            // 
            this.lblPointFilter.AutoSize = true;
            this.lblPointFilter.Location = new System.Drawing.Point(7, 45);
            this.lblPointFilter.Name = "lblPointFilter";
            this.lblPointFilter.Size = new System.Drawing.Size(32, 13);
            this.lblPointFilter.TabIndex = 11;
            this.lblPointFilter.Text = "Filter:";
            // 
            // cbPointCategory
            // 
            this.cbPointCategory.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbPointCategory.FormattingEnabled = true;
            this.cbPointCategory.Location = new System.Drawing.Point(45, 41);
            this.cbPointCategory.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.cbPointCategory.Name = "cbPointCategory";
            this.cbPointCategory.Size = new System.Drawing.Size(240, 21);
            this.cbPointCategory.TabIndex = 12;
            this.cbPointCategory.SelectedIndexChanged += new System.EventHandler(this.cbPointCategory_SelectedIndexChanged);
            // 
            // btnUpdatePoints
            // 
            this.btnUpdatePoints.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnUpdatePoints.Location = new System.Drawing.Point(262, 3);
            this.btnUpdatePoints.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnUpdatePoints.Name = "btnUpdatePoints";
            this.btnUpdatePoints.Size = new System.Drawing.Size(32, 28);
            this.btnUpdatePoints.TabIndex = 2;
            this.btnUpdatePoints.UseVisualStyleBackColor = true;
            this.btnUpdatePoints.Click += new System.EventHandler(this.btnUpdatePoints_Click);
            // 
            // btnHidePoints
            // 
            this.btnHidePoints.Location = new System.Drawing.Point(148, 70);
            this.btnHidePoints.Name = "btnHidePoints";
            this.btnHidePoints.Size = new System.Drawing.Size(137, 23);
            this.btnHidePoints.TabIndex = 1;
            this.btnHidePoints.Text = "Hide Points";
            this.btnHidePoints.UseVisualStyleBackColor = true;
            this.btnHidePoints.Click += new System.EventHandler(this.btnHidePoints_Click);
            // 
            // btnShowPoints
            // 
            this.btnShowPoints.Location = new System.Drawing.Point(6, 70);
            this.btnShowPoints.Name = "btnShowPoints";
            this.btnShowPoints.Size = new System.Drawing.Size(137, 23);
            this.btnShowPoints.TabIndex = 0;
            this.btnShowPoints.Text = "Show Points";
            this.btnShowPoints.UseVisualStyleBackColor = true;
            this.btnShowPoints.Click += new System.EventHandler(this.btnShowPoints_Click);
            // 
            // btnSyncWeights
            // 
            this.btnSyncWeights.Location = new System.Drawing.Point(6, 99);
            this.btnSyncWeights.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.btnSyncWeights.Name = "btnSyncWeights";
            this.btnSyncWeights.Size = new System.Drawing.Size(279, 23);
            this.btnSyncWeights.TabIndex = 5;
            this.btnSyncWeights.Text = "Sync Moved Points → Weight";
            this.btnSyncWeights.UseVisualStyleBackColor = true;
            this.btnSyncWeights.Click += new System.EventHandler(this.btnSyncWeights_Click);
            // 
            // btnLinkObject
            // 
            this.btnLinkObject.Location = new System.Drawing.Point(6, 128);
            this.btnLinkObject.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.btnLinkObject.Name = "btnLinkObject";
            this.btnLinkObject.Size = new System.Drawing.Size(279, 23);
            this.btnLinkObject.TabIndex = 6;
            this.btnLinkObject.Text = "Link Object to Weight Point";
            this.btnLinkObject.UseVisualStyleBackColor = true;
            this.btnLinkObject.Click += new System.EventHandler(this.btnLinkObject_Click);
            // 
            // btnUnlinkObject
            // 
            this.btnUnlinkObject.Location = new System.Drawing.Point(6, 157);
            this.btnUnlinkObject.Name = "btnUnlinkObject";
            this.btnUnlinkObject.Size = new System.Drawing.Size(137, 23);
            this.btnUnlinkObject.TabIndex = 7;
            this.btnUnlinkObject.Text = "Unlink Object";
            this.btnUnlinkObject.UseVisualStyleBackColor = true;
            this.btnUnlinkObject.Click += new System.EventHandler(this.btnUnlinkObject_Click);
            // 
            // btnUnlinkAll
            // 
            this.btnUnlinkAll.Location = new System.Drawing.Point(148, 157);
            this.btnUnlinkAll.Name = "btnUnlinkAll";
            this.btnUnlinkAll.Size = new System.Drawing.Size(137, 23);
            this.btnUnlinkAll.TabIndex = 8;
            this.btnUnlinkAll.Text = "Unlink All";
            this.btnUnlinkAll.UseVisualStyleBackColor = true;
            this.btnUnlinkAll.Click += new System.EventHandler(this.btnUnlinkAll_Click);
            // 
            // btnCreateWeightItem
            // 
            this.btnCreateWeightItem.Location = new System.Drawing.Point(6, 186);
            this.btnCreateWeightItem.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.btnCreateWeightItem.Name = "btnCreateWeightItem";
            this.btnCreateWeightItem.Size = new System.Drawing.Size(279, 23);
            this.btnCreateWeightItem.TabIndex = 9;
            this.btnCreateWeightItem.Text = "Create Weight Item...";
            this.btnCreateWeightItem.UseVisualStyleBackColor = true;
            this.btnCreateWeightItem.Click += new System.EventHandler(this.btnCreateWeightItem_Click);
            // 
            // btnSelectUnlinked
            // 
            this.btnSelectUnlinked.Location = new System.Drawing.Point(6, 215);
            this.btnSelectUnlinked.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.btnSelectUnlinked.Name = "btnSelectUnlinked";
            this.btnSelectUnlinked.Size = new System.Drawing.Size(279, 23);
            this.btnSelectUnlinked.TabIndex = 8;
            this.btnSelectUnlinked.Text = "Select Unlinked Points";
            this.btnSelectUnlinked.UseVisualStyleBackColor = true;
            this.btnSelectUnlinked.Click += new System.EventHandler(this.btnSelectUnlinked_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btnDefineWeight);
            this.groupBox2.Controls.Add(this.btnMatchWeight);
            this.groupBox2.Controls.Add(this.btnClearWeight);
            this.groupBox2.Controls.Add(this.btnSelectUnassigned);
            this.groupBox2.Controls.Add(this.btnCalculateWeight);
            this.groupBox2.Controls.Add(this.btnWeightMaterials);
            this.groupBox2.Controls.Add(this.btnBeamProfiles);
            this.groupBox2.Controls.Add(this.btnCreatePlate);
            this.groupBox2.Controls.Add(this.btnPreviewBeams);
            this.groupBox2.Controls.Add(this.btnBakeBeams);
            this.groupBox2.Controls.Add(this.btnClearBeamPreview);
            this.groupBox2.Controls.Add(this.btnShowGeomPoints);
            this.groupBox2.Controls.Add(this.btnHideGeomPoints);
            this.groupBox2.Location = new System.Drawing.Point(3, 478);
            this.groupBox2.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(291, 226);
            this.groupBox2.TabIndex = 11;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Geometry Weights";
            // 
            // btnDefineWeight
            // 
            this.btnDefineWeight.Location = new System.Drawing.Point(6, 19);
            this.btnDefineWeight.Name = "btnDefineWeight";
            this.btnDefineWeight.Size = new System.Drawing.Size(137, 23);
            this.btnDefineWeight.TabIndex = 0;
            this.btnDefineWeight.Text = "Define Weight";
            this.btnDefineWeight.UseVisualStyleBackColor = true;
            this.btnDefineWeight.Click += new System.EventHandler(this.btnDefineWeight_Click);
            // 
            // btnMatchWeight
            // 
            this.btnMatchWeight.Location = new System.Drawing.Point(148, 19);
            this.btnMatchWeight.Name = "btnMatchWeight";
            this.btnMatchWeight.Size = new System.Drawing.Size(137, 23);
            this.btnMatchWeight.TabIndex = 1;
            this.btnMatchWeight.Text = "Match Weight";
            this.btnMatchWeight.UseVisualStyleBackColor = true;
            this.btnMatchWeight.Click += new System.EventHandler(this.btnMatchWeight_Click);
            // 
            // btnClearWeight
            // 
            this.btnClearWeight.Location = new System.Drawing.Point(6, 48);
            this.btnClearWeight.Name = "btnClearWeight";
            this.btnClearWeight.Size = new System.Drawing.Size(137, 23);
            this.btnClearWeight.TabIndex = 2;
            this.btnClearWeight.Text = "Clear Weight";
            this.btnClearWeight.UseVisualStyleBackColor = true;
            this.btnClearWeight.Click += new System.EventHandler(this.btnClearWeight_Click);
            // 
            // btnSelectUnassigned
            // 
            this.btnSelectUnassigned.Location = new System.Drawing.Point(148, 48);
            this.btnSelectUnassigned.Name = "btnSelectUnassigned";
            this.btnSelectUnassigned.Size = new System.Drawing.Size(137, 23);
            this.btnSelectUnassigned.TabIndex = 3;
            this.btnSelectUnassigned.Text = "Select Unassigned";
            this.btnSelectUnassigned.UseVisualStyleBackColor = true;
            this.btnSelectUnassigned.Click += new System.EventHandler(this.btnSelectUnassigned_Click);
            // 
            // btnCalculateWeight
            // 
            this.btnCalculateWeight.Location = new System.Drawing.Point(6, 77);
            this.btnCalculateWeight.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.btnCalculateWeight.Name = "btnCalculateWeight";
            this.btnCalculateWeight.Size = new System.Drawing.Size(279, 23);
            this.btnCalculateWeight.TabIndex = 4;
            this.btnCalculateWeight.Text = "Calculate Weight";
            this.btnCalculateWeight.UseVisualStyleBackColor = true;
            this.btnCalculateWeight.Click += new System.EventHandler(this.btnCalculateWeight_Click);
            // 
            // btnWeightMaterials
            // 
            this.btnWeightMaterials.Location = new System.Drawing.Point(6, 106);
            this.btnWeightMaterials.Name = "btnWeightMaterials";
            this.btnWeightMaterials.Size = new System.Drawing.Size(137, 23);
            this.btnWeightMaterials.TabIndex = 5;
            this.btnWeightMaterials.Text = "Materials...";
            this.btnWeightMaterials.UseVisualStyleBackColor = true;
            this.btnWeightMaterials.Click += new System.EventHandler(this.btnWeightMaterials_Click);
            // 
            // btnBeamProfiles
            // 
            this.btnBeamProfiles.Location = new System.Drawing.Point(148, 106);
            this.btnBeamProfiles.Name = "btnBeamProfiles";
            this.btnBeamProfiles.Size = new System.Drawing.Size(137, 23);
            this.btnBeamProfiles.TabIndex = 6;
            this.btnBeamProfiles.Text = "Beam Profiles...";
            this.btnBeamProfiles.UseVisualStyleBackColor = true;
            this.btnBeamProfiles.Click += new System.EventHandler(this.btnBeamProfiles_Click);
            // 
            // btnCreatePlate
            // 
            this.btnCreatePlate.Location = new System.Drawing.Point(6, 135);
            this.btnCreatePlate.Name = "btnCreatePlate";
            this.btnCreatePlate.Size = new System.Drawing.Size(137, 23);
            this.btnCreatePlate.TabIndex = 7;
            this.btnCreatePlate.Text = "Create Plate...";
            this.btnCreatePlate.UseVisualStyleBackColor = true;
            this.btnCreatePlate.Click += new System.EventHandler(this.btnCreatePlate_Click);
            // 
            // btnPreviewBeams
            // 
            this.btnPreviewBeams.Location = new System.Drawing.Point(148, 135);
            this.btnPreviewBeams.Name = "btnPreviewBeams";
            this.btnPreviewBeams.Size = new System.Drawing.Size(137, 23);
            this.btnPreviewBeams.TabIndex = 8;
            this.btnPreviewBeams.Text = "Preview Beams";
            this.btnPreviewBeams.UseVisualStyleBackColor = true;
            this.btnPreviewBeams.Click += new System.EventHandler(this.btnPreviewBeams_Click);
            // 
            // btnBakeBeams
            // 
            this.btnBakeBeams.Location = new System.Drawing.Point(6, 164);
            this.btnBakeBeams.Name = "btnBakeBeams";
            this.btnBakeBeams.Size = new System.Drawing.Size(137, 23);
            this.btnBakeBeams.TabIndex = 9;
            this.btnBakeBeams.Text = "Bake Beams";
            this.btnBakeBeams.UseVisualStyleBackColor = true;
            this.btnBakeBeams.Click += new System.EventHandler(this.btnBakeBeams_Click);
            // 
            // btnClearBeamPreview
            // 
            this.btnClearBeamPreview.Location = new System.Drawing.Point(148, 164);
            this.btnClearBeamPreview.Name = "btnClearBeamPreview";
            this.btnClearBeamPreview.Size = new System.Drawing.Size(137, 23);
            this.btnClearBeamPreview.TabIndex = 10;
            this.btnClearBeamPreview.Text = "Clear Preview";
            this.btnClearBeamPreview.UseVisualStyleBackColor = true;
            this.btnClearBeamPreview.Click += new System.EventHandler(this.btnClearBeamPreview_Click);
            // 
            // btnShowGeomPoints
            // 
            this.btnShowGeomPoints.Location = new System.Drawing.Point(6, 193);
            this.btnShowGeomPoints.Name = "btnShowGeomPoints";
            this.btnShowGeomPoints.Size = new System.Drawing.Size(137, 23);
            this.btnShowGeomPoints.TabIndex = 11;
            this.btnShowGeomPoints.Text = "Show Geometry Points";
            this.btnShowGeomPoints.UseVisualStyleBackColor = true;
            this.btnShowGeomPoints.Click += new System.EventHandler(this.btnShowGeomPoints_Click);
            // 
            // btnHideGeomPoints
            // 
            this.btnHideGeomPoints.Location = new System.Drawing.Point(148, 193);
            this.btnHideGeomPoints.Name = "btnHideGeomPoints";
            this.btnHideGeomPoints.Size = new System.Drawing.Size(137, 23);
            this.btnHideGeomPoints.TabIndex = 12;
            this.btnHideGeomPoints.Text = "Hide Points";
            this.btnHideGeomPoints.UseVisualStyleBackColor = true;
            this.btnHideGeomPoints.Click += new System.EventHandler(this.btnHideGeomPoints_Click);
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.btnSelectAllUnassigned);
            this.groupBox4.Location = new System.Drawing.Point(3, 710);
            this.groupBox4.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(291, 52);
            this.groupBox4.TabIndex = 13;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Unassigned";
            // 
            // btnSelectAllUnassigned
            // 
            this.btnSelectAllUnassigned.Location = new System.Drawing.Point(6, 19);
            this.btnSelectAllUnassigned.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.btnSelectAllUnassigned.Name = "btnSelectAllUnassigned";
            this.btnSelectAllUnassigned.Size = new System.Drawing.Size(279, 23);
            this.btnSelectAllUnassigned.TabIndex = 0;
            this.btnSelectAllUnassigned.Text = "Select All Unassigned (Geometry + Points)";
            this.btnSelectAllUnassigned.UseVisualStyleBackColor = true;
            this.btnSelectAllUnassigned.Click += new System.EventHandler(this.btnSelectAllUnassigned_Click);
            // 
            // lvLoadCase
            // 
            this.lvLoadCase.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colID,
            this.colType,
            this.colWeight,
            this.colLcg,
            this.colTcg,
            this.colVcg});
            this.lvLoadCase.HideSelection = false;
            this.lvLoadCase.Location = new System.Drawing.Point(3, 35);
            this.lvLoadCase.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lvLoadCase.Name = "lvLoadCase";
            this.lvLoadCase.Size = new System.Drawing.Size(291, 183);
            this.lvLoadCase.TabIndex = 3;
            this.lvLoadCase.UseCompatibleStateImageBehavior = false;
            this.lvLoadCase.View = System.Windows.Forms.View.Details;
            // 
            // colID
            // 
            this.colID.Text = "ID";
            this.colID.Width = 0;
            // 
            // colType
            // 
            this.colType.Text = "Type";
            // 
            // colWeight
            // 
            this.colWeight.Text = "Weight";
            // 
            // colLcg
            // 
            this.colLcg.Text = "LCG";
            // 
            // colTcg
            // 
            this.colTcg.Text = "TCG";
            // 
            // colVcg
            // 
            this.colVcg.Text = "VCG";
            // 
            // lblProjectName
            // 
            this.lblProjectName.AutoSize = true;
            this.lblProjectName.Location = new System.Drawing.Point(46, 10);
            this.lblProjectName.Name = "lblProjectName";
            this.lblProjectName.Size = new System.Drawing.Size(10, 13);
            this.lblProjectName.TabIndex = 10;
            this.lblProjectName.Text = "-";
            // 
            // lblProject
            // 
            this.lblProject.AutoSize = true;
            this.lblProject.Location = new System.Drawing.Point(6, 10);
            this.lblProject.Name = "lblProject";
            this.lblProject.Size = new System.Drawing.Size(43, 13);
            this.lblProject.TabIndex = 9;
            this.lblProject.Text = "Project:";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.txtSearchDefined);
            this.groupBox3.Controls.Add(this.btnRefreshDefined);
            this.groupBox3.Controls.Add(this.lvDefinedWeights);
            this.groupBox3.Controls.Add(this.lblDefinedSummary);
            this.groupBox3.Location = new System.Drawing.Point(3, 768);
            this.groupBox3.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(291, 272);
            this.groupBox3.TabIndex = 12;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Defined Weights";
            // 
            // txtSearchDefined
            // 
            this.txtSearchDefined.Location = new System.Drawing.Point(6, 19);
            this.txtSearchDefined.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.txtSearchDefined.Name = "txtSearchDefined";
            this.txtSearchDefined.Size = new System.Drawing.Size(209, 20);
            this.txtSearchDefined.TabIndex = 0;
            this.txtSearchDefined.TextChanged += new System.EventHandler(this.txtSearchDefined_TextChanged);
            // 
            // btnRefreshDefined
            // 
            this.btnRefreshDefined.Location = new System.Drawing.Point(220, 18);
            this.btnRefreshDefined.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnRefreshDefined.Name = "btnRefreshDefined";
            this.btnRefreshDefined.Size = new System.Drawing.Size(65, 23);
            this.btnRefreshDefined.TabIndex = 1;
            this.btnRefreshDefined.Text = "Refresh";
            this.btnRefreshDefined.UseVisualStyleBackColor = true;
            this.btnRefreshDefined.Click += new System.EventHandler(this.btnRefreshDefined_Click);
            // 
            // lvDefinedWeights
            // 
            this.lvDefinedWeights.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colDefName,
            this.colDefType,
            this.colDefUnit,
            this.colDefQty,
            this.colDefWeight,
            this.colDefLcg,
            this.colDefTcg,
            this.colDefVcg});
            this.lvDefinedWeights.FullRowSelect = true;
            this.lvDefinedWeights.GridLines = true;
            this.lvDefinedWeights.HideSelection = false;
            this.lvDefinedWeights.Location = new System.Drawing.Point(6, 45);
            this.lvDefinedWeights.MultiSelect = true;
            this.lvDefinedWeights.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lvDefinedWeights.Name = "lvDefinedWeights";
            this.lvDefinedWeights.ShowItemToolTips = true;
            this.lvDefinedWeights.Size = new System.Drawing.Size(279, 202);
            this.lvDefinedWeights.TabIndex = 2;
            this.lvDefinedWeights.UseCompatibleStateImageBehavior = false;
            this.lvDefinedWeights.View = System.Windows.Forms.View.Details;
            this.lvDefinedWeights.SelectedIndexChanged += new System.EventHandler(this.lvDefinedWeights_SelectedIndexChanged);
            // 
            // colDefName
            // 
            this.colDefName.Text = "Name";
            this.colDefName.Width = 94;
            // 
            // colDefType
            // 
            this.colDefType.Text = "Type";
            this.colDefType.Width = 44;
            // 
            // colDefUnit
            // 
            this.colDefUnit.Text = "Unit";
            this.colDefUnit.Width = 50;
            // 
            // colDefQty
            // 
            this.colDefQty.Text = "Qty";
            this.colDefQty.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.colDefQty.Width = 46;
            // 
            // colDefWeight
            // 
            this.colDefWeight.Text = "kg";
            this.colDefWeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.colDefWeight.Width = 44;
            // 
            // colDefLcg
            // 
            this.colDefLcg.Text = "LCG";
            this.colDefLcg.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.colDefLcg.Width = 46;
            // 
            // colDefTcg
            // 
            this.colDefTcg.Text = "TCG";
            this.colDefTcg.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.colDefTcg.Width = 46;
            // 
            // colDefVcg
            // 
            this.colDefVcg.Text = "VCG";
            this.colDefVcg.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.colDefVcg.Width = 46;
            // 
            // lblDefinedSummary
            // 
            this.lblDefinedSummary.AutoEllipsis = true;
            this.lblDefinedSummary.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblDefinedSummary.Location = new System.Drawing.Point(6, 251);
            this.lblDefinedSummary.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblDefinedSummary.Name = "lblDefinedSummary";
            this.lblDefinedSummary.Size = new System.Drawing.Size(279, 15);
            this.lblDefinedSummary.TabIndex = 3;
            this.lblDefinedSummary.Text = "";
            // 
            // ucWeightPoints
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.AutoScrollMinSize = new System.Drawing.Size(0, 1044);
            this.Controls.Add(this.lblProjectName);
            this.Controls.Add(this.lblProject);
            this.Controls.Add(this.btnUpdatePoints);
            this.Controls.Add(this.lvLoadCase);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox3);
            this.Name = "ucWeightPoints";
            this.Size = new System.Drawing.Size(297, 1048);
            this.Load += new System.EventHandler(this.ucWeightPoints_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnUpdatePoints;
        private System.Windows.Forms.Button btnHidePoints;
        private System.Windows.Forms.Button btnShowPoints;
        /// <summary>
        /// Full-width reference for the first two button pairs in the Weight Points group.
        /// </summary>
        private System.Windows.Forms.Button btnSyncWeights;
        private System.Windows.Forms.Button btnLinkObject;
        private System.Windows.Forms.Button btnUnlinkObject;
        private System.Windows.Forms.Button btnUnlinkAll;
        private System.Windows.Forms.Button btnCreateWeightItem;
        private System.Windows.Forms.Button btnSelectUnlinked;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.Button btnSelectAllUnassigned;
        private System.Windows.Forms.RadioButton rbItemBased;
        private System.Windows.Forms.CheckBox chkIsolatePoint;
        private System.Windows.Forms.RadioButton rbCategoryBased;
        private System.Windows.Forms.Label lblPointFilter;
        /// <summary>
        /// Drop-down list only, so its items come from PopulatePointCategoryFilter and cannot be
        /// typed.
        /// </summary>
        private System.Windows.Forms.ComboBox cbPointCategory;
        private System.Windows.Forms.ListView lvLoadCase;
        private System.Windows.Forms.ColumnHeader colID;
        private System.Windows.Forms.ColumnHeader colType;
        private System.Windows.Forms.ColumnHeader colWeight;
        private System.Windows.Forms.ColumnHeader colLcg;
        private System.Windows.Forms.ColumnHeader colTcg;
        private System.Windows.Forms.ColumnHeader colVcg;
        private System.Windows.Forms.Label lblProjectName;
        private System.Windows.Forms.Label lblProject;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button btnDefineWeight;
        private System.Windows.Forms.Button btnMatchWeight;
        private System.Windows.Forms.Button btnClearWeight;
        private System.Windows.Forms.Button btnSelectUnassigned;
        /// <summary>
        /// Full-width reference for every button pair in the Geometry Weights group.
        /// </summary>
        private System.Windows.Forms.Button btnCalculateWeight;
        private System.Windows.Forms.Button btnWeightMaterials;
        private System.Windows.Forms.Button btnBeamProfiles;
        private System.Windows.Forms.Button btnCreatePlate;
        private System.Windows.Forms.Button btnPreviewBeams;
        private System.Windows.Forms.Button btnBakeBeams;
        private System.Windows.Forms.Button btnClearBeamPreview;
        private System.Windows.Forms.Button btnShowGeomPoints;
        private System.Windows.Forms.Button btnHideGeomPoints;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.TextBox txtSearchDefined;
        private System.Windows.Forms.Button btnRefreshDefined;
        /// <summary>
        /// The column order here is the order MakeDefinedItem fills and the TOTAL row indexes.
        /// </summary>
        private System.Windows.Forms.ListView lvDefinedWeights;
        private System.Windows.Forms.ColumnHeader colDefName;
        private System.Windows.Forms.ColumnHeader colDefType;
        private System.Windows.Forms.ColumnHeader colDefUnit;
        private System.Windows.Forms.ColumnHeader colDefQty;
        private System.Windows.Forms.ColumnHeader colDefWeight;
        private System.Windows.Forms.ColumnHeader colDefLcg;
        private System.Windows.Forms.ColumnHeader colDefTcg;
        private System.Windows.Forms.ColumnHeader colDefVcg;
        private System.Windows.Forms.Label lblDefinedSummary;
    }
}
