using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AnalyticsLicense;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// One entry of the fluid type list: a name and its density [kg/m3].
    /// </summary>
    public class FluidDef
    {
        public string Name { get; set; }
        public double Density { get; set; }   // [kg/m3]

        public FluidDef() { }
        public FluidDef(string name, double density)
        {
            Name = name;
            Density = density;
        }

        public FluidDef Clone()
        {
            return new FluidDef(Name, Density);
        }
    }

    /// <summary>
    /// Persistent, user-editable list of known fluid types and their densities.
    /// Stored as a small text file in the per-user local application data folder;
    /// when the file does not exist yet, the built-in defaults are used until the
    /// user saves a list for the first time.
    /// </summary>
    public static class FluidTypeStore
    {
        /// <summary>
        /// Built-in list; never handed out directly, DefaultList returns clones so callers cannot
        /// alter these shared entries.
        /// </summary>
        static readonly FluidDef[] Defaults = new[]
        {
            new FluidDef("Diesel Oil",             840.0),
            new FluidDef("Fuel Oil",               850.0),
            new FluidDef("Gasoline",               740.0),
            new FluidDef("Lube Oil",               900.0),
            new FluidDef("Hydraulic Oil",          870.0),
            new FluidDef("Fresh Water",           1000.0),
            new FluidDef("Seawater",              1025.0),
            new FluidDef("Ballast Water",         1025.0),
            new FluidDef("Grey Water",            1000.0),
            new FluidDef("Black Water",           1000.0),
        };

        static string StoreFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrareLin");
            }
        }

        static string StorePath
        {
            get { return Path.Combine(StoreFolder, "fluid-types.txt"); }
        }

        /// <summary>The built-in default fluid list (independent copies).</summary>
        public static List<FluidDef> DefaultList()
        {
            // Each call yields fresh objects, so editing the returned list leaves Defaults
            // untouched.
            return Defaults.Select(f => f.Clone()).ToList();
        }

        /// <summary>
        /// Loads the stored fluid type list. Returns the built-in defaults when
        /// no store exists, it cannot be read or it holds no valid entries.
        /// </summary>
        public static List<FluidDef> Load()
        {
            try
            {
                if (File.Exists(StorePath))
                {
                    // A file that parses to zero entries counts as no store, so an emptied or
                    // unreadable file falls back to the defaults.
                    List<FluidDef> list = Parse(File.ReadAllText(StorePath));
                    if (list.Count > 0)
                        return list;
                }
            }
            catch (Exception ex)
            {
                csLogger.log("Fluid type list could not be read: " + ex.Message);
            }
            return DefaultList();
        }

        /// <summary>
        /// Saves the fluid type list to the per-user store (normalized). Returns true
        /// on success, false when the file could not be written.
        /// </summary>
        public static bool Save(IEnumerable<FluidDef> fluids)
        {
            try
            {
                Directory.CreateDirectory(StoreFolder);
                // Normalizing before writing keeps the file free of blank names and duplicates, so
                // Load reads back the same set.
                File.WriteAllText(StorePath, Serialize(Normalize(fluids)));
                return true;
            }
            catch (Exception ex)
            {
                csLogger.log("Fluid type list could not be written: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the density [kg/m3] configured for the named fluid type (case
        /// -insensitive), or null when the name is unknown / not in the list.
        /// </summary>
        public static double? FindDensity(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;
            string n = name.Trim();
            // Reads the file on every call, so edits saved elsewhere are seen at once; a missing
            // name returns null rather than a default density.
            foreach (FluidDef d in Load())
            {
                // Matches with the same trim and case-insensitive rule as Normalize, so "  diesel
                // oil" finds "Diesel Oil".
                if (string.Equals((d.Name ?? "").Trim(), n, StringComparison.CurrentCultureIgnoreCase))
                    return d.Density;
            }
            return null;
        }

        /// <summary>Trims names, drops empties/duplicates (by name, case-insensitive) and sorts.</summary>
        public static List<FluidDef> Normalize(IEnumerable<FluidDef> fluids)
        {
            var list = new List<FluidDef>();
            if (fluids == null) return list;
            var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (FluidDef f in fluids)
            {
                if (f == null) continue;
                string name = (f.Name ?? "").Trim();
                if (name.Length == 0) continue;
                // First occurrence wins: for "Water" and "WATER" only the first name and its
                // density are kept.
                if (!seen.Add(name)) continue;
                list.Add(new FluidDef(name, f.Density));
            }
            // Sorted by name in the current culture, so the saved order is alphabetical whatever
            // the input order was.
            return list.OrderBy(f => f.Name, StringComparer.CurrentCulture).ToList();
        }

        static string Clean(string s)
        {
            // '|' and ';' are the field and record separators, so they are swapped out of names to
            // keep Parse from splitting a name apart.
            return (s ?? "").Replace('|', '/').Replace(';', ',').Trim();
        }

        static string Serialize(IEnumerable<FluidDef> fluids)
        {
            return string.Join(";", fluids.Select(f =>
                Clean(f.Name) + "|" + f.Density.ToString("R", CultureInfo.InvariantCulture)));
        }

        static List<FluidDef> Parse(string raw)
        {
            var list = new List<FluidDef>();
            if (string.IsNullOrWhiteSpace(raw))
                return list;
            foreach (string part in raw.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                string[] f = part.Split('|');
                // Malformed records are skipped one by one instead of failing the whole file;
                // extra '|' fields beyond the second are ignored.
                if (f.Length < 2) continue;
                string name = f[0].Trim();
                double dens;
                if (name.Length == 0) continue;
                // Parsed with the invariant culture to match Serialize; a density that does not
                // parse drops only that entry.
                if (!double.TryParse(f[1].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out dens))
                    continue;
                list.Add(new FluidDef(name, dens));
            }
            return list;
        }
    }
}
