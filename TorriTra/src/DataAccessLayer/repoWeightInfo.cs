using System;
using System.Collections.Generic;
using System.Linq;
using TorriTra.Objects;

namespace TorriTra.DataAccessLayer
{
    public class repoWeightInfo
    {
        public static List<WeightInfo> GetWeightInfoByYachtId(int yachtId)
        {
            // Sample yachts carry their weights in memory — query the database
            // only for real (database-backed) projects, and not at all once the database is disabled
            if (csSampleProject.IsSampleYacht(yachtId)) return csSampleProject.GetWeights();
            // A disabled database yields an empty list, not an error.
            if (csDbConfig.DatabaseDisabled) return new List<WeightInfo>();
            using (var db = new analyticsEntities())
            {
                return db.WeightInfo
                    .Where(w => w.YachtID == yachtId)
                    .ToList();
            }
        }

        /// <summary>
        /// Persists weight position changes (LCG / TCG / VCG) coming from the Weight
        /// Management screen into the WeightInfo table WITHOUT rewriting anything else.
        ///
        /// A category change is a delta added to the current LCG / TCG / VCG of every
        /// weight in that category. A single-row change carries absolute values and
        /// overwrites the three coordinates of that weight row.
        ///
        /// Statuses and everything else (weight, quantity, remarks, etc.) are deliberately
        /// left untouched — only the position columns are touched.
        /// </summary>
        public static int ApplyPositionChanges(int yachtId, List<WeightPositionChange> changes)
        {
            if (csSampleProject.IsSampleYacht(yachtId)) return 0;
            if (changes == null || changes.Count == 0) return 0;
            if (csDbConfig.DatabaseDisabled) return 0;

            int updated = 0;
            using (csDbRetry.Suspend()) {
                using (var db = new analyticsEntities()) {
                    using (var tx = db.Database.BeginTransaction()) {
                        try {
                            foreach (var ch in changes) {
                                if (ch.IsCategory) {
                                    var rows = db.WeightInfo
                                        .Where(w => w.YachtID == yachtId && w.Category == ch.Category)
                                        .ToList();
                                    foreach (var row in rows) {
                                        // Category changes are deltas added to every row of that
                                        // category; resending the same change moves the rows
                                        // again.
                                        row.LCG = row.LCG + ch.LCG;
                                        row.TCG = row.TCG + ch.TCG;
                                        row.VCG = row.VCG + ch.VCG;
                                        row.LastEdit = DateTime.Now;
                                        updated++;
                                    }
                                    // A category change never falls through to the single-row
                                    // lookup below.
                                    continue;
                                }

                                var single = db.WeightInfo.FirstOrDefault(x => x.ID == ch.WeightInfoID && x.YachtID == yachtId);
                                // An id that is missing or belongs to another yacht is skipped
                                // silently and not counted.
                                if (single == null) continue;
                                single.LCG = ch.LCG;
                                single.TCG = ch.TCG;
                                single.VCG = ch.VCG;
                                single.LastEdit = DateTime.Now;
                                updated++;
                            }
                            // All changes are saved together and committed once; any failure rolls
                            // back the whole batch and rethrows.
                            db.SaveChanges();
                            tx.Commit();
                        }
                        catch {
                            tx.Rollback();
                            throw;
                        }
                    }
                }
            }
            return updated;
        }

        /// <summary>
        /// Writes recomputed absolute positions for a set of weight rows, each resolved by
        /// its own WeightInfoID. The quantity and, when requested, the total weight are
        /// applied with the same rules as ApplyLinkedQuantities, and a positive density
        /// replaces the stored one.
        /// </summary>
        public static int ApplyObjectDerivedChanges(int yachtId, List<WeightObjectChange> changes)
        {
            if (csSampleProject.IsSampleYacht(yachtId)) return 0;
            if (changes == null || changes.Count == 0) return 0;
            if (csDbConfig.DatabaseDisabled) return 0;

            int updated = 0;
            using (csDbRetry.Suspend()) {
                using (var db = new analyticsEntities()) {
                    using (var tx = db.Database.BeginTransaction()) {
                        try {
                            foreach (var ch in changes) {
                                var w = db.WeightInfo.FirstOrDefault(x => x.ID == ch.WeightInfoID && x.YachtID == yachtId);
                                if (w == null) continue;
                                w.LCG = ch.LCG;
                                w.TCG = ch.TCG;
                                w.VCG = ch.VCG;
                                // Same quantity/weight rules as ApplyLinkedQuantities: with
                                // UpdateWeight the move is additive, so Weight is the grand
                                // total and UnitWeight the per-unit share.
                                ApplyQuantity(w, ch.Quantity, ch.UpdateWeight ? (double?)ch.Weight : null);
                                // A density of zero or below, or none, keeps the stored density.
                                if (ch.Density.HasValue && ch.Density.Value > 0) w.Density = ch.Density.Value;
                                w.LastEdit = DateTime.Now;
                                updated++;
                            }
                            db.SaveChanges();
                            tx.Commit();
                        }
                        catch {
                            tx.Rollback();
                            throw;
                        }
                    }
                }
            }
            return updated;
        }

        /// <summary>
        /// Writes a linked custom weight's completed quantity back to its WeightInfo rows. A
        /// multi-select of one object applies the same new total to each selected row carrying
        /// it (a repeater mirrors its quantity), each resolved by its own id. Keyed by
        /// WeightInfoID, so it never bleeds into another weight — the same rule as kg. Returns
        /// the saved totals in the same order so the caller can refresh the material-geometry
        /// cell; an empty list means nothing matched and nothing was saved.
        /// </summary>
        public static List<WeightQuantityResult> ApplyLinkedQuantities(int yachtId, IList<WeightQuantityChange> changes)
        {
            var results = new List<WeightQuantityResult>();
            if (csSampleProject.IsSampleYacht(yachtId)) return results;
            if (changes == null || changes.Count == 0) return results;
            if (csDbConfig.DatabaseDisabled) return results;

            using (csDbRetry.Suspend()) {
                using (var db = new analyticsEntities()) {
                    using (var tx = db.Database.BeginTransaction()) {
                        try {
                            foreach (var ch in changes) {
                                // Null entries and non-positive ids are skipped instead of failing
                                // the whole batch.
                                if (ch == null || ch.WeightInfoID <= 0) continue;

                                var w = db.WeightInfo.FirstOrDefault(x => x.ID == ch.WeightInfoID && x.YachtID == yachtId);
                                if (w == null) continue;

                                ApplyQuantity(w, ch.Quantity, ch.TotalWeightKg);
                                w.LastEdit = DateTime.Now;

                                results.Add(new WeightQuantityResult {
                                    WeightInfoID = w.ID,
                                    Quantity = w.Quantity ?? 1,
                                    UnitWeight = w.UnitWeight ?? w.Weight,
                                    Weight = w.Weight
                                });
                            }
                            // When no change matched a row of this yacht the transaction is rolled
                            // back without saving and an empty list is returned, which callers
                            // read as "nothing saved".
                            if (results.Count == 0) { tx.Rollback(); return results; }
                            db.SaveChanges();
                            tx.Commit();
                        }
                        catch {
                            tx.Rollback();
                            throw;
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Writes a quantity/total change onto one WeightInfo row. The total wins when
        /// supplied (UpdateWeight) and becomes the unit share over the quantity;
        /// otherwise the weight tracks quantity × unit, the unit being the stored
        /// UnitWeight, else the total split across the previous quantity. A blank
        /// total is what lets the Properties panel's generic Weight (kg) serializer
        /// clear a linked row (&quot;Set to Zero&quot;, or the cell delete) instead of being
        /// mistaken for sparse resubmission — while passing null leaves the total
        /// untouched for rows that only change quantity. Quantities are normalised to
        /// at least 1 either way, so they never drift apart.
        /// </summary>
        private static void ApplyQuantity(WeightInfo w, int? quantity, double? totalWeightKg)
        {
            if (w == null) return;
            // With neither a quantity nor a total there is nothing to apply, and the row is left
            // untouched.
            if (!quantity.HasValue && !totalWeightKg.HasValue) return;

            // Quantity is clamped to at least 1 whether it comes from the change or from the
            // stored row, so the division below never divides by zero; e.g. total 90 kg with
            // quantity 0 stores Quantity 1, UnitWeight 90.
            var qty = quantity.HasValue ? Math.Max(1, quantity.Value) : Math.Max(1, w.Quantity ?? 1);
            if (totalWeightKg.HasValue) {
                var total = totalWeightKg.Value;
                w.Weight = total;
                w.UnitWeight = total / qty;
            }
            else {
                // Without a total the unit weight is kept and the total follows the quantity; e.g.
                // UnitWeight 12.5 and a new quantity 4 give Weight 50.
                var unitKg = ResolveUnitWeight(w);
                w.UnitWeight = unitKg;
                w.Weight = unitKg * qty;
            }
            // The stored Quantity is written only when a quantity was supplied; a weight-only
            // change leaves it as it was even if it was null or below 1.
            if (quantity.HasValue) w.Quantity = qty;
        }

        /// <summary>
        /// The per-unit weight for a WeightInfo row: the stored UnitWeight when present (the
        /// linked-editor save path writes it), else the legacy total split across the quantity
        /// — so a value never drifts out of step with its quantity.
        /// </summary>
        private static double ResolveUnitWeight(WeightInfo w)
        {
            // A zero or negative stored UnitWeight counts as missing, so the fallback split of the
            // total is used instead.
            if (w.UnitWeight.HasValue && w.UnitWeight.Value > 0) return w.UnitWeight.Value;
            var qty = Math.Max(1, w.Quantity ?? 1);
            // E.g. Weight 60 with Quantity 3 gives a unit of 20; a null Quantity counts as 1.
            return w.Weight / qty; // total split across the quantity — the legacy behaviour
        }

        /// <summary>
        /// Persists calculated geometry weights with their category/subcategory link and
        /// quantity + unit weight breakdown. Each item is inserted or — when a WeightInfo
        /// already exists for it, matched by linkedWeightInfoId then by item name — updated
        /// in place. Resending a payload therefore replaces the previous batch instead of
        /// accumulating a second copy.
        ///
        /// Returns the ids of the inserted rows; the updated ids and an item→id index are
        /// exposed through UpsertGeometryWeights.
        /// </summary>
        public static List<int> InsertGeometryWeights(
            int yachtId,
            string category,
            int categoryId,
            int? subCategoryId,
            List<GeometryWeightPushItem> items)
        {
            // Despite the name, existing rows matched by LinkedWeightInfoId are updated, not
            // duplicated; only the ids of newly inserted rows are returned.
            return UpsertGeometryWeights(yachtId, category, categoryId, subCategoryId, items).InsertedIds;
        }

        /// <summary>
        /// Resolves WeightInfo ids for already-pushed geometry weights from their item
        /// names, so the browser can recover links it deliberately dropped on the push
        /// (name-key lookup was skipped on polluted material geometry). When several rows
        /// share a name the highest — newest — id wins. Used for one-time backfills of
        /// material geometry saved before each weight carried its own object.
        /// </summary>
        public static Dictionary<string, int> FindExistingByItemNames(int yachtId, IEnumerable<string> names)
        {
            var byName = new Dictionary<string, int>();
            if (csSampleProject.IsSampleYacht(yachtId)) return byName;
            if (csDbConfig.DatabaseDisabled) return byName;
            if (names == null) return byName;

            // Names are normalised (trimmed, lowercased) on both sides so matching ignores case
            // and surrounding spaces; blank names are dropped.
            var wanted = new HashSet<string>(names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(NormalizeItemName));
            if (wanted.Count == 0) return byName;

            using (var db = new analyticsEntities()) {
                var rows = db.WeightInfo
                    .Where(w => w.YachtID == yachtId && w.Item != null && w.Item != "")
                    .Select(w => new { w.ID, w.Item })
                    .ToList();

                foreach (var w in rows) {
                    var key = NormalizeItemName(w.Item);
                    if (!wanted.Contains(key)) continue;
                    int existing;
                    // Among rows sharing a normalised name the highest id is kept, whatever order
                    // the rows come back in.
                    if (!byName.TryGetValue(key, out existing) || w.ID > existing) byName[key] = w.ID;
                }
            }
            return byName;
        }

        /// <summary>
        /// Deletes WeightInfo rows AND their dependent TankInfoRelation rows in the same
        /// transaction, scoped to the given yacht so one project can never remove another's
        /// weights. No orphan rows linger in the database, and a failing TankInfoRelation
        /// cleanup leaves no partial state. Returns the number of rows removed.
        /// </summary>
        public static int DeleteWeightItems(int yachtId, IEnumerable<int> ids)
        {
            if (yachtId <= 0) return 0;
            if (csSampleProject.IsSampleYacht(yachtId)) return 0;
            if (csDbConfig.DatabaseDisabled) return 0;
            if (ids == null) return 0;

            // Non-positive ids are discarded, and the HashSet removes duplicates before the query.
            var wanted = new HashSet<int>(ids.Where(i => i > 0));
            if (wanted.Count == 0) return 0;

            using (csDbRetry.Suspend()) {
                using (var db = new analyticsEntities()) {
                    using (var tx = db.Database.BeginTransaction()) {
                        try {
                            var rows = db.WeightInfo.Where(w => w.YachtID == yachtId && wanted.Contains(w.ID)).ToList();
                            // Ids that match no row of this yacht roll back with nothing deleted
                            // and return 0.
                            if (rows.Count == 0) { tx.Rollback(); return 0; }

                            var rowIds = rows.Select(w => w.ID).ToList();
                            // Dependent TankInfoRelation rows are removed in the same SaveChanges
                            // as their WeightInfo rows, so either both go or neither does.
                            var deps = db.TankInfoRelation.Where(t => rowIds.Contains(t.WeightInfoID)).ToList();
                            if (deps.Count > 0) db.TankInfoRelation.RemoveRange(deps);

                            db.WeightInfo.RemoveRange(rows);
                            db.SaveChanges();
                            tx.Commit();
                            // The count is of WeightInfo rows only; removed TankInfoRelation rows
                            // are not included.
                            return rows.Count;
                        }
                        catch {
                            tx.Rollback();
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lowercase + trim a weight item name for dedupe lookups. Exposed publicly
        /// so other layers (e.g. the Excel import) can build allocation maps that
        /// match the same normalisation the DB-side name dict uses.
        /// </summary>
        public static string NormalizeItemName(string name)
        {
            return (name ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Bulk lookup of Item name per WeightInfo Id, scoped to the given yacht.
        /// Used by the bake path to validate client-supplied linked ids before
        /// writing SegmentId — the client side can have stale ids after the user
        /// deletes a weight in Weight Management (the clean path runs on open, so
        /// the local state does not always reflect the DB at capture time).
        /// </summary>
        public static Dictionary<int, string> GetItemNamesByIds(int yachtId, IEnumerable<int> ids)
        {
            var map = new Dictionary<int, string>();
            if (csSampleProject.IsSampleYacht(yachtId)) return map;
            if (csDbConfig.DatabaseDisabled) return map;
            if (ids == null) return map;

            var wanted = new HashSet<int>(ids.Where(i => i > 0));
            if (wanted.Count == 0) return map;

            using (var db = new analyticsEntities()) {
                var rows = db.WeightInfo
                    .Where(w => w.YachtID == yachtId && wanted.Contains(w.ID))
                    .Select(w => new { w.ID, w.Item })
                    .ToList();
                // Ids not found for this yacht are absent from the map, while a found row with a
                // null Item maps to an empty string.
                foreach (var r in rows) map[r.ID] = r.Item ?? "";
            }
            return map;
        }

        /// <summary>
        /// Cheap fingerprint of the WeightInfo set for a yacht — row count plus a hash of
        /// (ID, Item, LastEdit), independent of query order (rows are sorted by ID before
        /// hashing). Item and an explicit timestamp are included because neither the ID set
        /// nor LastEdit alone would catch every change a clean/replace rewrite can make.
        /// </summary>
        public static string GetWeightStamp(int yachtId)
        {
            // Returns "" for an invalid id, a sample yacht or a disabled database, so callers
            // cannot tell these cases apart from each other.
            if (yachtId <= 0) return "";
            if (csSampleProject.IsSampleYacht(yachtId)) return "";
            if (csDbConfig.DatabaseDisabled) return "";

            using (var db = new analyticsEntities()) {
                var rows = db.WeightInfo
                    .Where(w => w.YachtID == yachtId)
                    .Select(w => new { w.ID, w.Item, w.LastEdit })
                    .ToList();

                long hash = 17;
                var count = 0;
                // Sorting by ID keeps the hash independent of the order in which the database
                // returns rows.
                foreach (var r in rows.OrderBy(r => r.ID)) {
                    // The arithmetic is unchecked by default, so the long silently wraps on
                    // overflow; that is fine for a fingerprint.
                    hash = hash * 31 + r.ID;
                    // string.GetHashCode is not guaranteed stable across processes or runtimes, so
                    // a stamp should only be compared with another stamp from the same process.
                    hash = hash * 31 + (r.Item ?? "").GetHashCode();
                    // A null LastEdit contributes 0.
                    hash = hash * 31 + (r.LastEdit.HasValue ? r.LastEdit.Value.Ticks : 0);
                    count++;
                }
                // Format is "count|hash", e.g. "3|-8812…"; an empty yacht gives "0|17".
                return count + "|" + hash;
            }
        }

        /// <summary>
        /// Inserts or updates one geometry weight per item inside a single transaction; items
        /// resolving to an existing row of this yacht are updated in place, the rest are inserted.
        /// Returns an empty result for sample yachts, a disabled database or no items.
        /// </summary>
        public static GeometryWeightPushResult UpsertGeometryWeights(
            int yachtId,
            string category,
            int categoryId,
            int? subCategoryId,
            List<GeometryWeightPushItem> items,
            Dictionary<string, int> existingByName = null)
        {
            var result = new GeometryWeightPushResult();
            if (csSampleProject.IsSampleYacht(yachtId)) return result;
            if (csDbConfig.DatabaseDisabled) return result;
            if (items == null || items.Count == 0) return result;
            // A null name map means matching relies only on LinkedWeightInfoId.
            if (existingByName == null) existingByName = new Dictionary<string, int>();

            using (csDbRetry.Suspend()) {
                using (var db = new analyticsEntities()) {
                    using (var transaction = db.Database.BeginTransaction()) {
                        try {
                            var inserts = new List<KeyValuePair<WeightInfo, GeometryWeightPushItem>>();
                            var updates = new List<KeyValuePair<int, GeometryWeightPushItem>>();

                            foreach (var it in items) {
                                // Prefer the row the item explicitly names (leftover weights
                                // that already carry their own object); fall back to the old
                                // per-category name match.
                                var existingId = 0;
                                // An explicit positive LinkedWeightInfoId wins over the name
                                // lookup; if that id does not belong to this yacht the item falls
                                // through to an insert, not to the name match.
                                var found = it.LinkedWeightInfoId.HasValue && it.LinkedWeightInfoId.Value > 0;
                                if (found) existingId = it.LinkedWeightInfoId.Value;
                                else found = existingByName.TryGetValue(NormalizeItemName(it.Item), out existingId);
                                if (found) {
                                    // The YachtID filter keeps a linked or name-matched id from
                                    // another yacht from being updated.
                                    var row = db.WeightInfo.FirstOrDefault(x => x.ID == existingId && x.YachtID == yachtId);
                                    if (row != null) {
                                        row.Weight = it.WeightKg;
                                        row.LCG = it.LCG;
                                        row.TCG = it.TCG;
                                        row.VCG = it.VCG;
                                        row.Category = category;
                                        row.LastEdit = DateTime.Now;
                                        updates.Add(new KeyValuePair<int, GeometryWeightPushItem>(row.ID, it));
                                        continue;
                                    }
                                }

                                var w = new WeightInfo {
                                    YachtID = yachtId,
                                    Weight = it.WeightKg,
                                    Location = "",
                                    LCG = it.LCG,
                                    TCG = it.TCG,
                                    VCG = it.VCG,
                                    Category = category,
                                    Item = it.Item,
                                    Brand = "",
                                    LastEdit = DateTime.Now,
                                    Area = 0,
                                    Density = 0,
                                    Margin = 0,
                                    Status = "Accepted"
                                };
                                db.WeightInfo.Add(w);
                                inserts.Add(new KeyValuePair<WeightInfo, GeometryWeightPushItem>(w, it));
                            }

                            // SaveChanges must run before WriteExtraColumns so inserted rows have
                            // their database-generated ID; the raw UPDATE statements target rows
                            // by that ID and would match nothing before it.
                            db.SaveChanges();

                            foreach (var ins in inserts)
                                WriteExtraColumns(db, ins.Key.ID, categoryId, subCategoryId, ins.Value);
                            foreach (var upd in updates)
                                WriteExtraColumns(db, upd.Key, categoryId, subCategoryId, upd.Value);

                            // Results are filled only after Commit, so a rollback never leaves the
                            // caller with ids that were not persisted.
                            transaction.Commit();

                            foreach (var ins in inserts) {
                                result.InsertedIds.Add(ins.Key.ID);
                                // When two items normalise to the same name, the later one in the
                                // inserts then updates order overwrites the earlier entry in
                                // IdsByItem.
                                result.IdsByItem[NormalizeItemName(ins.Value.Item)] = ins.Key.ID;
                            }
                            foreach (var upd in updates) {
                                result.UpdatedIds.Add(upd.Key);
                                result.IdsByItem[NormalizeItemName(upd.Value.Item)] = upd.Key;
                            }
                        }
                        catch {
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the category, quantity / unit weight and material link columns
        /// (CategoryID, SubCategoryID, Quantity, UnitWeight, WeightMaterialID,
        /// WeightBaseMaterialID, MaterialMeasure) via parameterised SQL after the
        /// parent row has been saved.
        /// </summary>
        private static void WriteExtraColumns(
            analyticsEntities db,
            int weightInfoId,
            int categoryId,
            int? subCategoryId,
            GeometryWeightPushItem it)
        {
            // A zero or negative quantity is treated as 1, so unitKg never divides by zero; e.g.
            // WeightKg 120 with Quantity 0 gives qty 1 and unitKg 120, with Quantity 4 gives
            // unitKg 30.
            var qty = it.Quantity > 0 ? it.Quantity : 1;
            var unitKg = it.WeightKg / qty;

            var hasBase = it.WeightBaseMaterialId.HasValue && it.WeightBaseMaterialId.Value > 0;
            // A base material link takes precedence over a plain material link; exactly one of
            // WeightMaterialID or WeightBaseMaterialID is written, the other is set to NULL in the
            // full UPDATE below.
            var linkedId = hasBase ? it.WeightBaseMaterialId : it.WeightMaterialId;
            var hasLink = linkedId.HasValue && linkedId.Value > 0;
            var hasArea = hasLink && it.MeasurePerUnit.HasValue && it.MeasurePerUnit.Value > 0;

            if (hasLink && !hasArea) {
                // Link without area demand (the weight resolves under the category
                // and carries no $.geometry cell): keep the ID but leave MaterialMeasure
                // NULL so it doesn't feed an empty-area consumption dimension that no
                // allocation will ever drain.
                db.Database.ExecuteSqlCommand(
                    @"UPDATE WeightInfo
                   SET CategoryID = {0}, SubCategoryID = {1}, Quantity = {2}, UnitWeight = {3},
                       WeightMaterialID = {4}, WeightBaseMaterialID = {5}, MaterialMeasure = NULL
                 WHERE ID = {6}",
                    categoryId,
                    (object)subCategoryId ?? DBNull.Value,
                    qty,
                    unitKg,
                    !hasBase ? (object)linkedId.Value : DBNull.Value,
                    hasBase ? (object)linkedId.Value : DBNull.Value,
                    weightInfoId);
                return;
            }

            db.Database.ExecuteSqlCommand(
                @"UPDATE WeightInfo
                   SET CategoryID       = {0},
                       SubCategoryID    = {1},
                       Quantity         = {2},
                       UnitWeight       = {3},
                       WeightMaterialID = {4},
                       WeightBaseMaterialID = {5},
                       MaterialMeasure  = {6}
                 WHERE ID = {7}",
                categoryId,
                (object)subCategoryId ?? DBNull.Value,
                qty,
                unitKg,
                hasLink && !hasBase ? (object)linkedId.Value : DBNull.Value,
                hasLink && hasBase ? (object)linkedId.Value : DBNull.Value,
                hasArea ? (object)it.MeasurePerUnit.Value : DBNull.Value,
                weightInfoId);
        }

        public static int InsertWeightItem(
            int yachtId,
            string category,
            int categoryId,
            int? subCategoryId,
            string item,
            double unitWeightKg,
            double marginPercent,
            double lcg,
            double tcg,
            double vcg,
            int? weightMaterialId = null,
            double? measurePerUnit = null)
        {
            if (csSampleProject.IsSampleYacht(yachtId)) return 0;
            if (csDbConfig.DatabaseDisabled) return 0;

            using (csDbRetry.Suspend()) {
                using (var db = new analyticsEntities()) {
                    using (var tx = db.Database.BeginTransaction()) {
                        try {
                            var weight = new WeightInfo {
                                YachtID = yachtId,
                                Weight = unitWeightKg,
                                Location = "",
                                LCG = lcg,
                                TCG = tcg,
                                VCG = vcg,
                                Category = category,
                                Item = item,
                                Brand = "",
                                LastEdit = DateTime.Now,
                                Area = 0,
                                Density = 0,
                                Margin = marginPercent,
                                Status = "Accepted",
                                Quantity = 1,
                                UnitWeight = unitWeightKg
                            };
                            db.WeightInfo.Add(weight);
                            // The row is saved first to obtain its generated ID, which the raw
                            // UPDATE below needs; both steps share the transaction, so a failing
                            // UPDATE also undoes the insert.
                            db.SaveChanges();

                            // The material id and measure are stored only as a pair; if either is
                            // missing or not positive, both columns are written as NULL.
                            var hasLink = weightMaterialId.HasValue && weightMaterialId.Value > 0
                                       && measurePerUnit.HasValue && measurePerUnit.Value > 0;
                            db.Database.ExecuteSqlCommand(
                                @"UPDATE WeightInfo
                   SET CategoryID = {0}, SubCategoryID = {1},
                       WeightMaterialID = {2}, MaterialMeasure = {3}
                 WHERE ID = {4}",
                                categoryId,
                                (object)subCategoryId ?? DBNull.Value,
                                hasLink ? (object)weightMaterialId.Value : DBNull.Value,
                                hasLink ? (object)measurePerUnit.Value : DBNull.Value,
                                weight.ID);

                            tx.Commit();
                            return weight.ID;
                        }
                        catch {
                            tx.Rollback();
                            throw;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds the ids of inserted and updated rows from an upsert. IdsByItem is keyed by the
    /// normalised item name.
    /// </summary>
    public class GeometryWeightPushResult
    {
        public List<int> InsertedIds { get; } = new List<int>();
        public List<int> UpdatedIds { get; } = new List<int>();
        public Dictionary<string, int> IdsByItem { get; } = new Dictionary<string, int>();
    }

    public class GeometryWeightPushItem
    {
        public string Item { get; set; }
        public double WeightKg { get; set; }
        public double LCG { get; set; }
        public double TCG { get; set; }
        public double VCG { get; set; }
        public int Quantity { get; set; }
        public int? LinkedWeightInfoId { get; set; }
        public int? WeightMaterialId { get; set; }
        public int? WeightBaseMaterialId { get; set; }
        public double? MeasurePerUnit { get; set; }
    }
}
