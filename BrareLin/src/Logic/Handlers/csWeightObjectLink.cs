using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BrareLin.Logic;
using BrareLin.Logic.Weight;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TorriTra.DataAccessLayer;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// HydroStab side of linking geometry objects to ValvivelWeight (WeightInfo) items.
    /// A link is stored on the object itself (user strings), so links travel with the
    /// .3dm project - no extra database table needed.
    /// </summary>
    static class csWeightObjectLink
    {
        // Object user-string keys
        public const string KeyWeightInfoId = "NHS_LinkWeightInfoID";
        public const string KeyYachtId      = "NHS_LinkYachtID";
        public const string KeyDensity      = "NHS_LinkDensity";
        public const string KeyConnector    = "NHS_WeightLinkConnector";
        public const string KeyEntryName    = "NHS_LinkEntryName";
        public const string KeyBaseCg       = "NHS_LinkBaseCG";

        // Cached per-object geometry measurement, keyed by object Id (invalidated on change)
        private static readonly Dictionary<Guid, GeomMeasure> _measureCache =
            new Dictionary<Guid, GeomMeasure>();

        // Re-entrancy guard: our own geometry replacements fire ObjectChanged
        private static bool _suspendTracking;
        // Pending changed object ids, processed by ProcessPending
        private static readonly HashSet<Guid> _pendingObjects = new HashSet<Guid>();
        private static readonly HashSet<Guid> _pendingDots = new HashSet<Guid>();

        // Links whose object was just deleted (pre-delete snapshot of the link data).
        private static readonly Dictionary<Guid, DeletedLink> _pendingDeletes =
            new Dictionary<Guid, DeletedLink>();
        private struct DeletedLink
        {
            public int WeightInfoId;
            public int YachtId;
        }

        /// <summary>
        /// Result of one scan of the project: which weight items have linked
        /// objects, the item dots, and links trapped inside block definitions.
        /// </summary>
        internal sealed class ProjectScan
        {
            public int ScannedObjects;
            public int LinkedObjects;
            public int BlockTrappedLinks;
            public int HiddenLinkObjects;
            public readonly HashSet<int> LinkedWeightIds = new HashSet<int>();
            public readonly Dictionary<int, RhinoObject> ItemDotsById =
                new Dictionary<int, RhinoObject>();
            public readonly HashSet<int> BlockTrappedWeightIds = new HashSet<int>();
        }

        // Suppress DELETE tracking only; pending deletes are dropped
        public static void SuspendDeleteTracking(bool suspend)
        {
            // Pending deletes are dropped on both suspend and resume, so deletes queued before the
            // switch are never processed.
            _suspendDeleteTracking = suspend;
            lock (_pendingDeletes) { _pendingDeletes.Clear(); }
        }

        private static bool _suspendDeleteTracking;
        // Keeps ProcessPending from re-entering the delete pass
        private static bool _processingDeletes;

        // ------------------------------------------------------------------
        // Linking (write user strings)
        // ------------------------------------------------------------------

        /// <summary>
        /// Links a geometry object to a weight database record. When densityKgM3 is
        /// supplied and positive, the weight follows the object's volume.
        /// </summary>
        public static bool LinkObjectToWeight(RhinoDoc doc, RhinoObject target, int weightInfoId,
                                              int yachtId, double? densityKgM3 = null,
                                              string entryName = null)
        {
            // Ids of zero or below are refused. The yacht id is not checked here.
            if (doc == null || target == null || weightInfoId <= 0) return false;
            ObjectAttributes attr = target.Attributes.Duplicate();
            attr.SetUserString(KeyWeightInfoId, weightInfoId.ToString(CultureInfo.InvariantCulture));
            attr.SetUserString(KeyYachtId, yachtId.ToString(CultureInfo.InvariantCulture));
            if (densityKgM3.HasValue && densityKgM3.Value > 0)
                attr.SetUserString(KeyDensity, densityKgM3.Value.ToString("R", CultureInfo.InvariantCulture));
            else
                attr.SetUserString(KeyDensity, null); // default -> per-record density at follow time
            if (!string.IsNullOrEmpty(entryName))
                attr.SetUserString(KeyEntryName, entryName);
            else
                attr.SetUserString(KeyEntryName, null);
            // Only attributes change, so the cached geometry measurement stays valid.
            return doc.Objects.ModifyAttributes(target, attr, quiet: true);
        }

        /// <summary>Links multiple objects to the same weight database record.</summary>
        public static int LinkObjectsToWeight(RhinoDoc doc, IEnumerable<RhinoObject> targets,
                                              int weightInfoId, int yachtId,
                                              double? densityKgM3 = null)
        {
            if (doc == null || targets == null || weightInfoId <= 0) return 0;
            int ok = 0;
            foreach (RhinoObject obj in targets)
                if (LinkObjectToWeight(doc, obj, weightInfoId, yachtId, densityKgM3)) ok++;
            return ok;
        }

        // ------------------------------------------------------------------
        // Pull changes: object CG -> database (through the API)
        // ------------------------------------------------------------------

        /// <summary>
        /// Pushes the linked objects' current quantity (and, when the density is
        /// known, their measured weight) into the database and returns the record's
        /// resulting quantity and weights. The item's CG is not touched.
        /// </summary>
        public static QuantityResult ApplyLinkedQuantity(RhinoDoc doc, int yachtId, int weightInfoId)
        {
            QuantityResult result = new QuantityResult();
            if (doc == null || yachtId <= 0 || weightInfoId <= 0) return result;

            // A null result means the record is part of a set family and must not have its
            // quantity written. The result stays unwritten.
            WeightQuantityChange change = BuildQuantityChange(doc, yachtId, weightInfoId);
            if (change == null) return result; // set family members are tracked

            List<WeightQuantityResult> applied;
            try
            {
                applied = repoWeightInfo.ApplyLinkedQuantities(
                    yachtId, new List<WeightQuantityChange> { change });
            }
            catch (Exception ex)
            {
                csLogger.log("Weight quantity update failed: " + ex);
                return result;
            }
            // An empty result means nothing was written. The dot label is left as it was.
            if (applied.Count == 0) return result;

            WeightQuantityResult row = applied[0];
            result.Written = true;
            result.Quantity = row.Quantity;
            result.UnitWeight = row.UnitWeight;
            result.Weight = row.Weight;
            // The dot tonnage label shows the record's resulting weight
            RefreshDotWeight(doc, weightInfoId, yachtId, row.Weight);
            return result;
        }

        /// <summary>
        /// Batch version of <see cref="ApplyLinkedQuantity"/>: one database round trip
        /// for all given linked records. Returns the number of records written.
        /// </summary>
        public static int ApplyLinkedQuantities(RhinoDoc doc, int yachtId,
                                                IEnumerable<int> weightInfoIds)
        {
            if (doc == null || yachtId <= 0 || weightInfoIds == null) return 0;

            // Ids of zero or below are dropped and duplicates removed before any scan.
            List<int> ids = weightInfoIds.Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0) return 0;

            // With many records one scan of all objects builds an id -> links
            // map (O(n)) instead of rescanning the project once per record (O(n^2)).
            Dictionary<int, List<RhinoObject>> objsByRecord = null;
            Dictionary<int, double?> densityById = null;
            // For a single record, BuildQuantityChange falls back to a per-record lookup. A full
            // project scan is only worth it for two or more records.
            if (ids.Count > 1)
            {
                objsByRecord = CollectLinkObjectsByRecord(doc, yachtId);
                densityById = BuildDensityMap(yachtId);
            }

            var changes = ids
                .Select(id => BuildQuantityChange(doc, yachtId, id, objsByRecord, densityById))
                .Where(c => c != null)
                .ToList();
            if (changes.Count == 0) return 0;

            List<WeightQuantityResult> applied;
            try
            {
                applied = repoWeightInfo.ApplyLinkedQuantities(yachtId, changes);
            }
            catch (Exception ex)
            {
                csLogger.log("Weight quantity update failed: " + ex);
                return 0;
            }
            foreach (WeightQuantityResult r in applied)
                RefreshDotWeight(doc, r.WeightInfoID, yachtId, r.Weight);

            return applied.Count;
        }

        /// <summary>
        /// Computes the linked objects' combined CG, moves the weight dot there and
        /// writes LCG/TCG/VCG to the database.
        /// </summary>
        public static bool AdoptCgFromObjects(RhinoDoc doc, int yachtId, int weightInfoId)
        {
            if (doc == null || yachtId <= 0 || weightInfoId <= 0) return false;

            List<RhinoObject> objs = FindObjectsForWeight(doc, weightInfoId, yachtId).ToList();
            if (objs.Count == 0) return false;

            double? recordDensity = GetWeightRowDensity(yachtId, weightInfoId);
            ObjectCg cg = ComputeCombinedCg(doc, objs, recordDensity);
            if (!cg.Valid) return false;

            // Keep the dot visibly with the objects
            MoveDot(doc, weightInfoId, yachtId, cg);

            var change = new WeightPositionChange
            {
                IsCategory = false,
                WeightInfoID = weightInfoId,
                LCG = cg.Lcg,
                TCG = cg.Tcg,
                VCG = cg.Vcg
            };

            try
            {
                return repoWeightInfo.ApplyPositionChanges(
                    yachtId, new List<WeightPositionChange> { change }) > 0;
            }
            catch (Exception ex)
            {
                csLogger.log("Weight CG update failed: " + ex);
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Quantity changes
        // ------------------------------------------------------------------

        // The quantity is the number of linked objects (at least 1); the measured
        // weight is passed along when the density is known. objsByRecord/densityById
        // let the caller pass a prebuilt scan for many records at once; when null,
        // each record's objects are found on demand.
        private static WeightQuantityChange BuildQuantityChange(
            RhinoDoc doc, int yachtId, int weightInfoId,
            Dictionary<int, List<RhinoObject>> objsByRecord = null,
            Dictionary<int, double?> densityById = null)
        {
            List<RhinoObject> objs;
            if (objsByRecord != null)
            {
                if (!objsByRecord.TryGetValue(weightInfoId, out objs))
                    objs = new List<RhinoObject>();
            }
            else
            {
                objs = FindObjectsForWeight(doc, weightInfoId, yachtId).ToList();
            }
            // The presence of any entry-name string on a linked object marks the record as a set
            // family.
            if (objs.Any(o =>
                !string.IsNullOrEmpty(o.Attributes.GetUserString(KeyEntryName))))
            {
                // Set families: the linked objects are member bodies, not more of
                // this item - no quantity change for this record.
                return null;
            }

            var change = new WeightQuantityChange
            {
                WeightInfoID = weightInfoId,
                Quantity = Math.Max(1, objs.Count)
            };

            // Weight from volume x density only when a density is known
            if (objs.Count > 0)
            {
                double? recordDensity = densityById != null
                    ? LookupDensity(densityById, weightInfoId)
                    : GetWeightRowDensity(yachtId, weightInfoId);
                ObjectCg cg = ComputeCombinedCg(doc, objs, recordDensity);
                // The total weight is sent only when the volume times density produced a positive
                // value. Otherwise the database keeps its own weight.
                if (cg.Valid && cg.HasWeight && cg.Weight > 0)
                    change.TotalWeightKg = cg.Weight;
            }
            return change;
        }

        /// <summary>
        /// Rewrites the tonnage line of the record's weight dot with the given weight.
        /// Returns false when the record has no dot.
        /// </summary>
        public static bool RefreshDotWeight(RhinoDoc doc, int weightInfoId, int yachtId,
                                            double weightKg)
        {
            RhinoObject dot = FindWeightDot(doc, weightInfoId, yachtId);
            TextDot td = dot?.Geometry as TextDot;
            if (td == null) return false;

            TextDot replacement = (TextDot)td.Duplicate();
            SetDotTonnage(replacement, weightKg);

            // Replace fires ObjectChanged for the dot. Suspending tracking keeps this refresh from
            // being queued as a user move of the dot.
            bool prev = _suspendTracking;
            _suspendTracking = true;
            try { doc.Objects.Replace(dot.Id, replacement); }
            finally { _suspendTracking = prev; }
            return true;
        }

        // Dot label: first line is the name, second line the formatted weight
        private static void SetDotTonnage(TextDot dot, double weightKg)
        {
            if (dot == null) return;
            // Everything after the first line break is dropped and replaced. A label without a
            // break keeps its whole text as the name.
            string name = dot.Text != null && dot.Text.Contains("\n")
                ? dot.Text.Substring(0, dot.Text.IndexOf('\n'))
                : dot.Text;
            dot.Text = name + "\n" + csWeightPointDot.FormatWeightLabel(weightKg);
        }

        // ------------------------------------------------------------------
        // Unlinking / reset
        // ------------------------------------------------------------------

        public static void ClearLink(RhinoDoc doc, RhinoObject obj)
        {
            if (doc == null || obj == null) return;
            ObjectAttributes attr = obj.Attributes.Duplicate();
            attr.SetUserString(KeyWeightInfoId, null);
            attr.SetUserString(KeyYachtId, null);
            attr.SetUserString(KeyDensity, null);
            attr.SetUserString(KeyEntryName, null);
            attr.SetUserString(KeyBaseCg, null);
            doc.Objects.ModifyAttributes(obj, attr, quiet: true);
        }

        public static int UnlinkWeight(RhinoDoc doc, int weightInfoId, int yachtId)
        {
            int cleared = 0;
            // The objects are copied to a list first, because ClearLink modifies them while
            // FindObjectsForWeight is still enumerating.
            foreach (RhinoObject obj in FindObjectsForWeight(doc, weightInfoId, yachtId).ToList())
            {
                ClearLink(doc, obj);
                cleared++;
            }
            return cleared;
        }

        /// <summary>
        /// Removes every geometry link for this .3dm project (this yacht's links only),
        /// updates the affected records' quantities, resets their weight dots to the
        /// database positions and removes the project's connector lines.
        /// </summary>
        public static int UnlinkAllLinks(RhinoDoc doc, int yachtId)
        {
            if (doc == null) return 0;
            int cleared = 0;
            HashSet<int> clearedWeightIds = new HashSet<int>();
            // Hidden objects count too (AllObjects includes them)
            foreach (var kv in EnumerateLinks(doc, yachtId).ToList())
            {
                ClearLink(doc, kv.Key);
                clearedWeightIds.Add(kv.Value);
                cleared++;
            }
            // Re-run the quantity path with no links left for these records
            ApplyLinkedQuantities(doc, yachtId, clearedWeightIds);
            // Weight-point dots of the affected items go back to the record's
            // position, and the project's connectors are removed.
            var recsById = new Dictionary<int, TorriTra.WeightInfo>();
            foreach (var r in repoWeightInfo.GetWeightInfoByYachtId(yachtId))
                recsById[r.ID] = r;
            foreach (int id in clearedWeightIds)
                if (recsById.TryGetValue(id, out var rec))
                    ResetDotToRecord(doc, rec, yachtId);
            RemoveConnectors(doc, yachtId);
            return cleared;
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        internal static IEnumerable<RhinoObject> AllObjects(RhinoDoc doc)
        {
            if (doc == null) return Enumerable.Empty<RhinoObject>();
            // Rhino's default enumeration EXCLUDES hidden objects - a linked
            // object that the user hid would otherwise read back as "not linked".
            return Enumerable.Concat(doc.Objects, HiddenObjectsOnly(doc));
        }

        private static IEnumerable<RhinoObject> HiddenObjectsOnly(RhinoDoc doc)
        {
            List<RhinoObject> hidden = null;
            try
            {
                var settings = new ObjectEnumeratorSettings
                {
                    NormalObjects = false,
                    LockedObjects = false,
                    HiddenObjects = true,
                    DeletedObjects = false,
                    IncludeLights = false,
                    IncludeGrips = false,
                    IncludePhantoms = false
                };
                // The explicit Mode filter keeps only objects hidden per object. Objects on hidden
                // layers are already in the default enumeration.
                hidden = doc.Objects.GetObjectList(settings)
                    .Where(o => o != null && o.Attributes.Mode == ObjectMode.Hidden)
                    .ToList();
            }
            catch (Exception ex)
            {
                csLogger.debug("[NHS] hidden-object pass unavailable: " + ex.Message);
                hidden = null;
            }
            // If the enumeration fails, hidden objects are left out rather than the whole scan
            // failing.
            return (IEnumerable<RhinoObject>)hidden ?? new RhinoObject[0];
        }

        /// <summary>
        /// The weight record id an object is linked to, or null when it is not
        /// linked or linked to another yacht.
        /// </summary>
        public static int? GetLinkedWeightId(RhinoObject obj, int yachtId)
        {
            if (obj == null) return null;
            string widStr = obj.Attributes.GetUserString(KeyWeightInfoId);
            if (string.IsNullOrEmpty(widStr)) return null;
            string yv = obj.Attributes.GetUserString(KeyYachtId);
            // A missing or unparseable yacht id still counts as linked to the asked yacht. Only a
            // parsed, different yacht id excludes the object.
            if (!string.IsNullOrEmpty(yv) &&
                int.TryParse(yv, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ly) &&
                ly != yachtId) return null;
            if (!int.TryParse(widStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int wid))
                return null;
            return wid;
        }

        /// <summary>The object's own link density (kg/m3), or null when unset.</summary>
        public static double? GetLinkedDensity(RhinoObject obj)
        {
            double d;
            if (!double.TryParse(obj?.Attributes.GetUserString(KeyDensity), NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out d) || !(d > 0))
                return null;
            return d;
        }

        public static IEnumerable<RhinoObject> FindObjectsForWeight(RhinoDoc doc, int weightInfoId, int yachtId)
        {
            if (doc == null) yield break;
            foreach (RhinoObject o in AllObjects(doc))
            {
                // Dots and connector lines carry the same keys for lookup only and are never
                // counted as linked geometry.
                if (o.ObjectType == ObjectType.TextDot) continue;
                if (o.Attributes.GetUserString(KeyConnector) == "1") continue; // viz only
                if (GetLinkedWeightId(o, yachtId) == weightInfoId)
                    yield return o;
            }
        }

        public static IEnumerable<KeyValuePair<RhinoObject, int>> EnumerateLinks(
            RhinoDoc doc, int yachtId)
        {
            if (doc == null) yield break;
            foreach (RhinoObject o in AllObjects(doc))
            {
                if (o.ObjectType == ObjectType.TextDot) continue;
                ObjectAttributes a = o.Attributes;
                if (string.IsNullOrEmpty(a.GetUserString(KeyWeightInfoId))) continue;
                if (a.GetUserString(KeyConnector) == "1") continue; // viz only
                int? wid = GetLinkedWeightId(o, yachtId);
                if (!wid.HasValue) continue;
                yield return new KeyValuePair<RhinoObject, int>(o, wid.Value);
            }
        }

        // True when the object itself or its layer is hidden
        private static bool IsHiddenObject(RhinoDoc doc, RhinoObject o)
        {
            try
            {
                if (o == null) return false;
                if (!o.Attributes.Visible) return true;
                int li = o.Attributes.LayerIndex;
                if (doc != null && li >= 0 && li < doc.Layers.Count &&
                    !doc.Layers[li].IsVisible) return true;
            }
            catch { }
            return false;
        }

        // One pass over this .3dm project's objects: links per weight item
        // plus the item weight-point dot objects.
        internal static ProjectScan ScanLinksAndItemDots(RhinoDoc doc, int yachtId)
        {
            var scan = new ProjectScan();
            if (doc == null) return scan;
            string yStr = yachtId.ToString(CultureInfo.InvariantCulture);

            foreach (RhinoObject o in AllObjects(doc))
            {
                if (o == null) continue;
                scan.ScannedObjects++;
                ObjectAttributes a = o.Attributes;
                // Item dots are collected by their own keys and never counted as links. Only dots
                // in "Item" point mode are collected.
                if (o.ObjectType == ObjectType.TextDot)
                {
                    int wid;
                    if (a.GetUserString("WeightPoint") == "1"
                        && a.GetUserString("PointMode") == "Item"
                        && a.GetUserString("YachtID") == yStr
                        && int.TryParse(a.GetUserString("WeightInfoID"),
                               NumberStyles.Integer, CultureInfo.InvariantCulture, out wid))
                        scan.ItemDotsById[wid] = o;
                    continue;
                }
                string widStr = a.GetUserString(KeyWeightInfoId);
                if (string.IsNullOrEmpty(widStr)) continue;
                if (a.GetUserString(KeyConnector) == "1") continue;
                string yv = a.GetUserString(KeyYachtId);
                if (!string.IsNullOrEmpty(yv) &&
                    int.TryParse(yv, NumberStyles.Integer,
                         CultureInfo.InvariantCulture, out int ly) && ly != yachtId) continue;
                int wi;
                if (!int.TryParse(widStr, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out wi)) continue;
                scan.LinkedWeightIds.Add(wi);
                scan.LinkedObjects++;
                if (IsHiddenObject(doc, o)) scan.HiddenLinkObjects++;
            }
            // Links inside block definitions are not top-level objects; probe the
            // definitions for the same user strings.
            try
            {
                foreach (InstanceDefinition idef in doc.InstanceDefinitions)
                {
                    if (idef == null || idef.IsDeleted) continue;
                    foreach (RhinoObject io in idef.GetObjects())
                    {
                        if (io == null) continue;
                        ObjectAttributes bia = io.Attributes;
                        string widStr = bia.GetUserString(KeyWeightInfoId);
                        if (string.IsNullOrEmpty(widStr)) continue;
                        if (bia.GetUserString(KeyConnector) == "1") continue;
                        string yv = bia.GetUserString(KeyYachtId);
                        if (!string.IsNullOrEmpty(yv) &&
                            int.TryParse(yv, NumberStyles.Integer,
                                 CultureInfo.InvariantCulture, out int ly) && ly != yachtId)
                            continue;
                        int wi;
                        if (!int.TryParse(widStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out wi))
                            continue;
                        scan.BlockTrappedLinks++;
                        // A record that is linked both at top level and inside a block counts only
                        // as linked, not as trapped.
                        if (!scan.LinkedWeightIds.Contains(wi)) scan.BlockTrappedWeightIds.Add(wi);
                    }
                }
            }
            catch { /* definition table quirks must not break the summary */ }
            return scan;
        }

        /// <summary>
        /// The weight-point dot (TextDot object) for a record, matched by
        /// YachtID + WeightInfoID.
        /// </summary>
        public static RhinoObject FindWeightDot(RhinoDoc doc, int weightInfoId, int yachtId)
        {
            if (doc == null) return null;
            string idStr = weightInfoId.ToString(CultureInfo.InvariantCulture);
            string yStr = yachtId.ToString(CultureInfo.InvariantCulture);
            // This searches only visible objects, so a hidden dot is not found. The first match
            // wins if there are duplicates.
            return doc.Objects.FirstOrDefault(o =>
                o.ObjectType == ObjectType.TextDot
                && o.Attributes.GetUserString("WeightPoint") == "1"
                && o.Attributes.GetUserString("YachtID") == yStr
                && o.Attributes.GetUserString("WeightInfoID") == idStr);
        }

        public static ObjectCg ComputeObjectCg(RhinoDoc doc, RhinoObject obj, double? densityKgM3)
        {
            var cg = new ObjectCg();
            GeomMeasure m = MeasureObject(doc, obj);
            if (!m.Valid) return cg;

            cg.Valid = true;
            cg.CentroidMm = m.CentroidMm;
            cg.VolumeMm3 = m.VolumeMm3;
            cg.Lcg = m.CentroidMm.X / 1000d;
            cg.Tcg = m.CentroidMm.Y / 1000d;
            cg.Vcg = m.CentroidMm.Z / 1000d;
            // The threshold is 2^-32 mm3, so near-zero volumes count as "no volume" and get no
            // weight. Unit example: 1e9 mm3 is 1 m3, and at 7850 kg/m3 that gives 7850 kg.
            if (m.VolumeMm3 > 2.3283064365386963e-10 && densityKgM3.HasValue && densityKgM3.Value > 0)
            {
                double volM3 = m.VolumeMm3 / 1e9;
                cg.Weight = volM3 * densityKgM3.Value;
                cg.HasWeight = true;
            }
            return cg;
        }

        private static void InvalidateMeasure(Guid id)
        {
            lock (_measureCache) _measureCache.Remove(id);
        }

        private static GeomMeasure MeasureObject(RhinoDoc doc, RhinoObject obj)
        {
            if (obj == null) return default(GeomMeasure);
            lock (_measureCache)
            {
                // The cache is keyed only by id. Callers must invalidate it when geometry changes,
                // as NoteObjectChanged and the transform loop do.
                if (_measureCache.TryGetValue(obj.Id, out GeomMeasure cached)) return cached;
            }

            // The tolerance comes from this document, else the active one, else 0.001. It is used
            // only for capping planar holes.
            double tol = (doc ?? RhinoDoc.ActiveDoc)?.ModelAbsoluteTolerance ?? 0.001;
            var result = new GeomMeasure();

            Point3d c;
            double vol;
            // Block instances are always measured by their bounding-box centre with zero volume,
            // so they never get a volume-based weight.
            if (obj is InstanceObject inst
                ? MeasureInstance(inst, tol, 0, out c, out vol)
                : MeasureGeometry(obj.Geometry, tol, out c, out vol))
            {
                result.Valid = true;
                result.CentroidMm = c;
                result.VolumeMm3 = vol;
            }

            lock (_measureCache) _measureCache[obj.Id] = result;
            return result;
        }

        /// <summary>
        /// Solid if possible (volume + solid centroid); falls back to geometry
        /// bounding box center (and zero volume) for surface-only geometry.
        /// </summary>
        private static bool MeasureGeometry(GeometryBase geom, double tol,
                                            out Point3d centroidMm, out double volMm3)
        {
            centroidMm = Point3d.Unset;
            volMm3 = 0;
            if (geom == null) return false;

            VolumeMassProperties vmp = null;
            Brep brep = AsBrep(geom);
            if (brep != null)
            {
                // Open-ish shell with planar caps only (common "half model" solids)
                if (!brep.IsSolid)
                {
                    // Capping is tried only on open breps. The capped copy replaces the original
                    // only if the result is solid.
                    Brep capped = brep.CapPlanarHoles(tol);
                    if (capped != null && capped.IsSolid) brep = capped;
                }
                if (brep.IsSolid) vmp = VolumeMassProperties.Compute(brep);
            }
            else if (geom is Mesh mesh && mesh.IsClosed)
            {
                vmp = VolumeMassProperties.Compute(mesh);
            }

            // This uses the same 2^-32 threshold. A degenerate solid falls through to the
            // bounding-box fallback and does not report a zero-volume centroid.
            if (vmp != null && vmp.Volume > 2.3283064365386963e-10)
            {
                centroidMm = vmp.Centroid;
                volMm3 = vmp.Volume;
                return true;
            }

            // Fallback: CG ~ bounding box center (e.g. open surfaces or plain curves)
            BoundingBox bb = geom.GetBoundingBox(accurate: true);
            if (!bb.IsValid) return false;
            centroidMm = bb.Center;   // no volume
            return true;
        }

        // Block instances measure by the center of their world bounding box (no volume)
        private static bool MeasureInstance(InstanceObject inst, double tol, int depth,
                                            out Point3d centroidMm, out double volMm3)
        {
            centroidMm = Point3d.Unset;
            volMm3 = 0;

            BoundingBox bb = InstanceWorldBoundingBox(inst, depth);
            if (!bb.IsValid)
                return false;
            centroidMm = bb.Center;
            return true;
        }

        /// <summary>
        /// World-space bounding box of an instance over all members of its
        /// definition; nested instances recurse (up to a fixed depth).
        /// </summary>
        private static BoundingBox InstanceWorldBoundingBox(InstanceObject inst, int depth)
        {
            // Recursion stops beyond depth 8, so deeply nested or cyclic blocks yield no box
            // rather than overflowing the stack.
            if (inst == null || depth > 8) return BoundingBox.Unset;
            InstanceDefinition def = inst.InstanceDefinition;
            if (def == null) return BoundingBox.Unset;

            var combined = BoundingBox.Unset;
            foreach (RhinoObject member in def.GetObjects())
            {
                // Combine all members; nested instances recurse with the same rule
                var memberBb = member is InstanceObject childInst
                    ? InstanceWorldBoundingBox(childInst, depth + 1)
                    : (member?.Geometry?.GetBoundingBox(accurate: true) ?? BoundingBox.Unset);
                if (!memberBb.IsValid) continue;
                if (combined.IsValid) combined.Union(memberBb); else combined = memberBb;
            }
            if (!combined.IsValid) return BoundingBox.Unset;
            // The member boxes are in definition space. Transforming the combined axis-aligned box
            // can make it larger than the tight world box.
            combined.Transform(inst.InstanceXform);
            return combined;
        }

        // Call from a redefine event handler when definition geometry changes
        public static void NoteInstanceDefinitionsChanged()
        {
            ClearMeasureCache();
        }

        public static void ClearMeasureCache()
        {
            lock (_measureCache) _measureCache.Clear();
        }

        public static ObjectCg ComputeCombinedCg(RhinoDoc doc, IEnumerable<RhinoObject> objs,
                                                  double? recordDensity = null)
        {
            var result = new ObjectCg();
            if (objs == null) return result;

            double sumXvSize = 0, sumYvSize = 0, sumZvSize = 0;
            double sumSize = 0;
            double sumX = 0, sumY = 0, sumZ = 0;
            double sumW = 0;
            double sumXw = 0, sumYw = 0, sumZw = 0;
            bool weightKnown = false;
            int n = 0;

            foreach (RhinoObject o in objs)
            {
                if (o == null) continue;
                double? density = GetLinkedDensity(o) ?? recordDensity;
                ObjectCg oc = ComputeObjectCg(doc, o, density);
                if (!oc.Valid) continue;

                n++;
                sumX += oc.CentroidMm.X;
                sumY += oc.CentroidMm.Y;
                sumZ += oc.CentroidMm.Z;

                if (oc.HasWeight && oc.Weight > 0)
                {
                    weightKnown = true;
                    sumW += oc.Weight;
                    sumXw += oc.CentroidMm.X * oc.Weight;
                    sumYw += oc.CentroidMm.Y * oc.Weight;
                    sumZw += oc.CentroidMm.Z * oc.Weight;
                }

                // Volume-weighted, used when no object has a weight; plain mean when neither is known
                double volumeFactor = oc.VolumeMm3 > 0 ? oc.VolumeMm3 : 0;
                if (volumeFactor > 0)
                {
                    sumXvSize += oc.CentroidMm.X * volumeFactor;
                    sumYvSize += oc.CentroidMm.Y * volumeFactor;
                    sumZvSize += oc.CentroidMm.Z * volumeFactor;
                    sumSize += volumeFactor;
                }
            }

            if (n == 0) return result;

            // The plain mean of centroids is used only when no object had weight or volume, for
            // example open surfaces or block instances.
            Point3d cg = sumW > 0
                ? new Point3d(sumXw / sumW, sumYw / sumW, sumZw / sumW)
                : sumSize > 0
                ? new Point3d(sumXvSize / sumSize, sumYvSize / sumSize, sumZvSize / sumSize)
                : new Point3d(sumX / n, sumY / n, sumZ / n);

            result.Valid = true;
            result.CentroidMm = cg;
            // Model units are taken as mm, so dividing by 1000 gives meters for LCG/TCG/VCG.
            result.Lcg = cg.X / 1000d;
            result.Tcg = cg.Y / 1000d;
            result.Vcg = cg.Z / 1000d;
            if (weightKnown && sumW > 0)
            {
                // Weights are summed only over objects with a known weight. Objects without
                // density add nothing to the total.
                result.Weight = sumW;
                result.HasWeight = true;
            }
            return result;
        }

        private static Brep AsBrep(GeometryBase g)
        {
            if (g is Brep b) return b;
            // Extrusions are converted so they get solid mass properties too. Other geometry types
            // fall through to the mesh or box path.
            if (g is Extrusion e) return e.ToBrep(splitKinkyFaces: true);
            return null;
        }

        // ------------------------------------------------------------------
        // Pull changes: objects -> dots + database (one round trip for all records)
        // ------------------------------------------------------------------

        public struct SyncResult
        {
            public int LinkCount;     // Linked objects found in the project
            public int Measured;      // Objects with valid geometry
            public int Updated;       // Database records updated
        }

        /// <summary>
        /// Measures every linked object, moves the item's weight-point dot to the
        /// volume-weighted CG of its objects (multiple objects per record move as
        /// one group) and updates ValvivelWeight in a single batched write.
        /// </summary>
        public static SyncResult SyncLinkedObjects(RhinoDoc doc, int yachtId)
        {
            var result = new SyncResult();
            if (doc == null || yachtId <= 0) return result;

            var allLinks = EnumerateLinks(doc, yachtId).ToList();
            result.LinkCount = allLinks.Count;
            if (allLinks.Count == 0) return result;

            var changes = new List<WeightObjectChange>();
            var moves = new Dictionary<int, ObjectCg>();

            Dictionary<int, double?> densityMap = BuildDensityMap(yachtId);

            // All objects of one record are measured together and produce one change and one dot
            // move.
            foreach (var grp in allLinks.GroupBy(kv => kv.Value))
            {
                int wid = grp.Key;
                var objs = grp.Select(kv => kv.Key).ToList();
                double? density = LookupDensity(densityMap, wid);

                ObjectCg cg = ComputeCombinedCg(doc, objs, density);
                if (!cg.Valid) continue;
                result.Measured += objs.Count;

                moves[wid] = cg;

                changes.Add(new WeightObjectChange
                {
                    WeightInfoID = wid,
                    LCG = cg.Lcg,
                    TCG = cg.Tcg,
                    VCG = cg.Vcg,
                    UpdateWeight = cg.HasWeight,
                    Weight = cg.Weight,
                    Density = density,
                    Quantity = objs.Count
                });
            }

            if (changes.Count == 0) return result;

            // All records are written in one batched call. If it throws, dots and baselines are
            // not updated.
            result.Updated = repoWeightInfo.ApplyObjectDerivedChanges(yachtId, changes);

            // Move dots to the object CG (with the measured tonnage where known)
            foreach (var kv in moves)
            {
                MoveDot(doc, kv.Key, yachtId, kv.Value);
            }

            // Records without a measured weight show the database weight instead
            List<int> pendingLabels = moves.Where(kv => !kv.Value.HasWeight).Select(kv => kv.Key).ToList();
            // Dots without a measured weight are relabelled from the database only when something
            // was written.
            if (result.Updated > 0 && pendingLabels.Count > 0)
            {
                foreach (var w in repoWeightInfo.GetWeightInfoByYachtId(yachtId)
                                                .Where(w => pendingLabels.Contains(w.ID)))
                    RefreshDotWeight(doc, w.ID, yachtId, w.Weight);
            }
            // The pull changed ValvivelWeight - stamp the new baselines
            foreach (var kv in moves) MarkLinkBaseline(doc, kv.Key, yachtId);

            doc.Views.Redraw();
            return result;
        }

        /// <summary>
        /// Writes the records' current item names onto the matching weight entries
        /// of their linked objects. Returns the number of objects changed.
        /// </summary>
        public static int SyncNamesFromWeights(RhinoDoc doc, int yachtId,
                                               IList<TorriTra.WeightInfo> recs)
        {
            if (doc == null || recs == null || recs.Count == 0) return 0;
            var wanted = new Dictionary<int, string>();
            foreach (var rec in recs)
                if (rec != null && !string.IsNullOrWhiteSpace(rec.Item))
                    wanted[rec.ID] = rec.Item.Trim();

            int renamed = 0;
            foreach (var kv in EnumerateLinks(doc, yachtId).ToList())
            {
                string name;
                if (!wanted.TryGetValue(kv.Value, out name)) continue;
                RhinoObject o = kv.Key;
                List<WeightEntry> entries;
                if (!WeightData.TryReadMany(o, out entries) || entries.Count == 0) continue;

                // The name stored in KeyEntryName picks which entry to rename. Matching ignores
                // case and surrounding whitespace.
                string tracked = (o.Attributes.GetUserString(csWeightObjectLink.KeyEntryName) ?? "").Trim();
                WeightEntry e = tracked.Length > 0
                    ? entries.FirstOrDefault(en => string.Equals((en.Name ?? "").Trim(), tracked,
                        StringComparison.OrdinalIgnoreCase))
                    : null;
                if (e == null && entries.Count == 1) e = entries[0]; // single-entry tracked objects
                if (e == null) continue;

                // The name comparison is ordinal and case-sensitive, so a change in case alone
                // still counts as a rename.
                if (string.Equals((e.Name ?? "").Trim(), name, StringComparison.Ordinal))
                    continue; // same name, not a rename

                e.Name = name;
                // This writes the attributes directly rather than through ModifyAttributes.
                o.Attributes.SetUserString(csWeightObjectLink.KeyEntryName, name);
                WeightData.AssignMany(o, entries);
                renamed++;
            }
            return renamed;
        }

        // ------------------------------------------------------------------
        // Push changes: database positions -> objects
        // ------------------------------------------------------------------

        public struct PositionSyncResult
        {
            public int RecordsMoved;   // Records whose CG differed from the database
            public int ObjectsMoved;   // Objects translated along with their record
            public int Failed;         // Objects Rhino refused to move
        }

        /// <summary>
        /// Translates linked geometry so every weight record's objects sit at their
        /// database position. Multiple objects per record move as one group -
        /// the inverse of the volume-weighted pull.
        /// </summary>
        public static PositionSyncResult SyncPositionsFromWeights(RhinoDoc doc, int yachtId,
                                                                  IList<TorriTra.WeightInfo> recs)
        {
            var result = new PositionSyncResult();
            if (doc == null || recs == null || recs.Count == 0) return result;

            var wanted = new Dictionary<int, TorriTra.WeightInfo>();
            foreach (var rec in recs)
                if (rec != null) wanted[rec.ID] = rec;

            var all = EnumerateLinks(doc, yachtId).ToList();
            if (all.Count == 0) return result;

            // One undo group across ALL records: one ctrl+Z undoes the whole sync
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 0.1);
            uint undoSn = doc.BeginUndoRecord("NHS follow ValvivelWeight positions");
            try
            {

            foreach (var grp in all.GroupBy(kv => kv.Value))
            {
                TorriTra.WeightInfo rec;
                if (!wanted.TryGetValue(grp.Key, out rec)) continue;

                var objs = grp.Select(kv => kv.Key).ToList();
                // Passing null density means objects are weighted by their own link density or by
                // volume only, the same as the dot placement.
                ObjectCg cg = ComputeCombinedCg(doc, objs, null); // measure, don't re-weight
                if (!cg.Valid) continue;

                // Database positions are in meters and model positions in mm. Example: an LCG of
                // 12.5 m becomes X = 12500 mm.
                Vector3d delta = new Point3d(rec.LCG * 1000, rec.TCG * 1000, rec.VCG * 1000) - cg.CentroidMm;
                if (delta.Length <= tol) continue;        // already in place

                // Through the API so each object's user strings -
                // its weight link - travel with it
                var move = Transform.Translation(delta);
                int movedN = 0;
                foreach (RhinoObject o in objs)
                {
                    // The cached measurement no longer applies after the move
                    InvalidateMeasure(o.Id);
                    // The true argument replaces the original object, so its id and its user
                    // strings stay with the moved object.
                    if (doc.Objects.Transform(o, move, true) != Guid.Empty) movedN++;
                    else result.Failed++;
                }
                if (movedN > 0) { result.RecordsMoved++; result.ObjectsMoved += movedN; }
            }

            return result;
            }
            finally { if (undoSn > 0) doc.EndUndoRecord(undoSn); }
        }

        /// <summary>Weight item's active-record density from ValvivelWeight (null when unset).</summary>
        public static double? GetWeightRowDensity(int yachtId, int weightInfoId)
        {
            var w = repoWeightInfo.GetWeightInfoByYachtId(yachtId)
                .FirstOrDefault(x => x.ID == weightInfoId);
            // A density of zero or below counts as unset.
            return w?.Density > 0 ? w.Density : null;
        }

        private static Dictionary<int, double?> BuildDensityMap(int yachtId)
        {
            var map = new Dictionary<int, double?>();
            foreach (var w in repoWeightInfo.GetWeightInfoByYachtId(yachtId))
                map[w.ID] = w.Density > 0 ? w.Density : (double?)null;
            return map;
        }

        private static double? LookupDensity(Dictionary<int, double?> map, int weightInfoId)
        {
            if (map == null) return null;
            return map.TryGetValue(weightInfoId, out double? d) ? d : null;
        }

        private static void MoveDot(RhinoDoc doc, int weightInfoId, int yachtId, ObjectCg cg)
        {
            MoveDotCore(doc, FindWeightDot(doc, weightInfoId, yachtId), cg);
        }

        private static void MoveDotCore(RhinoDoc doc, RhinoObject dotObj, ObjectCg cg)
        {
            var td = (dotObj != null ? dotObj.Geometry : null) as TextDot;
            if (td == null) return;
            var replacement = (TextDot)td.Duplicate();
            // The label only changes when a weight was measured. Otherwise the existing tonnage
            // line stays.
            replacement.Point = cg.CentroidMm;
            // Label: name + tonnage when a weight was measured
            if (cg.HasWeight) SetDotTonnage(replacement, cg.Weight);
            doc.Objects.Replace(dotObj.Id, replacement);

            // Stamp the new position on the dot
            RhinoObject d2 = doc.Objects.FindId(dotObj.Id);
            if (d2 == null) return;
            ObjectAttributes a = d2.Attributes.Duplicate();
            // The stamped OrigLCG/TCG/VCG is where SnapDotBackToBaseline returns the dot when it
            // is moved by itself.
            a.SetUserString("OrigLCG", cg.Lcg.ToString("R", CultureInfo.InvariantCulture));
            a.SetUserString("OrigTCG", cg.Tcg.ToString("R", CultureInfo.InvariantCulture));
            a.SetUserString("OrigVCG", cg.Vcg.ToString("R", CultureInfo.InvariantCulture));
            doc.Objects.ModifyAttributes(d2, a, quiet: true);
        }

        /// <summary>
        /// Moves the record's weight-point dot onto its linked objects' combined
        /// CG (DB untouched). Pass the object that triggered the move when the
        /// document may not contain it yet. Returns false when no CG could be measured.
        /// </summary>
        public static bool RepositionDotToObject(RhinoDoc doc, RhinoObject obj,
                                                 int weightInfoId, int yachtId)
        {
            var objs = FindObjectsForWeight(doc, weightInfoId, yachtId).ToList();
            // The triggering object is added when the document does not yet contain it, for
            // example during an add or replace event.
            if (obj != null && objs.All(o => o.Id != obj.Id)) objs.Add(obj);
            return RepositionDotCore(doc, objs, FindWeightDot(doc, weightInfoId, yachtId));
        }

        private static bool RepositionDotCore(RhinoDoc doc, List<RhinoObject> objs,
                                              RhinoObject dotObj)
        {
            ObjectCg cg = ComputeCombinedCg(doc, objs, null);
            if (!cg.Valid) return false;
            MoveDotCore(doc, dotObj, cg);
            return true;
        }

        /// <summary>
        /// One scan of the project's links (hidden objects included) grouped by
        /// weight record.
        /// </summary>
        internal static Dictionary<int, List<RhinoObject>> CollectLinkObjectsByRecord(
            RhinoDoc doc, int yachtId)
        {
            var byRecord = new Dictionary<int, List<RhinoObject>>();
            if (doc == null) return byRecord;
            foreach (RhinoObject o in AllObjects(doc))
            {
                if (o == null || o.ObjectType == ObjectType.TextDot) continue;
                AddLinkedObject(byRecord, o, yachtId);
            }
            return byRecord;
        }

        private static void AddLinkedObject(Dictionary<int, List<RhinoObject>> map,
                                            RhinoObject o, int yachtId)
        {
            ObjectAttributes a = o.Attributes;
            if (string.IsNullOrEmpty(a.GetUserString(KeyWeightInfoId))) return;
            if (a.GetUserString(KeyConnector) == "1") return;
            int? wid = csWeightObjectLink.GetLinkedWeightId(o, yachtId);
            if (!wid.HasValue) return;
            if (!map.TryGetValue(wid.Value, out var list)) map[wid.Value] = list = new List<RhinoObject>();
            list.Add(o);
        }

        /// <summary>
        /// Repositions every weight dot this project tracks onto its
        /// linked objects. Returns the number of records repositioned.
        /// </summary>
        public static int RepositionAllLinkedDots(RhinoDoc doc, int yachtId, out int linkedRecords)
        {
            linkedRecords = 0;
            if (doc == null) return 0;

            var byRecord = new Dictionary<int, List<RhinoObject>>();
            var dotsByRecord = new Dictionary<int, RhinoObject>();
            string yStr = yachtId.ToString(CultureInfo.InvariantCulture);
            // Dots are taken only from visible objects. Linked geometry also comes from the hidden
            // pass below. The first dot per record wins.
            foreach (RhinoObject o in doc.Objects)
            {
                if (o == null) continue;
                if (o.ObjectType == ObjectType.TextDot)
                {
                    ObjectAttributes a = o.Attributes;
                    int wid;
                    if (a.GetUserString("WeightPoint") != "1") continue;
                    if (a.GetUserString("YachtID") != yStr) continue;
                    if (!int.TryParse(a.GetUserString("WeightInfoID"), NumberStyles.Integer,
                                      CultureInfo.InvariantCulture, out wid)) continue;
                    if (!dotsByRecord.ContainsKey(wid)) dotsByRecord[wid] = o;
                }
                else AddLinkedObject(byRecord, o, yachtId);
            }
            // Hidden objects are not in the default enumeration above
            foreach (RhinoObject o in HiddenObjectsOnly(doc))
            {
                if (o != null && o.ObjectType != ObjectType.TextDot)
                    AddLinkedObject(byRecord, o, yachtId);
            }

            linkedRecords = byRecord.Count;
            int moved = 0;
            foreach (var kv in byRecord)
            {
                dotsByRecord.TryGetValue(kv.Key, out var dotObj);
                // A record without a dot still counts as repositioned, because MoveDotCore
                // silently skips a null dot.
                if (RepositionDotCore(doc, kv.Value, dotObj)) moved++;
            }
            return moved;
        }

        // ------------------------------------------------------------------
        // Per-record baseline (CG stamped on the linked objects)
        // ------------------------------------------------------------------

        // The baseline is the record's combined CG (meters, "lcg;tcg;vcg") as
        // last stamped on its linked objects.
        public static bool TryGetLinkBaseline(RhinoObject obj,
                                              out double lcg, out double tcg, out double vcg)
        {
            lcg = tcg = vcg = 0;
            string raw = obj?.Attributes.GetUserString(csWeightObjectLink.KeyBaseCg);
            if (string.IsNullOrEmpty(raw)) return false;
            string[] p = raw.Split(';');
            // Exactly three parts separated by ";" are expected. Any other count counts as no
            // baseline.
            if (p.Length != 3) return false;
            return double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lcg)
                && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out tcg)
                && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out vcg);
        }

        /// <summary>
        /// Stamps/restamps the record's CURRENT objects with their current combined CG.
        /// </summary>
        public static void MarkLinkBaseline(RhinoDoc doc, int weightInfoId, int yachtId)
        {
            if (doc == null || weightInfoId <= 0) return;
            var objs = FindObjectsForWeight(doc, weightInfoId, yachtId).ToList();
            if (objs.Count == 0) return;
            ObjectCg cg = ComputeCombinedCg(doc, objs, null);
            if (!cg.Valid) return;
            WriteLinkBaseline(doc, objs, cg.Lcg, cg.Tcg, cg.Vcg);
        }

        public static void WriteLinkBaseline(RhinoDoc doc, IEnumerable<RhinoObject> objs,
                                             double lcg, double tcg, double vcg)
        {
            if (doc == null || objs == null) return;
            // The "R" format round-trips the doubles exactly, so an unchanged CG produces an
            // identical string and the ordinal check below skips the write.
            string value = string.Format(CultureInfo.InvariantCulture,
                                         "{0:R};{1:R};{2:R}", lcg, tcg, vcg);
            // The previous flag value is restored rather than cleared, so a caller that already
            // suspended tracking stays suspended.
            bool prev = _suspendTracking;
            _suspendTracking = true;
            try
            {
                foreach (RhinoObject o in objs)
                {
                    if (o == null) continue;
                    // The attribute is not rewritten when the value is unchanged. This avoids
                    // extra ModifyAttributes calls and the undo entries that come with them.
                    if (string.Equals(o.Attributes.GetUserString(KeyBaseCg), value, StringComparison.Ordinal))
                        continue;
                    ObjectAttributes a = o.Attributes.Duplicate();
                    a.SetUserString(KeyBaseCg, value);
                    doc.Objects.ModifyAttributes(o, a, quiet: true);
                }
            }
            finally { _suspendTracking = prev; }
        }

        // Compares the current CG with the first baseline found on the objects.
        // Without any baseline the current position is adopted (when asked) and
        // no move is reported.
        public static bool HasMovedSinceBaseline(RhinoDoc doc, IList<RhinoObject> objs,
                                                 ObjectCg cg, double tolMeters,
                                                 bool adoptWhenMissing)
        {
            if (!cg.Valid || objs == null || objs.Count == 0) return false;
            double bl = 0, bt = 0, bv = 0;
            bool found = false;
            foreach (var o in objs)
                if (TryGetLinkBaseline(o, out bl, out bt, out bv)) { found = true; break; }
            if (!found)
            {
                if (adoptWhenMissing)
                    WriteLinkBaseline(doc, objs, cg.Lcg, cg.Tcg, cg.Vcg);
                // When no baseline exists, the current position becomes the reference, so the
                // first call never reports a move.
                return false; // baseline set from where the object is now: no move to follow
            }
            // The current CG counts as moved when any single axis differs by tolMeters or more.
            // Only the first baseline found on the record's objects is compared.
            return Math.Abs(cg.Lcg - bl) >= tolMeters
                || Math.Abs(cg.Tcg - bt) >= tolMeters
                || Math.Abs(cg.Vcg - bv) >= tolMeters;
        }

        // Any record that has links but no baseline gets one adopted from the
        // objects' current position. Returns the number of records stamped.
        public static int AdoptMissingBaselines(RhinoDoc doc, int yachtId)
        {
            if (doc == null || yachtId <= 0) return 0;
            int adopted = 0;
            foreach (var grp in EnumerateLinks(doc, yachtId).GroupBy(kv => kv.Value))
            {
                var objs = grp.Select(kv => kv.Key).ToList();
                if (objs.Any(o => TryGetLinkBaseline(o, out _, out _, out _))) continue;
                ObjectCg cg = ComputeCombinedCg(doc, objs, null);
                if (!cg.Valid) continue;
                WriteLinkBaseline(doc, objs, cg.Lcg, cg.Tcg, cg.Vcg);
                adopted++;
            }
            return adopted;
        }

        // ------------------------------------------------------------------
        // Event tracking (object moved -> DB) via post-command sweep
        // ------------------------------------------------------------------

        public static bool TryGetLink(RhinoObject obj, out int weightInfoId, out int yachtId)
        {
            weightInfoId = 0; yachtId = 0;
            if (obj == null) return false;
            string w = obj.Attributes.GetUserString(KeyWeightInfoId);
            string y = obj.Attributes.GetUserString(KeyYachtId);
            bool okW = int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out weightInfoId);
            bool okY = int.TryParse(y, NumberStyles.Integer, CultureInfo.InvariantCulture, out yachtId);
            // A link is valid only when the weight id is positive and both strings parse. The
            // yacht id may be zero.
            return okW && weightInfoId > 0 && okY;
        }

        public static void NoteObjectChanged(RhinoObject newObj)
        {
            if (newObj == null) return;
            InvalidateMeasure(newObj.Id);
            // The cached measurement is dropped even while tracking is suspended, because our own
            // replacements also change geometry.
            if (_suspendTracking) return;
            if (newObj.ObjectType == ObjectType.TextDot)
            {
                // Only weight-point dots that carry a record id are queued. Other dots are
                // ignored.
                if (newObj.Attributes.GetUserString("WeightPoint") == "1"
                    && !string.IsNullOrEmpty(newObj.Attributes.GetUserString("WeightInfoID")))
                    lock (_pendingDots) _pendingDots.Add(newObj.Id);
            }
            else if (!string.IsNullOrEmpty(newObj.Attributes.GetUserString(KeyWeightInfoId)))
            {
                lock (_pendingObjects) _pendingObjects.Add(newObj.Id);
            }
        }

        public static void NoteObjectDeleted(Guid id)
        {
            InvalidateMeasure(id);
        }

        public static void NoteObjectDeleted(RhinoObject obj)
        {
            if (obj == null) return;
            NoteObjectDeleted(obj.Id);
            if (_suspendTracking || _suspendDeleteTracking) return;
            if (obj.ObjectType == ObjectType.TextDot) return; // dots don't carry links
            if (obj.Attributes.GetUserString(KeyConnector) == "1") return; // viz only

            // Snapshot the link NOW: by the time ProcessPending runs the object is gone
            if (!TryGetLink(obj, out int wid, out int yachtId)) return;
            // Deletes of links for a yacht other than the configured one are ignored.
            if (csAppConfig.yachtId != yachtId) return; // another yacht's project

            lock (_pendingDeletes)
            {
                _pendingDeletes[obj.Id] = new DeletedLink { WeightInfoId = wid, YachtId = yachtId };
            }
        }

        /// <summary>
        /// Processes the changes collected since the last call: deleted links first,
        /// then dots follow their changed objects, and a dot moved on its own
        /// snaps back to its stamped position.
        /// </summary>
        public static void ProcessPending(RhinoDoc doc)
        {
            if (doc == null) return;

            // This flag stops the delete pass from being re-entered if the prompt or redraw calls
            // back into ProcessPending. The object and dot queues still run.
            if (!_processingDeletes)
            {
                _processingDeletes = true;
                try
                {
                    // Deletes run first, so records that lost objects have their dots and
                    // quantities settled before the follow pass.
                    ProcessDeletedLinks(doc);
                }
                catch (Exception ex)
                {
                    csLogger.log("Weight-link delete pass failed: " + ex.Message);
                }
                finally
                {
                    _processingDeletes = false;
                }
            }

            Guid[] objIds, dotIds;
            lock (_pendingObjects)
            {
                // The queues are copied and cleared under their locks. Events that arrive during
                // processing are kept for the next call.
                objIds = _pendingObjects.Count > 0 ? _pendingObjects.ToArray() : Array.Empty<Guid>();
                _pendingObjects.Clear();
            }
            lock (_pendingDots)
            {
                dotIds = _pendingDots.Count > 0 ? _pendingDots.ToArray() : Array.Empty<Guid>();
                _pendingDots.Clear();
            }
            if (objIds.Length == 0 && dotIds.Length == 0) return;

            Stopwatch sw = Stopwatch.StartNew();
            int measured = 0;
            // Our own dot replacements and attribute writes fire ObjectChanged. Without this flag
            // they would queue themselves again.
            _suspendTracking = true;
            // All dot moves of one sweep go into one undo record.
            uint undoSn = doc.BeginUndoRecord("NHS weight link follow");
            try
            {
                bool anyMoved = false;

                // One changed object per record is enough to trigger its follow
                var changedByRecord = new Dictionary<long, RhinoObject>();
                foreach (Guid id in objIds)
                {
                    RhinoObject o = doc.Objects.FindId(id);
                    if (o != null && TryGetLink(o, out int wid, out int yid))
                    {
                        long key = RecordKey(wid, yid);
                        if (!changedByRecord.ContainsKey(key)) changedByRecord[key] = o;
                    }
                }

                var dotRecords = new Dictionary<Guid, long>();
                foreach (Guid id in dotIds)
                {
                    RhinoObject d = doc.Objects.FindId(id);
                    if (d != null && TryGetDotRecord(d, out int wid, out int yid))
                        dotRecords[id] = RecordKey(wid, yid);
                }

                var wanted = new HashSet<long>(changedByRecord.Keys);
                foreach (long key in dotRecords.Values) wanted.Add(key);
                PendingScan scan = ScanRecords(doc, wanted);

                foreach (var kv in changedByRecord)
                {
                    List<RhinoObject> objs;
                    if (!scan.ObjectsByRecord.TryGetValue(kv.Key, out objs))
                        objs = new List<RhinoObject>();
                    measured += objs.Count;
                    // The triggering object is added when the scan missed it. Only the visible and
                    // hidden passes are scanned.
                    if (objs.All(o => o.Id != kv.Value.Id)) objs.Add(kv.Value);
                    scan.DotByRecord.TryGetValue(kv.Key, out RhinoObject dotObj);
                    if (RepositionDotCore(doc, objs, dotObj)) anyMoved = true;
                }

                foreach (Guid id in dotIds)
                {
                    bool hasKey = dotRecords.TryGetValue(id, out long key);
                    // A dot whose record objects also changed has already been placed on their CG.
                    // Snapping it back would undo that.
                    if (hasKey && changedByRecord.ContainsKey(key)) continue; // followed its objects above
                    RhinoObject dotObj = doc.Objects.FindId(id);
                    if (dotObj == null) continue;
                    List<RhinoObject> recordObjs = null;
                    if (hasKey) scan.ObjectsByRecord.TryGetValue(key, out recordObjs);
                    if (SnapDotBackToBaseline(doc, dotObj, recordObjs)) anyMoved = true;
                }

                if (anyMoved)
                    doc.Views.Redraw();
            }
            catch (Exception ex)
            {
                csLogger.log("Weight-link follow failed: " + ex.Message);
            }
            finally
            {
                if (undoSn > 0) doc.EndUndoRecord(undoSn);
                // This sets the flag to false, not to its previous value. A caller that suspended
                // tracking around ProcessPending loses that suspension.
                _suspendTracking = false;
                sw.Stop();
                if (sw.ElapsedMilliseconds > 1000)
                    RhinoApp.WriteLine(string.Format("[NHS] Weight-link follow took {0} ms ", sw.ElapsedMilliseconds)
                        + string.Format("({0} linked object(s) measured). If this group was linked ", measured)
                        + "by accident, run nhsUnlinkAllWeightObjects and re-link blocks only.");
                else
                    csLogger.debug(string.Format("[Perf] Weight-link follow: {0} ms, ", sw.ElapsedMilliseconds)
                        + string.Format("{0} obj event(s), {1} dot event(s), {2} linked object(s).",
                                        objIds.Length, dotIds.Length, measured));
            }
        }

        /// <summary>
        /// Follows a geometry delete: pending delete events hold a pre-delete
        /// snapshot of each linked object. Records that still have objects get
        /// their dot moved onto the remaining objects and their quantity updated.
        /// Deleting the LAST object of an item asks whether to delete the
        /// ValvivelWeight item itself.
        /// </summary>
        private static void ProcessDeletedLinks(RhinoDoc doc)
        {
            KeyValuePair<Guid, DeletedLink>[] deletes;
            lock (_pendingDeletes)
            {
                if (_pendingDeletes.Count == 0) return;
                deletes = _pendingDeletes.ToArray();
                _pendingDeletes.Clear();
            }

            // Queued deletes whose object is found again, for example after an undo, are not
            // treated as deletes.
            var gone = deletes
                .Where(e => doc.Objects.FindId(e.Key) == null)
                .ToList();
            if (gone.Count == 0) return;
            // One entry is kept per record (weight id plus yacht id), however many of its objects
            // were deleted.
            var orphaned = gone
                .Select(e => e.Value)
                .GroupBy(v => RecordKey(v.WeightInfoId, v.YachtId))
                .Select(g => g.First()).ToList();

            var backToDb = new List<DeletedLink>();
            var repointed = new Dictionary<int, List<int>>();
            _suspendTracking = true;
            uint undoSn = doc.BeginUndoRecord("NHS weight link delete");
            try
            {
                bool anyMoved = false;
                foreach (var del in orphaned)
                {
                    // If objects remain, the record keeps its link. The dot moves to the remaining
                    // objects and the quantity is recounted. Otherwise the record goes to the
                    // prompt.
                    if (FindObjectsForWeight(doc, del.WeightInfoId, del.YachtId).Any())
                    {
                        if (RepositionDotToObject(doc, null, del.WeightInfoId, del.YachtId))
                            anyMoved = true;
                        // Fresh baseline for the remaining objects
                        MarkLinkBaseline(doc, del.WeightInfoId, del.YachtId);
                        List<int> rebase;
                        if (!repointed.TryGetValue(del.YachtId, out rebase))
                            repointed[del.YachtId] = rebase = new List<int>();
                        rebase.Add(del.WeightInfoId);
                    }
                    else
                        backToDb.Add(del);
                }

                // Quantities of the records that kept objects
                foreach (var kv in repointed)
                    if (ApplyLinkedQuantities(doc, kv.Key, kv.Value) > 0)
                        anyMoved = true;
                if (anyMoved)
                    doc.Views.Redraw();
            }
            catch (Exception ex)
            {
                csLogger.log("Weight-link delete follow failed: " + ex.Message);
            }
            finally
            {
                if (undoSn > 0) doc.EndUndoRecord(undoSn);
                _suspendTracking = false;
            }

            // The prompt runs after the undo record is closed and tracking is restored, so the
            // modal dialog is not inside a geometry undo step.
            if (backToDb.Count > 0)
                PromptDeleteOrphanedRecords(doc, backToDb);
        }

        /// <summary>
        /// Offers to delete weight items whose linked objects had their weight
        /// cleared outside the object delete events.
        /// </summary>
        public static void OfferDeleteClearedFromValvivelWeight(RhinoDoc doc, int yachtId, IEnumerable<int> weightInfoIds)
        {
            // Only -1 is refused as the yacht id. Other non-positive ids are passed on.
            if (doc == null || yachtId == -1 || weightInfoIds == null) return;
            var orphaned = weightInfoIds.Distinct().Select(id => new DeletedLink
            {
                WeightInfoId = id,
                YachtId = yachtId
            }).ToList();
            if (orphaned.Count == 0) return;
            PromptDeleteOrphanedRecords(doc, orphaned, cleared: true);
        }

        /// <summary>
        /// Asks whether the weight items that lost their last linked object are
        /// deleted from the database as well. Yes deletes the dots and records and
        /// creates a revision; No keeps the records and returns their dots to the
        /// stored position.
        /// </summary>
        private static void PromptDeleteOrphanedRecords(RhinoDoc doc, List<DeletedLink> orphaned, bool cleared = false)
        {
            // Only the first entry's yacht is handled. Entries for other yachts in the list are
            // ignored.
            int yachtId = orphaned[0].YachtId;
            var ids = orphaned.Where(o => o.YachtId == yachtId)
                              .Select(o => o.WeightInfoId).Distinct().ToList();
            var names = repoWeightInfo.GetItemNamesByIds(yachtId, ids);
            // When no item names are found at all, nothing is asked and every dot is reset.
            if (names.Count == 0) // no item names found: just reset the dots
            {
                _suspendTracking = true;
                try
                {
                    foreach (int id in ids) ResetDotToRecord(doc, id, yachtId);
                    doc.Views.Redraw();
                }
                finally { _suspendTracking = false; }
                return;
            }

            // Ids without an item name: delete their dots, no prompt
            var dbOnly = ids.Where(id => !names.ContainsKey(id)).ToList();
            if (dbOnly.Count > 0)
            {
                _suspendTracking = true;
                try
                {
                    foreach (int id in dbOnly)
                    {
                        RhinoObject dot = FindWeightDot(doc, id, yachtId);
                        if (dot != null) doc.Objects.Delete(dot.Id, true);
                    }
                    doc.Views.Redraw();
                }
                finally { _suspendTracking = false; }
            }
            ids = ids.Where(id => names.ContainsKey(id)).ToList();
            if (ids.Count == 0) return;

            // At most 15 items are listed in the dialog. Example: 20 ids list 15 and add "... and
            // 5 more".
            string list = string.Join("\n", ids.Take(15).Select(
                id => "    - " + names[id] + "  (#" + id.ToString(CultureInfo.InvariantCulture) + ")"));
            if (ids.Count > 15) list += "\n    ... and " + (ids.Count - 15) + " more";
            string gone = cleared ? "had its weight cleared" : "was deleted";
            string goneAll = cleared ? "had their weight cleared" : "were deleted";
            string lead = (ids.Count == 1
                ? "The last object linked to this weight item " + gone + ":"
                : "The last objects linked to " + ids.Count + " weight items " + goneAll + ":");
            string question = ids.Count == 1
                ? "Delete this item from ValvivelWeight (WeightInfo) as well?"
                : "Delete these items from ValvivelWeight (WeightInfo) as well?";
            bool wantDb = csLogger.confirm(
                lead + "\n\n" + list + "\n\n" + question +
                "\n\nYes  -  the weight record(s) are deleted from the database.\n" +
                         "         This CANNOT be undone with Ctrl+Z (undo only restores geometry).\n" +
                "No   -  the record(s) are kept; their weight point(s) go back to the stored position.");

            _suspendTracking = true;
            uint undoSn = doc.BeginUndoRecord("NHS weight item delete");
            try
            {
                if (!wantDb)
                {
                    // On No, quantities are recounted with no links left, which gives a quantity
                    // of 1 according to BuildQuantityChange.
                    ApplyLinkedQuantities(doc, yachtId, ids);
                    foreach (int id in ids) ResetDotToRecord(doc, id, yachtId);
                    doc.Views.Redraw();
                    Rhino.RhinoApp.WriteLine("[NHS] " + ids.Count + " weight record(s) kept; weight point(s) returned to the stored position.");
                    return;
                }

                // Remove the dots before the records
                foreach (int id in ids)
                {
                    RhinoObject dot = FindWeightDot(doc, id, yachtId);
                    if (dot != null) doc.Objects.Delete(dot.Id, true);
                }
                doc.Views.Redraw();
                // Database deletion is outside Rhino's undo. The undo record covers only the dot
                // deletions.
                int deleted = repoWeightInfo.DeleteWeightItems(yachtId, ids);
                if (deleted == 0)
                    csLogger.msgBox("The weight record(s) could not be deleted (read-only sample project, database disabled, or already removed).");
                else
                {
                    // One revision for the whole batch
                    int rev = 0;
                    // A failed revision snapshot is only logged. The records stay deleted.
                    try
                    {
                        rev = repoRevision.CreateWeightSnapshot(
                            yachtId, "update by hydrostab", "HydroStab",
                            false, null, false);
                    }
                    catch (Exception ex) { csLogger.log("Snapshot after weight delete failed: " + ex.Message); }
                    RhinoApp.WriteLine("[NHS] " + deleted + " weight record(s) deleted from ValvivelWeight."
                        + (rev > 0 ? " Revision #" + rev + " created (\"update by hydrostab\")." : ""));
                }
            }
            catch (Exception ex)
            {
                csLogger.msgBox("Deleting the weight record(s) failed:\n\n" + ex.Message);
                csLogger.log("Weight record delete failed: " + ex);
            }
            finally
            {
                if (undoSn > 0) doc.EndUndoRecord(undoSn);
                _suspendTracking = false;
            }
        }

        // Yacht id in the high 32 bits, weight record id in the low 32 bits
        private static long RecordKey(int weightInfoId, int yachtId)
        {
            // The yacht id is shifted into the high 32 bits and the weight id is cast to uint
            // first, so a negative weight id cannot sign-extend over the yacht half. Example:
            // yacht 3 and weight 7 give 0x0000000300000007. ScanRecords reads the low half back
            // with the same mask.
            return (long)yachtId << 32 | (uint)weightInfoId;
        }

        // One pass over the document for the wanted records: their linked objects
        // and their weight dots.
        private static PendingScan ScanRecords(RhinoDoc doc, HashSet<long> wanted)
        {
            var scan = new PendingScan();
            if (doc == null || wanted == null || wanted.Count == 0) return scan;

            var keysByWid = new Dictionary<int, List<long>>();
            foreach (long key in wanted)
            {
                // This reverses RecordKey's low half. The (uint) step keeps the bit pattern of a
                // negative id.
                int wid = (int)(uint)(key & 0xFFFFFFFFL);
                List<long> keys;
                if (!keysByWid.TryGetValue(wid, out keys))
                    keysByWid[wid] = keys = new List<long>();
                keys.Add(key);
            }

            foreach (RhinoObject o in doc.Objects)
            {
                if (o == null) continue;
                if (o.ObjectType == ObjectType.TextDot)
                {
                    if (o.Attributes.GetUserString("WeightPoint") == "1"
                        && TryGetDotRecord(o, out int dotWid, out int dotYid))
                    {
                        long key = RecordKey(dotWid, dotYid);
                        if (wanted.Contains(key) && !scan.DotByRecord.ContainsKey(key))
                            scan.DotByRecord[key] = o;
                    }
                }
                else AddPendingLink(scan, o, keysByWid);
            }
            foreach (RhinoObject o in HiddenObjectsOnly(doc))
            {
                if (o != null && o.ObjectType != ObjectType.TextDot)
                    AddPendingLink(scan, o, keysByWid);
            }
            return scan;
        }

        private static void AddPendingLink(PendingScan scan, RhinoObject o,
                                           Dictionary<int, List<long>> keysByWid)
        {
            ObjectAttributes a = o.Attributes;
            string widStr = a.GetUserString(KeyWeightInfoId);
            if (string.IsNullOrEmpty(widStr)) return;
            if (a.GetUserString(KeyConnector) == "1") return;
            int wid;
            if (!int.TryParse(widStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out wid)) return;
            List<long> keys;
            if (!keysByWid.TryGetValue(wid, out keys)) return;

            string yv = a.GetUserString(KeyYachtId);
            int yid;
            if (!string.IsNullOrEmpty(yv) &&
                int.TryParse(yv, NumberStyles.Integer, CultureInfo.InvariantCulture, out yid))
            {
                long key = RecordKey(wid, yid);
                if (keys.Contains(key)) AddTo(scan, key, o);
                return;
            }
            // No yacht id on the link: it counts for every wanted record of this id
            foreach (long key in keys)
                AddTo(scan, key, o);
        }

        private static void AddTo(PendingScan scan, long key, RhinoObject o)
        {
            List<RhinoObject> list;
            if (!scan.ObjectsByRecord.TryGetValue(key, out list))
                scan.ObjectsByRecord[key] = list = new List<RhinoObject>();
            list.Add(o);
        }

        private static bool TryGetDotRecord(RhinoObject dotObj, out int weightInfoId, out int yachtId)
        {
            weightInfoId = 0; yachtId = 0;
            if (dotObj == null) return false;
            return int.TryParse(dotObj.Attributes.GetUserString("WeightInfoID"), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out weightInfoId)
                && int.TryParse(dotObj.Attributes.GetUserString("YachtID"), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out yachtId);
        }

        // A dot moved on its own goes back to its stamped position (OrigLCG/TCG/VCG);
        // without a stamp it is placed onto its record's objects.
        private static bool SnapDotBackToBaseline(RhinoDoc doc, RhinoObject dotObj,
                                                  List<RhinoObject> recordObjs)
        {
            var td = (dotObj != null ? dotObj.Geometry : null) as TextDot;
            if (td == null) return false;
            if (!TryGetDotRecord(dotObj, out _, out _)) return false;
            // Without any record objects the dot is left where the user put it, even if it has a
            // stamp.
            if (recordObjs == null || recordObjs.Count == 0) return false;

            string lcg = dotObj.Attributes.GetUserString("OrigLCG");
            string tcg = dotObj.Attributes.GetUserString("OrigTCG");
            string vcg = dotObj.Attributes.GetUserString("OrigVCG");
            if (string.IsNullOrEmpty(lcg) || string.IsNullOrEmpty(tcg) || string.IsNullOrEmpty(vcg))
                return RepositionDotCore(doc, recordObjs, dotObj);

            var target = new Point3d(ParseMeters(lcg) * 1000d, ParseMeters(tcg) * 1000d,
                                     ParseMeters(vcg) * 1000d);
            // The dot is not replaced when it is already within tolerance of the stamp, so no
            // empty undo step or change event is created.
            if (td.Point.DistanceTo(target) < Math.Max(doc.ModelAbsoluteTolerance, 0.0001))
                return false;

            var replacement = (TextDot)td.Duplicate();
            replacement.Point = target;
            return doc.Objects.Replace(dotObj.Id, replacement);
        }

        private static double ParseMeters(string s)
        {
            double v;
            // An unparseable stamp component becomes 0 m, which places the dot on that axis
            // origin.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return 0d;
            return v;
        }

        /// <summary>
        /// Moves a weight-point dot back to its record's database position.
        /// </summary>
        public static bool ResetDotToRecord(RhinoDoc doc, int weightInfoId, int yachtId)
        {
            var w = repoWeightInfo.GetWeightInfoByYachtId(yachtId)
                .FirstOrDefault(x => x.ID == weightInfoId);
            return ResetDotToRecord(doc, w, yachtId);
        }

        /// <summary>
        /// Record-based variant for callers that already hold the item.
        /// </summary>
        public static bool ResetDotToRecord(Rhino.RhinoDoc doc, TorriTra.WeightInfo rec,
                                            int yachtId)
        {
            if (rec == null) return false;
            var cg = new ObjectCg
            {
                Valid = true,
                HasWeight = false,
                Lcg = rec.LCG,
                Tcg = rec.TCG,
                Vcg = rec.VCG,
                CentroidMm = new Rhino.Geometry.Point3d(
                    rec.LCG * 1000.0, rec.TCG * 1000.0, rec.VCG * 1000.0)
            };
            // HasWeight is false, so the dot label is left as it is. The dot's stamp becomes the
            // record position.
            MoveDot(doc, rec.ID, yachtId, cg);
            return true;
        }

        /// <summary>
        /// Puts the given weight items' dots back to their stored database
        /// positions. Missing dots are skipped; returns how many dots were moved.
        /// </summary>
        public static int PlaceDotsAtRecords(RhinoDoc doc, int yachtId, IEnumerable<int> weightInfoIds)
        {
            if (doc == null || weightInfoIds == null) return 0;
            var ids = new HashSet<int>(weightInfoIds);
            if (ids.Count == 0) return 0;

            bool prev = _suspendTracking;
            _suspendTracking = true;
            int placed = 0;
            try
            {
                foreach (var rec in repoWeightInfo.GetWeightInfoByYachtId(yachtId))
                {
                    if (rec == null || !ids.Contains(rec.ID)) continue;
                    // Records without a dot are skipped, so placed counts only dots that actually
                    // exist.
                    if (FindWeightDot(doc, rec.ID, yachtId) == null) continue;
                    if (ResetDotToRecord(doc, rec, yachtId)) placed++;
                }
            }
            finally { _suspendTracking = prev; }
            return placed;
        }

        // ------------------------------------------------------------------
        // Connector lines (optional visualization)
        // ------------------------------------------------------------------

        /// <summary>
        /// Removes the connector lines (of one yacht, or all when yachtId is null).
        /// Returns the number removed.
        /// </summary>
        public static int RemoveConnectors(RhinoDoc doc, int? yachtId = null)
        {
            if (doc == null) return 0;
            string yStr = yachtId.HasValue ? yachtId.Value.ToString(CultureInfo.InvariantCulture) : null;

            // AllObjects is used so hidden connectors are removed as well. With a null yacht id,
            // all yachts' connectors are removed.
            var targets = AllObjects(doc)
                .Where(o => o.Attributes.GetUserString(KeyConnector) == "1"
                         && (yStr == null || o.Attributes.GetUserString(KeyYachtId) == yStr))
                .Select(o => o.Id)
                .ToList();
            foreach (Guid id in targets)
                doc.Objects.Delete(id, quiet: true);
            return targets.Count;
        }

        public static int ShowConnectors(RhinoDoc doc, int yachtId)
        {
            if (doc == null) return 0;
            // Refresh: remove existing connectors first
            RemoveConnectors(doc, yachtId);

            var pairs = EnumerateLinks(doc, yachtId).ToList();

            int created = 0;
            foreach (var kv in pairs)
            {
                RhinoObject o = kv.Key;
                int wid = kv.Value;

                TextDot dot = FindWeightDot(doc, wid, yachtId)?.Geometry as TextDot;
                if (dot == null) continue;

                // Each linked object gets its own line to the dot, drawn from that object's own
                // centroid rather than the combined CG.
                ObjectCg c = ComputeObjectCg(doc, o, null);
                if (!c.Valid) continue;

                var line = new Line(dot.Point, c.CentroidMm);
                // A connector shorter than 2^-32 mm, meaning the dot already sits on the centroid,
                // is skipped.
                if (!line.IsValid || line.Length < 2.3283064365386963e-10) continue;

                var attr = new ObjectAttributes();
                attr.SetUserString(KeyConnector, "1");
                attr.SetUserString(KeyYachtId, yachtId.ToString(CultureInfo.InvariantCulture));
                attr.SetUserString(KeyWeightInfoId, wid.ToString(CultureInfo.InvariantCulture));
                attr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
                attr.ObjectColor = System.Drawing.Color.OrangeRed;
                if (doc.Objects.AddLine(line, attr) != Guid.Empty)
                    created++;
            }
            doc.Views.Redraw();
            return created;
        }

        // ------------------------------------------------------------------
        // Data types
        // ------------------------------------------------------------------

        private sealed class PendingScan
        {
            public readonly Dictionary<long, List<RhinoObject>> ObjectsByRecord =
                new Dictionary<long, List<RhinoObject>>();
            public readonly Dictionary<long, RhinoObject> DotByRecord =
                new Dictionary<long, RhinoObject>();
        }

        private struct GeomMeasure
        {
            public bool Valid;
            public Point3d CentroidMm;
            public double VolumeMm3;
        }

        public struct ObjectCg
        {
            public bool Valid;
            public bool HasWeight;
            public double Weight;
            public double Lcg;
            public double Tcg;
            public double Vcg;
            public Point3d CentroidMm;
            public double VolumeMm3;
        }

        public struct QuantityResult
        {
            public bool Written;
            public int Quantity;
            public double UnitWeight;
            public double Weight;
        }
    }
}
