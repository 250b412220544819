/*
 * Records and compares revision snapshots of a yacht's weights, compartments, tank relations, load
 * cases, load case items and load case links. CreateWeightSnapshot reads every live row for the
 * yacht inside one transaction. When skipIfUnchanged is set, it first asks MatchesLatestRevision
 * whether the highest-numbered revision already holds identical data; otherwise it copies each row
 * into a snapshot entity under a new RevisionSet numbered one above the current maximum.
 * MatchesLatestRevision turns live and snapshot rows into culture-invariant strings with Sig and
 * compares them order-independently with SameRows. GetLastKnownItemsByOldIds reads the snapshot
 * tables back to recover the last Item text for given source weight ids.
 */
using TorriTra.Objects;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TorriTra.DataAccessLayer
{

    /// <summary>
    /// Revision (save point) yönetiminin HydroStab'a ait tarafı. Snapshot tipleri Valvivel'taki
    /// repoRevision ile AYNI tablolar → geri alma paneli her iki uygulamada da çalışır.
    /// </summary>
    public class repoRevision
    {
        /// <summary>HydroStab tarafından otomatik oluşturulan revision'ın etiketi ("update by hydrostab")</summary>
        public const string HydroStabNote = "update by hydrostab";
        public const string HydroStabNoteBefore = "before update by hydrostab";
        /// <summary>
        /// Default createdBy value passed to CreateWeightSnapshot and stored on the new
        /// RevisionSet.
        /// </summary>
        public const string HydroStabCreatedBy = "HydroStab";
        /// <summary>HydroStab'da eklenmiş, henüz push edilmemiş kalem</summary>
        public const string SnapshotStatusPending = "Pending";
        /// <summary>
        /// CreateWeightSnapshot gives this status to snapshot rows whose weight id is in
        /// pushedPendingIds, and SnapshotStatusPending to every other row.
        /// </summary>
        public const string SnapshotStatusPushedByHydroStab = "PushedByHydroStab";

        /// <summary>
        /// Verilen geçmiş kalem id'leri için (WeightInfoSnapshot.SourceWeightInfoID),
        /// EN SON snapshot'taki Item değerini döndürür.
        /// </summary>
        public static Dictionary<int, string> GetLastKnownItemsByOldIds(int yachtId, ICollection<int> oldIds)
        {
            // The same dictionary is returned on every early exit and after a swallowed exception,
            // so callers never get null.
            Dictionary<int, string> results = new Dictionary<int, string>();
            // A null or empty id set returns at once without opening a context.
            if (oldIds == null || oldIds.Count == 0) return results;
            if (csSampleProject.IsSampleYacht(yachtId)) return results; // büyük tablo taraması yapmaz
            if (csDbConfig.DatabaseDisabled) return results;

            try
            {
                using (analyticsEntities db = new analyticsEntities())
                {
                    // Copied into a List so the Contains in the query below runs against a fixed
                    // set of values.
                    List<int> ids = oldIds.ToList();

                    // Joins each snapshot to its RevisionSet so rows can be filtered by the set's
                    // YachtID. Only the source id, Item and set id are fetched, and the grouping
                    // happens in memory.
                    var allSnaps = db.Set<WeightInfoSnapshot>()
                        .Join(
                            db.Set<RevisionSet>(), // Join edilecek tablo
                            s => s.RevisionSetID, // WeightInfoSnapshot tablosundaki bağlantı ID'si
                            r => r.ID,            // RevisionSet tablosundaki ana ID
                            (s, r) => new { s, r } // Birleştirme işlemi yapıyor.
                        )
                        .Where(x => x.r.YachtID == yachtId && ids.Contains(x.s.SourceWeightInfoID))
                        .Select(x => new { x.s.SourceWeightInfoID, x.s.Item, x.s.RevisionSetID })
                        .ToList();

                    var grouped = allSnaps
                        .GroupBy(x => x.SourceWeightInfoID)
                        .ToList();

                    foreach (var group in grouped)
                    {
                        // Latest means the highest RevisionSetID, not RevNumber. For example, if
                        // weight 7 has snapshots in sets 12 and 15, the Item from set 15 is kept.
                        // Ids with no snapshot at all are simply absent from the result.
                        var latest = group.OrderByDescending(x => x.RevisionSetID).First();
                        results[group.Key] = latest.Item;
                    }
                }
            }
            catch
            {
            }

            // Any exception in the query is swallowed, and the dictionary is returned as filled so
            // far.
            return results;
        }

        /// <summary>
        /// Yachtın mevcut WeightInfo + Compartment + TankInfoRelation + LoadCase + LoadCaseItem + LoadCaseLink
        /// verisinden, Valvivel'taki aynı tabloların snapshot tiplerini kullanarak revizyon açar.
        /// skipIfUnchanged: son snapshot tüm yüklemelerle bire bir aynıysa revizyon AÇMA (0 döner).
        /// </summary>
        public static int CreateWeightSnapshot(int yachtId, string note = HydroStabNote, string createdBy = HydroStabCreatedBy, bool isAutoSnapshot = false, ICollection<int> pushedPendingIds = null, bool skipIfUnchanged = false)
        {
            // A return of 0 means no revision was created; real revision numbers start at 1.
            if (csSampleProject.IsSampleYacht(yachtId)) return 0;
            if (csDbConfig.DatabaseDisabled) return 0;

            // Snapshot akışı: bu `using(analyticsEntities db = new analyticsEntities())` bloğunun
            // içindeki SaveChanges çağrıları TEK bir transaction altında atomik kalsın – retry suspend EN DIŞTA.
            using (csDbRetry.Suspend())
            {
                // All reads, the unchanged check, the rev number lookup and the single SaveChanges
                // run inside this one transaction. Every exit path either commits or rolls back
                // explicitly.
                using (analyticsEntities db = new analyticsEntities())
                using (System.Data.Entity.DbContextTransaction transaction = db.Database.BeginTransaction())
                {
                    try
                    {
                        // Yacht'a ait canlı veriyi çek
                        List<WeightInfo> weights = db.WeightInfo.Where(w => w.YachtID == yachtId).ToList();
                        // A yacht without weight rows gets no revision, even if it has
                        // compartments or load cases.
                        if (weights.Count == 0)
                        {
                            transaction.Rollback();
                            return 0;
                        }
                        List<int> weightIds = weights.Select(w => w.ID).ToList();

                        List<Compartment> compartments = db.Compartment.Where(c => c.YachtID == yachtId).ToList();

                        // Tank relations are selected through the yacht's weight ids, not by
                        // YachtID.
                        List<TankInfoRelation> tankRels = db.TankInfoRelation.Where(t => weightIds.Contains(t.WeightInfoID)).ToList();
                        List<LoadCase> loadCases = db.LoadCase.Where(l => l.YachtID == yachtId).ToList();
                        List<int> lcIds = loadCases.Select(l => l.ID).ToList();
                        List<LoadCaseItem> lcItems = db.LoadCaseItem.Where(i => lcIds.Contains(i.LoadCaseID)).ToList();
                        // A link is taken if either of its ends belongs to one of this yacht's
                        // load cases, so a link that reaches another yacht's load case is still
                        // snapshotted.
                        List<LoadCaseLink> lcLinks = db.LoadCaseLink.Where(k => lcIds.Contains(k.HydroStabLoadCaseID) || lcIds.Contains(k.WeightLoadCaseID)).ToList();

                        DbSet<RevisionSet> revisionSet = db.Set<RevisionSet>();

                        // Zaten bu verinin en son snapshot'ıyla bire bir aynıysa revizyon AÇMA (0 dön).
                        if (skipIfUnchanged && MatchesLatestRevision(db, yachtId, weights, compartments, tankRels, loadCases, lcItems, lcLinks))
                        {
                            transaction.Rollback();
                            return 0;
                        }

                        // This is the maximum RevNumber for the yacht plus one. For example,
                        // existing 1, 2 and 5 give 6. With no revisions, Max yields null, which
                        // becomes 0 + 1 = 1.
                        int nextRev = (db.Set<RevisionSet>()
                            .Where(r => r.YachtID == yachtId)
                            .Select(r => (int?)r.RevNumber)
                            .Max() ?? 0) + 1;

                        // CreateDate uses local time.
                        RevisionSet rs = new RevisionSet
                        {
                            YachtID = yachtId,
                            RevNumber = nextRev,
                            CreateDate = DateTime.Now,
                            Note = note,
                            CreatedBy = createdBy,
                            IsAutoSnapshot = isAutoSnapshot
                        };

                        // Snapshots are added through the RevisionSet's navigation collections, so
                        // the single Add and SaveChanges below insert the set and all its children
                        // together.
                        foreach (WeightInfo w in weights)
                        {
                            // Weight fields are copied one to one. MatchesLatestRevision compares
                            // the same fields but ignores Status.
                            rs.WeightInfoSnapshot.Add(new WeightInfoSnapshot
                            {
                                SourceWeightInfoID = w.ID,
                                YachtID = w.YachtID,
                                Weight = w.Weight,
                                Location = w.Location,
                                LCG = w.LCG,
                                TCG = w.TCG,
                                VCG = w.VCG,
                                Category = w.Category,
                                Item = w.Item,
                                Brand = w.Brand,
                                LastEdit = w.LastEdit,
                                Area = w.Area,
                                Density = w.Density,
                                Margin = w.Margin,
                                OnboardRatio = w.OnboardRatio,
                                ActualWeight = w.ActualWeight,
                                // pushedPendingIds içindeki kalem ⇒ PushedByHydroStab, diğerleri Pending
                                Status = (pushedPendingIds != null && pushedPendingIds.Contains(w.ID)) ? SnapshotStatusPushedByHydroStab : SnapshotStatusPending
                            });
                        }

                        foreach (Compartment c in compartments)
                        {
                            rs.CompartmentSnapshot.Add(new CompartmentSnapshot
                            {
                                SourceCompartmentID = c.ID,
                                YachtID = c.YachtID,
                                Name = c.Name,
                                Type = c.Type,
                                IntactPermability = c.IntactPermability,
                                DamagedPermability = c.DamagedPermability,
                                SpecificGravity = c.SpecificGravity,
                                FluidType = c.FluidType,
                                Aft = c.Aft,
                                Fore = c.Fore,
                                Port = c.Port,
                                Starboard = c.Starboard,
                                Top = c.Top,
                                Bottom = c.Bottom,
                                Volume = c.Volume,
                                LCG = c.LCG,
                                TCG = c.TCG,
                                VCG = c.VCG
                            });
                        }

                        foreach (TankInfoRelation tr in tankRels)
                        {
                            // Only the id pair is kept; there are no other fields to copy.
                            rs.TankInfoRelationSnapshot.Add(new TankInfoRelationSnapshot
                            {
                                SourceWeightInfoID = tr.WeightInfoID,
                                SourceCompartmentID = tr.CompartmentID
                            });
                        }

                        foreach (LoadCase l in loadCases)
                        {
                            rs.LoadCaseSnapshot.Add(new LoadCaseSnapshot
                            {
                                SourceLoadCaseID = l.ID,
                                YachtID = l.YachtID,
                                Name = l.Name,
                                CreateDate = l.CreateDate,
                                Note = l.Note,
                                Source = l.Source,
                                TotalMassTonne = l.TotalMassTonne,
                                Longitudinal_Arm = l.Longitudinal_Arm,
                                Transversal_Arm = l.Transversal_Arm,
                                Vertical_Arm = l.Vertical_Arm
                            });
                        }

                        foreach (LoadCaseItem i in lcItems)
                        {
                            rs.LoadCaseItemSnapshot.Add(new LoadCaseItemSnapshot
                            {
                                SourceLoadCaseItemID = i.ID,
                                SourceLoadCaseID = i.LoadCaseID,
                                SourceCompartmentID = i.CompartmentID,
                                CustomItemName = i.CustomItemName,
                                Quantity = i.Quantity,
                                Percentage = i.Percentage,
                                UnitMassTonne = i.UnitMassTonne,
                                TotalMassTonne = i.TotalMassTonne,
                                LongitudinalArm = i.LongitudinalArm,
                                TransversalArm = i.TransversalArm,
                                VerticalArm = i.VerticalArm,
                                UnitVolume = i.UnitVolume,
                                TotalVolume = i.TotalVolume,
                                TotalFSMTonne = i.TotalFSMTonne,
                                FSMType = i.FSMType
                            });
                        }

                        foreach (LoadCaseLink k in lcLinks)
                        {
                            rs.LoadCaseLinkSnapshot.Add(new LoadCaseLinkSnapshot
                            {
                                SourceHydroStabLoadCaseID = k.HydroStabLoadCaseID,
                                SourceWeightLoadCaseID = k.WeightLoadCaseID
                            });
                        }

                        // Adding rs cascades to every child snapshot attached above.
                        revisionSet.Add(rs);
                        db.SaveChanges();
                        // Commit happens only after SaveChanges succeeds, and the new revision
                        // number is returned.
                        transaction.Commit();
                        return nextRev;
                    }
                    catch (DbEntityValidationException vex)
                    {
                        // Flattens every validation error into one message. For example, an error
                        // on the Item property of a WeightInfoSnapshot appends "
                        // [WeightInfoSnapshot.Item: <message>]". The original exception is kept as
                        // the inner exception.
                        transaction.Rollback();
                        StringBuilder detail = new StringBuilder("Revision validation failed:");
                        foreach (DbEntityValidationResult entry in vex.EntityValidationErrors)
                        {
                            foreach (DbValidationError err in entry.ValidationErrors)
                            {
                                detail.Append(" [" + entry.Entry.Entity.GetType().Name + "." + err.PropertyName + ": " + err.ErrorMessage + "]");
                            }
                        }
                        throw new Exception(detail.ToString(), vex);
                    }
                    catch (Exception ex)
                    {
                        // Other failures are rolled back and rethrown with the whole inner message
                        // chain joined by " -> ", as in "outer -> inner -> innermost".
                        transaction.Rollback();
                        StringBuilder detail = new StringBuilder(ex.Message);
                        for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException) detail.Append(" -> ").Append(inner.Message);
                        throw new Exception(detail.ToString(), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Yachtın en son (en yüksek RevNumber) revizyonu şu anki canlı verisiyle TAM OLARAK aynı mı?
        /// <c>true</c> ⇒ zaten bu veriyi temsil eden bir kayıt var demek; çağıranın (CreateWeightSnapshot
        /// skipIfUnchanged) yeni revizyon açmaması gerek. Hiç revizyon yoksa veya eksik/fazla/farklı herhangi
        /// bir alan bulursa <c>false</c> (yeni revizyon açılsın).
        /// </summary>
        private static bool MatchesLatestRevision(
            analyticsEntities db, int yachtId,
            List<WeightInfo> weights, List<Compartment> compartments, List<TankInfoRelation> tankRels,
            List<LoadCase> loadCases, List<LoadCaseItem> lcItems, List<LoadCaseLink> lcLinks)
        {
            // The latest revision is chosen by RevNumber here, whereas GetLastKnownItemsByOldIds
            // picks by RevisionSetID.
            RevisionSet last = db.Set<RevisionSet>()
                .Where(r => r.YachtID == yachtId)
                .OrderByDescending(r => r.RevNumber)
                .FirstOrDefault();
            // With no revision at all the result is false, so the first snapshot is always
            // created.
            if (last == null) return false;
            // The tables are checked one by one, and the first mismatch returns false without
            // loading the remaining snapshot tables.
            int setId = last.ID;

            // Location dahil tüm alanlar kıyaslanır.
            List<WeightInfoSnapshot> ws = db.Set<WeightInfoSnapshot>().Where(s => s.RevisionSetID == setId).ToList();
            // The live id is lined up against the snapshot's source id as the first field, so a
            // row that was deleted and re-added under a new id counts as a change.
            if (!SameRows(
                weights.Select(w => Sig(w.ID, w.YachtID, w.Weight, w.Location, w.LCG, w.TCG, w.VCG, w.Category, w.Item, w.Brand, w.LastEdit, w.Area, w.Density, w.Margin, w.OnboardRatio, w.ActualWeight)),
                ws.Select(s => Sig(s.SourceWeightInfoID, s.YachtID, s.Weight, s.Location, s.LCG, s.TCG, s.VCG, s.Category, s.Item, s.Brand, s.LastEdit, s.Area, s.Density, s.Margin, s.OnboardRatio, s.ActualWeight))))
                return false;

            List<CompartmentSnapshot> cs = db.Set<CompartmentSnapshot>().Where(s => s.RevisionSetID == setId).ToList();
            if (!SameRows(
                compartments.Select(c => Sig(c.ID, c.YachtID, c.Name, c.Type, c.IntactPermability, c.DamagedPermability, c.SpecificGravity, c.FluidType, c.Aft, c.Fore, c.Port, c.Starboard, c.Top, c.Bottom, c.Volume, c.LCG, c.TCG, c.VCG)),
                cs.Select(s => Sig(s.SourceCompartmentID, s.YachtID, s.Name, s.Type, s.IntactPermability, s.DamagedPermability, s.SpecificGravity, s.FluidType, s.Aft, s.Fore, s.Port, s.Starboard, s.Top, s.Bottom, s.Volume, s.LCG, s.TCG, s.VCG))))
                return false;

            // Only the weight–compartment id pairs are compared, matching what
            // CreateWeightSnapshot stores.
            List<TankInfoRelationSnapshot> ts = db.Set<TankInfoRelationSnapshot>().Where(s => s.RevisionSetID == setId).ToList();
            if (!SameRows(
                tankRels.Select(t => Sig(t.WeightInfoID, t.CompartmentID)),
                ts.Select(s => Sig(s.SourceWeightInfoID, s.SourceCompartmentID))))
                return false;

            // CreateDate takes part in the comparison, through Sig, as DateTime ticks.
            List<LoadCaseSnapshot> lcs = db.Set<LoadCaseSnapshot>().Where(s => s.RevisionSetID == setId).ToList();
            if (!SameRows(
                loadCases.Select(l => Sig(l.ID, l.YachtID, l.Name, l.CreateDate, l.Note, l.Source, l.TotalMassTonne, l.Longitudinal_Arm, l.Transversal_Arm, l.Vertical_Arm)),
                lcs.Select(s => Sig(s.SourceLoadCaseID, s.YachtID, s.Name, s.CreateDate, s.Note, s.Source, s.TotalMassTonne, s.Longitudinal_Arm, s.Transversal_Arm, s.Vertical_Arm))))
                return false;

            // Item rows are compared with both their load case and compartment references, so
            // moving an item changes its signature.
            List<LoadCaseItemSnapshot> lci = db.Set<LoadCaseItemSnapshot>().Where(s => s.RevisionSetID == setId).ToList();
            if (!SameRows(
                lcItems.Select(i => Sig(i.ID, i.LoadCaseID, i.CompartmentID, i.CustomItemName, i.Quantity, i.Percentage, i.UnitMassTonne, i.TotalMassTonne, i.LongitudinalArm, i.TransversalArm, i.VerticalArm, i.UnitVolume, i.TotalVolume, i.TotalFSMTonne, i.FSMType)),
                lci.Select(s => Sig(s.SourceLoadCaseItemID, s.SourceLoadCaseID, s.SourceCompartmentID, s.CustomItemName, s.Quantity, s.Percentage, s.UnitMassTonne, s.TotalMassTonne, s.LongitudinalArm, s.TransversalArm, s.VerticalArm, s.UnitVolume, s.TotalVolume, s.TotalFSMTonne, s.FSMType))))
                return false;

            List<LoadCaseLinkSnapshot> lk = db.Set<LoadCaseLinkSnapshot>().Where(s => s.RevisionSetID == setId).ToList();
            // The link table is the last check, so its result decides the answer once every other
            // table has matched.
            return SameRows(
                lcLinks.Select(k => Sig(k.HydroStabLoadCaseID, k.WeightLoadCaseID)),
                lk.Select(s => Sig(s.SourceHydroStabLoadCaseID, s.SourceWeightLoadCaseID)));
        }

        /// <summary>İki satır-imza kümesi aynı mı (sıra bağımsız, birebir).</summary>
        private static bool SameRows(IEnumerable<string> live, IEnumerable<string> snapshot)
        {
            // Both sides are sorted with ordinal comparison and then compared element by element,
            // so order doesn't matter but duplicate counts do. For example, {"a","a","b"} against
            // {"a","b","b"} is false, and lists of different lengths are always false.
            List<string> a = live.OrderBy(x => x, StringComparer.Ordinal).ToList();
            List<string> b = snapshot.OrderBy(x => x, StringComparer.Ordinal).ToList();
            return a.SequenceEqual(b, StringComparer.Ordinal);
        }

        /// <summary>Alanları kültürden bağımsız (Invariant) tek satırlık parmak iz dizgesine çevirir.</summary>
        private static string Sig(params object[] fields)
        {
            // Nullable values box to their underlying type or to null, so a nullable double with a
            // value still takes the double branch.
            StringBuilder sb = new StringBuilder();
            foreach (object f in fields)
            {
                // Null gets its own marker, which keeps a null field distinct from an empty
                // string.
                if (f == null) sb.Append('␀');
                else if (f is double d) sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                else if (f is DateTime dt) sb.Append(dt.Ticks);
                else sb.Append(Convert.ToString(f, CultureInfo.InvariantCulture));
                // A separator follows every field, so ("ab","c") and ("a","bc") give different
                // signatures. The "R" format on doubles keeps the round-trip digits, so even a
                // tiny change in a value counts as a difference.
                sb.Append('␟');
            }
            return sb.ToString();
        }
    }
}
