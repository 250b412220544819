using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrareLin.Logic.Handlers;
using Rhino;
using Rhino.DocObjects;

namespace BrareLin.Logic.Weight
{
    /// <summary>
    /// Brings the weight layers stored on model objects in line with the material library: layers without
    /// a material id are linked by name and type, stale ids are re-linked, and recorded unit weights are
    /// updated to the library's figures. Every write goes through <see cref="WeightData.AssignMany"/>.
    /// Also refreshes the records of rows driven by attribute-linked geometry.
    /// </summary>
    public static class csMaterialReapply
    {
        /// <summary>One library material and what it did to the model.</summary>
        public class Change
        {
            public MaterialDef Material;
            // The recorded weight the layers carried before; NewUnitWeight is the library's current figure.
            public double OldUnitWeight;
            public double NewUnitWeight;
            public int Objects;
            public int Layers;
        }

        /// <summary>
        /// Counts how much data a material <em>owns</em> — tagged objects and their layers — without
        /// touching anything.
        /// </summary>
        public static void CountUsage(RhinoDoc doc, MaterialDef material, out int objects, out int layers)
        {
            objects = 0;
            layers = 0;
            if (doc == null || material == null)
                return;

            foreach (RhinoObject rhObj in TaggedObjects(doc))
            {
                List<WeightEntry> entries;
                if (!WeightData.TryReadMany(rhObj, out entries) || entries.Count == 0)
                    continue;

                // One object may carry several layers of the same material; count both.
                int matched = entries.Count(e => Matches(e, material));
                if (matched > 0)
                {
                    objects++;
                    layers += matched;
                }
            }
        }

        /// <summary>An entry is owned by <paramref name="material"/> when its id points at it, or — for
        /// data carrying no id at all — when its Name and Type match the catalogue row.</summary>
        private static bool Matches(WeightEntry entry, MaterialDef material)
        {
            // Type is checked first, so an id or a name match never links layers across weight
            // types.
            if (entry.Type != material.Type)
                return false;

            // A layer carrying any id is judged by that id alone, and its name is never consulted,
            // so a renamed layer stays with its material.
            if (!string.IsNullOrEmpty(entry.MaterialId))
                return IdentifiesSame(material, entry.MaterialId);

            return string.Equals((entry.Name ?? "").Trim(), (material.Name ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when a stored layer id names this material, under any of the ways it could have been
        /// formed: the id it carries now, its legacy id, or the one its name would derive today.
        /// </summary>
        private static bool IdentifiesSame(MaterialDef material, string storedId)
        {
            if (string.IsNullOrEmpty(storedId))
                return false;

            // All three forms compare without regard to case, matching the case-insensitive
            // dictionaries in Apply.
            if (string.Equals(material.EffectiveId, storedId, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrEmpty(material.LegacyId)
                && string.Equals(material.LegacyId, storedId, StringComparison.OrdinalIgnoreCase))
                return true;

            // This catches ids stored before an explicit id was assigned: the id the current name
            // and type would derive still counts as this material.
            return string.Equals(MaterialStore.DeriveId(material.Name, material.Type), storedId,
                StringComparison.OrdinalIgnoreCase);
        }

        // Objects carrying a weight type tag.
        private static IEnumerable<RhinoObject> TaggedObjects(RhinoDoc doc)
        {
            foreach (RhinoObject rhObj in doc.Objects)
            {
                if (rhObj == null) continue;
                if (!string.IsNullOrEmpty(rhObj.Attributes.GetUserString("NSH_Type")))
                    yield return rhObj;
            }
        }

        /// <summary>
        /// Backfills layers that recorded no material id: every such layer whose name and type match
        /// <paramref name="material"/> gets that material's id.
        /// </summary>
        public static int LinkLegacyLayers(RhinoDoc doc, MaterialDef material)
        {
            if (doc == null || material == null)
                return 0;

            string effectiveId = material.EffectiveId;
            int linked = 0;
            // The list is taken up front because AssignMany writes back to objects while the loop
            // runs.
            foreach (RhinoObject rhObj in TaggedObjects(doc).ToList())
            {
                List<WeightEntry> entries;
                if (!WeightData.TryReadMany(rhObj, out entries) || entries.Count == 0)
                    continue;

                bool changed = false;
                foreach (WeightEntry e in entries)
                {
                    // Only layers with no id are filled in here; an existing id is never
                    // overwritten, even a stale one.
                    if (!string.IsNullOrEmpty(e.MaterialId) || !Matches(e, material))
                        continue;

                    e.MaterialId = effectiveId;
                    changed = true;
                    linked++;
                }
                // Objects with no backfilled layer are not rewritten.
                if (changed)
                    WeightData.AssignMany(rhObj, entries);
            }
            return linked;
        }

        public class Result
        {
            public int ObjectsChanged;   // tagged objects whose unit weight moved
            public int LayersChanged;    // weight layers whose unit weight actually moved
            public int LayersLinked;     // layers without an id adopted by name+type match
            public int LayersRelinked;   // layers re-linked to the material's current id
            public int OrphanLayers;     // layers naming a material that no longer exists
            public bool Any { get { return LayersChanged > 0; } }

            /// <summary>One row per changed material, for the confirmation dialog.</summary>
            public readonly List<Change> Changes = new List<Change>();

            /// <summary>Every object whose unit weight was changed.</summary>
            public readonly List<Guid> ChangedObjectIds = new List<Guid>();
        }

        /// <summary>
        /// Walks the tagged objects once: every weight layer whose material id names a library row is made
        /// to match that row's id and unit weight.
        /// <para>Layers whose material no longer exists are left untouched and counted.</para>
        /// <para>Layers carrying no id at all are adopted when a library row shares their name and type.</para>
        /// <para>With <paramref name="dryRun"/> nothing is written; with <paramref name="linkOnly"/> only
        /// ids are updated. After a real run that moved weights the CG marker is re-derived.</para>
        /// </summary>
        public static Result Apply(RhinoDoc doc, IList<MaterialDef> library, IList<MaterialDef> previous, bool dryRun, bool linkOnly = false)
        {
            Result result = new Result();
            // An empty library returns a result where everything is zero and Any is false, and
            // nothing is touched.
            if (doc == null || library == null || library.Count == 0)
                return result;

            // The values the layers carried before this session's edits; a material without one falls
            // back to the layer's own old figure.
            Dictionary<string, double> oldById = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // When two previous rows share an EffectiveId, the later one wins.
            if (previous != null)
                foreach (MaterialDef m in previous)
                    oldById[m.EffectiveId] = m.UnitWeight;

            Dictionary<string, Change> byId = new Dictionary<string, Change>(StringComparer.OrdinalIgnoreCase);

            foreach (RhinoObject rhObj in TaggedObjects(doc).ToList())
            {
                List<WeightEntry> entries;
                if (!WeightData.TryReadMany(rhObj, out entries) || entries.Count == 0)
                    continue;

                bool objectChanged = false;
                // Two layers of one material on one object add one to Objects and two to Layers.
                HashSet<string> materialIdsChangedOnThisObject = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (WeightEntry entry in entries)
                {
                    // This is looked up before the no-id check; how FindById treats a null or
                    // empty id decides whether id-less layers ever reach the name and type
                    // fallback.
                    MaterialDef mat = MaterialStore.FindById(library, entry.MaterialId);

                    // A layer with no id that finds no match falls through to the null check below
                    // and is skipped without being counted as an orphan.
                    if (mat == null && string.IsNullOrEmpty(entry.MaterialId))
                    {
                        // Layer carrying no id: adopt the catalogue row matching its name and type.
                        mat = MaterialStore.FindByNameType(library, entry.Name, entry.Type);
                        if (mat != null)
                        {
                            entry.MaterialId = mat.EffectiveId;
                            result.LayersLinked++;
                            objectChanged = true;
                        }
                    }
                    else if (mat == null)
                    {
                        // Has an id, points at nothing. Left untouched.
                        result.OrphanLayers++;
                        continue;
                    }

                    // Unmatched layers and layers of another type are skipped.
                    if (mat == null || mat.Type != entry.Type)
                        continue;

                    // This is reached for a stale id that one of FindById's id forms recognised,
                    // such as a legacy id; the layer is moved to the current id.
                    if (!string.Equals(entry.MaterialId, mat.EffectiveId, StringComparison.OrdinalIgnoreCase))
                    {
                        entry.MaterialId = mat.EffectiveId;
                        result.LayersRelinked++;
                        objectChanged = true;
                    }

                    // Differences of up to 1e-9 count as equal, so rounding noise never reports a
                    // change. With linkOnly, id fixes are still written and weights stay as they
                    // are.
                    if (Math.Abs(mat.UnitWeight - entry.UnitWeight) <= 1e-9 || linkOnly)
                        continue;

                    // Track takes the layer's weight before it is overwritten on the next lines;
                    // that matters when the material has no previous entry.
                    Change change = Track(byId, result, mat, oldById, entry.UnitWeight);
                    change.Layers++;
                    if (materialIdsChangedOnThisObject.Add(mat.EffectiveId))
                        change.Objects++;   // an object counts once per material, not once per duplicate layer

                    entry.UnitWeight = mat.UnitWeight;
                    objectChanged = true;
                    result.LayersChanged++;
                }

                if (!objectChanged) continue;

                // An object whose only change was linking is still written, but it is not reported
                // as having changed weight.
                if (materialIdsChangedOnThisObject.Count > 0)
                {
                    result.ObjectsChanged++;
                    result.ChangedObjectIds.Add(rhObj.Id);
                }

                // Linking counts as a change; a dry run does not write.
                if (!dryRun)
                    WeightData.AssignMany(rhObj, entries);
            }

            // The CG marker is re-derived only when weights moved; a run that only links leaves it
            // alone. A marker failure is swallowed and does not undo the writes already made.
            if (!dryRun && result.LayersChanged > 0)
            {
                try { csGeometryWeightHandler.UpdateCgMarker(doc); } catch { }
                doc.Views.Redraw();
            }
            return result;
        }

        // One change row per material, created the first time a layer of that material is touched.
        private static Change Track(Dictionary<string, Change> map, Result result, MaterialDef mat,
            Dictionary<string, double> oldById, double objectValue)
        {
            string key = mat.EffectiveId;
            Change change;
            if (!map.TryGetValue(key, out change))
            {
                double old;
                change = new Change
                {
                    Material = mat,
                    OldUnitWeight = oldById.TryGetValue(key, out old) ? old : objectValue,
                    NewUnitWeight = mat.UnitWeight,
                };
                map[key] = change;
                result.Changes.Add(change);
            }
            return change;
        }

        /// <summary>The per-material "X: old → new" lines, most layers first, for the confirmation dialog.</summary>
        public static List<string> Describe(Result result)
        {
            List<string> lines = new List<string>();
            if (result == null)
                return lines;
            // When two materials have the same number of layers they keep first-touched order,
            // because OrderByDescending is stable.
            foreach (Change c in result.Changes.OrderByDescending(x => x.Layers))
            {
                lines.Add(string.Format(CultureInfo.InvariantCulture, "  • {0} ({1}):  {2} → {3} {4}   [{5} layer(s) on {6} object(s)]",
                    c.Material.Name, c.Material.TypeLabel, Num(c.OldUnitWeight), Num(c.NewUnitWeight), c.Material.UnitLabel,
                    c.Layers, c.Objects));
            }
            return lines;
        }

        private static string Num(double v)
        {
            // This gives up to four decimals and no trailing zeros, for example 7.85 → "7.85" and
            // 1.234567 → "1.2346".
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// How many synced rows the drawn geometry actually drives — exactly what
        /// <see cref="RefreshPushedRows"/> would update.
        /// </summary>
        public static int CountPushedRows(RhinoDoc doc, int yachtId, ICollection<Guid> objectIds)
        {
            // This shares OwnedGroups with RefreshPushedRows, so the count uses the same filters.
            // Rows that later measure no weight are still counted here.
            return OwnedGroups(doc, yachtId, objectIds).Count;
        }

        private static Dictionary<int, List<RhinoObject>> OwnedGroups(RhinoDoc doc, int yachtId, ICollection<Guid> objectIds)
        {
            Dictionary<int, List<RhinoObject>> pushed = PushedGroups(doc, yachtId, objectIds);
            if (pushed.Count == 0)
                return pushed;

            // Rows that already carry a density are left to their own data.
            HashSet<int> rowsWithData = new HashSet<int>();
            // If the row query fails, the set stays empty and no row is excluded for carrying a
            // density.
            try
            {
                foreach (TorriTra.WeightInfo r in TorriTra.DataAccessLayer.repoWeightInfo.GetWeightInfoByYachtId(yachtId))
                    if (r != null && r.Density.HasValue && r.Density.Value > 0)
                        rowsWithData.Add(r.ID);
            }
            catch { }

            Dictionary<int, List<RhinoObject>> owned = new Dictionary<int, List<RhinoObject>>();
            foreach (KeyValuePair<int, List<RhinoObject>> group in pushed)
            {
                if (rowsWithData.Contains(group.Key))
                    continue;

                // A group with any object carrying a linked density is skipped.
                if (group.Value.Any(o => !string.IsNullOrEmpty(o.Attributes.GetUserString("NHS_LinkDensity"))))
                    continue;

                owned[group.Key] = group.Value;
            }
            return owned;
        }

        /// <summary>
        /// Attribute-linked objects of this yacht whose rows are touched by the chosen set, grouped by row:
        /// the set-limited view of <see cref="csWeightObjectLink.EnumerateLinks"/>.
        /// </summary>
        private static Dictionary<int, List<RhinoObject>> PushedGroups(RhinoDoc doc, int yachtId, ICollection<Guid> objectIds)
        {
            Dictionary<int, List<RhinoObject>> pushed = new Dictionary<int, List<RhinoObject>>();
            if (doc == null || yachtId <= 0 || objectIds == null || objectIds.Count == 0)
                return pushed;

            // Rows are picked from the selection in the first pass. The second pass collects every
            // linked object of those rows, including ones not selected, so a row's total covers
            // all of its geometry.
            HashSet<Guid> selected = new HashSet<Guid>(objectIds);
            HashSet<int> rowsTouched = new HashSet<int>();
            foreach (KeyValuePair<RhinoObject, int> link in csWeightObjectLink.EnumerateLinks(doc, yachtId))
            {
                if (string.IsNullOrWhiteSpace(link.Key.Attributes.GetUserString("NHS_LinkEntryName")))
                    continue;   // only links naming a weight entry
                if (selected.Contains(link.Key.Id))
                    rowsTouched.Add(link.Value);
            }
            if (rowsTouched.Count == 0)
                return pushed;

            foreach (KeyValuePair<RhinoObject, int> link in csWeightObjectLink.EnumerateLinks(doc, yachtId))
            {
                if (string.IsNullOrWhiteSpace(link.Key.Attributes.GetUserString("NHS_LinkEntryName")))
                    continue;
                if (!rowsTouched.Contains(link.Value))
                    continue;

                List<RhinoObject> group;
                if (!pushed.TryGetValue(link.Value, out group))
                {
                    group = new List<RhinoObject>();
                    pushed[link.Value] = group;
                }
                group.Add(link.Key);
            }
            return pushed;
        }

        /// <summary>
        /// Recomputes the synced record of every attribute-linked row of this yacht that actually carries
        /// geometry: weight and centroid move together in one record update, then the measured material
        /// and quantity are filed and the row's markers are reset to the record.
        /// </summary>
        public static int RefreshPushedRows(RhinoDoc doc, int yachtId, ICollection<Guid> objectIds)
        {
            Dictionary<int, List<RhinoObject>> owned = OwnedGroups(doc, yachtId, objectIds);
            if (owned.Count == 0)
                return 0;

            // Geometry is measured in model units and the records are stored in metres. For
            // millimetres the factor is 0.001, so a centroid at X=12000 mm is stored as LCG 12.
            double toMeters = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            List<TorriTra.DataAccessLayer.WeightObjectChange> changes =
                new List<TorriTra.DataAccessLayer.WeightObjectChange>();
            Dictionary<int, double> measureByRow = new Dictionary<int, double>();
            // The material each row's geometry measures as, applied once per row after the sync (below).
            Dictionary<int, string> materialByRow = new Dictionary<int, string>();
            HashSet<int> mixedRows = new HashSet<int>();

            foreach (KeyValuePair<int, List<RhinoObject>> group in owned)
            {
                // Each centroid is a weighted mean. For example, 100 kg at X=2000 and 300 kg at
                // X=6000 give (2e5+18e5)/400 = 5000, which is 5 m.
                double weight = 0, lx = 0, ly = 0, lz = 0, measure = 0;
                foreach (RhinoObject rhObj in group.Value)
                {
                    // Only the weight entry named after this row, when one is named.
                    string wanted = (rhObj.Attributes.GetUserString("NHS_LinkEntryName") ?? "").Trim();
                    foreach (WeightResult result in GeometryWeightCalculator.ComputeAll(doc, rhObj))
                    {
                        // When an entry name is given, only the first positive-weight result with
                        // that name counts, because the break below stops the loop.
                        if (wanted.Length > 0 && !string.Equals((result.Name ?? "").Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Zero and negative weights are left out, so they never weight the
                        // centroid or add to the measure.
                        if (result.WeightKg <= 0)
                            continue;

                        weight += result.WeightKg;
                        measure += result.Quantity;
                        lx += result.Centroid.X * result.WeightKg;
                        ly += result.Centroid.Y * result.WeightKg;
                        lz += result.Centroid.Z * result.WeightKg;
                        if (string.IsNullOrEmpty(result.MaterialId))
                            mixedRows.Add(group.Key);                  // no material layer: leave it alone
                        else
                        {
                            string seen;
                            if (!materialByRow.TryGetValue(group.Key, out seen))
                                materialByRow[group.Key] = result.MaterialId;
                            else if (!string.Equals(seen, result.MaterialId, StringComparison.OrdinalIgnoreCase))
                                mixedRows.Add(group.Key);              // mixed materials: leave it alone
                        }
                        if (wanted.Length > 0)
                            break;
                    }
                }
                // A row whose geometry yields no positive weight is left out of the update. This
                // also avoids dividing by zero below.
                if (weight <= 0)
                    continue;   // no measurable weight: leave the record alone

                measureByRow[group.Key] = measure;
                changes.Add(new TorriTra.DataAccessLayer.WeightObjectChange
                {
                    WeightInfoID = group.Key,
                    LCG = lx / weight * toMeters,
                    TCG = ly / weight * toMeters,
                    VCG = lz / weight * toMeters,
                    UpdateWeight = true,
                    Weight = weight
                });
            }
            if (changes.Count == 0)
                return 0;

            int updated = TorriTra.DataAccessLayer.repoWeightInfo.ApplyObjectDerivedChanges(yachtId, changes);

            // Rows whose geometry measures one material get that material and quantity filed.
            BackfillMaterialLinks(changes, measureByRow, materialByRow, mixedRows);

            if (updated > 0)
            {
                foreach (TorriTra.DataAccessLayer.WeightObjectChange change in changes)
                    csWeightObjectLink.ResetDotToRecord(doc, change.WeightInfoID, yachtId);
                doc.Views.Redraw();
            }
            return updated;
        }

        /// <summary>
        /// Files each synced row's measured material and quantity as row data, for rows measuring a single
        /// catalogued material with a positive quantity.
        /// </summary>
        private static void BackfillMaterialLinks(List<TorriTra.DataAccessLayer.WeightObjectChange> changes,
            Dictionary<int, double> measureByRow, Dictionary<int, string> materialByRow, HashSet<int> mixedRows)
        {
            IList<MaterialDef> library = null;
            foreach (TorriTra.DataAccessLayer.WeightObjectChange change in changes)
            {
                if (mixedRows.Contains(change.WeightInfoID))
                    continue;
                string storedId;
                if (!materialByRow.TryGetValue(change.WeightInfoID, out storedId) || string.IsNullOrEmpty(storedId))
                    continue;
                double measure;
                if (!measureByRow.TryGetValue(change.WeightInfoID, out measure) || measure <= 0)
                    continue;

                try
                {
                    // The library is loaded lazily, only once and only when a row qualifies. If
                    // Load throws, the next row tries to load it again.
                    if (library == null)
                        library = MaterialStore.Load();
                    MaterialDef material = MaterialStore.FindDbMaterial(library, storedId);
                    if (material == null)
                        continue;   // material without a catalogued row: nothing for the DB to point at
                    TorriTra.DataAccessLayer.repoWeightMaterial.SetMaterialLink(
                        change.WeightInfoID, material.DbId, measure, material.IsBase);
                }
                catch { }
            }
        }
    }
}
