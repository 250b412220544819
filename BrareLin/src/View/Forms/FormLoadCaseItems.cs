using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;
using BrareLin.Properties;
using TorriTra;
using DataAccessLayer = TorriTra.DataAccessLayer;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Windows.Forms;

namespace BrareLin.View.Forms
{
    public partial class FormLoadCaseItems : Form
    {
        /// <summary>
        /// Null while the case has never been saved. Save then inserts a new load case instead of
        /// updating one, and the missing-tank prompt is skipped.
        /// </summary>
        private int? _loadCaseId;
        private int _yachtId;
        /// <summary>
        /// Set only while RecalculateAll runs. It stops nested recalculation and makes OnActivated
        /// skip its refresh meanwhile.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Filled on first use by LightShipTonne and kept for the window's lifetime, so a changed
        /// lightship figure shows only after reopening.
        /// </summary>
        private double? _lightshipTonneCache;

        /// <summary>
        /// Starts a new, unsaved load case: one row per tank at half fill, the vessel lightship
        /// first when it exists, then the three summary rows.
        /// </summary>
        public FormLoadCaseItems(int yachtId)
        {
            InitializeComponent();
            csFormPlacement.CenterOnActiveScreen(this);

            compartments = LoadRooms(yachtId);
            tboxName.Text = "NewLoadCase";
            _yachtId = yachtId;

            // UnitMassTonne is left at 0 here. RecalculateAll at the end of the constructor fills
            // it from volume and specific gravity.
            loadCaseItems = compartments.Select(c =>
            {
                // Initial unit figures come from the fill matching the
                // default quantity (0.5, half full): centroid of that solid
                var fillCentroid = GetFillCentroidCached(c, 0.5);
                // Centroid coordinates are divided by 1000 to give the arms, e.g. X = 12500 gives
                // 12.5. Without a centroid the room's stored LCG/TCG/VCG are used, or 0. Mass
                // example: 10 m³ at 1025 kg/m³ is 10.25 t, so half full is 5.125 t.
                return new LoadCaseItem
                {
                    CompartmentID = c.ID,
                    CustomItemName = c.Name,
                    Quantity = 0.5,
                    UnitMassTonne = 0.0,
                    LongitudinalArm = fillCentroid != Point3d.Unset ? fillCentroid.X / 1000.0 : c.LCG ?? 0.0,
                    TransversalArm = fillCentroid != Point3d.Unset ? fillCentroid.Y / 1000.0 : c.TCG ?? 0.0,
                    VerticalArm = fillCentroid != Point3d.Unset ? fillCentroid.Z / 1000.0 : c.VCG ?? 0.0,
                    UnitVolume = c.Volume,
                    TotalMassTonne = F(0.5 * MassTonne(c.Volume, c.SpecificGravity)),
                    FSMType = "1"
                };
            }).ToList();

            // Only a new case gets a lightship row here; saved cases carry their own among the
            // stored items.
            var lightShip = DataAccessLayer.repoLoadCase.GetLightShipById(yachtId);
            if (lightShip != null)
            {
                double totalWeight = csLoadCaseUnits.DisplacementTonnes(lightShip);

                LoadCaseItem lightshipItem = new LoadCaseItem
                {
                    CustomItemName = "LightShip",
                    LongitudinalArm = lightShip.Longitudinal_Arm,
                    VerticalArm = lightShip.Vertical_Arm,
                    TransversalArm = lightShip.Transversal_Arm,
                    Quantity = 1,
                    UnitMassTonne = totalWeight,
                    TotalMassTonne = F(totalWeight),
                    UnitVolume = 0.0,
                    FSMType = "1"
                };

                // Index 0: the lightship is kept first. MoveSelectedRow never moves it, nor moves
                // anything above it.
                loadCaseItems.Insert(0, lightshipItem);
            }

            // The three summary rows must stay last and keep these exact names. IsSummary and the
            // First() lookups in RecalculateAll and btnSave_Click find them by name and throw if
            // one is missing.
            loadCaseItems.Add(new LoadCaseItem { CustomItemName = "Total Loadcase" });
            loadCaseItems.Add(new LoadCaseItem { CustomItemName = "FS correction" });
            loadCaseItems.Add(new LoadCaseItem { CustomItemName = "VCG fluid" });

            // Binding comes before the handlers and the first recalculation, so the grid shows the
            // list RecalculateAll updates.
            loadDgv();

            dgvLoadCase.CellEndEdit += dgvLoadCase_CellEndEdit;
            dgvLoadCase.CellBeginEdit += dgvLoadCase_CellBeginEdit;
            dgvLoadCase.CurrentCellDirtyStateChanged += dgvLoadCase_CurrentCellDirtyStateChanged;
            HookClipboard();
            // Runs before InitCaseTabs, which stashes this same list in the first tab.
            RecalculateAll();
            InitCaseTabs();

            this.Icon = Resources.Logo5_icon;
        }

        /// <summary>
        /// Opens a saved load case. Order matters below: legacy units are converted before the
        /// summary rows exist, and rows are dropped or added before the grid is bound.
        /// </summary>
        public FormLoadCaseItems(int yachtId, int loadCaseId, string loadCaseName)
        {
            InitializeComponent();
            csFormPlacement.CenterOnActiveScreen(this);

            _yachtId = yachtId;
            _loadCaseId = loadCaseId;

            compartments = LoadRooms(yachtId);
            tboxName.Text = loadCaseName;
            loadCaseItems = DataAccessLayer.repoLoadCase.GetLoadCaseItemsByLoadCaseId(loadCaseId);
            // Convert legacy kilogram rows to tonnes
            csLoadCaseItemUnits.HealLegacyKilogramItems(loadCaseId, loadCaseItems);

            // Appended after the legacy conversion, so only stored rows are converted.
            loadCaseItems.Add(new LoadCaseItem { CustomItemName = "Total Loadcase" });
            loadCaseItems.Add(new LoadCaseItem { CustomItemName = "FS correction" });
            loadCaseItems.Add(new LoadCaseItem { CustomItemName = "VCG fluid" });

            // A saved row whose room is no longer a tank must not be
            // edited -> drop and report
            DropRowsForNonTanks();

            // One-time prompt for tanks not covered by this load case
            PromptForMissingTanks();

            loadDgv();

            dgvLoadCase.CellEndEdit += dgvLoadCase_CellEndEdit;
            dgvLoadCase.CellBeginEdit += dgvLoadCase_CellBeginEdit;
            dgvLoadCase.CurrentCellDirtyStateChanged += dgvLoadCase_CurrentCellDirtyStateChanged;
            HookClipboard();
            RecalculateAll();
            InitCaseTabs();

            this.Icon = Resources.Logo5_icon;
        }

        private List<Compartment> compartments = new List<Compartment>();

        private List<LoadCaseItem> loadCaseItems = new List<LoadCaseItem>();

        // Rooms that are no longer tanks: their LoadCaseItem rows are
        // dropped from the grid and removed on the next Save
        private HashSet<int> _nonTankRoomIds = new HashSet<int>();

        // Tanks already offered for this load case (one prompt only),
        // keyed by loadCaseId
        private readonly HashSet<int> _tankPromptDone = new HashSet<int>();

        // Parsed vessel room solids per compartment id
        private readonly Dictionary<int, RoomSolid> _roomSolidCache =
            new Dictionary<int, RoomSolid>();

        // Centroid at a fill fraction, keyed "<roomId>|<qty>"
        private readonly Dictionary<string, Point3d> _fillCentroidCache =
            new Dictionary<string, Point3d>();

        // Free-surface profiles per tank (value null = no profile,
        // cached too)
        private readonly Dictionary<int, TankVolumeCentroidHandler.FreeSurfaceProfile> _fsProfileCache =
            new Dictionary<int, TankVolumeCentroidHandler.FreeSurfaceProfile>();

        /// <summary>
        /// Parsed geometry of one room. When Ok is false neither Brep nor Mesh is used, and the
        /// failure is cached like a success.
        /// </summary>
        private class RoomSolid
        {
            public Brep Brep;
            public Mesh Mesh;
            public bool Ok;
        }

        // Which rooms are tanks (read fresh; items of non-tank rooms are
        // dropped)
        private List<Compartment> LoadRooms(int yachtId)
        {
            // A null result is treated as no rooms.
            var all = DataAccessLayer.repoYacht.getCompartmentByYachtId(yachtId)
                      ?? new List<Compartment>();
            // Rebuilt on every call, so it reflects the latest read; DropRowsForNonTanks relies on
            // it.
            _nonTankRoomIds = new HashSet<int>(all
                .Where(c => !csRoomTypes.IsTank(c)).Select(c => c.ID));
            return all.Where(csRoomTypes.IsTank).ToList();
        }

        // Re-read the rooms every time this window gains focus again, so
        // tanks added / removed / renamed elsewhere are reflected without
        // reopening the window. Runs before the next Save validates.
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            // Skips the refresh while a recalculation runs, and before the constructor has built a
            // list.
            if (_updating || loadCaseItems == null) return;

            var rooms = LoadRooms(_yachtId);
            if (rooms.Count == 0 && compartments != null && compartments.Count > 0)
                return; // read failed: keep current state

            // The tank list is replaced even when no row is dropped, so later recalculations use
            // the fresh volumes and specific gravities.
            compartments = rooms;
            int before = loadCaseItems.Count;
            DropRowsForNonTanks();
            // Without drops the grid is neither rebound nor recalculated here.
            if (loadCaseItems.Count == before) return; // nothing changed

            loadDgv();
            RecalculateAll();
        }

        /// <summary>
        /// Removes load case rows for non-tank rooms and tells the user.
        /// Shared by the constructors, the tab switch and the activation
        /// refresh.
        /// </summary>
        private void DropRowsForNonTanks()
        {
            // With no non-tank rooms nothing can be dropped and no message is shown.
            if (_nonTankRoomIds.Count == 0) return;

            // CompartmentID is nullable. The lifted > 0 comparison is false for null, so room-less
            // custom items are never dropped.
            var dropped = loadCaseItems
                .Where(x => x.CompartmentID > 0
                            && _nonTankRoomIds.Contains(x.CompartmentID.Value))
                .ToList();
            if (dropped.Count == 0) return;

            foreach (var x in dropped)
                loadCaseItems.Remove(x);

            // Only the list is changed. Callers rebind the grid and recalculate afterwards.
            MessageBox.Show(
                dropped.Count + " item(s) were removed from this load case because " +
                "their room is no longer a tank:\n\n  • " +
                string.Join("\n  • ", dropped.Select(x => x.CustomItemName ?? "(unnamed)")) +
                "\n\nPress Save to keep this change.",
                "Rooms no longer tanks",
                MessageBoxButtons.OK, MessageBoxIcon.Information);

            csLogger.log($"[Loadcase] '{tboxName.Text}': {dropped.Count} row(s) dropped — " +
                         $"their room is no longer a tank.");
        }

        /// <summary>
        /// Offers (once per load case) a dialog to add the tanks that are
        /// not in this load case yet, with their fill level. Added rows
        /// are in the grid and in loadCaseItems, NOT saved until Save.
        /// </summary>
        private void PromptForMissingTanks()
        {
            if (!_loadCaseId.HasValue) return;                     // unsaved new case: nothing to compare
            if (compartments == null || compartments.Count == 0) return;
            // Add runs before the dialog, so a cancelled prompt also counts as asked. The set
            // lives in this window only; reopening the window asks again.
            if (!_tankPromptDone.Add(_loadCaseId.Value)) return;   // already asked for this load case

            var existing = new HashSet<int>(loadCaseItems
                .Where(x => x.CompartmentID > 0).Select(x => x.CompartmentID.Value));

            // compartments holds only tanks, so non-tank rooms are never offered.
            var missing = compartments.Where(c => !existing.Contains(c.ID)).ToList();
            if (missing.Count == 0) return;

            List<FormNewTankFill.TankRow> picked;
            Dictionary<int, Compartment> byId;
            List<LoadCaseItem> built;

            using (var form = new FormNewTankFill(tboxName.Text, missing))
            {
                // Cancelling leaves the list untouched.
                if (form.ShowDialog(csRhinoUi.RhinoOwner) != DialogResult.OK)
                {
                    csLogger.log($"[Loadcase] '{tboxName.Text}': {missing.Count} tank(s) not in this " +
                                 $"load case were skipped by the user.");
                    return;
                }
                picked = form.Rows;
            }

            byId = compartments.ToDictionary(c => c.ID);
            built = new List<LoadCaseItem>();

            using (csWaitCursor.Show())
            {
                foreach (var r in picked)
                {
                    // Picked rows whose tank is no longer in the list are skipped.
                    if (!byId.TryGetValue(r.CompartmentID, out var compartment)) continue;

                    var qty = r.Fill;
                    var fillCentroid = GetFillCentroidCached(compartment, qty);

                    // UnitMassTonne is the full-tank mass; total volume and mass scale with the
                    // fill. FSM starts at 0 with type "1" until another type is picked.
                    built.Add(new LoadCaseItem
                    {
                        LoadCaseID       = _loadCaseId.Value,
                        CompartmentID    = compartment.ID,
                        CustomItemName   = compartment.Name,
                        Quantity         = qty,
                        UnitVolume       = compartment.Volume,
                        UnitMassTonne    = MassTonne(compartment.Volume, compartment.SpecificGravity),
                        TotalVolume      = qty * compartment.Volume,
                        TotalMassTonne   = F(MassTonne(qty * compartment.Volume, compartment.SpecificGravity)),
                        TotalFSMTonne    = 0.0,
                        FSMType          = "1",
                        LongitudinalArm  = fillCentroid != Point3d.Unset ? fillCentroid.X / 1000.0 : compartment.LCG ?? 0.0,
                        TransversalArm   = fillCentroid != Point3d.Unset ? fillCentroid.Y / 1000.0 : compartment.TCG ?? 0.0,
                        VerticalArm      = fillCentroid != Point3d.Unset ? fillCentroid.Z / 1000.0 : compartment.VCG ?? 0.0
                    });
                }
            }

            if (built.Count == 0) return;

            // Insert before the summary rows at the end of the list
            int pos = loadCaseItems.FindIndex(IsSummary);
            // With no summary row the new rows are appended.
            if (pos < 0) pos = loadCaseItems.Count;
            loadCaseItems.InsertRange(pos, built);

            csLogger.log($"[Loadcase] '{tboxName.Text}': {built.Count} tank(s) added. " +
                         "Not saved yet — press Save.");
        }

        /// <summary>
        /// Null reads as 0 in every sum and product below.
        /// </summary>
        private static double D(double? v) => v ?? 0.0;

        /// <summary>
        /// Matched by exact name. A user item given one of these names is treated as a summary row:
        /// skipped in totals, not saved and read-only.
        /// </summary>
        private static bool IsSummary(LoadCaseItem x)
        {
            var n = x?.CustomItemName;
            return n == "Total Loadcase" || n == "FS correction" || n == "VCG fluid";
        }

        // The vessel lightship is a fixed, one-off row that must never be
        // duplicated. Case-insensitive to tolerate legacy "Lightship"
        // spelling that may already exist in saved load cases.
        private static bool IsLightShip(LoadCaseItem x)
            => string.Equals(x?.CustomItemName, "LightShip", StringComparison.OrdinalIgnoreCase);

        // Display-site formatting of a mass figure held in metric tonnes
        private static string F(double tonnes)
            => csLoadCaseItemUnits.FormatMass(tonnes);

        // Mass of a liquid volume, in metric tonnes
        private static double MassTonne(double volumeM3, double specificGravityKgPerM3)
            => csLoadCaseItemUnits.KilogramsToTonnes(volumeM3 * specificGravityKgPerM3);

        /// <summary>
        /// Centroid of the given fill fraction of that room's solid, cached
        /// per room and fill; Point3d.Unset if it cannot be computed.
        /// </summary>
        private Point3d GetFillCentroidCached(Compartment compartment, double qty)
        {
            // The fill is rounded to 4 decimals with invariant formatting, e.g. room 12 at
            // 0.333333 gives "12|0.3333". Fills that round alike share one entry.
            var key = compartment.ID + "|" +
                      Math.Round(qty, 4).ToString(CultureInfo.InvariantCulture);
            // A cached Point3d.Unset is returned as well, so a failed fill is not retried.
            if (_fillCentroidCache.TryGetValue(key, out var cached)) return cached;

            // Parse the room geometry once per room
            if (!_roomSolidCache.TryGetValue(compartment.ID, out var rs))
            {
                rs = new RoomSolid();
                // Parsed once per room; the same entry also serves GetFreeSurfaceProfileCached.
                rs.Ok = TankVolumeCentroidHandler.TryGetRoomSolid(
                    compartment, includeSafetyRoof: true, out rs.Brep, out rs.Mesh);
                _roomSolidCache[compartment.ID] = rs;
            }

            var fillCentroid = Point3d.Unset;
            if (rs.Ok)
            {
                // The Brep is tried first; the mesh is used only when the Brep gives no valid
                // point.
                if (rs.Brep != null)
                    fillCentroid = TankVolumeCentroidHandler.GetFillCentroid(rs.Brep, qty);
                if (!fillCentroid.IsValid && rs.Mesh != null)
                    fillCentroid = TankVolumeCentroidHandler.GetFillCentroid(rs.Mesh, qty);
            }

            _fillCentroidCache[key] = fillCentroid;
            return fillCentroid;
        }

        /// <summary>
        /// Free-surface inertia Σ l·b³/12 [m^4] at a fill fraction, from
        /// the room's free-surface profile. Bounding box fallback if the
        /// room profile cannot be derived.
        /// </summary>
        private double GetFsmInertiaM4(Compartment compartment, double qty, bool useMax)
        {
            // With useMax the fill is ignored and the profile's maximum is used.
            var profile = GetFreeSurfaceProfileCached(compartment);
            if (profile != null)
                return useMax ? profile.MaxInertia : profile.InertiaAtFill(qty);

            // Fallback: bounding-box rectangle
            double l = Math.Abs(compartment.Fore - compartment.Aft) / 1000.0;
            double b = Math.Abs(compartment.Starboard - compartment.Port) / 1000.0;
            return l * b * b * b / 12.0;
        }

        // Profile cache keyed by room id, value may be null (no profile)
        private TankVolumeCentroidHandler.FreeSurfaceProfile GetFreeSurfaceProfileCached(Compartment compartment)
        {
            if (_fsProfileCache.TryGetValue(compartment.ID, out var cached)) return cached;

            TankVolumeCentroidHandler.FreeSurfaceProfile profile = null;
            // Shares the solid cache with GetFillCentroidCached, so a room parsed for centroids is
            // not parsed again.
            if (!_roomSolidCache.TryGetValue(compartment.ID, out var rs))
            {
                rs = new RoomSolid();
                rs.Ok = TankVolumeCentroidHandler.TryGetRoomSolid(
                    compartment, includeSafetyRoof: true, out rs.Brep, out rs.Mesh);
                _roomSolidCache[compartment.ID] = rs;
            }
            // A failed solid yields null, which is cached, so that room uses the bounding box from
            // then on.
            if (rs.Ok) profile = TankVolumeCentroidHandler.GetFreeSurfaceProfile(rs.Brep, rs.Mesh);

            _fsProfileCache[compartment.ID] = profile;
            return profile;
        }

        // Locale-safe: "0,5" (de-DE) or "0.5" are both valid; "75%" -> 0.75
        private static double ParseQuantity(object v)
        {
            // Unlike ParsePercentageInput, a plain number is returned as is: "75" gives 75, while
            // "75%" gives 0.75. Unreadable text gives 0.
            if (v == null) return 0.0;
            var s = v.ToString().Trim();
            if (s.Contains("%") && (s.Replace("%", "")).TryToNumber(out double pct)) return pct / 100.0;
            return ((s).TryToNumber(out double n)) ? n : 0.0;
        }

        // The lightship is a fixed vessel quantity: the weight uses the
        // figure from csLoadCaseUnits.DisplacementTonnes and the quantity
        // is forced to 1. The saved yacht value is never touched. The
        // figure is read once per window.
        private double LightShipTonne()
        {
            // The lookup is made only once; the figure, even 0, is then reused.
            if (!_lightshipTonneCache.HasValue)
                _lightshipTonneCache = csLoadCaseUnits.DisplacementTonnes(
                    DataAccessLayer.repoLoadCase.GetLightShipById(_yachtId));
            return _lightshipTonneCache.Value;
        }

        // Recalculates all load case columns: weight (= volume * specific
        // gravity), FSM (from the fill-level inertia) and arms (from the
        // matching fill solid), then the summary rows.
        private void RecalculateAll()
        {
            // Nested calls return at once. The finally clears the flag, so an exception does not
            // leave recalculation switched off.
            if (_updating) return;
            _updating = true;
            try
            {
                // All non-summary rows; the summary rows are recalculated
                // from these below.
                var tanks = loadCaseItems.Where(x => !IsSummary(x)).ToList();

                foreach (var item in tanks)
                {
                    // Locale-safe quantity: fraction of the room for tanks,
                    // plain number = custom item count
                    double quantity = ParseQuantity(item.Quantity);
                    double unitVolume = D(item.UnitVolume);

                    // LightShip: quantity forced to 1 and the unit mass
                    // taken from the vessel's lightship figure when known.
                    if (IsLightShip(item))
                    {
                        double lightShip = LightShipTonne();
                        // With no positive lightship figure, the typed unit mass and quantity
                        // stay.
                        if (lightShip > 0.0)
                        {
                            item.Quantity = 1.0;
                            item.UnitMassTonne = lightShip;
                        }
                        item.TotalVolume = 0.0;
                        // The quantity is not applied to the lightship; its total equals the unit
                        // mass.
                        item.TotalMassTonne = F(D(item.UnitMassTonne));

                        continue;
                    }

                    // Room-less item (custom): volume and weight from the
                    // unit figures times the count.
                    if (!(item.CompartmentID > 0))
                    {
                        item.TotalVolume  = quantity * unitVolume;
                        item.TotalMassTonne = F(D(item.UnitMassTonne) * quantity);

                        continue;
                    }

                    // Only tanks are searched, so a room that stopped being a tank gives null
                    // here.
                    var room = compartments.FirstOrDefault(c => c.ID == item.CompartmentID);
                    double specificGravity = 0.0;

                    if (room != null)
                    {
                        // Vessel room: volume and SG come from the compartment
                        specificGravity = room.SpecificGravity;
                        // The room volume overrides any typed or pasted unit volume on tank rows.
                        unitVolume = D(room.Volume);
                        item.UnitVolume = unitVolume;
                    }
                    else
                    {
                        // Liquid row; its room is no longer a tank. Keep the
                        // stored SG, derived from the old unit figures.
                        double unitMass = D(item.UnitMassTonne);
                        if (unitVolume > 1e-9 && unitMass > 0.0)
                            specificGravity = unitMass * 1000.0 / unitVolume;
                        
                        // Logged on every recalculation of such a row.
                        csLogger.log($"[Loadcase] Item '{item.CustomItemName}' refers to room #{item.CompartmentID}, " +
                                     $"which is no longer a liquid tank. Its stored specific gravity was kept.");
                    }

                    // Volume = fill fraction * tank volume; Weight = Volume * SG
                    double totalVolume = quantity * unitVolume;
                    // Example: a fill of 0.4 of 20 m³ at 850 gives 8 m³, a unit mass of 17 t and a
                    // total of 6.8 t.
                    double uMass = MassTonne(unitVolume, specificGravity);
                    double totalMass = MassTonne(totalVolume, specificGravity);

                    item.UnitMassTonne = uMass;
                    item.TotalVolume = totalVolume;
                    // Stored as formatted text; the totals below parse it back.
                    item.TotalMassTonne = F(totalMass);

                    if (room != null)
                    {
                        // Free-surface moment = SG * inertia, either at the
                        // maximum ("2") or at the current fill ("3"). Only
                        // for fractional fills; at q=0 or q=1 nothing moves
                        // -> no FSM.
                        if (item.FSMType == "2" || item.FSMType == "3")
                        {
                            // Example: SG 1000 and inertia 53.333 m^4 give 53.333 t·m. At 0 or 100
                            // % fill the result is 0.
                            item.TotalFSMTonne = (quantity > 0 && quantity < 1)
                                ? csLoadCaseItemUnits.KilogramsToTonnes(specificGravity *
                                    GetFsmInertiaM4(room, quantity, item.FSMType == "2"))
                                : 0.0;
                        }

                        // Arms from the fill's centroid
                        var fillCentroid = GetFillCentroidCached(room, quantity);
                        // Without a centroid the arms already on the row are kept. The room
                        // centroid is used only when all three are 0.
                        if (fillCentroid != Point3d.Unset)
                        {
                            item.LongitudinalArm = fillCentroid.X / 1000.0;
                            item.TransversalArm = fillCentroid.Y / 1000.0;
                            item.VerticalArm = fillCentroid.Z / 1000.0;
                        }
                        else if (D(item.LongitudinalArm) == 0.0 &&
                                 D(item.TransversalArm) == 0.0 &&
                                 D(item.VerticalArm) == 0.0)
                        {
                            // Arms still empty: fall back to the room's
                            // stored centroid
                            item.LongitudinalArm = room.LCG ?? 0.0;
                            item.TransversalArm = room.TCG ?? 0.0;
                            item.VerticalArm = room.VCG ?? 0.0;
                        }
                    }
                }

                var total = loadCaseItems.First(x => x.CustomItemName == "Total Loadcase");
                // Masses are parsed back from the formatted strings, so the totals use the same
                // rounded figures as the rows.
                double mass = tanks.Sum(x => { x.TotalMassTonne.TryToNumber(out double m); return m; });
                double volumeTotal = tanks.Sum(x => D(x.TotalVolume));
                double fsmTotal = tanks.Sum(x => D(x.TotalFSMTonne));

                // Sum of the unit volumes: the full tank capacities plus the custom unit volumes.
                double volumeUnit = tanks.Sum(x => D(x.UnitVolume));

                total.TotalMassTonne = F(mass);
                total.TotalVolume = volumeTotal;
                total.TotalFSMTonne = fsmTotal;
                total.UnitVolume = volumeUnit;

                // Mass centroid (moment divided by mass)
                if (mass > 0)
                {
                    total.LongitudinalArm = tanks.Sum(x => { x.TotalMassTonne.TryToNumber(out double m); return m * D(x.LongitudinalArm); }) / mass;
                    total.TransversalArm = tanks.Sum(x => { x.TotalMassTonne.TryToNumber(out double m); return m * D(x.TransversalArm); }) / mass;
                    total.VerticalArm = tanks.Sum(x => { x.TotalMassTonne.TryToNumber(out double m); return m * D(x.VerticalArm); }) / mass;
                }
                else
                {
                    total.LongitudinalArm = 0.0;
                    total.TransversalArm = 0.0;
                    total.VerticalArm = 0.0;
                }

                // Free surface correction: Σ SG·i (surface moment),
                // vertical arm = Σ SG·i / mass
                var correction = loadCaseItems.First(x => x.CustomItemName == "FS correction");
                correction.TotalFSMTonne = fsmTotal;
                // Example: 7.5 t·m over 15 t gives 0.5, so VCG fluid is 3.0 + 0.5 = 3.5.
                correction.VerticalArm = mass > 0 ? fsmTotal / mass : 0.0;

                var vcgFluid = loadCaseItems.First(x => x.CustomItemName == "VCG fluid");
                vcgFluid.VerticalArm = D(total.VerticalArm) + D(correction.VerticalArm);

                // The items are plain objects without change notification, so the grid is
                // repainted explicitly.
                dgvLoadCase.Refresh();
            }
            finally { _updating = false; }
        }

        public void loadDgv()
        {
            // Clearing first forces a rebind. Assigning the same list again would not show
            // inserted, removed or moved rows.
            dgvLoadCase.DataSource = null;

            // Only the designer columns are shown, mapped below by property name.
            dgvLoadCase.AutoGenerateColumns = false;

            // Dynamisches .NET-Standard-Format
            colUnitMassTonne.DefaultCellStyle.Format = "0.000";
            colTotalFsmTonne.DefaultCellStyle.Format = "0.000";
            colTotalMassTone.DefaultCellStyle.Format = "0.000";
            colUnitVolume.DefaultCellStyle.Format = "0.000";
            colTotalVolume.DefaultCellStyle.Format = "0.000";
            colLongitudinalArm.DefaultCellStyle.Format = "0.000";
            colTransversalArm.DefaultCellStyle.Format = "0.000";
            colVerticalArm.DefaultCellStyle.Format = "0.000";


            colID.DataPropertyName = nameof(LoadCaseItem.ID);
            colItemName.DataPropertyName = nameof(LoadCaseItem.CustomItemName);
            colQuantity.DataPropertyName = nameof(LoadCaseItem.Quantity);
            colUnitMassTonne.DataPropertyName = nameof(LoadCaseItem.UnitMassTonne);
            colTotalMassTone.DataPropertyName = nameof(LoadCaseItem.TotalMassTonne);
            colUnitVolume.DataPropertyName = nameof(LoadCaseItem.UnitVolume);
            colTotalVolume.DataPropertyName = nameof(LoadCaseItem.TotalVolume);
            colLongitudinalArm.DataPropertyName = nameof(LoadCaseItem.LongitudinalArm);
            colTransversalArm.DataPropertyName = nameof(LoadCaseItem.TransversalArm);
            colVerticalArm.DataPropertyName = nameof(LoadCaseItem.VerticalArm);
            colTotalFsmTonne.DataPropertyName = nameof(LoadCaseItem.TotalFSMTonne);
            colFsmType.DataPropertyName = nameof(LoadCaseItem.FSMType);
            
            // ComboBox-Steuerelement sicherstellen!
            var cmb = colFsmType;
            cmb.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
            cmb.FlatStyle = FlatStyle.Standard; // Erzwingt den grauen Windows-Standard-Button

            var fsmOptions = new List<FsmTypeOption>
            {
                new FsmTypeOption { Value = "1", Text = "UserDefined" },
                new FsmTypeOption { Value = "2", Text = "Max" },
                new FsmTypeOption { Value = "3", Text = "Actual" }
            };
            // The cells hold "1", "2" or "3"; the text is only for display.
            cmb.DataSource = fsmOptions;
            cmb.ValueMember = "Value";
            cmb.DisplayMember = "Text";

            // Old label values are turned into codes before binding. A value not in the combo list
            // would raise the grid's DataError.
            foreach (var item in loadCaseItems)
            {
                if (string.IsNullOrWhiteSpace(item.FSMType))
                    item.FSMType = "1";
                else if (item.FSMType == "UserDefined") item.FSMType = "1";
                else if (item.FSMType == "Max") item.FSMType = "2";
                else if (item.FSMType == "Actual") item.FSMType = "3";
            }

            dgvLoadCase.DataSource = loadCaseItems;
        }

        /// <summary>
        /// Checks every item row: a name, a total mass and an FSM type must
        /// be present. Summary rows are skipped.
        /// </summary>
        private bool ValidateItems(out string error, out int rowIndex, out int colIndex)
        {
            // Stops at the first problem; rowIndex and colIndex stay -1 when all rows pass. The
            // lightship and custom items are checked too.
            error = "";
            rowIndex = -1;
            colIndex = -1;

            for (int i = 0; i < loadCaseItems.Count; i++)
            {
                var item = loadCaseItems[i];
                if (IsSummary(item)) continue;

                string problem = null;

                if (string.IsNullOrWhiteSpace(item.CustomItemName))
                {
                    problem = "has no item name. Type a name or delete the row.";
                    colIndex = colItemName.Index;
                }
                else if (string.IsNullOrWhiteSpace(item.TotalMassTonne))
                {
                    problem = "has no total mass.";
                    colIndex = colTotalMassTone.Index;
                }
                else if (string.IsNullOrWhiteSpace(item.FSMType))
                {
                    problem = "has no FSM type selected.";
                    colIndex = colFsmType.Index;
                }

                if (problem != null)
                {
                    rowIndex = i;
                    error = $"The highlighted row ({DescribeRow(item)}) {problem}";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Short human-readable reference for a row: its name, or its mass/arms if unnamed.
        /// </summary>
        private static string DescribeRow(LoadCaseItem item)
        {
            if (!string.IsNullOrWhiteSpace(item.CustomItemName))
                return $"\"{item.CustomItemName.Trim()}\"";

            return string.Format(CultureInfo.InvariantCulture,
                "mass {0:0.000} t, LCG {1:0.000}, TCG {2:0.000}, VCG {3:0.000}",
                csLoadCaseItemUnits.ParseMass(item.TotalMassTonne),
                item.LongitudinalArm ?? 0.0,
                item.TransversalArm ?? 0.0,
                item.VerticalArm ?? 0.0);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // Commits an open cell editor so its value is validated and saved.
            dgvLoadCase.EndEdit();

            if (!ValidateItems(out string error, out int errRow, out int errCol))
            {
                SelectRow(errRow, errCol);
                MessageBox.Show(error, "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                using (csWaitCursor.Show())
                {
                    // Recalculated first so the saved totals match the rows.
                    RecalculateAll();

                    // Summary rows are never saved; their figures go in as the totals below.
                    var tanks = loadCaseItems.Where(x => !IsSummary(x)).ToList();
                    var totalCase = loadCaseItems.First(x => x.CustomItemName == "Total Loadcase");

                    double totalMass = csLoadCaseItemUnits.ParseMass(totalCase.TotalMassTonne);
                    double lcg = D(totalCase.LongitudinalArm);
                    double tcg = D(totalCase.TransversalArm);
                    double vcg = D(totalCase.VerticalArm);

                    // Only the active tab's case is written; the other tabs' edits stay in memory.
                    if (_loadCaseId.HasValue)
                    {
                        DataAccessLayer.repoYacht.UpdateLoadCaseItems(
                            _loadCaseId.Value, tanks, tboxName.Text, totalMass, lcg, tcg, vcg);
                    }
                    else
                    {
                        DataAccessLayer.repoYacht.SaveLoadCaseItems(
                            _yachtId, tanks, tboxName.Text, totalMass, lcg, tcg, vcg);
                    }
                }

                MessageBox.Show("Load case items have been saved successfully.",
                                "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);

                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                // On failure the window stays open with the edits kept.
                MessageBox.Show(ex.Message, "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void dgvLoadCase_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            dgvLoadCase.EndEdit();

            var colName = dgvLoadCase.Columns[e.ColumnIndex].Name;

            // Only these columns trigger a recalculation here; other edits are taken into account
            // on the next run.
            if (colName == "colQuantity" || colName == "colUnitMassTonne"
                || colName == "colUnitVolume" || colName == "colFsmType")
            {
                RecalculateAll();
            }
        }

        private void dgvLoadCase_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (!dgvLoadCase.IsCurrentCellDirty)
                return;

            // Commit the combo box edit as soon as the selection changes, so the
            // value is pushed to loadCaseItems without needing a second
            // Enter/Escape press. Leaves plain text cells untouched, since their
            // edits are already committed as soon as focus leaves the cell.
            if (!(dgvLoadCase.CurrentCell is DataGridViewComboBoxCell))
                return;

            dgvLoadCase.CommitEdit(DataGridViewDataErrorContexts.Commit);
            dgvLoadCase.EndEdit();
        }

        private void dgvLoadCase_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            // Rows without a LoadCaseItem are left editable.
            var item = dgvLoadCase.Rows[e.RowIndex].DataBoundItem as LoadCaseItem;
            if (item == null)
                return;

            // Summary rows stay read-only; every number can only
            // be typed on the item rows.
            if (IsSummary(item))
            {
                e.Cancel = true;
                return;
            }

            // LightShip row is fixed vessel data: locked while the
            // csAppConfig.cBoxWeight setting is on.
            if (IsLightShip(item) && csAppConfig.cBoxWeight)
            {
                e.Cancel = true;
                return;
            }

            // Locked only while the room is still a tank; a row whose room stopped being one may
            // be edited.
            if (item.CompartmentID > 0 && dgvLoadCase.Columns[e.ColumnIndex].Name == "colUnitVolume"
                && compartments.Any(c => c.ID == item.CompartmentID))
            {
                // Vessel rooms: the unit volume stays the room's capacity
                // (changing it would change the fill fraction).
                // Room-less custom items may type any number.
                e.Cancel = true;
                return;
            }
        }

        private void dgvLoadCase_CellParsing(object sender, DataGridViewCellParsingEventArgs e)
        {
            var colName = dgvLoadCase.Columns[e.ColumnIndex].Name;

            // Empty or unreadable input becomes 0.
            if (colName == "colUnitMassTonne" || colName == "colTotalFsmTonne")
            {
                var str = Convert.ToString(e.Value)?.Trim();
                e.Value = (!string.IsNullOrWhiteSpace(str) && ((str).TryToNumber(out double num))) ? num : 0.0;
                e.ParsingApplied = true;
                return;
            }

            if (colName != "colQuantity") return;

            var item = dgvLoadCase.Rows[e.RowIndex].DataBoundItem as LoadCaseItem;
            if (item == null) return;

            // LightShip: fixed quantity always 1
            if (IsLightShip(item))
            {
                e.Value = 1.0;
                e.ParsingApplied = true;
                return;
            }

            if (e.Value == null)
            {
                e.Value = 0.0;
                e.ParsingApplied = true;
                return;
            }

            string s = e.Value.ToString().Trim();
            if (string.IsNullOrWhiteSpace(s))
            {
                e.Value = 0.0;
                e.ParsingApplied = true;
                return;
            }

            // Tank rows read a fill fraction, custom rows a count.
            if (item.CompartmentID > 0)
            {
                e.Value = ParsePercentageInput(s);
                e.ParsingApplied = true;
                return;
            }

            e.Value = ParseCustomQuantity(s);
            e.ParsingApplied = true;
        }

        /// <summary>
        /// Parses a room-less item's quantity: a plain number is an item
        /// count (12 = 12 bottles); a value typed with "%" is divided by
        /// 100. Empty/invalid => 0.
        /// </summary>
        private static double ParseCustomQuantity(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0.0;

            bool hadPercent = s.Contains('%');
            if (!(s.Replace("%", "").Trim()).TryToNumber(out double n)) return 0.0;

            if (!hadPercent) return n; // plain count
            return n / 100.0;          // "%" sign typed
        }

        /// <summary>
        /// Parses user input for percentage fields: " 75 % " -> 0.75, plain " 75 " -> 0.75.
        /// Accepts both formats; a lone number above 1 is treated as percent.
        /// </summary>
        private static double ParsePercentageInput(object value)
        {
            if (value == null) return 0.0;

            string s = value.ToString().Trim();
            if (string.IsNullOrWhiteSpace(s)) return 0.0;

            bool hadPercent = s.Contains('%');
            s = s.Replace("%", "");

            if (!s.TryToNumber(out double num))
                return 0.0;

            if (hadPercent) return num / 100.0;
            // Example: "75" and "75 %" give 0.75, and "0.75" stays 0.75. "1" is a full tank, but
            // "1.5" gives 0.015.
            if (num > 1.0) return num / 100.0;

            return num;
        }

        private void dgvLoadCase_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            var colName = dgvLoadCase.Columns[e.ColumnIndex].Name;

            // Summary rows show no FSM type
            if (colName == "colFsmType")
            {
                var formattingItem = dgvLoadCase.Rows[e.RowIndex].DataBoundItem as LoadCaseItem;
                if (formattingItem != null && IsSummary(formattingItem))
                {
                    e.Value = "";
                    e.FormattingApplied = true;
                }
                return;
            }

            if (colName == "colTotalMassTone")
            {
                // Formatierung auf 3 Nachkommastellen zwingend erzwingen
                if (e.Value != null && e.Value.ToString().TryToNumber(out double val))
                {
                    // Mass always shows a point and three decimals, whatever the current culture;
                    // the quantities below use the current culture.
                    e.Value = val.ToString("0.000", CultureInfo.InvariantCulture);
                    e.FormattingApplied = true;
                }
                return;
            }
            
            if (colName != "colQuantity") return;

            var item = dgvLoadCase.Rows[e.RowIndex].DataBoundItem as LoadCaseItem;
            if (item == null) return;

            if (IsSummary(item))
            {
                e.Value = "";
                e.FormattingApplied = true;
                return;
            }

            // LightShip: always shows 1
            if (IsLightShip(item))
            {
                e.Value = "1";
                e.FormattingApplied = true;
                return;
            }

            // Tanks show the fill as a percentage, custom items as a count
            double qty = 0.0;
            (Convert.ToString(item.Quantity)).TryToNumber(out qty);

            if (item.CompartmentID > 0)
                e.Value = "%" + (qty * 100.0).ToString("0.##", CultureInfo.CurrentCulture);
            else
                e.Value = qty.ToString("0.###", CultureInfo.CurrentCulture);

            e.FormattingApplied = true;
        }

        private void btnAddLoad_Click(object sender, EventArgs e)
        {
            // New custom row with empty figures
            var newItem = new LoadCaseItem
            {
                CustomItemName = "New Item",
                Quantity       = 0.0,
                UnitMassTonne  = 0.0,
                UnitVolume     = 0.0,
                FSMType        = "1"
            };

            // Right after the row the user is working on, not below the
            // summary rows
            int rowIndex = dgvLoadCase.CurrentCell != null ? dgvLoadCase.CurrentCell.RowIndex : -1;

            int insertAt;
            // A current summary row, or no current cell, puts the new row just above "Total
            // Loadcase".
            if (rowIndex >= 0 && rowIndex < loadCaseItems.Count && !IsSummary(loadCaseItems[rowIndex]))
                insertAt = rowIndex + 1;
            else
                insertAt = loadCaseItems.FindIndex(x => x.CustomItemName == "Total Loadcase");

            // Appended when no "Total Loadcase" row exists.
            if (insertAt >= 0) loadCaseItems.Insert(insertAt, newItem);
            else
            {
                loadCaseItems.Add(newItem);
                insertAt = loadCaseItems.Count - 1;
            }

            loadDgv();
            SelectRow(insertAt, colItemName.Index); // straight into the name cell
            // Gives the new row its total mass, which saving requires.
            RecalculateAll();
        }

        // ------------------------------------------------------------
        //  Reorder: the row moves in the grid AND in loadCaseItems, so
        //  the new order is what gets saved
        // ------------------------------------------------------------

        private void btnMoveUp_Click(object sender, EventArgs e)
        {
            MoveSelectedRow(-1);
        }

        private void btnMoveDown_Click(object sender, EventArgs e)
        {
            MoveSelectedRow(+1);
        }

        private void MoveSelectedRow(int delta)
        {
            // Commits a pending edit before rows are moved.
            dgvLoadCase.EndEdit();

            int oldIndex = dgvLoadCase.CurrentCell != null ? dgvLoadCase.CurrentCell.RowIndex : -1;
            int col = dgvLoadCase.CurrentCell != null ? dgvLoadCase.CurrentCell.ColumnIndex : colItemName.Index;

            if (oldIndex < 0 || oldIndex >= loadCaseItems.Count) return;

            var item = loadCaseItems[oldIndex];
            if (IsSummary(item)) return; // the summary block stays at the end

            if (IsLightShip(item)) return; // the lightship stays first

            int newIndex = oldIndex + delta;
            if (newIndex < 0 || newIndex >= loadCaseItems.Count) return;

            if (IsSummary(loadCaseItems[newIndex])) return; // no items below it

            if (IsLightShip(loadCaseItems[newIndex])) return; // nothing before it

            // Removing first and then inserting at newIndex moves the row exactly one place up or
            // down.
            loadCaseItems.RemoveAt(oldIndex);
            loadCaseItems.Insert(newIndex, item);

            // The rebind resets the current cell, so the selection is restored after it.
            loadDgv();
            SelectRow(newIndex, col);
            RecalculateAll();
        }

        // ------------------------------------------------------------
        //  Load case tabs: one tab per load case of this ship, the grid
        //  shows and edits the active one.
        // ------------------------------------------------------------

        private TabControl tabsCases;
        private TabPage _activeCaseTab;

        /// <summary>
        /// Tab payload. Items stays null for a saved case until its tab is opened. The active tab's
        /// Items is the same list as loadCaseItems.
        /// </summary>
        private class CaseTabState
        {
            public int? LoadCaseId;
            public string Name;
            public List<LoadCaseItem> Items; // loaded lazily on first activation
        }

        private void InitCaseTabs()
        {
            tabsCases = new TabControl
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            // Grid shrinks by the tab bar height and the tab bar sits at
            // the bottom
            Height += 30;
            groupBox1.Height -= 30;

            btnAddLoad.Top -= 30;
            btnMoveUp.Top -= 30;
            btnMoveDown.Top -= 30;
            btnSave.Top -= 30;

            // The bar sits in the last 28 px of the client area.
            tabsCases.SetBounds(0, ClientSize.Height - 30 + 2, ClientSize.Width, 28);

            // One tab per saved load case of this ship (the lightship is
            // the displacement row, never a loadcase). The current case
            // starts on its own tab (existing or the new one being built).
            foreach (var case_ in DataAccessLayer.repoYacht.getLoadCasesByYachtId(_yachtId)
                     ?? new List<LoadCase>())
            {
                if (string.Equals(case_.Name, "LightShip", StringComparison.OrdinalIgnoreCase)) continue;

                tabsCases.TabPages.Add(new TabPage(case_.Name)
                {
                    Tag = new CaseTabState { LoadCaseId = case_.ID, Name = case_.Name }
                });
            }

            TabPage activeTab = null;
            if (_loadCaseId.HasValue)
            {
                foreach (TabPage tabPage in tabsCases.TabPages)
                {
                    if (((CaseTabState)tabPage.Tag).LoadCaseId == _loadCaseId)
                    {
                        activeTab = tabPage;
                        break;
                    }
                }
            }

            if (activeTab == null)
            {
                activeTab = new TabPage(string.IsNullOrWhiteSpace(tboxName.Text) ? "New" : tboxName.Text)
                {
                    Tag = new CaseTabState { LoadCaseId = _loadCaseId, Name = tboxName.Text }
                };
                tabsCases.TabPages.Add(activeTab);
            }

            var activeState = (CaseTabState)activeTab.Tag;
            // Same list reference, so grid edits on the first tab go straight into its state.
            activeState.Items = loadCaseItems;
            activeState.Name = tboxName.Text;

            _activeCaseTab = activeTab;
            // Selected before the handler is hooked, so no tab switch runs during setup.
            tabsCases.SelectedTab = activeTab;
            tabsCases.SelectedIndexChanged += TabsCases_SelectedIndexChanged;

            this.Controls.Add(tabsCases);
        }

        private void TabsCases_SelectedIndexChanged(object sender, EventArgs e)
        {
            var tab = tabsCases.SelectedTab;
            // Reselecting the active tab does nothing.
            if (tab == null || ReferenceEquals(tab, _activeCaseTab)) return;

            // Commits an open editor into the list being left.
            dgvLoadCase.EndEdit();

            // Stash the case being left (its grid edits live in Items)
            var leftState = _activeCaseTab?.Tag as CaseTabState;
            if (leftState != null)
            {
                // Kept in memory only; Save writes just the active tab's case.
                leftState.Items = loadCaseItems;
                leftState.Name = tboxName.Text;
            }

            var state = (CaseTabState)tab.Tag;
            // Loaded once per tab; later visits reuse the stashed list with its edits.
            if (state.Items == null && state.LoadCaseId.HasValue)
            {
                using (csWaitCursor.Show())
                {
                    state.Items = DataAccessLayer.repoLoadCase
                        .GetLoadCaseItemsByLoadCaseId(state.LoadCaseId.Value);
                    // Converted before the summary rows are appended, as in the constructor.
                    csLoadCaseItemUnits.HealLegacyKilogramItems(state.LoadCaseId.Value, state.Items);
                    state.Items.Add(new LoadCaseItem { CustomItemName = "Total Loadcase" });
                    state.Items.Add(new LoadCaseItem { CustomItemName = "FS correction" });
                    state.Items.Add(new LoadCaseItem { CustomItemName = "VCG fluid" });
                }
            }

            _activeCaseTab = tab;
            // Switched before DropRowsForNonTanks and PromptForMissingTanks, which use the active
            // case, and before Save uses it.
            _loadCaseId = state.LoadCaseId;
            tboxName.Text = state.Name;
            loadCaseItems = state.Items ?? new List<LoadCaseItem>();

            // Same treatment as when the case was opened: non-tank rows
            // out, missing tanks offered once
            DropRowsForNonTanks();
            PromptForMissingTanks();
            state.Items = loadCaseItems; // keep additions in the stash

            loadDgv();
            RecalculateAll();
        }

        // Selects one cell; falls back to the name column for a hidden
        // or invalid column
        private void SelectRow(int rowIndex, int colIndex)
        {
            if (rowIndex < 0 || rowIndex >= dgvLoadCase.RowCount) return;

            // A hidden cell cannot be made current, so the name column is used instead.
            if (colIndex < 0 || colIndex >= dgvLoadCase.ColumnCount
                || !dgvLoadCase.Columns[colIndex].Visible)
                colIndex = colItemName.Index;

            dgvLoadCase.ClearSelection();
            var cell = dgvLoadCase.Rows[rowIndex].Cells[colIndex];
            dgvLoadCase.CurrentCell = cell;
            cell.Selected = true;
        }

        // ------------------------------------------------------------
        //  Keyboard + clipboard: Ctrl+C copies the selection as displayed
        //  text (hidden columns skipped), Ctrl+V pastes it as a rectangle
        //  or fills a multi-cell selection with one value; Alt+Up/Down
        //  move the row.
        // ------------------------------------------------------------

        private void HookClipboard()
        {
            // The built-in copy is off, so Ctrl+C goes only through CopySelectionToClipboard.
            dgvLoadCase.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
            dgvLoadCase.KeyDown += dgvLoadCase_KeyDown;
        }

        private void dgvLoadCase_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                CopySelectionToClipboard();
                e.Handled = true;
                return;
            }

            if (e.Control && e.KeyCode == Keys.V)
            {
                PasteClipboard();
                e.Handled = true;
                return;
            }

            // Row reorder
            if (e.Alt && e.KeyCode == Keys.Up)   { MoveSelectedRow(-1); e.Handled = true; return; }
            if (e.Alt && e.KeyCode == Keys.Down) { MoveSelectedRow(+1); e.Handled = true; return; }
        }

        /// <summary>
        /// Row in the high 32 bits, column in the low 32; the uint cast stops sign extension.
        /// Example: row 3, column 5 gives 0x0000000300000005.
        /// </summary>
        private static long CellKey(int row, int col) => ((long)row << 32) | (uint)col;

        private void CopySelectionToClipboard()
        {
            var selected = dgvLoadCase.SelectedCells.Cast<DataGridViewCell>()
                                      .Where(c => dgvLoadCase.Columns[c.ColumnIndex].Visible)
                                      .ToList();
            if (selected.Count == 0) return;

            // The copy covers the bounding box of the selection. Unselected cells inside it give
            // empty fields, so the columns stay aligned.
            int minRow = selected.Min(c => c.RowIndex);
            int maxRow = selected.Max(c => c.RowIndex);
            int minCol = selected.Min(c => c.ColumnIndex);
            int maxCol = selected.Max(c => c.ColumnIndex);

            var cells = new Dictionary<long, DataGridViewCell>();
            foreach (var c in selected)
                cells[CellKey(c.RowIndex, c.ColumnIndex)] = c;

            var sb = new System.Text.StringBuilder();
            for (int r = minRow; r <= maxRow; r++)
            {
                if (r > minRow) sb.AppendLine();

                bool first = true;
                for (int c = minCol; c <= maxCol; c++)
                {
                    // Hidden columns are skipped here as in PasteClipboard, so a copied block
                    // pastes back into the same columns.
                    if (!dgvLoadCase.Columns[c].Visible)
                        continue;

                    if (!first) sb.Append('\t');
                    first = false;

                    if (cells.TryGetValue(CellKey(r, c), out var cell))
                        sb.Append(Convert.ToString(cell.FormattedValue));
                }
            }

            // Another process can hold the clipboard; a failed copy is dropped without a message.
            try { Clipboard.SetText(sb.ToString()); } catch { }
        }

        private void PasteClipboard()
        {
            string text;
            try { text = Clipboard.GetText(); }
            catch { return; }
            if (string.IsNullOrEmpty(text)) return;

            // All line endings are unified. Trailing empty lines, such as the final newline
            // spreadsheets add, are dropped.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int rows = lines.Length;
            while (rows > 0 && lines[rows - 1].Length == 0) rows--;
            if (rows == 0) return;

            var selected = dgvLoadCase.SelectedCells.Cast<DataGridViewCell>().ToList();
            if (selected.Count == 0 && dgvLoadCase.CurrentCell == null) return;

            // Closes an open editor so it does not write over the pasted values.
            dgvLoadCase.EndEdit();

            // Single value into a multi-cell selection: fill every cell
            if (rows == 1 && !lines[0].Contains('\t') && selected.Count > 1)
            {
                foreach (var c in selected)
                    ApplyPastedText(c.RowIndex, c.ColumnIndex, lines[0]);
            }
            else
            {
                // Rectangle paste, anchored at the selection top-left
                // (current cell when nothing is selected)
                int anchorRow = selected.Count > 0 ? selected.Min(c => c.RowIndex) : dgvLoadCase.CurrentCell.RowIndex;
                int anchorCol = selected.Count > 0 ? selected.Min(c => c.ColumnIndex) : dgvLoadCase.CurrentCell.ColumnIndex;

                for (int r = 0; r < rows; r++)
                {
                    int row = anchorRow + r;
                    // Rows past the end are dropped; a paste never adds rows.
                    if (row >= dgvLoadCase.RowCount) break;

                    var values = lines[r].Split('\t');
                    int col = anchorCol;
                    for (int j = 0; j < values.Length; j++)
                    {
                        while (col < dgvLoadCase.ColumnCount && !dgvLoadCase.Columns[col].Visible) col++;
                        if (col >= dgvLoadCase.ColumnCount) break;

                        ApplyPastedText(row, col, values[j]);
                        col++;
                    }
                }
            }

            // One recalculation after all cells are written.
            RecalculateAll();
            dgvLoadCase.Refresh();
        }

        /// <summary>
        /// Applies one pasted display value to one cell's item property:
        /// each column has a named target and a tolerant parser.
        /// </summary>
        private void ApplyPastedText(int rowIndex, int colIndex, string raw)
        {
            // Writes the item property directly, bypassing CellParsing, so each column parses
            // here. Columns not listed, such as the totals, ignore pasted text.
            if (rowIndex < 0 || rowIndex >= dgvLoadCase.RowCount) return;
            if (colIndex < 0 || colIndex >= dgvLoadCase.ColumnCount) return;

            var item = dgvLoadCase.Rows[rowIndex].DataBoundItem as LoadCaseItem;
            if (item == null || IsSummary(item)) return;

            // LightShip row stays read-only while the setting is on
            if (IsLightShip(item) && csAppConfig.cBoxWeight) return;

            string colName = dgvLoadCase.Columns[colIndex].Name;
            string s = (raw ?? "").Trim();

            switch (colName)
            {
                case "colItemName":
                    // An empty pasted name keeps the old one.
                    if (string.IsNullOrWhiteSpace(s)) break;
                    item.CustomItemName = s;
                    break;

                case "colQuantity":
                    if (IsLightShip(item)) break; // fixed quantity 1

                    if (item.CompartmentID > 0)
                        item.Quantity = ParsePercentageInput(s);
                    else
                        item.Quantity = ParseCustomQuantity(s);
                    break;

                case "colUnitMassTonne":
                    // Unreadable text leaves the value unchanged, here and in the numeric cases
                    // below.
                    if (!s.TryToNumber(out double um)) break;
                    item.UnitMassTonne = um; // tonnes
                    break;

                case "colUnitVolume":
                    // On tank rows RecalculateAll replaces this with the room volume.
                    if (!s.TryToNumber(out double vol)) break;
                    item.UnitVolume = vol;
                    break;

                case "colLongitudinalArm":
                    if (!s.TryToNumber(out double x)) break;
                    item.LongitudinalArm = x;
                    break;

                case "colTransversalArm":
                    if (!s.TryToNumber(out double y)) break;
                    item.TransversalArm = y;
                    break;

                case "colVerticalArm":
                    if (!s.TryToNumber(out double z)) break;
                    item.VerticalArm = z;
                    break;

                case "colTotalFsmTonne":
                    if (!s.TryToNumber(out double fsm)) break;
                    item.TotalFSMTonne = fsm;
                    break;

                case "colFsmType":
                    string key = MapFsmType(s);
                    if (key != null) item.FSMType = key;
                    break;
            }
        }

        /// <summary>
        /// Maps FSM type labels or their numbers to the stored value;
        /// unknown text gives null.
        /// </summary>
        private static string MapFsmType(string s)
        {
            // Case and surrounding spaces are ignored; both the label texts and the stored codes
            // are accepted.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "userdefined":
                case "user defined":
                case "1": return "1";

                case "max":
                case "2": return "2";

                case "actual":
                case "3": return "3";

                default: return null;
            }
        }

        // Named type instead of an anonymous type for the combo data source
        private class FsmTypeOption
        {
            /// <summary>
            /// Properties, not fields: ValueMember and DisplayMember bind through properties.
            /// </summary>
            public string Value { get; set; }
            public string Text { get; set; }
        }
    }
}
