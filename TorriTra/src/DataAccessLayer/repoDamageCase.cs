/*
 * Keeps each yacht's damage cases as one text blob in the Serialized table, stored under a
 * per-yacht key and rewritten whole on every change. Each write method reads the current list
 * through GetByYachtId, changes it in memory and passes it to SaveList, which serializes it and
 * inserts or overwrites the record; DeleteAll instead removes the record. When the database is
 * disabled or the yacht is the sample yacht, reads return an empty list and writes return 0
 * without touching storage. Rows are split by RowSep and fields by FieldSep, so Clean strips both
 * from every free-text field before it is written.
 */
using TorriTra.Objects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TorriTra.DataAccessLayer
{
    public class repoDamageCase
    {

        /// <summary>
        /// Separates the fields within a row. Clean replaces it with a space in text fields, so a
        /// name or note cannot shift the positions of the fields after it.
        /// </summary>
        private const char FieldSep = (char)31;
        /// <summary>
        /// Separates flooded room IDs inside the third field of a row.
        /// </summary>
        private const char IdSep = ',';
        /// <summary>
        /// Ends each row. Deserialize drops empty entries when splitting, so the separator after
        /// the last row adds no extra case.
        /// </summary>
        private const char RowSep = '\n';

        /// <summary>
        /// Builds the Serialized record name. Invariant formatting keeps the key identical under
        /// any thread culture, so a yacht always finds its own record.
        /// </summary>
        private static string KeyFor(int yachtId)
        {
            return "NHS_DamageCases_" + yachtId.ToString(CultureInfo.InvariantCulture);
        }

        public static List<DamageCase> GetByYachtId(int yachtId)
        {
            if (csDbConfig.DatabaseDisabled)
            {
                return new List<DamageCase>();
            }

            if (csSampleProject.IsSampleYacht(yachtId))
            {
                return new List<DamageCase>();
            }

            using (analyticsEntities db = new analyticsEntities())
            {
                string key = KeyFor(yachtId);
                // No record means the yacht has no cases yet, and Deserialize turns the null data
                // into an empty list.
                Serialized rec = db.Serialized.FirstOrDefault(s => s.Name == key);
                return Deserialize(yachtId, rec != null ? rec.Data : null);
            }
        }

        public static int Insert(DamageCase dc)
        {
            if (dc == null)
            {
                return 0;
            }

            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            if (csSampleProject.IsSampleYacht(dc.YachtID))
            {
                return 0;
            }

            List<DamageCase> list = GetByYachtId(dc.YachtID);
            // IDs continue from the current maximum: existing IDs 1 and 4 give 5. Gaps are not
            // refilled, but deleting the highest case lets the next insert reuse its ID.
            dc.ID = list.Count == 0 ? 1 : list.Max(x => x.ID) + 1;
            // Always stamp from the clock - the caller may send a default/empty value.
            dc.LastEdit = DateTime.Now;
            if (string.IsNullOrWhiteSpace(dc.Name))
            {
                // The default name is chosen against the cases loaded above, before dc is added,
                // so it does not match any name already stored for this yacht.
                dc.Name = NextDefaultName(list);
            }
            list.Add(dc);
            SaveList(dc.YachtID, list);
            return dc.ID;
        }

        // Replace the whole catalogue for a yacht in one write. Cases missing from the
        // batch are removed, cases without an ID get a fresh one, and every case gets a
        // new LastEdit.
        public static int SaveAll(int yachtId, List<DamageCase> cases)
        {
            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            if (csSampleProject.IsSampleYacht(yachtId))
            {
                return 0;
            }

            if (cases == null)
            {
                return 0;
            }

            // Numbering continues after the largest ID in the batch itself, not in the stored
            // list. Math.Max keeps it at least 1 when every ID is zero or negative. Example: IDs
            // 3, 0 and -1 give nextId 4, so the 0 case becomes 4 and the -1 case becomes 5.
            int nextId = cases.Count == 0 ? 1 : Math.Max(1, cases.Max(c => c.ID) + 1);
            foreach (DamageCase dc in cases)
            {
                // Every case is moved onto the target yacht, whatever YachtID it arrived with.
                dc.YachtID = yachtId;
                if (dc.ID <= 0)
                {
                    dc.ID = nextId++;
                }
                dc.LastEdit = DateTime.Now;
            }

            SaveList(yachtId, cases);
            // Returns the number of cases written. An empty batch returns 0, yet the empty list
            // still replaces the stored one.
            return cases.Count;
        }

        // Persist the whole case (name / flooded rooms / notes), the same
        // read-modify-write the other repos use. Returns 0 when the case is unknown.
        public static int Update(DamageCase dc)
        {
            if (dc == null)
            {
                return 0;
            }

            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            if (csSampleProject.IsSampleYacht(dc.YachtID))
            {
                return 0;
            }

            List<DamageCase> list = GetByYachtId(dc.YachtID);
            int i = list.FindIndex(x => x.ID == dc.ID);
            if (i < 0)
            {
                return 0;
            }

            dc.LastEdit = DateTime.Now;
            // The stored case is replaced by dc as a whole, so LastRunAt, LastRunStamp and
            // LastRunAssumptions are written back with whatever values dc carries.
            list[i] = dc;
            SaveList(dc.YachtID, list);
            return 1;
        }

        public static int Delete(int id, int yachtId)
        {
            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            if (csSampleProject.IsSampleYacht(yachtId))
            {
                return 0;
            }

            List<DamageCase> list = GetByYachtId(yachtId);
            // RemoveAll counts the cases with this ID. When none match, nothing is written and 0
            // is returned.
            int removed = list.RemoveAll(x => x.ID == id);
            if (removed > 0)
            {
                SaveList(yachtId, list);
            }
            return removed;
        }

        // Delete every persisted case for a yacht.
        public static int DeleteAll(int yachtId)
        {
            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            if (csSampleProject.IsSampleYacht(yachtId))
            {
                return 0;
            }

            using (analyticsEntities db = new analyticsEntities())
            {
                string key = KeyFor(yachtId);
                Serialized rec = db.Serialized.FirstOrDefault(s => s.Name == key);
                if (rec == null)
                {
                    return 0;
                }
                // The record itself is removed rather than saved as an empty list, so a later
                // GetByYachtId finds no record and returns an empty list. Returns 1 when a record
                // existed and 0 otherwise.
                db.Serialized.Remove(rec);
                db.SaveChanges();
                return 1;
            }
        }

        // Remember the outcome of the last analysis run: the formatted stamp plus
        // the assumptions under it.
        public static int StampRun(int yachtId, int caseId, DateTime runAt, string stamp, string assumptions)
        {
            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            if (csSampleProject.IsSampleYacht(yachtId))
            {
                return 0;
            }

            List<DamageCase> list = GetByYachtId(yachtId);
            // Only the three run fields change. LastEdit keeps its stored value, and the rest of
            // the list is written back unchanged.
            DamageCase c = list.FirstOrDefault(x => x.ID == caseId);
            if (c == null)
            {
                return 0;
            }

            c.LastRunAt = runAt;
            c.LastRunStamp = stamp;
            c.LastRunAssumptions = assumptions;
            SaveList(yachtId, list);
            return 1;
        }

        public static List<string> CasesUsingRoom(int yachtId, int roomId)
        {
            // Reads through GetByYachtId, so a disabled database or the sample yacht gives an
            // empty list. The result holds the names, not the IDs, of the cases for which
            // Floods(roomId) is true.
            return GetByYachtId(yachtId)
                .Where(c => c.Floods(roomId))
                .Select(c => c.Name)
                .ToList();
        }

        public static int RemoveRoomFromAllCases(int yachtId, int roomId)
        {
            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            if (csSampleProject.IsSampleYacht(yachtId))
            {
                return 0;
            }

            List<DamageCase> list = GetByYachtId(yachtId);
            int changed = 0;
            foreach (DamageCase c in list)
            {
                if (c.FloodedRoomIds == null)
                {
                    continue;
                }
                // Counts the cases that lost the room, not the room entries removed, so a case
                // that listed the room twice still adds 1. The list is saved only when at least
                // one case changed.
                if (c.FloodedRoomIds.RemoveAll(x => x == roomId) > 0)
                {
                    changed++;
                }
            }
            if (changed > 0)
            {
                SaveList(yachtId, list);
            }
            return changed;
        }

        // First free "DCase n" among the existing names, compared case-insensitively.
        public static string NextDefaultName(List<DamageCase> existing)
        {
            // Names are trimmed and compared ignoring case, so " dcase 2" blocks "DCase 2". A null
            // list or a null name contributes no name.
            HashSet<string> taken = new HashSet<string>(
                (existing ?? new List<DamageCase>()).Select(c => (c.Name ?? string.Empty).Trim()),
                StringComparer.OrdinalIgnoreCase);
            // Tries "DCase 1" up to "DCase 999" and returns the first free one: with "DCase 1" and
            // "DCase 3" taken, it returns "DCase 2". If all are taken, plain "DCase" is returned.
            for (int i = 1; i < 1000; i++)
            {
                string candidate = "DCase " + i.ToString(CultureInfo.InvariantCulture);
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }
            return "DCase";
        }

        private static void SaveList(int yachtId, List<DamageCase> list)
        {
            byte[] data = Serialize(list);
            using (analyticsEntities db = new analyticsEntities())
            {
                string key = KeyFor(yachtId);
                // Upsert by key: the first save for a yacht adds the record, and later saves
                // overwrite its Data. Each call opens its own context, separate from the one
                // GetByYachtId used.
                Serialized rec = db.Serialized.FirstOrDefault(s => s.Name == key);
                if (rec == null)
                {
                    db.Serialized.Add(new Serialized { Name = key, Data = data });
                }
                else
                {
                    rec.Data = data;
                }
                db.SaveChanges();
            }
        }

        private static byte[] Serialize(List<DamageCase> list)
        {
            // After the notes come LastEditIso, LastRunAtIso, LastRunStamp and
            // LastRunAssumptions. Deserialize below still reads a row ending after the
            // notes, with these fields left null.
            StringBuilder sb = new StringBuilder();
            foreach (DamageCase c in list ?? new List<DamageCase>())
            {
                sb.Append(c.ID.ToString(CultureInfo.InvariantCulture)).Append(FieldSep);
                sb.Append(Clean(c.Name)).Append(FieldSep);
                // Room IDs are deduplicated and sorted before joining, so 5, 2, 5 is written as
                // "2,5". A null list writes an empty field.
                sb.Append(string.Join(IdSep.ToString(), (c.FloodedRoomIds ?? new List<int>()).Distinct().OrderBy(x => x).Select(x => x.ToString(CultureInfo.InvariantCulture)))).Append(FieldSep);
                sb.Append(Clean(c.Notes)).Append(FieldSep);
                // The "o" format keeps the DateTimeKind, and Deserialize restores it by parsing
                // with RoundtripKind.
                sb.Append(c.LastEdit.HasValue ? c.LastEdit.Value.ToString("o", CultureInfo.InvariantCulture) : string.Empty).Append(FieldSep);
                sb.Append(c.LastRunAt.HasValue ? c.LastRunAt.Value.ToString("o", CultureInfo.InvariantCulture) : string.Empty).Append(FieldSep);
                sb.Append(Clean(c.LastRunStamp)).Append(FieldSep);
                sb.Append(Clean(c.LastRunAssumptions));
                sb.Append(RowSep);
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private static List<DamageCase> Deserialize(int yachtId, byte[] data)
        {
            List<DamageCase> list = new List<DamageCase>();
            if (data == null || data.Length == 0)
            {
                return list;
            }

            string raw = Encoding.UTF8.GetString(data);
            string[] rows = raw.Split(new[] { RowSep }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string row in rows)
            {
                string[] f = row.Split(FieldSep);
                // A row with fewer than three fields or a non-integer ID is skipped silently
                // instead of failing the whole read.
                if (f.Length < 3)
                {
                    continue;
                }

                int id;
                if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                {
                    continue;
                }

                DamageCase dc = new DamageCase();
                dc.YachtID = yachtId;
                dc.ID = id;
                // Name is taken as stored, so a case saved without a name reads back as an empty
                // string. Empty Notes, stamp and assumption fields read back as null.
                dc.Name = f[1];
                dc.Notes = (f.Length > 3 && !string.IsNullOrEmpty(f[3])) ? f[3] : null;
                dc.FloodedRoomIds = new List<int>();
                if (f.Length > 4 && !string.IsNullOrEmpty(f[4]))
                {
                    DateTime lastEdit;
                    if (DateTime.TryParse(f[4], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lastEdit))
                    {
                        dc.LastEdit = lastEdit;
                    }
                }
                if (f.Length > 5 && !string.IsNullOrEmpty(f[5]))
                {
                    DateTime at;
                    if (DateTime.TryParse(f[5], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at))
                    {
                        dc.LastRunAt = at;
                    }
                }
                if (f.Length > 6 && !string.IsNullOrEmpty(f[6]))
                {
                    dc.LastRunStamp = f[6];
                }
                if (f.Length > 7 && !string.IsNullOrEmpty(f[7]))
                {
                    dc.LastRunAssumptions = f[7];
                }
                // An empty room field splits into one empty token that fails to parse.
                // FloodedRoomIds is then an empty list rather than null.
                foreach (string tok in (f[2] ?? string.Empty).Split(IdSep))
                {
                    int rid;
                    if (int.TryParse(tok, NumberStyles.Integer, CultureInfo.InvariantCulture, out rid))
                    {
                        dc.FloodedRoomIds.Add(rid);
                    }
                }
                list.Add(dc);
            }
            return list;
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            // Separators and carriage returns become spaces, so a multi-line note is saved on one
            // line and does not read back with its line breaks.
            return s.Replace(FieldSep, ' ').Replace(RowSep, ' ').Replace('\r', ' ');
        }

    }
}
