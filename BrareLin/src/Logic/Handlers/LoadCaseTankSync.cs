using System;
using System.Collections.Generic;
using System.Linq;
using BrareLin.Logic.Extensions;
using TorriTra;
using TorriTra.DataAccessLayer;
using TorriTra.Objects;
using Rhino.Geometry;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Recomputes the FSM / volume / centroid columns of every LOAD condition that
    /// carries one of the project's tanks, from the tank that is drawn now, and
    /// writes the result back.
    ///
    /// This never asks whether a value "looks off": the estimate is made from the
    /// state the tank is in RIGHT NOW, for every tank, every run.
    /// </summary>
    public static class LoadCaseTankSync
    {
        /// <summary>
        /// Recompute and persist every tank row of every load condition of the yacht.
        /// Returns the number of load conditions that were rewritten.  Quiet by design.
        /// </summary>
        public static int RecomputeAndPersistAll(int yachtId)
        {
            // A non-positive ID cannot name a stored yacht, so there is nothing to rewrite and the
            // count is zero.
            if (yachtId <= 0) return 0;
            // Sample projects are skipped entirely, so their stored conditions are never rewritten
            // by this pass.
            if (csSampleProject.IsSampleYacht(yachtId)) return 0;

            List<Compartment> compartments =
                repoYacht.getCompartmentByYachtId(yachtId) ?? new List<Compartment>();

            // The set of tanks that still exist, as the COMPARTMENT declares them.  The
            // compartment's own type is the truth - the line's room reference is only a
            // pointer that can dangle.  A row whose room is no longer a tank is removed
            // from the load condition and from the totals.
            List<Compartment> tanks = compartments.Where(csRoomTypes.IsTank).ToList();
            // Built from the compartment's own type rather than the row's room reference; an ID
            // absent from the compartment list is not in this set, so its row is not pruned here.
            HashSet<int> nonTankRoomIds = new HashSet<int>(
                compartments.Where(c => !csRoomTypes.IsTank(c)).Select(c => c.ID));

            List<LoadCase> loadCases = repoYacht.getLoadCasesByYachtId(yachtId);
            if (loadCases == null) loadCases = new List<LoadCase>();

            // Light-ship displacement comes from the light-ship header.
            LoadCase header = repoLoadCase.GetLightShipById(yachtId);
            double lightShipTonnes = csLoadCaseUnits.DisplacementTonnes(header);

            // Caches shared across all load cases: the same tank recurs in most of
            // them, and its Brep and free-surface profile are what is expensive to
            // build.  Keyed by compartment ID (centroids also by fill level).
            Dictionary<int, RoomSolid> roomSolidCache = new Dictionary<int, RoomSolid>();
            // Key is "ID|qty" with qty rounded to 4 decimals in invariant culture, e.g. "12|0.5";
            // levels closer than 0.0001 share one centroid.
            Dictionary<string, Point3d> fillCentroidCache = new Dictionary<string, Point3d>();
            Dictionary<int, TankVolumeCentroidHandler.FreeSurfaceProfile> fsProfileCache =
                new Dictionary<int, TankVolumeCentroidHandler.FreeSurfaceProfile>();

            int loadCasesRewritten = 0;

            foreach (LoadCase lc in loadCases)
            {
                // The count is incremented only after a successful save, so a skipped or failed
                // condition is not counted.
                if (lc == null) continue;

                // A condition still stored in kilograms is left as it is.
                if (csLoadCaseUnits.StoresMassInKg(lc)) continue;

                try
                {
                    List<LoadCaseItem> items =
                        repoLoadCase.GetLoadCaseItemsByLoadCaseId(lc.ID) ?? new List<LoadCaseItem>();
                    // Runs before any column is read so every row is in tonnes when masses are
                    // summed below.
                    csLoadCaseItemUnits.HealLegacyKilogramItems(lc, items);

                    // Never touch the summary/derived rows; their V/M/A columns are
                    // not tank data.
                    List<LoadCaseItem> realItems = items.Where(x => !IsSummary(x)).ToList();

                    // Remove every tank row whose tank is no longer a tank, BEFORE any
                    // column is recomputed - a dangling row must not be re-summed into the
                    // condition.
                    int pruned = realItems.RemoveAll(x =>
                        x.CompartmentID != null && x.CompartmentID > 0 &&
                        nonTankRoomIds.Contains(x.CompartmentID.Value));
                    if (pruned > 0)
                    {
                        csLogger.log($"[LoadCaseTankSync] '{lc.Name}': {pruned} row(s) removed — " +
                            "their room is no longer a tank.");
                    }

                    foreach (LoadCaseItem item in realItems)
                    {
                        // A quantity that is missing or cannot be parsed counts as 0, giving zero
                        // volume and mass rather than an error.
                        double qty = ParseQuantity(item.Quantity);

                        if (IsLightShip(item))
                        {
                            // The light-ship row carries the header's displacement and centre.
                            if (lightShipTonnes > 0)
                            {
                                // Quantity is forced to 1 so the total mass equals the header
                                // displacement.
                                item.Quantity = 1.0;
                                item.UnitMassTonne = lightShipTonnes;
                                item.LongitudinalArm = header.Longitudinal_Arm;
                                item.TransversalArm = header.Transversal_Arm;
                                item.VerticalArm = header.Vertical_Arm;
                            }
                            // Runs even when the header displacement is 0, so the total follows
                            // whatever unit mass the row already holds.
                            item.TotalMassTonne = F(D(item.UnitMassTonne));
                            continue;
                        }

                        // Rows without a room are fixed items: total is unit mass times quantity,
                        // e.g. 0.2 t × 3 = 0.6 t.
                        if (item.CompartmentID == null || item.CompartmentID <= 0)
                        {
                            item.TotalMassTonne = F(D(item.UnitMassTonne) * qty);
                            continue;
                        }

                        Compartment comp = tanks.FirstOrDefault(c => c.ID == item.CompartmentID.Value);
                        // A room ID that is neither a tank nor a non-tank compartment leaves the
                        // row untouched but still summed.
                        if (comp == null) continue;

                        double full = D(comp.Volume);
                        double specificGravity = comp.SpecificGravity;
                        // Quantity is a fill fraction, e.g. 0.5 × 40 m³ = 20 m³; with 1025 kg/m³
                        // that is 20.5 t.
                        double vol = qty * full;
                        double uMt = MassTonne(full, specificGravity);
                        double tMt = MassTonne(vol, specificGravity);

                        item.UnitVolume = full;
                        item.UnitMassTonne = uMt;
                        item.TotalVolume = vol;
                        item.TotalMassTonne = F(tMt);

                        // Only types "2" and "3" are recomputed; any other type keeps its stored
                        // FSM.
                        if (item.FSMType == "2" || item.FSMType == "3")
                        {
                            // FSM = ρ·I of the free surface at this level.
                            item.TotalFSMTonne = qty > 0 && qty < 1
                                ? csLoadCaseItemUnits.KilogramsToTonnes(
                                    specificGravity * FsmInertiaM4(comp, qty, item.FSMType == "2", roomSolidCache, fsProfileCache))
                                : 0;
                        }

                        Point3d fillCentroid = FillCentroid(comp, qty, roomSolidCache, fillCentroidCache);

                        if (fillCentroid != Point3d.Unset)
                        {
                            // The centroid is in millimetres and the arms are stored in metres,
                            // e.g. 12500 mm → 12.5 m.
                            item.LongitudinalArm = fillCentroid.X / 1000.0;
                            item.TransversalArm = fillCentroid.Y / 1000.0;
                            item.VerticalArm = fillCentroid.Z / 1000.0;
                        }
                        else if (D(item.LongitudinalArm) == 0 && D(item.TransversalArm) == 0 && D(item.VerticalArm) == 0)
                        {
                            // The compartment's stored centre is used only when the geometry gives
                            // no centroid and the row has no arms yet, so existing arms are kept.
                            item.LongitudinalArm = comp.LCG ?? 0.0;
                            item.TransversalArm = comp.TCG ?? 0.0;
                            item.VerticalArm = comp.VCG ?? 0.0;
                        }
                    }

                    // Aggregate the loadcase master row from what its rows now hold.
                    double totalMass = realItems.Sum(x => csLoadCaseItemUnits.ParseMass(x.TotalMassTonne));
                    double Lm = 0, Tn = 0, Vr = 0;
                    // With zero total mass the centre stays at 0 instead of dividing by zero.
                    if (totalMass > 0)
                    {
                        Lm = realItems.Sum(x => csLoadCaseItemUnits.ParseMass(x.TotalMassTonne) * D(x.LongitudinalArm)) / totalMass;
                        Tn = realItems.Sum(x => csLoadCaseItemUnits.ParseMass(x.TotalMassTonne) * D(x.TransversalArm)) / totalMass;
                        Vr = realItems.Sum(x => csLoadCaseItemUnits.ParseMass(x.TotalMassTonne) * D(x.VerticalArm)) / totalMass;
                    }

                    repoYacht.UpdateLoadCaseItems(lc.ID, realItems, lc.Name, totalMass, Lm, Tn, Vr);
                    loadCasesRewritten++;
                }
                catch (Exception e)
                {
                    // A failure in one condition is logged and the loop moves on to the next; that
                    // condition is left unsaved.
                    csLogger.log($"[LoadCaseTankSync] Load case #{lc?.ID} recompute failed: " + e.Message);
                }
            }

            return loadCasesRewritten;
        }

        private static double D(double? v) => v ?? 0.0;

        private static bool IsLightShip(LoadCaseItem x) =>
            string.Equals(x?.CustomItemName, "LightShip", StringComparison.OrdinalIgnoreCase);

        private static bool IsSummary(LoadCaseItem x)
        {
            string n = x?.CustomItemName;
            // Matched exactly and case-sensitively, unlike the light-ship name.
            return n == "Total Loadcase" || n == "FS correction" || n == "VCG fluid";
        }

        private static string F(double tonnes) => csLoadCaseItemUnits.FormatMass(tonnes);

        /// <summary>Mass in tonnes of a volume at the given density (kg/m³ × m³ → t).</summary>
        private static double MassTonne(double volumeM3, double specificGravityKgPerM3) =>
            csLoadCaseItemUnits.KilogramsToTonnes(volumeM3 * specificGravityKgPerM3);

        /// <summary>Same convention as the load conditions grid: "50%" is 0.5.</summary>
        private static double ParseQuantity(object v)
        {
            if (v == null) return 0.0;
            string s = v.ToString().Trim();
            // A percent sign means divide by 100, e.g. "50%" → 0.5; a bare "0.5" is taken as is.
            if (s.Contains("%") && s.Replace("%", "").TryToNumber(out double p)) return p / 100.0;
            if (s.TryToNumber(out double d)) return d;
            return 0.0;
        }

        private class RoomSolid
        {
            public Brep Brep;
            public Mesh Mesh;
            public bool Ok;
        }

        private static Point3d FillCentroid(
            Compartment comp, double qty,
            Dictionary<int, RoomSolid> roomSolidCache,
            Dictionary<string, Point3d> fillCentroidCache)
        {
            string key = comp.ID + "|" + Math.Round(qty, 4).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            // Failures are cached as Point3d.Unset too, so a tank without geometry is not retried
            // at the same level.
            if (fillCentroidCache.TryGetValue(key, out Point3d cached)) return cached;

            if (!roomSolidCache.TryGetValue(comp.ID, out RoomSolid entry))
            {
                entry = new RoomSolid();
                entry.Ok = TankVolumeCentroidHandler.TryGetRoomSolid(comp, true, out entry.Brep, out entry.Mesh);
                roomSolidCache[comp.ID] = entry;
            }

            Point3d result = Point3d.Unset;
            if (entry.Ok)
            {
                if (entry.Brep != null)
                    result = TankVolumeCentroidHandler.GetFillCentroid(entry.Brep, qty);
                // The mesh is tried only when the Brep gives an invalid centroid.
                if (!result.IsValid && entry.Mesh != null)
                    result = TankVolumeCentroidHandler.GetFillCentroid(entry.Mesh, qty);
            }

            fillCentroidCache[key] = result;
            return result;
        }

        private static double FsmInertiaM4(
            Compartment comp, double qty, bool useMax,
            Dictionary<int, RoomSolid> roomSolidCache,
            Dictionary<int, TankVolumeCentroidHandler.FreeSurfaceProfile> fsProfileCache)
        {
            // Per-tank free-surface profile, built once and reused for every level.
            if (!fsProfileCache.TryGetValue(comp.ID, out TankVolumeCentroidHandler.FreeSurfaceProfile profile))
            {
                if (!roomSolidCache.TryGetValue(comp.ID, out RoomSolid entry))
                {
                    entry = new RoomSolid();
                    entry.Ok = TankVolumeCentroidHandler.TryGetRoomSolid(comp, true, out entry.Brep, out entry.Mesh);
                    roomSolidCache[comp.ID] = entry;
                }
                profile = entry.Ok ? TankVolumeCentroidHandler.GetFreeSurfaceProfile(entry.Brep, entry.Mesh) : null;
                // A null profile is cached as well, so the box fallback is chosen without
                // rebuilding the solid.
                fsProfileCache[comp.ID] = profile;
            }

            if (profile != null) return useMax ? profile.MaxInertia : profile.InertiaAtFill(qty);

            // No geometry: a plain rectangular box.
            double lengthM = Math.Abs(comp.Fore - comp.Aft) / 1000.0;
            double breadthM = Math.Abs(comp.Starboard - comp.Port) / 1000.0;
            return lengthM * breadthM * breadthM * breadthM / 12.0;
        }

    }
}
