using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.DocObjects;

namespace BrareLin.Logic.Weight
{
    /// <summary>
    /// One weighted item: a name, what it is measured by and its unit weight.
    /// Areal / volume ("per m²" / "per m³"), or lineal ("per metre").
    /// </summary>
    public class WeightEntry
    {
        public string     Name;
        public WeightType Type;
        /// <summary>Unit weight in kg per m², m³ or m (per <see cref="Type"/>).</summary>
        public double     UnitWeight;
        /// <summary>Id of a material from the material library, or null.</summary>
        public string     MaterialId;

        public WeightEntry()
        {
        }

        public WeightEntry(string name, WeightType type, double unitWeight, string materialId = null)
        {
            Name       = name;
            Type       = type;
            UnitWeight = unitWeight;
            MaterialId = materialId;
        }

        public string UnitLabel
        {
            get { return WeightData.UnitLabel(Type); }
        }
    }

    /// <summary>
    /// Reads and writes weight definitions as user strings on Rhino objects.
    /// </summary>
    public static class WeightData
    {
        // Stored as user strings on the object.
        // KeyName/KeyType/KeyUnitWeight mirror the FIRST entry.
        public const string KeyName       = "NSH_Name";
        public const string KeyType       = "NSH_Type";
        public const string KeyUnitWeight = "NSH_UnitWeight";
        /// <summary>The material part of the assignment, as resolved by <see cref="ResolveProfile"/>.</summary>
        public const string KeyMaterial   = "Material";
        /// <summary>The profile section part number of the assignment, as resolved by
        /// <see cref="ResolveProfile"/>; null when the assignment is not a section profile.</summary>
        public const string KeyProfile    = "Profile";
        // Optional combined definition: ";"-separated "name|type|unitWeight" triples.
        public const string KeyEntries     = "NSH_Entries";
        public const string KeyEntryMaterials = "NSH_EntryMats";

        // Material library cache so repeated lookups don't hit the disk.
        static System.Collections.Generic.List<MaterialDef> _library;

        public static string UnitLabel(WeightType t)
        {
            switch (t)
            {
                case WeightType.Area:   return "kg/m2";
                case WeightType.Volume: return "kg/m3";
                default:                return "kg/m";   // Length
            }
        }

        /// <summary>Assigns a single weight definition to an object (replaces any prior one).</summary>
        public static void Assign(RhinoObject obj, string name, WeightType type, double unitWeight, string materialId = null)
        {
            AssignMany(obj, new List<WeightEntry> { new WeightEntry(name, type, unitWeight, materialId) });
        }

        /// <summary>
        /// Assigns one or more weight entries to an object (replaces any prior ones).
        /// The first entry also drives the single NSH_Name/NSH_Type/NSH_UnitWeight
        /// fields for easy export/report use.
        /// </summary>
        public static void AssignMany(RhinoObject obj, IList<WeightEntry> entries)
        {
            if (obj == null) return;
            if (entries == null || entries.Count == 0) { Clear(obj); return; }

            // All entries are combined into one string so a single SetUserString
            // covers the whole lot.
            string combined = string.Join(";", entries.Select(e =>
                string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2:R}",
                    (e.Name ?? "").Replace("|", "/").Replace(";", ","),
                    e.Type, e.UnitWeight)));
            obj.Attributes.SetUserString(KeyEntries, combined);

            // Per-entry library materials, aligned with NSH_Entries (";"-joined, blank
            // where an entry has no material; removed when no entry has one).
            List<string> entryMats = entries.Select(e => (e.MaterialId ?? "").Replace(";", "").Trim()).ToList();
            // Passing null removes the key, so objects without any library material carry no empty
            // NSH_EntryMats string.
            obj.Attributes.SetUserString(KeyEntryMaterials,
                entryMats.Any(id => id.Length > 0) ? string.Join(";", entryMats) : null);

            var first = entries[0];
            obj.Attributes.SetUserString(KeyName, first.Name);
            obj.Attributes.SetUserString(KeyType, first.Type.ToString());
            obj.Attributes.SetUserString(KeyUnitWeight,
                first.UnitWeight.ToString("R", CultureInfo.InvariantCulture)); // round-trip double

            // Resolve and persist the profile section part number + material part number
            // before the colour pass below.
            string resolvedProfile, resolvedMaterial;
            // Resolution runs on the in-memory entries; the results are written even when null,
            // which removes a stale Profile or Material left from an earlier assignment.
            ResolveProfile(entries, out resolvedProfile, out resolvedMaterial);
            obj.Attributes.SetUserString(KeyMaterial, resolvedMaterial);
            obj.Attributes.SetUserString(KeyProfile, resolvedProfile);

            // Attribute changes are committed before the colour pass so that pass sees the new
            // tags.
            obj.CommitChanges();
            if (ColorSettings.Enabled) ColorSettings.Apply(obj);
        }

        /// <summary>
        /// Splits an assigned name into its profile section part number and material
        /// part number. Profile names are "&lt;section part number&gt;-&lt;material part number&gt;".
        /// Returns profile=null when the name does not carry a section designation.
        /// Only real profile designation shapes (T/FB&lt;w&gt;x&lt;t&gt;, PL&lt;t&gt;) are accepted
        /// rather than a blind prefix cut, so hyphenated free-text names are never misread
        /// as profiles.
        /// </summary>
        public static void SplitProfileName(string name, out string profile, out string material)
        {
            profile = null;
            material = name;
            if (string.IsNullOrEmpty(name)) return;
            int dash = name.IndexOf('-');
            // A dash at index 0 or as the last character leaves an empty head or tail, so the name
            // is kept whole as the material.
            if (dash <= 0 || dash >= name.Length - 1) return;
            string head = name.Substring(0, dash);
            // Accepts e.g. "PL12", "FB100x10" or "T200x10+100x12" as the head; "Steel-Grade" fails
            // the pattern and stays a plain material name.
            if (Regex.IsMatch(head, @"^(PL\d+(\.\d+)?|(T|FB)\d+(\.\d+)?x\d+(\.\d+)?(\+\d+(\.\d+)?x\d+(\.\d+)?)?)$"))
            {
                profile = head;
                material = name.Substring(dash + 1);
            }
        }

        /// <summary>
        /// Profile pair of an assignment: the first entry whose own name carries a profile
        /// section designation, else the first assigned material whose library name carries one.
        /// Returns profile=null when nothing in the assignment is a section profile.
        /// </summary>
        public static void ResolveProfile(IList<WeightEntry> entries, out string profile, out string material)
        {
            profile = null;
            // Default material is the first entry's name, so a non-profile assignment still
            // reports something as its material.
            material = entries != null && entries.Count > 0 ? entries[0].Name : null;
            if (entries == null || entries.Count == 0) return;
            foreach (WeightEntry e in entries)
            {
                string pr, ma;
                SplitProfileName(e != null ? e.Name : null, out pr, out ma);
                if (pr != null)
                {
                    profile = pr;
                    material = ma;
                    return;
                }
            }
            // Skips loading the material library from disk when no entry references a library
            // material.
            if (!entries.Any(e => !string.IsNullOrEmpty(e != null ? e.MaterialId : null))) return;
            List<MaterialDef> lib = Library();
            foreach (WeightEntry e in entries)
            {
                // Entries are searched in order, so the first entry whose material name parses as
                // a profile wins.
                MaterialDef m = MaterialStore.FindById(lib, e != null ? e.MaterialId : null);
                if (m == null) continue;
                string pr, ma;
                SplitProfileName(m.Name, out pr, out ma);
                if (pr != null)
                {
                    profile = pr;
                    material = ma;
                    return;
                }
            }
        }

        /// <summary>
        /// Profile section part number of an object: the stored Profile key, else resolved
        /// from its weight entries. Returns null when the object carries none.
        /// </summary>
        public static string ReadProfile(RhinoObject obj)
        {
            if (obj == null) return null;
            string stored = obj.Attributes.GetUserString(KeyProfile);
            // The stored key is trusted first; resolution from entries only covers objects tagged
            // before the Profile key was written.
            if (!string.IsNullOrEmpty(stored)) return stored;
            List<WeightEntry> entries;
            if (!TryReadMany(obj, out entries) || entries.Count == 0) return null;
            string profile, material;
            ResolveProfile(entries, out profile, out material);
            return profile;
        }

        static List<MaterialDef> Library()
        {
            // Loaded once and kept; callers must use InvalidateLibraryCache after the library
            // changes on disk.
            return _library ?? (_library = MaterialStore.Load());
        }

        /// <summary>Drops the cached library so the next lookup re-reads it from disk.</summary>
        public static void InvalidateLibraryCache()
        {
            _library = null;
        }

        /// <summary>Removes all weight data from an object.</summary>
        public static void Clear(RhinoObject obj)
        {
            // Restore the pristine colour BEFORE the tags vanish.
            ColorSettings.Restore(obj);
            obj.Attributes.SetUserString(KeyEntries, null);
            obj.Attributes.SetUserString(KeyEntryMaterials, null);
            obj.Attributes.SetUserString(KeyName, null);
            obj.Attributes.SetUserString(KeyType, null);
            obj.Attributes.SetUserString(KeyUnitWeight, null);
            obj.Attributes.SetUserString(KeyMaterial, null);
            obj.Attributes.SetUserString(KeyProfile, null);
            obj.CommitChanges();
        }

        /// <summary>
        /// Wipes every NSH_*/NHS_* user-data key (except NHS_LoadedHull) plus the
        /// Material/Profile keys off the object. Returns the number of keys removed,
        /// for diagnostics.
        /// </summary>
        public static int ClearAll(RhinoObject obj)
        {
            if (obj == null) return 0;
            // Restore the pristine colour BEFORE the tags vanish (see Clear()).
            ColorSettings.Restore(obj);
            var keys = new List<string>();
            // Keys are gathered first and removed in a second loop so the collection is not
            // changed while it is enumerated.
            var all = obj.Attributes.GetUserStrings();
            if (all != null)
                foreach (string k in all.AllKeys)
                    if (!string.IsNullOrEmpty(k) &&
                        k != "NHS_LoadedHull" &&
                        (k.StartsWith("NSH_", System.StringComparison.OrdinalIgnoreCase) ||
                            k.StartsWith("NHS_", System.StringComparison.OrdinalIgnoreCase) ||
                            k == KeyMaterial || k == KeyProfile))
                        keys.Add(k);   // "Material"/"Profile" keys included
            foreach (string k in keys)
                obj.Attributes.SetUserString(k, null);
            obj.CommitChanges();
            return keys.Count;
        }

        /// <summary>Reads the FIRST entry only (name + type/unit weight) from an object. Returns false if untagged.</summary>
        public static bool TryRead(RhinoObject obj, out string name, out WeightType type, out double unitWeight)
        {
            name       = null;
            type       = WeightType.Area;
            unitWeight = 0;

            // Only the first-entry fields are read; a missing type or weight string means
            // untagged.
            string typeStr   = obj.Attributes.GetUserString(KeyType);
            string weightStr = obj.Attributes.GetUserString(KeyUnitWeight);
            if (string.IsNullOrEmpty(typeStr) || string.IsNullOrEmpty(weightStr)) return false;

            if      (typeStr == "Area")   type = WeightType.Area;
            else if (typeStr == "Volume") type = WeightType.Volume;
            else if (typeStr == "Length") type = WeightType.Length;
            else return false;

            if (!double.TryParse(weightStr, NumberStyles.Float, CultureInfo.InvariantCulture, out unitWeight)) return false;
            // A missing name is not an error; the entry is reported as "(unnamed)".
            name = obj.Attributes.GetUserString(KeyName) ?? "(unnamed)";
            return true;
        }

        /// <summary>
        /// Reads ALL entries from an object. Prefers the combined NSH_Entries string;
        /// falls back to the single first-entry fields.
        /// Returns false if the object carries no weight data at all.
        /// </summary>
        public static bool TryReadMany(RhinoObject obj, out List<WeightEntry> entries)
        {
            entries = new List<WeightEntry>();

            string combined = obj.Attributes.GetUserString(KeyEntries);
            if (!string.IsNullOrEmpty(combined))
            {
                // Library material ids, aligned with the NSH_Entries order (may be absent).
                string mats = obj.Attributes.GetUserString(KeyEntryMaterials);
                string[] matParts = string.IsNullOrEmpty(mats) ? null : mats.Split(';');
                int matIdx = -1;
                foreach (string part in combined.Split(';'))
                {
                    // The index advances for every part, including skipped malformed ones, so
                    // material ids stay aligned with the stored order.
                    matIdx++;
                    string[] f = part.Split('|');
                    // Malformed or unknown-type parts are skipped rather than failing the whole
                    // read.
                    if (f.Length != 3) continue;
                    WeightType t;
                    if      (f[1] == "Area")   t = WeightType.Area;
                    else if (f[1] == "Volume") t = WeightType.Volume;
                    else if (f[1] == "Length") t = WeightType.Length;
                    else continue;
                    double w;
                    if (double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out w))
                    {
                        string nm = string.IsNullOrEmpty(f[0]) ? "(unnamed)" : f[0].Trim();
                        // A shorter materials list leaves the remaining entries without a
                        // material.
                        string mat = matParts != null && matIdx < matParts.Length ? matParts[matIdx].Trim() : null;
                        entries.Add(new WeightEntry(nm, t, w, string.IsNullOrEmpty(mat) ? null : mat));
                    }
                }
                // If every combined part was unreadable, the single first-entry fields are tried
                // instead.
                if (entries.Count > 0) return true;
            }

            string name; WeightType type; double unitWeight;
            if (TryRead(obj, out name, out type, out unitWeight))
            {
                entries.Add(new WeightEntry(name, type, unitWeight));
                return true;
            }
            return false;
        }
    }
}
