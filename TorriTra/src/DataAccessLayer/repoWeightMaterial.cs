using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;

namespace TorriTra.DataAccessLayer
{
    /// <summary>
    /// Data access for the weight-library database tables — WeightMaterial (presets)
    /// plus the editor's WeightBaseMaterial records, and the WeightInfo rows linked to them.
    /// </summary>
    public class repoWeightMaterial
    {
        /// <summary>Samples are the only rows with a real measure.</summary>
        private const string MeasureFilter = " AND wi.MaterialMeasure IS NOT NULL AND wi.MaterialMeasure > 0 ";

        /// <summary>Yacht id reserved for sample (measure) rows.</summary>
        private const int SAMPLE_YACHT_ID = -777;

        /// <summary>
        /// This expands to " AND wi.YachtID &lt;&gt; -777 ". The value is a compile-time constant,
        /// so splicing it into SQL adds no parameter.
        /// </summary>
        private static readonly string SampleFilter = $" AND wi.YachtID <> {SAMPLE_YACHT_ID} ";

        private const string SelectColumns =
            "SELECT ID, Name, Type, UnitWeight, Unit, CompanyID, LastEdit, " +
            "       ISNULL(IsDeleted, 0) AS IsDeleted, LegacyId, BaseMaterialID " +
            "  FROM WeightMaterial ";

        /// <summary>Volume presets live on the base-materials side now; never enter the preset list.</summary>
        private const string NotVolume = " AND Type <> 'Volume' ";

        private const string SelectBaseColumns =
            "SELECT ID, Name, Density, CompanyID, LastEdit, " +
            "       ISNULL(IsDeleted, 0) AS IsDeleted, LegacyId " +
            "  FROM WeightBaseMaterial ";

        // ---------------------------------------------------------------- read

        /// <summary>Error from the last preset read, or null.</summary>
        public static string LastReadError { get; private set; }

        public static List<WeightMaterialRow> GetByCompany() =>
            GetByCompany(csDbConfig.companyId);

        public static List<WeightMaterialRow> GetByCompany(int companyId) =>
            GetByCompany(companyId, includeDeleted: false);

        /// <summary>
        /// <paramref name="includeDeleted"/> is for the seeding path only — checking
        /// existence by name must see deleted rows too, otherwise re-adding a deleted
        /// name would hit the unique constraint.  It's a parameter rather than a flag
        /// so the toggle can't leak between threads.
        /// </summary>
        public static List<WeightMaterialRow> GetByCompany(int companyId, bool includeDeleted)
        {
            if (csDbConfig.DatabaseDisabled)
                return new List<WeightMaterialRow>();
            // A company id of 0 or below returns an empty list without recording an error, so
            // LastReadError keeps its previous value.
            if (companyId <= 0)
                return new List<WeightMaterialRow>();   // no scenario loaded → no library yet
            try
            {
                using (var db = new analyticsEntities())
                {
                    var rows = db.Database.SqlQuery<WeightMaterialRow>(
                        SelectColumns +
                        " WHERE CompanyID = {0} " +
                        NotVolume +
                        (includeDeleted ? "" : " AND ISNULL(IsDeleted, 0) = 0 ") +
                        " ORDER BY Type, Name", companyId).ToList();
                    // Both GetByCompany and GetBaseByCompany write this property, so it reflects
                    // whichever read ran last. A success clears an earlier failure.
                    LastReadError = null;
                    return rows;
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed and an empty list is returned. A caller that needs to
                // tell "no rows" from "failed" must check LastReadError.
                LastReadError = ex.Message;
                return new List<WeightMaterialRow>();
            }
        }

        // ---------------------------------------------------------------- base materials

        public static List<WeightBaseMaterialRow> GetBaseByCompany(int companyId, bool includeDeleted)
        {
            if (csDbConfig.DatabaseDisabled)
                return new List<WeightBaseMaterialRow>();
            if (companyId <= 0)
                return new List<WeightBaseMaterialRow>();
            try
            {
                using (var db = new analyticsEntities())
                {
                    var rows = db.Database.SqlQuery<WeightBaseMaterialRow>(
                        SelectBaseColumns +
                        " WHERE CompanyID = {0} " +
                        (includeDeleted ? "" : " AND ISNULL(IsDeleted, 0) = 0 ") +
                        " ORDER BY Name", companyId).ToList();
                    LastReadError = null;
                    return rows;
                }
            }
            catch (Exception ex)
            {
                LastReadError = ex.Message;
                return new List<WeightBaseMaterialRow>();
            }
        }

        /// <summary>
        /// Moved volume presets — one row, two facets, same ID: the ids of volume presets
        /// that also exist as base materials.  Empty on failure.
        /// </summary>
        public static HashSet<int> GetMovedVolumeIds(int companyId)
        {
            var ids = new HashSet<int>();
            // An empty set is returned for a disabled database, a missing company or a failure.
            // Callers cannot tell these cases apart.
            if (csDbConfig.DatabaseDisabled || companyId <= 0)
                return ids;
            try
            {
                using (var db = new analyticsEntities())
                {
                    var rows = db.Database.SqlQuery<int>(
                        "SELECT wm.ID FROM WeightMaterial wm " +
                        "  JOIN WeightBaseMaterial b ON b.ID = wm.ID AND b.CompanyID = wm.CompanyID" +
                        " WHERE wm.CompanyID = {0} AND wm.Type = 'Volume'", companyId);
                    // The JOIN on matching ID and CompanyID means only volume presets that share
                    // their id with a base row are returned.
                    foreach (int id in rows)
                        ids.Add(id);
                }
            }
            catch { }
            return ids;
        }

        /// <summary>Null on failure — callers bail out rather than act on a stale snapshot.</summary>
        public static WeightMaterialRow GetById(int materialId)
        {
            // The lookup is by id only, with no company filter.
            if (csDbConfig.DatabaseDisabled || materialId <= 0)
                return null;
            try
            {
                using (var db = new analyticsEntities())
                {
                    // Deleted rows are included deliberately — undelete reads by id
                    // and needs the row to exist on either side of the flip.
                    return db.Database.SqlQuery<WeightMaterialRow>(
                        SelectColumns + " WHERE ID = {0}", materialId)
                        .FirstOrDefault();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Cheap change-detector: row count plus a fingerprint of every live row.
        /// Empty string when unavailable — callers treat that as "don't poll".
        /// </summary>
        public static string GetStamp()
        {
            if (csDbConfig.DatabaseDisabled)
                return "";
            int cid = csDbConfig.companyId;
            // This repository always uses the configured company here. No parameter can point the
            // stamp at another company.
            if (cid <= 0)
                return "";
            try
            {
                using (var db = new analyticsEntities())
                {
                    // Per-row fingerprint rather than count+max: a soft delete followed by a
                    // purge can leave both unchanged.
                    var rows = db.Database.SqlQuery<StampRow>(
                        "SELECT ID, UnitWeight, LastEdit FROM WeightMaterial " +
                        " WHERE CompanyID = {0} AND ISNULL(IsDeleted, 0) = 0 " +
                        NotVolume +   // a moved volume is one row in both tables — count it once
                        " UNION ALL " +
                        "SELECT -ID, Density, LastEdit FROM WeightBaseMaterial " +
                        " WHERE CompanyID = {0} AND ISNULL(IsDeleted, 0) = 0", cid).ToList();
                    long h = 17;
                    int n = 0;
                    // Ordering by ID makes the hash independent of the order the database returns
                    // rows in. Without it, the same data could produce two different stamps and
                    // trigger needless reloads.
                    foreach (StampRow r in rows.OrderBy(r => r.ID))
                    {
                        // Each row folds in its id, its weight (or density) and its edit time. A
                        // change to any one of these in any live row changes the hash. Overflow
                        // wraps silently because of unchecked.
                        h = unchecked(h * 31 + r.ID);
                        h = unchecked(h * 31 + r.UnitWeight.GetHashCode());
                        h = unchecked(h * 31 + (r.LastEdit.HasValue ? r.LastEdit.Value.Ticks : 0));
                        n++;
                    }
                    // The stamp looks like "12|<hash>", a live-row count plus the hash. Callers
                    // compare stamps only for equality, so neither half carries any meaning on its
                    // own.
                    return n + "|" + h;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// How many WeightInfo rows reference a material — drives the delete confirmation
        /// ("3 rows use this; they keep their stored weight but lose the link").
        /// Failures return 0.
        /// </summary>
        public static int CountLinkedRows(int materialId)
        {
            if (csDbConfig.DatabaseDisabled || materialId <= 0)
                return 0;
            try
            {
                using (var db = new analyticsEntities())
                {
                    // COUNT always returns a single row, so FirstOrDefault returns the count and
                    // never the default.
                    return db.Database.SqlQuery<int>(
                        "SELECT COUNT(*) FROM WeightInfo WHERE WeightMaterialID = {0}", materialId)
                        .FirstOrDefault();
                }
            }
            catch { return 0; }
        }

        public static int CountLinkedBaseRows(int baseMaterialId)
        {
            if (csDbConfig.DatabaseDisabled || baseMaterialId <= 0)
                return 0;
            try
            {
                using (var db = new analyticsEntities())
                {
                    return db.Database.SqlQuery<int>(
                        "SELECT COUNT(*) FROM WeightInfo WHERE WeightBaseMaterialID = {0}",
                        baseMaterialId).FirstOrDefault();
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Linked rows whose measure is 0/NULL — the lumps left behind by linking before a
        /// measure existed.
        /// </summary>
        public static int CountUnmeasuredRows(int materialId)
        {
            if (csDbConfig.DatabaseDisabled || materialId <= 0)
                return 0;
            try
            {
                using (var db = new analyticsEntities())
                {
                    // Treating NULL and values at or below 0 as unmeasured uses the same boundary
                    // as MeasureFilter, which excludes exactly these rows from recalc.
                    return db.Database.SqlQuery<int>(
                        "SELECT COUNT(*) FROM WeightInfo wi " +
                        " WHERE wi.WeightMaterialID = {0}" +
                        "   AND (wi.MaterialMeasure IS NULL OR wi.MaterialMeasure <= 0)",
                        materialId).FirstOrDefault();
                }
            }
            catch { return 0; }
        }

        // ---------------------------------------------------------------- writes

        /// <summary>
        /// Insert or update a preset. On update, propagates a changed UnitWeight to every
        /// linked row via Valvivel's recalc formulas — in the same transaction, so the
        /// preset and its measures can't disagree.  Returns the outcome (new id, whether
        /// the recalc should fire, how many rows it touched).
        /// </summary>
        public static MaterialUpdateResult Save(
            WeightMaterialRow row, bool recalculate = true)
        {
            var result = new MaterialUpdateResult();
            if (row == null)
                return result;
            if (csDbConfig.DatabaseDisabled)
                return result;
            int cid = csDbConfig.companyId;
            if (cid <= 0)
                return result;

            // Validate before opening a connection.
            if (string.IsNullOrWhiteSpace(row.Name)) return result;
            string type = NormalizeType(row.Type);
            if (type == null) return result;
            // Volume rows are rejected with an exception rather than a silent empty result, so a
            // caller cannot mistake a misrouted save for a failed one.
            if (type == "Volume")
                throw new ArgumentException(
                    "Volume materials are saved with SaveBase.");
            // A blank unit falls back to the label for the normalised type. A supplied unit is
            // only trimmed.
            string unit = string.IsNullOrWhiteSpace(row.Unit)
                ? WeightMaterialRow.UnitLabel(type) : row.Unit.Trim();

            // The suspend scope is opened before the connection and transaction and disposed after
            // them. It covers every statement in the transaction.
            using (csDbRetry.Suspend())
            using (var db = new analyticsEntities())
            using (var tx = db.Database.BeginTransaction())
            {
                try
                {

                // BaseMaterialID values that are null, 0 or negative are stored as NULL rather
                // than as a dangling id.
                object baseRef = row.BaseMaterialID.HasValue && row.BaseMaterialID.Value > 0
                    ? (object)row.BaseMaterialID.Value : DBNull.Value;

                if (row.ID > 0)
                {
                    // The old weight is read inside the transaction, so the change test compares
                    // against the value being overwritten.
                    var before = db.Database.SqlQuery<double?>(
                        "SELECT UnitWeight FROM WeightMaterial " +
                        " WHERE ID = {0} AND CompanyID = {1}", row.ID, cid)
                        .FirstOrDefault();
                    // The lookup is scoped to this company. An id from another company is treated
                    // as not found, and the row is then revived or inserted under the current
                    // company.
                    if (before == null)
                    {
                        // ID was supplied but doesn't exist (or belongs to another
                        // company) — fall through to INSERT with a fresh row.
                        row.ID = 0;
                    }
                    else
                    {
                        db.Database.ExecuteSqlCommand(
                            "UPDATE WeightMaterial " +
                            "   SET Name = {0}, Type = {1}, UnitWeight = {2}, Unit = {3}, " +
                            "       BaseMaterialID = {4}, LastEdit = GETDATE(), IsDeleted = 0 " +
                            " WHERE ID = {5} AND CompanyID = {6}",
                            row.Name.Trim(), type, row.UnitWeight, unit, baseRef,
                            row.ID, cid);
                        result.MaterialID      = row.ID;
                        result.Inserted        = false;
                        result.OldUnitWeight   = before.Value;
                        result.NewUnitWeight   = row.UnitWeight;
                        // The 1e-9 tolerance keeps a float round-trip of the same value from
                        // counting as a change and firing a recalc of every linked row.
                        result.UnitWeightChanged = Math.Abs(before.Value - row.UnitWeight) > 1e-9;
                    }
                }

                // This also runs after the branch above has reset row.ID to 0 for an unknown id,
                // so that case gets the same revival-or-insert handling.
                if (row.ID <= 0)
                {
                    // A soft-deleted row with this name already exists — UPDATE it instead of
                    // INSERTing, which would violate the unique constraint. Reviving the row
                    // keeps the same underlying id linked if it had measured rows.
                    var deadId = db.Database.SqlQuery<int?>(
                        "SELECT TOP 1 ID FROM WeightMaterial " +
                        " WHERE CompanyID = {0} AND Name = {1} AND Type = {2} " +
                        "   AND ISNULL(IsDeleted, 0) = 1 " +
                        " ORDER BY ID DESC",
                        cid, row.Name.Trim(), type).FirstOrDefault();
                    if (deadId.HasValue)
                    {
                        db.Database.ExecuteSqlCommand(
                            "UPDATE WeightMaterial " +
                            "   SET UnitWeight = {0}, Unit = {1}, BaseMaterialID = {2}, " +
                            "       LastEdit = GETDATE(), IsDeleted = 0 " +
                            " WHERE ID = {3} AND CompanyID = {4}",
                            row.UnitWeight, unit, baseRef, deadId.Value, cid);
                        row.ID = deadId.Value;
                        result.MaterialID = deadId.Value;
                        result.Inserted = false;
                        result.OldUnitWeight = row.UnitWeight;
                        result.NewUnitWeight = row.UnitWeight;
                        // A revived row may still have linked rows computed under its old weight.
                        // Forcing "changed" makes the recalc below bring them in line with the new
                        // weight.
                        result.UnitWeightChanged = true;   // re-link rows under the new weight
                    }
                    else
                    {
                    var newId = db.Database.SqlQuery<int>(
                        "INSERT INTO WeightMaterial " +
                        "       (Name, Type, UnitWeight, Unit, CompanyID, LastEdit, IsDeleted, LegacyId, BaseMaterialID) " +
                        " VALUES ({0}, {1}, {2}, {3}, {4}, GETDATE(), 0, {5}, {6}); " +
                        " SELECT CAST(SCOPE_IDENTITY() AS int);",
                        row.Name.Trim(), type, row.UnitWeight, unit, cid,
                        (object)row.LegacyId ?? DBNull.Value,
                        baseRef).FirstOrDefault();

                        row.ID = newId;
                        result.MaterialID = newId;
                        result.Inserted = true;
                        result.OldUnitWeight = row.UnitWeight;
                        result.NewUnitWeight = row.UnitWeight;
                        // A freshly inserted id has no WeightInfo rows yet, so running a recalc
                        // would do nothing.
                        result.UnitWeightChanged = false;   // nothing can be linked to a preset with no id
                    }
                }

                if (recalculate && result.UnitWeightChanged && result.MaterialID > 0)
                {
                    var ids = RecalculateInternal(db, PresetLinkColumn, result.MaterialID,
                                                  row.UnitWeight);
                    result.UpdatedRowIds.AddRange(ids);
                    result.WeightRowsUpdated = ids.Count;
                    result.WeightRowsSkipped = CountUnmeasuredInternal(
                        db, PresetLinkColumn, result.MaterialID);
                }

                // The commit comes only after the recalc, so a failure in the recalc also undoes
                // the preset update.
                tx.Commit();
                }
                catch
                {
                    // The rollback happens before the rethrow, so the caller sees the original
                    // exception and no partial write survives.
                    tx.Rollback();
                    throw;
                }
            }
            return result;
        }

        /// <summary>Soft delete — linked rows keep their stored weight but lose the link.</summary>
        public static int SoftDelete(int materialId)
        {
            if (csDbConfig.DatabaseDisabled || materialId <= 0) return 0;
            int cid = csDbConfig.companyId;
            if (cid <= 0) return 0;
            using (var db = new analyticsEntities())
            {
                // This has no try/catch or transaction. Database errors propagate, and the return
                // value is the number of rows affected, either 0 or 1.
                return db.Database.ExecuteSqlCommand(
                    "UPDATE WeightMaterial SET IsDeleted = 1, LastEdit = GETDATE() " +
                    " WHERE ID = {0} AND CompanyID = {1}", materialId, cid);
            }
        }

        // ---------------- base material writes

        public static MaterialUpdateResult SaveBase(
            WeightBaseMaterialRow row, bool recalculate = true)
        {
            var result = new MaterialUpdateResult();
            if (row == null) return result;
            if (csDbConfig.DatabaseDisabled) return result;
            int cid = csDbConfig.companyId;
            if (cid <= 0) return result;
            if (string.IsNullOrWhiteSpace(row.Name)) return result;
            string nm = row.Name.Trim();

            using (csDbRetry.Suspend())
            using (var db = new analyticsEntities())
            using (var tx = db.Database.BeginTransaction())
            {
                try
                {
                if (row.ID > 0)
                {
                    var before = db.Database.SqlQuery<double?>(
                        "SELECT Density FROM WeightBaseMaterial " +
                        " WHERE ID = {0} AND CompanyID = {1}", row.ID, cid).FirstOrDefault();
                    if (before == null)
                    {
                        row.ID = 0;
                    }
                    else
                    {
                        db.Database.ExecuteSqlCommand(
                            "UPDATE WeightBaseMaterial " +
                            "   SET Name = {0}, Density = {1}, LastEdit = GETDATE(), IsDeleted = 0 " +
                            " WHERE ID = {2} AND CompanyID = {3}",
                            nm, row.Density, row.ID, cid);
                        result.MaterialID = row.ID;
                        // For base materials, the Old and New fields carry densities.
                        // MaterialUpdateResult reuses its unit-weight fields for them.
                        result.OldUnitWeight = before.Value;
                        result.NewUnitWeight = row.Density;
                        result.UnitWeightChanged = Math.Abs(before.Value - row.Density) > 1e-9;
                    }
                }
                if (row.ID <= 0)
                {
                    // Same revival as Save — a deleted row with this name exists.
                    var deadId = db.Database.SqlQuery<int?>(
                        "SELECT TOP 1 ID FROM WeightBaseMaterial " +
                        " WHERE CompanyID = {0} AND Name = {1} AND ISNULL(IsDeleted, 0) = 1 " +
                        " ORDER BY ID DESC", cid, nm).FirstOrDefault();
                    if (deadId.HasValue)
                    {
                        db.Database.ExecuteSqlCommand(
                            "UPDATE WeightBaseMaterial " +
                            "   SET Density = {0}, LastEdit = GETDATE(), IsDeleted = 0 " +
                            " WHERE ID = {1} AND CompanyID = {2}",
                            row.Density, deadId.Value, cid);
                        row.ID = deadId.Value;
                        result.MaterialID = deadId.Value;
                        result.OldUnitWeight = row.Density;
                        result.NewUnitWeight = row.Density;
                        result.UnitWeightChanged = true;
                    }
                    else
                    {
                    var newId = db.Database.SqlQuery<int>(
                        "INSERT INTO WeightBaseMaterial " +
                        "       (Name, Density, CompanyID, LastEdit, IsDeleted, LegacyId) " +
                        " VALUES ({0}, {1}, {2}, GETDATE(), 0, {3}); " +
                        " SELECT CAST(SCOPE_IDENTITY() AS int);",
                        nm, row.Density, cid, (object)row.LegacyId ?? DBNull.Value)
                        .FirstOrDefault();
                    row.ID = newId;
                    result.MaterialID = newId;
                    // UnitWeightChanged keeps its default here. As with Save, a brand-new id
                    // cannot have linked rows to recalc.
                    result.Inserted = true;
                    result.OldUnitWeight = row.Density;
                    result.NewUnitWeight = row.Density;
                    }
                }

                if (recalculate && result.UnitWeightChanged && result.MaterialID > 0)
                {
                    var ids = RecalculateInternal(db, BaseLinkColumn, result.MaterialID,
                                                  row.Density);
                    result.UpdatedRowIds.AddRange(ids);
                    result.WeightRowsUpdated = ids.Count;
                    result.WeightRowsSkipped = CountUnmeasuredInternal(
                        db, BaseLinkColumn, result.MaterialID);
                }
                tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
            return result;
        }

        public static int SoftDeleteBase(int baseMaterialId)
        {
            if (csDbConfig.DatabaseDisabled || baseMaterialId <= 0)
                return 0;
            int cid = csDbConfig.companyId;
            if (cid <= 0) return 0;
            using (var db = new analyticsEntities())
            {
                // This is scoped by company like SoftDelete. An id from another company updates
                // nothing and returns 0.
                return db.Database.ExecuteSqlCommand(
                    "UPDATE WeightBaseMaterial SET IsDeleted = 1, LastEdit = GETDATE() " +
                    " WHERE ID = {0} AND CompanyID = {1}", baseMaterialId, cid);
            }
        }

        /// <summary>
        /// Recompute every linked WeightInfo row for one material from its stored measure
        /// by re-applying Valvivel's formulas.  Returns rows updated.
        /// </summary>
        public static int Recalculate(int materialId)
        {
            if (csDbConfig.DatabaseDisabled || materialId <= 0)
                return 0;
            // The unit weight is read before the transaction opens, and the recalc uses that
            // snapshot.
            var row = GetById(materialId);
            if (row == null) return 0;
            using (csDbRetry.Suspend())
            using (var db = new analyticsEntities())
            using (var tx = db.Database.BeginTransaction())
            {
                try
                {
                    int n = RecalculateInternal(db, PresetLinkColumn, materialId,
                                                row.UnitWeight).Count;
                    tx.Commit();
                    return n;
                }
                catch { tx.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Repair pass across the company: recompute every preset, then every base
        /// material's linked rows from its density.  Returns rows updated.
        /// </summary>
        public static int RecalculateAll()
        {
            int n = 0;
            var presets = GetByCompany();
            // Recalculate reopens the preset by id and runs its own transaction for every preset
            // in the list.
            foreach (var preset in presets)
                n += Recalculate(preset.ID);
            // Each base material is recalculated in its own transaction, so a failure partway
            // through leaves the earlier materials committed.
            foreach (var b in GetBaseByCompany(
                         csDbConfig.companyId, false))
            {
                using (csDbRetry.Suspend())
                using (var db = new analyticsEntities())
                using (var tx = db.Database.BeginTransaction())
                {
                    n += RecalculateInternal(db, BaseLinkColumn, b.ID, b.Density).Count;
                    tx.Commit();
                }
            }
            return n;
        }

        // ---------------- link maintenance

        /// <summary>
        /// Link a WeightInfo row to a material (or null → clear the link and the
        /// measure, reverting the row to manual entry).  When a measure is present
        /// the row's weights are recomputed immediately, so linking takes effect
        /// without waiting for the next recalc.
        /// </summary>
        /// <returns>Rows updated; 0 while the DB is disabled.</returns>
        public static int SetMaterialLink(
            int weightInfoId, int? materialId, double? measure, bool isBase = false)
        {
            if (csDbConfig.DatabaseDisabled || weightInfoId <= 0)
                return 0;
            int updated;
            using (csDbRetry.Suspend())
            using (var db = new analyticsEntities())
            using (var tx = db.Database.BeginTransaction())
            {
                try
                {
            // A null, zero or negative material id means "unlink". isBase is ignored on this path.
            if (materialId == null || materialId.Value <= 0)
            {
                // Clearing the link clears the measure too — a lone measure with
                // no material can be linked to nothing, so keeping it would strand
                // it invisibly outside the editor.
                updated = db.Database.ExecuteSqlCommand(
                    "UPDATE WeightInfo " +
                    "   SET WeightMaterialID = NULL, WeightBaseMaterialID = NULL, " +
                    "       MaterialMeasure = NULL, LastEdit = GETDATE() " +
                    " WHERE ID = {0} AND YachtID <> " + SAMPLE_YACHT_ID,
                    weightInfoId);
            }
            else
            {
                // Exactly one link per row — a preset id says nothing about which
                // table it lives in.
                updated = db.Database.ExecuteSqlCommand(
                    "UPDATE WeightInfo " +
                    "   SET " + (isBase
                        ? "WeightBaseMaterialID = {0}, WeightMaterialID = NULL, "
                        : "WeightMaterialID = {0}, WeightBaseMaterialID = NULL, ") +
                    "       MaterialMeasure = {1}, LastEdit = GETDATE() " +
                    " WHERE ID = {2} AND YachtID <> " + SAMPLE_YACHT_ID,
                    materialId.Value, measure ?? (object)DBNull.Value, weightInfoId);

                // No measure → UnitWeight stays as entered; the link alone is the point.
                if (updated > 0 && measure.HasValue && measure.Value > 0)
                {
                    // Neither lookup filters by company or by IsDeleted, so a soft-deleted
                    // material still supplies its value.
                    var uw = db.Database.SqlQuery<double?>(
                            isBase
                                ? "SELECT Density FROM WeightBaseMaterial WHERE ID = {0}"
                                : "SELECT UnitWeight FROM WeightMaterial WHERE ID = {0}",
                            materialId.Value)
                        .FirstOrDefault();
                    // A null here means the material id matched no row. The link is still written,
                    // but the weights keep their old values.
                    if (uw.HasValue)
                        RecalculateRowInternal(db, weightInfoId, uw.Value);
                }
            }
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
            return updated;
        }

        // ---------------- seeding

        /// <summary>
        /// Seed presets from a local catalog, skipping rows whose (name,type) already
        /// exists — the DB is authoritative.  Volume rows are skipped.
        /// </summary>
        /// <returns>Rows inserted; 0 while the DB is disabled.</returns>
        public static int SeedFromLocal(IEnumerable<WeightMaterialRow> local)
        {
            if (csDbConfig.DatabaseDisabled || local == null)
                return 0;
            int cid = csDbConfig.companyId;
            if (cid <= 0) return 0;

            // Include soft-deleted rows in the existing set: name+type is the unique key
            // regardless of IsDeleted, so a bare GetByCompany() here would attempt to
            // re-insert a tombstoned material and fail the constraint on every startup.
            var existing = new HashSet<string>(
                GetByCompany(cid, includeDeleted: true).Select(m => Key(m.Name, m.Type)),
                StringComparer.OrdinalIgnoreCase);
            int n = 0;
            using (csDbRetry.Suspend())
            using (var db = new analyticsEntities())
            using (var tx = db.Database.BeginTransaction())
            {
                try
                {
                    foreach (var m in local)
                    {
                        if (m == null || string.IsNullOrWhiteSpace(m.Name)) continue;
                        string type = NormalizeType(m.Type);
                        if (type == null) continue;
                        // Volume has no preset home.
                        if (type == "Volume") continue;
                        // Add returns false for names already in the database and also for repeats
                        // within the local list. Each (name, type) pair is therefore inserted at
                        // most once per call.
                        if (!existing.Add(Key(m.Name, type))) continue;
                        db.Database.ExecuteSqlCommand(
                            "INSERT INTO WeightMaterial " +
                            "       (Name, Type, UnitWeight, Unit, CompanyID, LastEdit, IsDeleted, LegacyId, BaseMaterialID) " +
                            " VALUES ({0}, {1}, {2}, {3}, {4}, GETDATE(), 0, {5}, {6})",
                            m.Name.Trim(), type, m.UnitWeight,
                            string.IsNullOrWhiteSpace(m.Unit)
                                ? WeightMaterialRow.UnitLabel(type) : m.Unit.Trim(),
                            cid, (object)m.LegacyId ?? DBNull.Value,
                            m.BaseMaterialID.HasValue && m.BaseMaterialID.Value > 0
                                ? (object)m.BaseMaterialID.Value : DBNull.Value);
                        n++;
                    }
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
            return n;
        }

        /// <summary>
        /// Seeds base-material rows from a local list.  Mirrors SeedFromLocal:
        /// insert only what's missing (including soft-deleted rows), in one
        /// transaction, under csDbRetry's suspend.
        /// </summary>
        /// <returns>Rows inserted; 0 while the DB is disabled.</returns>
        public static int SeedBaseFromLocal(
            IEnumerable<WeightBaseMaterialRow> local)
        {
            if (csDbConfig.DatabaseDisabled || local == null)
                return 0;
            int cid = csDbConfig.companyId;
            if (cid <= 0) return 0;

            // Must load the FULL library including soft-deleted rows: name is
            // the unique key regardless of IsDeleted, so a read that went empty on
            // a transient failure would trigger blind re-inserts into the constraint.
            var existingRows = GetBaseByCompany(cid, true);
            // An empty list caused by a failed read would look like an empty library and cause
            // every local row to be re-inserted. Throwing stops the seed before any write.
            if (!string.IsNullOrEmpty(LastReadError))
                throw new InvalidOperationException(LastReadError);
            var existing = new HashSet<string>(
                existingRows.Select(m => (m.Name ?? "").Trim().ToLowerInvariant()));
            int n = 0;
            using (csDbRetry.Suspend())
            using (var db = new analyticsEntities())
            using (var tx = db.Database.BeginTransaction())
            {
                try
                {
                    foreach (var m in local)
                    {
                        if (m == null || string.IsNullOrWhiteSpace(m.Name)) continue;
                        // Duplicate names within the local list are skipped here as well, not just
                        // names already stored.
                        if (!existing.Add(m.Name.Trim().ToLowerInvariant())) continue;
                        db.Database.ExecuteSqlCommand(
                            "INSERT INTO WeightBaseMaterial " +
                            "       (Name, Density, CompanyID, LastEdit, IsDeleted, LegacyId) " +
                            " VALUES ({0}, {1}, {2}, GETDATE(), 0, {3})",
                            m.Name.Trim(), m.Density, cid, (object)m.LegacyId ?? DBNull.Value);
                        n++;
                    }
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
            return n;
        }

        /// <summary>
        /// Resolve a legacy Hinfo row against the library by the stable LegacyId first
        /// (survives renames and resorting), falling back to (Type, trimmed name).
        /// null → nothing matched; the caller falls back to displaying Name/Type as stored.
        /// </summary>
        public static WeightMaterialRow ResolveLegacy(
            IEnumerable<WeightMaterialRow> library, string legacyId, string name, string type)
        {
            if (library == null) return null;
            // LegacyId is tried first. An empty id skips straight to the name match.
            if (!string.IsNullOrEmpty(legacyId))
            {
                var byId = library.FirstOrDefault(
                    m => !string.IsNullOrEmpty(m.LegacyId)
                         && string.Equals(m.LegacyId, legacyId, StringComparison.OrdinalIgnoreCase));
                if (byId != null) return byId;
            }
            string t = NormalizeType(type);
            // With no recognised type or no name, nothing can match, even if the library contains
            // blank-named rows.
            if (t == null || string.IsNullOrWhiteSpace(name)) return null;
            // The library's own types are normalised too, so stored spellings such as "area" still
            // match.
            return library.FirstOrDefault(
                m => string.Equals(NormalizeType(m.Type), t, StringComparison.Ordinal)
                     && string.Equals((m.Name ?? "").Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // Which link column a row set belongs to.  Values are compile-time
        // constants — never user input.
        private const string PresetLinkColumn = "WeightMaterialID";
        private const string BaseLinkColumn = "WeightBaseMaterialID";

        /// <summary>
        /// The single recalculation path — used by Save, SaveBase and Recalculate.
        /// Returns the affected row ids — callers that sync the open grid need them.
        /// </summary>
        private static List<int> RecalculateInternal(
            analyticsEntities db, string linkColumn, int materialId, double unitWeight)
        {
            // Find the ids first so they can be returned — a set-based UPDATE
            // can't say which rows it touched.  SampleFilter keeps sample rows out.
            var ids = db.Database.SqlQuery<int>(
                "SELECT wi.ID FROM WeightInfo wi " +
                " WHERE wi." + linkColumn + " = {0} " +
                MeasureFilter + SampleFilter, materialId).ToList();
            // When nothing matches, the UPDATE is skipped. Callers then get an empty list and
            // report 0 rows updated.
            if (ids.Count == 0)
                return ids;

            // Worked example: with measure 2.5, unit weight 4 and Quantity 3, UnitWeight becomes
            // 10 and Weight becomes 30. A NULL or 0 Quantity counts as 1, giving Weight 10.
            // Parameter {1} is used twice, so both columns always use the same unit weight.
            db.Database.ExecuteSqlCommand(
                    "UPDATE wi " +
                    "   SET wi.UnitWeight = wi.MaterialMeasure * {1}, " +
                    "       wi.Weight     = CASE WHEN ISNULL(wi.Quantity, 0) > 0 THEN wi.Quantity ELSE 1 END" +
                    "                       * wi.MaterialMeasure * {1}, " +
                    "       wi.LastEdit   = GETDATE() " +
                    "  FROM WeightInfo wi " +
                    " WHERE wi." + linkColumn + " = {0} " +
                    MeasureFilter + SampleFilter,
                    materialId, unitWeight);
            return ids;
        }

        /// <summary>
        /// Single-row recalculation — the same formulas RecalculateInternal applies,
        /// scoped to one id.  Returns rows updated (0 or 1).
        /// </summary>
        private static int RecalculateRowInternal(analyticsEntities db, int weightInfoId, double unitWeight)
        {
            // The WHERE clause also applies MeasureFilter and SampleFilter. A row without a
            // positive measure, or a sample row, is left unchanged and the call returns 0.
            return db.Database.ExecuteSqlCommand(
                "UPDATE wi " +
                "   SET wi.UnitWeight = wi.MaterialMeasure * {1}, " +
                "       wi.Weight     = CASE WHEN ISNULL(wi.Quantity, 0) > 0 THEN wi.Quantity ELSE 1 END" +
                "                       * wi.MaterialMeasure * {1}, " +
                "       wi.LastEdit   = GETDATE() " +
                "  FROM WeightInfo wi " +
                " WHERE wi.ID = {0} " +
                MeasureFilter + SampleFilter,
                weightInfoId, unitWeight);
        }

        /// <summary>Linked rows that have no measure.</summary>
        private static int CountUnmeasuredInternal(
            analyticsEntities db, string linkColumn, int materialId)
        {
            // This count excludes sample rows, unlike the public CountUnmeasuredRows. It reports
            // the rows the recalc deliberately skipped.
            return db.Database.SqlQuery<int>(
                    "SELECT COUNT(*) FROM WeightInfo wi " +
                    " WHERE wi." + linkColumn + " = {0} " +
                    "   AND (wi.MaterialMeasure IS NULL OR wi.MaterialMeasure <= 0) " +
                    SampleFilter,
                    materialId)
                .FirstOrDefault();
        }

        /// <summary>
        /// Maps any stored spelling to exactly "Area", "Volume", or "Length",
        /// or null if unrecognized.  Deliberate string equality, so "Volume"
        /// can never be misread as another type.
        /// </summary>
        private static string NormalizeType(string type)
        {
            // Whitespace-only input returns null, the same as an unknown spelling. Callers treat
            // both as "skip".
            if (string.IsNullOrWhiteSpace(type)) return null;
            string t = type.Trim();
            if (string.Equals(t, "Area", StringComparison.OrdinalIgnoreCase)) return "Area";
            if (string.Equals(t, "Volume", StringComparison.OrdinalIgnoreCase)) return "Volume";
            if (string.Equals(t, "Length", StringComparison.OrdinalIgnoreCase)) return "Length";
            return null;
        }

        /// <summary>
        /// This is shared by both halves of the stamp UNION. For base rows, ID holds the negated id
        /// and UnitWeight holds the density, so base 5 and preset 5 feed different values into the
        /// hash.
        /// </summary>
        private class StampRow
        {
            public int ID { get; set; }
            public double UnitWeight { get; set; }
            public DateTime? LastEdit { get; set; }
        }


        /// <summary>
        /// Example: " Oak " with "area" becomes "oak|Area". An unrecognised type gives "oak|"
        /// because NormalizeType returns null.
        /// </summary>
        private static string Key(string name, string type)
            => (name ?? "").Trim().ToLowerInvariant() + "|" + NormalizeType(type);
    }
}
