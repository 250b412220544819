/*
 * Turns the flooded rooms of a damage case into a versioned text fingerprint and compares two such
 * fingerprints room by room. For writes one entry per distinct room id, with entries joined by ';'
 * and fields by ','. Names and room types are URI-escaped, so separators inside them cannot split
 * a field. Numbers use the invariant round-trip format, so Changes can compare fields as plain
 * text. Changes parses the old and new stamps back into entries keyed by id and reports added,
 * removed and edited rooms. DescribeRooms builds readable lines straight from the rooms and does
 * not use a stamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using TorriTra;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Fingerprint of the flooded rooms of a damage case, as stored in
    /// <see cref="DamageCase.LastRunStamp"/> when the case is calculated. Each flooded room keeps
    /// its own entry (id, name, type, damaged permeability used, box limits, hash of its custom
    /// geometry), so a later comparison can name the rooms changed, added or removed. The name is
    /// carried for messages only; renaming a room does not make a result out of date.
    /// </summary>
    internal static class DamageCaseStamp
    {
        /// <summary>
        /// The first part of every stamp. Parse rejects any other tag, and Changes then reports the
        /// stored fingerprint as unreadable.
        /// </summary>
        private const string Version = "DCS1";
        private const char EntrySep = ';';
        private const char FieldSep = ',';
        /// <summary>
        /// A room that no longer exists is written as "id,,missing": three fields with an empty
        /// name.
        /// </summary>
        private const string Missing = "missing";

        /// <summary>
        /// Same order as Entry.Limits and as the Aft, Fore, Port, Starboard, Bottom, Top values
        /// that For writes.
        /// </summary>
        private static readonly string[] LimitNames = { "aft", "fore", "port", "stbd", "bottom", "top" };

        /// <summary>One room as the stamp records it.</summary>
        private sealed class Entry
        {
            public int Id;
            public string Name;
            public bool IsMissing;
            public string Type;
            public string Permeability;
            /// <summary>
            /// The six limits are kept as the stored text and compared as strings, not as numbers.
            /// </summary>
            public string[] Limits = new string[6];
            public string Geometry;
        }

        public static string For(DamageCase dc, List<Compartment> rooms)
        {
            // A null or intact case gives an empty id list, so its stamp is the version tag alone.
            return For(dc == null || dc.IsIntact ? new List<int>() : dc.FloodedRoomIds, rooms);
        }

        public static string For(List<int> floodedRoomIds, List<Compartment> rooms)
        {
            List<string> parts = new List<string> { Version };
            // Ids are made distinct and sorted, so the same rooms listed in any order or repeated
            // give the same stamp; for example {5, 2, 5} writes entries for 2 and then 5.
            foreach (int id in (floodedRoomIds ?? new List<int>()).Distinct().OrderBy(i => i))
            {
                Compartment room = Find(rooms, id);
                if (room == null)
                {
                    parts.Add(id.ToString(CultureInfo.InvariantCulture) + FieldSep + FieldSep + Missing);
                    continue;
                }
                // Eleven fields: id, name, type, damaged permeability in percent, six limits and
                // the geometry hash. Parse accepts exactly this count.
                List<string> f = new List<string>
                {
                    id.ToString(CultureInfo.InvariantCulture),
                    Uri.EscapeDataString(room.Name ?? string.Empty),
                    Uri.EscapeDataString(csRoomTypes.Display(room)),
                    Num(csRoomTypes.DamagedPermeabilityFraction(room) * 100.0),
                    Num(room.Aft), Num(room.Fore), Num(room.Port), Num(room.Starboard), Num(room.Bottom), Num(room.Top),
                    GeometryHash(room.TankGeometry)
                };
                parts.Add(string.Join(FieldSep.ToString(), f));
            }
            return string.Join(EntrySep.ToString(), parts);
        }

        /// <summary>
        /// One line per flooded room: name, kind, box in metres (or custom geometry) and the
        /// damaged permeability used.
        /// </summary>
        public static List<string> DescribeRooms(List<int> floodedRoomIds, List<Compartment> rooms)
        {
            List<string> lines = new List<string>();
            // Unlike For, the ids are not sorted, so the lines keep the order of the flooded list.
            foreach (int id in (floodedRoomIds ?? new List<int>()).Distinct())
            {
                Compartment r = Find(rooms, id);
                if (r == null)
                {
                    lines.Add("Room #" + id.ToString(CultureInfo.InvariantCulture) + ": no longer exists");
                    continue;
                }
                // Rooms with custom geometry show no box; the box limits, stored in mm, are
                // printed in metres by M.
                string shape = csRoomTypes.HasCustomGeometry(r)
                    ? "custom geometry"
                    : "x " + M(r.Aft) + " to " + M(r.Fore) + " m, y " + M(r.Port) + " to " + M(r.Starboard)
                      + " m, z " + M(r.Bottom) + " to " + M(r.Top) + " m";
                lines.Add((r.Name ?? ("Room #" + r.ID)) + " (" + csRoomTypes.Display(r) + "): " + shape
                          + ", damaged permeability "
                          + (csRoomTypes.DamagedPermeabilityFraction(r) * 100.0).ToString("0.#", CultureInfo.InvariantCulture) + " %");
            }
            return lines;
        }

        /// <summary>
        /// The rooms whose definition differs between two stamps, one readable line each. Empty
        /// when there is no old stamp (never calculated) or nothing changed.
        /// </summary>
        public static List<string> Changes(string oldStamp, string newStamp, List<Compartment> rooms)
        {
            List<string> changes = new List<string>();
            // Returns before parsing, so a case that was never calculated reports no changes.
            if (string.IsNullOrEmpty(oldStamp)) return changes;

            Dictionary<int, Entry> before = Parse(oldStamp);
            // An unreadable new stamp counts as empty, so every old room is then reported as no
            // longer flooded.
            Dictionary<int, Entry> after = Parse(newStamp) ?? new Dictionary<int, Entry>();
            if (before == null)
            {
                changes.Add("the stored fingerprint cannot be read; the rooms may have changed");
                return changes;
            }

            // Covers the ids of both stamps in ascending order, so ids present in only one stamp
            // are seen too.
            foreach (int id in before.Keys.Union(after.Keys).OrderBy(i => i))
            {
                Entry o, n;
                before.TryGetValue(id, out o);
                after.TryGetValue(id, out n);
                string name = NameOf(id, rooms, o, n);

                if (o == null) { changes.Add(name + ": now flooded in this case"); continue; }
                if (n == null) { changes.Add(name + ": no longer flooded in this case"); continue; }
                // A room missing in both stamps has nothing new to report.
                if (o.IsMissing && n.IsMissing) continue;
                if (n.IsMissing) { changes.Add(name + ": removed"); continue; }
                if (o.IsMissing) { changes.Add(name + ": added"); continue; }

                // The name is not compared, so renaming a room alone adds no line.
                List<string> what = new List<string>();
                if (o.Type != n.Type) what.Add("type " + o.Type + " -> " + n.Type);
                if (o.Permeability != n.Permeability)
                    what.Add("damaged permeability " + Pct(o.Permeability) + " -> " + Pct(n.Permeability) + " %");
                List<string> limits = new List<string>();
                for (int i = 0; i < LimitNames.Length; i++)
                {
                    // The limits are compared as text; Mm reformats them for the message, for
                    // example "1234.56" becomes "1234.6".
                    if (o.Limits[i] != n.Limits[i])
                        limits.Add(LimitNames[i] + " " + Mm(o.Limits[i]) + " -> " + Mm(n.Limits[i]) + " mm");
                }
                if (limits.Count > 0) what.Add("limits changed (" + string.Join(", ", limits) + ")");
                if (o.Geometry != n.Geometry) what.Add("custom geometry changed");
                if (what.Count > 0) changes.Add(name + ": " + string.Join(", ", what));
            }
            return changes;
        }

        // ------------------------------------------------------------------

        private static Compartment Find(List<Compartment> rooms, int id)
        {
            return rooms == null ? null : rooms.FirstOrDefault(r => r != null && r.ID == id);
        }

        /// <summary>
        /// Prefers the room's current name, then the name in the new stamp, then the old one, and
        /// last "Room #id".
        /// </summary>
        private static string NameOf(int id, List<Compartment> rooms, Entry o, Entry n)
        {
            Compartment r = Find(rooms, id);
            if (r != null && !string.IsNullOrWhiteSpace(r.Name)) return r.Name;
            if (n != null && !string.IsNullOrWhiteSpace(n.Name)) return n.Name;
            if (o != null && !string.IsNullOrWhiteSpace(o.Name)) return o.Name;
            return "Room #" + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Entries by room id; null when the text is not a stamp of this format.</summary>
        private static Dictionary<int, Entry> Parse(string stamp)
        {
            if (string.IsNullOrEmpty(stamp)) return null;
            string[] parts = stamp.Split(EntrySep);
            // Split always returns at least one part, so the version check is safe even on text
            // without separators.
            if (parts[0] != Version) return null;
            Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
            for (int p = 1; p < parts.Length; p++)
            {
                string[] f = parts[p].Split(FieldSep);
                int id;
                // Any malformed entry rejects the whole stamp rather than being skipped.
                if (f.Length < 3 || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return null;
                Entry e = new Entry { Id = id, Name = Uri.UnescapeDataString(f[1]) };
                // Only an entry of exactly three fields whose third field is the marker counts as
                // missing.
                if (f.Length == 3 && f[2] == Missing)
                {
                    e.IsMissing = true;
                }
                else
                {
                    if (f.Length != 11) return null;
                    e.Type = Uri.UnescapeDataString(f[2]);
                    e.Permeability = f[3];
                    // Fields 4 to 9 are the six limits, in LimitNames order; field 10 is the
                    // geometry hash.
                    Array.Copy(f, 4, e.Limits, 0, 6);
                    e.Geometry = f[10];
                }
                entries[id] = e;
            }
            return entries;
        }

        private static string Num(double v)
        {
            // The round-trip format keeps every digit, so only equal doubles give equal text and
            // any change of a limit or permeability shows.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Model millimetres to metres, for example 12500 gives "12.5".
        /// </summary>
        private static string M(double mm)
        {
            return (mm / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string Mm(string stored)
        {
            double v;
            // Text that does not parse is shown as stored.
            return double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                ? v.ToString("0.#", CultureInfo.InvariantCulture) : stored;
        }

        private static string Pct(string stored)
        {
            double v;
            return double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                ? v.ToString("0.#", CultureInfo.InvariantCulture) : stored;
        }

        /// <summary>First 8 bytes of the SHA-1 of the custom geometry, as hex; empty for none.</summary>
        private static string GeometryHash(byte[] blob)
        {
            // A room without custom geometry gets an empty hash, so two such rooms compare equal
            // on this field.
            if (blob == null || blob.Length == 0) return string.Empty;
            using (SHA1 sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(blob);
                // Takes the first 8 bytes of the hash as 16 hex digits, with BitConverter's
                // hyphens removed.
                return BitConverter.ToString(h, 0, 8).Replace("-", string.Empty);
            }
        }
    }
}
