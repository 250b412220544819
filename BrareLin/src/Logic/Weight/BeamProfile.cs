using System.Collections.Generic;
using System.Linq;

namespace BrareLin.Logic.Weight
{
    /// <summary>Structural section for the beam catalog. Flat bar when the flange
    /// dimensions are zero (Bf=0, Tf=0); T (tee) otherwise. Steel mass per metre is
    /// the plain web + flange area times the material unit weight (kg/m³).</summary>
    public class BeamProfile
    {
        /// <summary>
        /// Dimensions are in mm, because KgPerM converts mm² to m² with 1e-6.
        /// </summary>
        public double WebH = 100, WebTw = 8;
        // Flange plate (Bf x Tf). 0 => no flange => flat bar.
        public double FlangeBf, FlangeTf;
        public string Material = "AH36 Steel";

        /// <summary>True when the profile has a real flange plate (rectangular part).
        /// False => it is a plain flat bar (just the vertical rectangle).</summary>
        public bool HasFlange { get { return FlangeBf > 0 && FlangeTf > 0; } }

        /// <summary>
        /// Follows HasFlange, so a profile with only one flange dimension nonzero is labelled
        /// "flatbar".
        /// </summary>
        public string TypeLabel { get { return HasFlange ? "tee" : "flatbar"; } }

        /// <summary>Descriptive/unique name from the dimensions + material, e.g.
        /// "T100x8+100x8-AH36 Steel" or "FB60x6-AH36 Steel".</summary>
        public string Name
        {
            get
            {
                // Name is the identity used to match length presets in SyncPresets and
                // EnsurePresets. Changing this format orphans existing presets.
                string s = HasFlange
                    ? "T" + N(WebH) + "x" + N(WebTw) + "+" + N(FlangeBf) + "x" + N(FlangeTf)
                    : "FB" + N(WebH) + "x" + N(WebTw);
                if (!string.IsNullOrEmpty(Material)) s += "-" + Material;
                return s;
            }
        }

        /// <summary>
        /// "0.#" keeps at most one decimal, so 8.25 and 8.3 both print "8.3". Such profiles can
        /// share a Name.
        /// </summary>
        private static string N(double v) { return v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>Steel mass per metre (kg/m). density = material unit weight kg/m³.</summary>
        public double KgPerM(double density)
        {
            // Area in mm². For the tee 100x8+100x8 this is 800 + 800 = 1600 mm². A flange with
            // only one nonzero dimension is ignored.
            double aSqMm = WebH * WebTw + (HasFlange ? FlangeBf * FlangeTf : 0);
            // 1600 mm² × 1e-6 × 7850 kg/m³ = 12.56 kg/m.
            return aSqMm * 1e-6 * density;
        }
    }

    public static class BeamProfileStore
    {
        // App-local data files; the plugin settings keys are the fallback store.
        private const string KeyProfiles = "BeamProfiles2";
        private const string KeyPresetNames = "BeamPresetNames";

        private static string ProfilesFile
        {
            get
            {
                return System.IO.Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.LocalApplicationData),
                    "BrareLin", "beam-profiles.txt");
            }
        }

        private static string PresetNamesFile
        {
            get
            {
                return System.IO.Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.LocalApplicationData),
                    "BrareLin", "beam-preset-names.txt");
            }
        }

        /// <summary>Named beam presets: rectangular flat bars plus a few
        /// T sections. Names follow the type-size convention, size = web height x web
        /// thickness, with the flange appended for tees (e.g. T100x8+100x8, FB60x6).</summary>
        public static List<BeamProfile> Defaults()
        {
            return new List<BeamProfile>
            {
                new BeamProfile { WebH = 100, WebTw = 8,  FlangeBf = 100, FlangeTf = 8, Material = "AH36 Steel" }, // T100x8+100x8
                new BeamProfile { WebH = 60,  WebTw = 6,  FlangeBf = 0,   FlangeTf = 0, Material = "AH36 Steel" }, // FB60x6
                new BeamProfile { WebH = 150, WebTw = 10, FlangeBf = 50,  FlangeTf = 5, Material = "AH36 Steel" }, // T150x10+50x5
                new BeamProfile { WebH = 80,  WebTw = 8,  FlangeBf = 0,   FlangeTf = 0, Material = "AH36 Steel" }, // FB80x8
            };
        }

        /// <summary>Looks up a beam's assigned material among the Volume presets and
        /// returns its unit weight; falls back to the AH36 steel density of
        /// 7850 kg/m³ if the material is not found, so a hull with no steel preset
        /// still computes.</summary>
        public static double DensityOf(BeamProfile p, List<MaterialDef> presets)
        {
            MaterialDef d = MaterialStore.FindByNameType(presets, p.Material, WeightType.Volume);
            // Falls back to 7850 when the material has no Volume preset.
            return d != null ? d.UnitWeight : 7850.0; // AH36 steel fallback (kg/m³)
        }

        /// <summary>
        /// Source order is file, then plugin settings, then built-in defaults. Never returns an
        /// empty list.
        /// </summary>
        public static List<BeamProfile> Load()
        {
            try
            {
                if (System.IO.File.Exists(ProfilesFile))
                {
                    // Non-empty gate: a corrupt or blanked file falls through to
                    // the settings store and the defaults, never an empty
                    // catalog.
                    var fileList = Parse(System.IO.File.ReadAllText(ProfilesFile));
                    if (fileList.Count > 0) return fileList;
                }
            }
            catch { }
            var plugin = BrareLinPlugin.Instance;
            string raw;
            if (plugin != null && plugin.Settings.TryGetString(KeyProfiles, out raw)
                && !string.IsNullOrEmpty(raw))
            {
                var list = Parse(raw);
                // Writes the recovered list back, which recreates the file for the next load.
                if (list.Count > 0) { Save(list); return list; }
            }
            return Defaults();
        }

        private static List<BeamProfile> Parse(string raw)
        {
            var list = new List<BeamProfile>();
            if (string.IsNullOrEmpty(raw)) return list;
            foreach (var s in raw.Split(';'))
            {
                var f = s.Split('|');
                // Records without exactly five fields are dropped. Save replaces '|' and ';' in
                // material names so that a record cannot split into extra fields.
                if (f.Length == 5)
                {
                    double[] n = new double[4];
                    bool ok = true;
                    for (int i = 0; i < 4; i++)
                        ok &= double.TryParse(f[i], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out n[i]);
                    // One bad number drops the whole record, not just that field.
                    if (ok) list.Add(new BeamProfile { WebH = n[0], WebTw = n[1], FlangeBf = n[2], FlangeTf = n[3], Material = f[4] });
                }
            }
            return list;
        }

        public static void Save(IEnumerable<BeamProfile> profiles)
        {
            string raw = string.Join(";", profiles.Select(p =>
                string.Join("|", p.WebH.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                                  p.WebTw.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                                  p.FlangeBf.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                                  p.FlangeTf.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                                  (p.Material ?? "").Replace("|", "/").Replace(";", ","))));
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ProfilesFile));
                System.IO.File.WriteAllText(ProfilesFile, raw);
            }
            catch { }
            // Also write the plugin settings store, which Load falls back to.
            var plugin = BrareLinPlugin.Instance;
            if (plugin != null) plugin.Settings.SetString(KeyProfiles, raw);
        }

        /// <summary>Mirror the beam presets into the shared material library as length
        /// presets (unit weight = steel mass per metre for that shape, using the assigned
        /// material's density). Runs only when a profile name is missing from the
        /// length presets, so a curated catalog is left alone.</summary>
        public static void EnsurePresets()
        {
            try
            {
                var profiles = Load();
                if (profiles.Count == 0) return;
                var materials = MaterialStore.Load();
                var have = new System.Collections.Generic.HashSet<string>(
                    materials.Where(m => m.Type == WeightType.Length)
                             .Select(m => (m.Name ?? "").Trim()),
                    System.StringComparer.OrdinalIgnoreCase);
                // Case-insensitive and trimmed, matching how names are compared when syncing.
                if (profiles.All(p => have.Contains((p.Name ?? "").Trim()))) return;
                SyncPresets(profiles);
            }
            catch { }
        }

        /// <summary>Replaces the Length presets mirrored from beam profiles with one
        /// per current profile (stable ids kept so selections survive), dropping any
        /// the user deleted. Renames match positionally against the last sync, which is
        /// what keeps a renamed preset selected (its id travels with it).</summary>
        public static void SyncPresets(List<BeamProfile> profiles)
        {
            var materials = MaterialStore.Load();
            var prevNames = LoadPresetNames();
            var oldIdByName = new System.Collections.Generic.Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var m in materials)
                if (m.Type == WeightType.Length && !string.IsNullOrEmpty(m.Id)
                    && !oldIdByName.ContainsKey(m.Name ?? ""))
                    oldIdByName[m.Name ?? ""] = m.Id;
            // Removes the presets created by the last sync. Their ids were captured above, so a
            // re-created preset can reuse them.
            materials.RemoveAll(m => m.Type == WeightType.Length && prevNames.Contains(m.Name));
            // Position i maps to the previous name i only when the counts are equal. After an add
            // or remove, ids travel by name alone.
            bool positional = prevNames.Count == profiles.Count;
            var keepNames = new System.Collections.Generic.List<string>();
            var usedIds = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.OrdinalIgnoreCase);
            var created = new System.Collections.Generic.List<MaterialDef>();
            for (int i = 0; i < profiles.Count; i++)
            {
                var p = profiles[i];
                double w = System.Math.Round(p.KgPerM(DensityOf(p, materials)), 4);
                // Also replaces any user-made length preset with the same name, so duplicates
                // never accumulate.
                materials.RemoveAll(m => m.Type == WeightType.Length &&
                    string.Equals(m.Name, p.Name, System.StringComparison.OrdinalIgnoreCase));
                string oldId;
                if (!oldIdByName.TryGetValue(p.Name ?? "", out oldId) && positional)
                    oldIdByName.TryGetValue(prevNames[i] ?? "", out oldId);
                // An id already claimed by an earlier profile is cleared, so two presets never
                // share one id.
                if (!string.IsNullOrEmpty(oldId) && !usedIds.Add(oldId)) oldId = null;
                var created_i = new MaterialDef
                {
                    Name = p.Name, Type = WeightType.Length, UnitWeight = w, Id = oldId
                };
                materials.Add(created_i);
                created.Add(created_i);
                // Duplicate profile names are recorded once. A duplicate's preset replaces the
                // earlier one through the RemoveAll above.
                if (!keepNames.Contains(p.Name)) keepNames.Add(p.Name);
            }
            var res = MaterialStore.Save(materials, false);
            // Names are saved even when the material save failed, so the next sync treats them as
            // its own.
            SavePresetNames(keepNames);
            // Only add the new presets to the project selection when they
            // actually persisted.
            if (res != null && res.Failed) return;
            MaterialStore.AddToProjectSelection(created.Select(m => m.EffectiveId));
        }

        private static System.Collections.Generic.List<string> LoadPresetNames()
        {
            var names = new System.Collections.Generic.List<string>();
            try
            {
                if (System.IO.File.Exists(PresetNamesFile))
                {
                    string raw = System.IO.File.ReadAllText(PresetNamesFile);
                    if (!string.IsNullOrEmpty(raw))
                    {
                        // An entry that was saved as an empty string reads back as one empty name.
                        names.AddRange(raw.Split(';'));
                        return names;
                    }
                }
            }
            catch { }
            var plugin = BrareLinPlugin.Instance;
            string rawS;
            if (plugin != null && plugin.Settings.TryGetString(KeyPresetNames, out rawS)
                && !string.IsNullOrEmpty(rawS))
                names.AddRange(rawS.Split(';'));
            return names;
        }

        private static void SavePresetNames(System.Collections.Generic.List<string> names)
        {
            string raw = string.Join(";", names);
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PresetNamesFile));
                System.IO.File.WriteAllText(PresetNamesFile, raw);
            }
            catch { }
            var plugin = BrareLinPlugin.Instance;
            if (plugin != null) plugin.Settings.SetString(KeyPresetNames, raw);
        }
    }
}
