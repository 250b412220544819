/*
 * Keeps each yacht's downflooding points as one text blob in the Serialized table under a
 * per-yacht key, using the same read-modify-write approach as the damage case repository. Each
 * update method loads the list with GetByYachtId, finds the point by ID, changes only its own
 * group of fields plus LastEdit, and writes the whole list back through SaveList. Insert and
 * Delete change the list's membership the same way. A disabled database or the sample yacht makes
 * reads return an empty list and writes return 0. A row has seven base fields plus three ISO
 * fields, and Deserialize also accepts rows that have only the base seven.
 */
using TorriTra.Objects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TorriTra.DataAccessLayer
{

    // Stores downflooding points per yacht in the Serialized table: no schema migration needed.
    public class repoDownfloodingPoint
    {

        /// <summary>
        /// Separates the fields within a row. Clean turns it into a space in Name and Side, so text
        /// cannot shift the numeric fields that follow.
        /// </summary>
        private const char FieldSep = (char)31;
        /// <summary>
        /// Ends each row. Empty entries are dropped on read, so the separator after the last row
        /// adds no extra point.
        /// </summary>
        private const char RowSep = '\n';

        private static string KeyFor(int yachtId)
        {
            // Invariant formatting keeps the key identical under any thread culture.
            return "NHS_DownfloodingPoints_" + yachtId.ToString(CultureInfo.InvariantCulture);
        }

        // Kept for call-site compatibility; the Serialized table already exists, nothing to create.
        public static void EnsureTable()
        {
        }

        public static List<DownfloodingPoint> GetByYachtId(int yachtId)
        {
            if (csDbConfig.DatabaseDisabled)
            {
                return new List<DownfloodingPoint>();
            }

            if (csSampleProject.IsSampleYacht(yachtId))
            {
                return new List<DownfloodingPoint>();
            }

            using (analyticsEntities db = new analyticsEntities())
            {
                string key = KeyFor(yachtId);
                // No record yet means no points, because Deserialize returns an empty list for
                // null data.
                Serialized rec = db.Serialized.FirstOrDefault(s => s.Name == key);
                return Deserialize(yachtId, rec != null ? rec.Data : null);
            }
        }

        public static int Insert(DownfloodingPoint p)
        {
            if (p == null)
            {
                return 0;
            }

            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            // Lokal-only: the sample vessel can never persist.
            if (csSampleProject.IsSampleYacht(p.YachtID))
            {
                return 0;
            }

            List<DownfloodingPoint> list = GetByYachtId(p.YachtID);
            // The next ID is the current maximum plus one: IDs 2 and 7 give 8. It is set on p and
            // also returned.
            int nextId = list.Count == 0 ? 1 : list.Max(x => x.ID) + 1;
            p.ID = nextId;
            // Unlike the damage case Insert, this keeps a LastEdit the caller already set. Only a
            // missing LastEdit is stamped with the current time.
            p.LastEdit = p.LastEdit ?? DateTime.Now;
            list.Add(p);
            SaveList(p.YachtID, list);
            return nextId;
        }

        public static int UpdatePosition(int id, int yachtId, string name, double lcg, double tcg, double vcg)
        {
            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            // Lokal-only: the sample vessel can never persist.
            if (csSampleProject.IsSampleYacht(yachtId))
            {
                return 0;
            }

            List<DownfloodingPoint> list = GetByYachtId(yachtId);
            DownfloodingPoint existing = list.FirstOrDefault(x => x.ID == id);
            if (existing == null)
            {
                return 0;
            }

            // Name and the three coordinates are overwritten together, while angle, side and ISO
            // data keep their stored values. Returns 1 when saved and 0 when the ID is unknown.
            existing.Name = name;
            existing.LCG = lcg;
            existing.TCG = tcg;
            existing.VCG = vcg;
            existing.LastEdit = DateTime.Now;
            SaveList(yachtId, list);
            return 1;
        }

        // Update ONLY the ISO 12217-1 data of an existing point; the geometry
        // (Name/LCG/TCG/VCG) stays exactly as it is.
        public static int UpdateIsoData(int id, int yachtId, double openingAreaCm2, double recessVolumeM3, bool quickDraining)
        {
            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            // Lokal-only: the sample vessel can never persist.
            if (csSampleProject.IsSampleYacht(yachtId))
            {
                return 0;
            }

            List<DownfloodingPoint> list = GetByYachtId(yachtId);
            DownfloodingPoint existing = list.FirstOrDefault(x => x.ID == id);
            if (existing == null)
            {
                return 0;
            }

            existing.OpeningArea_cm2 = openingAreaCm2;
            existing.RecessVolume_m3 = recessVolumeM3;
            existing.QuickDrainingRecess = quickDraining;
            existing.LastEdit = DateTime.Now;
            SaveList(yachtId, list);
            return 1;
        }

        public static int UpdateAngle(int id, int yachtId, double? angleDeg, string side)
        {
            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            // Lokal-only: the sample vessel can never persist.
            if (csSampleProject.IsSampleYacht(yachtId))
            {
                return 0;
            }

            List<DownfloodingPoint> list = GetByYachtId(yachtId);
            DownfloodingPoint existing = list.FirstOrDefault(x => x.ID == id);
            if (existing == null)
            {
                return 0;
            }

            // A null angle is stored as an empty field and reads back as null. Side goes through
            // Clean on save, and an empty side reads back as null.
            existing.DownfloodingAngle = angleDeg;
            existing.Side = side;
            existing.LastEdit = DateTime.Now;
            SaveList(yachtId, list);
            return 1;
        }

        public static int Delete(int id, int yachtId)
        {
            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            // Lokal-only: the sample vessel can never persist.
            if (csSampleProject.IsSampleYacht(yachtId))
            {
                return 0;
            }

            List<DownfloodingPoint> list = GetByYachtId(yachtId);
            // Returns the number of points removed. The list is written only when a point matched.
            int removed = list.RemoveAll(x => x.ID == id);
            if (removed > 0)
            {
                SaveList(yachtId, list);
            }
            return removed;
        }

        public static int DeleteAll(int yachtId)
        {
            if (csDbConfig.DatabaseDisabled)
            {
                return 0;
            }

            // Lokal-only: the sample vessel can never persist.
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
                // The record itself is removed, so later reads find nothing and return an empty
                // list. Returns 1 if a record existed and 0 otherwise.
                db.Serialized.Remove(rec);
                db.SaveChanges();
                return 1;
            }
        }

        private static void SaveList(int yachtId, List<DownfloodingPoint> list)
        {
            byte[] data = Serialize(list);
            using (analyticsEntities db = new analyticsEntities())
            {
                string key = KeyFor(yachtId);
                // The first save for a yacht adds the record, and later saves overwrite its Data.
                // Each call uses its own context.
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

        private static byte[] Serialize(List<DownfloodingPoint> list)
        {
            // The ISO fields (2 doubles + 1 bool) follow the angle/side fields. Deserialize
            // still reads rows that end after the side field, leaving them at 0 / 0 / false.
            StringBuilder sb = new StringBuilder();
            foreach (DownfloodingPoint p in list)
            {
                sb.Append(p.ID.ToString(CultureInfo.InvariantCulture)).Append(FieldSep);
                sb.Append(Clean(p.Name)).Append(FieldSep);
                // "R" writes a string that parses back to the same double, so coordinates survive
                // a save and load without rounding drift. Invariant culture keeps the decimal
                // separator a dot on any machine.
                sb.Append(p.LCG.ToString("R", CultureInfo.InvariantCulture)).Append(FieldSep);
                sb.Append(p.TCG.ToString("R", CultureInfo.InvariantCulture)).Append(FieldSep);
                sb.Append(p.VCG.ToString("R", CultureInfo.InvariantCulture)).Append(FieldSep);
                sb.Append(p.DownfloodingAngle.HasValue ? p.DownfloodingAngle.Value.ToString("R", CultureInfo.InvariantCulture) : string.Empty).Append(FieldSep);
                sb.Append(Clean(p.Side)).Append(FieldSep);
                sb.Append(p.OpeningArea_cm2.ToString("R", CultureInfo.InvariantCulture)).Append(FieldSep);
                sb.Append(p.RecessVolume_m3.ToString("R", CultureInfo.InvariantCulture)).Append(FieldSep);
                // The flag is stored as "1" or "0". On read, any value other than "1" gives false.
                sb.Append(p.QuickDrainingRecess ? "1" : "0");
                sb.Append(RowSep);
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private static List<DownfloodingPoint> Deserialize(int yachtId, byte[] data)
        {
            List<DownfloodingPoint> list = new List<DownfloodingPoint>();
            if (data == null || data.Length == 0)
            {
                return list;
            }

            string raw = Encoding.UTF8.GetString(data);
            string[] rows = raw.Split(new[] { RowSep }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string row in rows)
            {
                string[] f = row.Split(FieldSep);
                // A row with fewer than the seven base fields, or with a non-integer ID, is
                // skipped instead of failing the whole load.
                if (f.Length < 7)
                {
                    continue;
                }

                int id;
                if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                {
                    continue;
                }

                DownfloodingPoint p = new DownfloodingPoint();
                p.YachtID = yachtId;
                p.ID = id;
                p.Name = f[1];
                // A coordinate that fails to parse becomes 0.0 through ParseD, and the point is
                // still kept.
                p.LCG = ParseD(f[2]);
                p.TCG = ParseD(f[3]);
                p.VCG = ParseD(f[4]);
                double ang;
                // The angle stays null when the field is empty or cannot be parsed, so a missing
                // angle is never read as 0 degrees.
                if (!string.IsNullOrEmpty(f[5]) && double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out ang))
                {
                    p.DownfloodingAngle = ang;
                }
                p.Side = string.IsNullOrEmpty(f[6]) ? null : f[6];

                // ISO 12217-1 fields. A shorter row predates them:
                // leave the model defaults (0 / 0 / false) untouched.
                if (f.Length >= 10)
                {
                    // Rows with eight or nine fields also fail this test, so their partial ISO
                    // values are ignored and the model defaults are kept.
                    p.OpeningArea_cm2 = ParseD(f[7]);
                    p.RecessVolume_m3 = ParseD(f[8]);
                    p.QuickDrainingRecess = f[9] == "1";
                }

                list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Returns 0.0 for null, empty or unparseable text. Parsing uses Float style and invariant
        /// culture, which matches the "R" output of Serialize.
        /// </summary>
        private static double ParseD(string s)
        {
            double d;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0.0;
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            // Carriage returns are replaced too, so no stray line-break characters are left
            // behind. Null or empty input becomes an empty field.
            return s.Replace(FieldSep, ' ').Replace(RowSep, ' ').Replace('\r', ' ');
        }
    }
}
