/*
 * Static plug-in settings shared across the app: an installed-version stamp, the selected hull
 * ids, the last project id and per-project material lists. The first three are persisted as small
 * text files in the user's local application data folder. Every file read or write swallows
 * exceptions: reads fall back to a default (the constant version, -1 or an empty set) and writes
 * are silently skipped. The class also holds in-memory state such as the current project id, the
 * empty-click watcher and the geometry cache used by the object explorer.
 */
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using BrareLin.Logic.Handlers;

namespace BrareLin
{
    class csAppConfig
    {
        internal const string InstalledVersion = "26.04.10.1433";
        internal const string PluginKey = "BrareLin";

        static string InstalledVersionFile =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   PluginKey,
                                   "installedversion.txt");

        internal static string GetInstalledVersion()
        {
            try
            {
                string path = InstalledVersionFile;
                if (System.IO.File.Exists(path))
                {
                    string v = System.IO.File.ReadAllText(path).Trim();
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
            }
            catch { }
            // Used when the file is missing, blank or unreadable; a non-blank file value always
            // takes precedence over the constant.
            return InstalledVersion;
        }

        internal static void SetInstalledVersion(string version)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(version)) return;
                string path = InstalledVersionFile;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, version.Trim());
            }
            catch { }
        }

        static List<Guid> _hullIds = new List<Guid>();
        internal static List<Guid> HullIds
        {
            get => _hullIds;
            // A null assignment becomes an empty list, so readers never see null.
            set => _hullIds = value ?? new List<Guid>();
        }

        // Back-compat single-id accessor for legacy callers (first selected
        // hull), otherwise use HullIds + HullSignature.
        internal static Guid HullId
        {
            // Returns only the first of several selected hulls.
            get => _hullIds.Count > 0 ? _hullIds[0] : Guid.Empty;
            set
            {
                // Clearing works on the existing list object, while setting a real id replaces the
                // list with a new one-element list.
                if (value == Guid.Empty) _hullIds.Clear();
                else _hullIds = new List<Guid> { value };
            }
        }

        /// <summary>
        /// Comma-joined GUIDs in list order; an empty string when no hull is selected.
        /// </summary>
        internal static string HullSignature => string.Join(",", _hullIds);

        static string LastYachtIdFile =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   PluginKey, "lastproject.txt");

        internal static int GetLastYachtId()
        {
            try
            {
                if (System.IO.File.Exists(LastYachtIdFile) &&
                    int.TryParse(System.IO.File.ReadAllText(LastYachtIdFile).Trim(), out int id))
                    return id;
            }
            catch { }
            // -1 means no file, unparsable content or a read error.
            return -1;
        }

        internal static void SetLastYachtId(int id)
        {
            try
            {
                // Non-positive ids are ignored, so the stored id is never replaced by -1 or 0.
                if (id <= 0) return;
                string file = LastYachtIdFile;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                System.IO.File.WriteAllText(file, id.ToString());
            }
            catch { }
        }

        // ----- project ↔ material link -----
        static string ProjectMaterialsFile =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   PluginKey, "project-materials.txt");

        /// <summary>
        /// The file holds one line per project in the form "id=mat1,mat2". Materials are returned
        /// in a case-insensitive set, and an empty set is returned for ids of 0 or below.
        /// </summary>
        internal static HashSet<string> GetProjectMaterialIds(int id)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (id <= 0) return set;
            try
            {
                string file = ProjectMaterialsFile;
                if (!System.IO.File.Exists(file)) return set;
                // The '=' in the prefix keeps project 1 from matching a line for project 12, since
                // "1=" is not a prefix of "12=".
                string prefix = id + "=";
                foreach (string l in System.IO.File.ReadAllLines(file))
                {
                    if (l == null || !l.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    foreach (string m in l.Substring(prefix.Length).Split(','))
                    {
                        string t = m.Trim();
                        if (t.Length > 0) set.Add(t);
                    }
                    // Only the first line for the id is read; any later duplicates are ignored.
                    break;
                }
            }
            catch { }
            return set;
        }

        internal static void SetProjectMaterialIds(int id, IEnumerable<string> materialIds)
        {
            if (id <= 0) return;
            try
            {
                string file = ProjectMaterialsFile;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                var lines = System.IO.File.Exists(file)
                    ? System.IO.File.ReadAllLines(file).ToList()
                    : new List<string>();
                string prefix = id + "=";
                // Every existing line for this project is removed before the new one is added,
                // which also removes duplicates left in the file.
                lines.RemoveAll(l => l != null && l.StartsWith(prefix, StringComparison.Ordinal));
                // Commas and '=' are stripped from each id because they are the file's separators;
                // for example " A,1 " becomes "A1". Case-insensitive duplicates keep their first
                // spelling.
                var ids = (materialIds ?? Enumerable.Empty<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.Trim().Replace(",", "").Replace("=", ""))
                    .Where(s => s.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // An empty or null material list leaves no line, which removes the project's entry
                // entirely.
                if (ids.Count > 0) lines.Add(prefix + string.Join(",", ids));
                System.IO.File.WriteAllLines(file, lines);
            }
            catch { }
        }

        internal static int yachtId = -1;
        internal static bool cBoxWeight = false;
        internal static string projectName = string.Empty;

        /// <summary>
        /// Created once with DisableConduit as its clear action; it stays inactive until the
        /// plug-in's EventHandlers sets Enabled.
        /// </summary>
        internal static EmptyClickWatcher watcher = new EmptyClickWatcher(csCompartmentConduitHandler.DisableConduit);

        //Object Explorer control Object, Geometry
        internal static Dictionary<int, List<Tuple<Rhino.Geometry.GeometryBase, Rhino.DocObjects.ObjectAttributes>>> dictgeom = new Dictionary<int, List<Tuple<Rhino.Geometry.GeometryBase, Rhino.DocObjects.ObjectAttributes>>>();

        //Hydrostatic-Hidrodynamic Hull selection control
        internal static bool hullSelected = false;
    }
}
