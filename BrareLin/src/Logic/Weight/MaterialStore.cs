using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;

namespace BrareLin.Logic.Weight
{
    /// <summary>
    /// Backing store for the custom-material library.
    ///
    /// The company database is the store: repoWeightMaterial reads and writes both the weight materials
    /// (Area/Length groups) and the base materials (the Volume group, linked from a weight row through
    /// WeightMaterial.BaseMaterialID).
    ///
    /// The repositories report a failed read through LastReadError; such a read is treated here as
    /// "nothing loaded" and never as the built-in defaults, so the library is not saved over.
    ///
    /// Identity: each row's ID. Names are not unique, so a name is never used to overwrite a row.
    /// Old material-ids.txt files stored ids per name+type; such an id is applied only once per file.
    /// </summary>
    public static class MaterialStore
    {
        private const string SettingsKey = "Materials";

        // Short-lived cache of the last database read, per company. Save and the import drop it.
        private static List<MaterialDef> _cache;
        private static DateTime _cacheAt = DateTime.MinValue;
        private static int _cacheCompanyId = -1;
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The library's change stamp as read by the last AcknowledgeStamp call. Empty until then.
        /// </summary>
        public static string AcknowledgedStamp;

        private static string StoreFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrareLin");
        private static string MaterialsFile => Path.Combine(StoreFolder, "materials.txt");

        // Old plugin files stored material ids per name+type in material-ids.txt.
        private static string MaterialIdsFile => Path.Combine(StoreFolder, "material-ids.txt");

        // Set once the one-off move into the database has succeeded this session.
        private static bool _localImportDone;

        public static bool UseDatabase
        {
            // Both a non-disabled database and a positive company id are needed; companyId 0 or
            // less means offline.
            get { return !TorriTra.csDbConfig.DatabaseDisabled && TorriTra.csDbConfig.companyId > 0; }
        }

        /// <summary>Drops the in-memory cache - the next Load re-reads the database.</summary>
        public static void InvalidateCache()
        {
            _cache = null;
            _cacheAt = DateTime.MinValue;
            _cacheCompanyId = -1;
        }

        /// <summary>
        /// Records the library's change stamp. Skipped when the database is not the active store, and a
        /// failed read leaves any previous reading in place.
        /// </summary>
        public static void AcknowledgeStamp()
        {
            if (!UseDatabase)
            {
                return;
            }
            try
            {
                // A fetch that throws leaves the earlier stamp; the first failure leaves it empty.
                AcknowledgedStamp = TorriTra.DataAccessLayer.repoWeightMaterial.GetStamp();
            }
            catch
            {
                // The old stamp stays in place.
            }
        }

        public static List<MaterialDef> Defaults()
        {
            return new List<MaterialDef>
            {
                new MaterialDef{ Name = "AH36 Steel", Type = WeightType.Volume, UnitWeight = 7850 },
                new MaterialDef{ Name = "DH36 Steel", Type = WeightType.Volume, UnitWeight = 7850 },
                new MaterialDef{ Name = "Steel St42", Type = WeightType.Volume, UnitWeight = 7850 },
                new MaterialDef{ Name = "Stainless Steel", Type = WeightType.Volume, UnitWeight = 7980 },
                new MaterialDef{ Name = "ALU-5083-H111", Type = WeightType.Volume, UnitWeight = 2660 },
                new MaterialDef{ Name = "ALU-5083-H32", Type = WeightType.Volume, UnitWeight = 2660 },
                new MaterialDef{ Name = "ALU-6082", Type = WeightType.Volume, UnitWeight = 2700 },
                new MaterialDef{ Name = "Aluminium 5083", Type = WeightType.Volume, UnitWeight = 2660 },
                new MaterialDef{ Name = "Chipboard", Type = WeightType.Volume, UnitWeight = 650 },
                new MaterialDef{ Name = "Delrin", Type = WeightType.Volume, UnitWeight = 1410 },
                new MaterialDef{ Name = "HDPE", Type = WeightType.Volume, UnitWeight = 950 },
                new MaterialDef{ Name = "Plywood", Type = WeightType.Volume, UnitWeight = 600 },
                new MaterialDef{ Name = "Paint", Type = WeightType.Area, UnitWeight = 14.2 },
                new MaterialDef{ Name = "Steel plate 4mm", Type = WeightType.Area, UnitWeight = 31.4 },
                new MaterialDef{ Name = "Glass 10mm", Type = WeightType.Area, UnitWeight = 25 },
                new MaterialDef{ Name = "Plywood 12mm", Type = WeightType.Area, UnitWeight = 7.2 },
                new MaterialDef{ Name = "Pipe 48.3x3.2", Type = WeightType.Length, UnitWeight = 3.56 },
                new MaterialDef{ Name = "Chain 10mm", Type = WeightType.Length, UnitWeight = 2.2 },
                new MaterialDef{ Name = "Cable", Type = WeightType.Length, UnitWeight = 0.5 },
            };
        }

        public static List<MaterialDef> Load()
        {
            // Without a database the built-in defaults are shown.
            if (!UseDatabase)
            {
                Diag("database not in use (DatabaseDisabled=" + TorriTra.csDbConfig.DatabaseDisabled
                    + ", companyId=" + TorriTra.csDbConfig.companyId + ") - showing the built-in defaults");
                return Defaults();
            }

            try
            {
                // The cache counts only for the company it was read for and only for CacheTtl (5
                // s); switching company forces a fresh read.
                if (_cache != null && _cacheCompanyId == TorriTra.csDbConfig.companyId
                    && DateTime.UtcNow - _cacheAt < CacheTtl)
                {
                    // Callers get clones so editing a returned entry cannot change the cached copy
                    // that the next Load within the TTL returns.
                    return _cache.Select(m => m.Clone()).ToList();
                }

                int company = TorriTra.csDbConfig.companyId;
                var rows = TorriTra.DataAccessLayer.repoWeightMaterial.GetByCompany(company);
                // LastReadError is read straight after GetByCompany, before the base read can
                // overwrite it, so a weight-read failure is not masked by a later successful base
                // read.
                string weightError = TorriTra.DataAccessLayer.repoWeightMaterial.LastReadError;

                // The bases are read only when the weight read succeeded.
                var bases = string.IsNullOrEmpty(weightError)
                    ? TorriTra.DataAccessLayer.repoWeightMaterial.GetBaseByCompany(company, false)
                    : new List<TorriTra.DataAccessLayer.WeightBaseMaterialRow>();

                // A weight-read error wins; otherwise LastReadError now reflects the base read.
                // Either failure makes the whole load fail.
                string readError = !string.IsNullOrEmpty(weightError)
                    ? weightError
                    : TorriTra.DataAccessLayer.repoWeightMaterial.LastReadError;

                // A failed read must not turn into the built-in defaults - they would then be saved over
                // the library.
                if (!string.IsNullOrEmpty(readError))
                {
                    Diag("database read FAILED - " + readError);
                    // An empty list, not Defaults(): a caller that saves what it loaded would
                    // otherwise replace the library with the built-in entries.
                    return new List<MaterialDef>();
                }

                // Bases that took over a former volume weight keep that weight's id as MovedFromId.
                var moved = TorriTra.DataAccessLayer.repoWeightMaterial.GetMovedVolumeIds(company);

                // A weight row's BaseMaterialID is shown as its base's name.
                var baseNameById = bases.ToDictionary(b => b.ID, b => (b.Name ?? "").Trim());

                // A weight row whose type is neither Area nor Length is dropped, and counted.
                var fromRows = rows.Select(r => FromRow(r, baseNameById)).Where(m => m != null).ToList();

                // Weight rows come first and bases after, so the Volume group follows the
                // Area/Length entries in the returned order.
                var list = fromRows.Concat(bases.Select(b => FromBaseRow(b, moved))).ToList();

                Diag("company " + company + ": " + fromRows.Count + " preset(s), " + bases.Count + " base material(s)"
                    + (fromRows.Count < rows.Count ? "; rejected (unknown Type) " + (rows.Count - fromRows.Count) : ""));

                // The cache keeps the uncloned list; only clones leave this method.
                _cache = list;
                _cacheAt = DateTime.UtcNow;
                _cacheCompanyId = TorriTra.csDbConfig.companyId;
                return list.Select(m => m.Clone()).ToList();
            }
            catch (Exception ex)
            {
                // An exception is handled like a reported read error: an empty list, never the
                // defaults.
                Diag("database read FAILED - " + ex.Message);
                return new List<MaterialDef>();
            }
        }

        /// <summary>
        /// One library-load message to both the plugin log and the Rhino command line.
        /// </summary>
        private static void Diag(string message)
        {
            string line = "HydroStab materials: " + message;
            try
            {
                // Each sink is wrapped separately, so a failing log still lets the command-line
                // write happen.
                BrareLin.Logic.Handlers.csLogger.log(line);
            }
            catch
            {
                // Diagnostics must never be able to break the load they are describing.
            }
            try
            {
                RhinoApp.WriteLine(line);
            }
            catch
            {
                // Nor the reverse.
            }
        }

        /// <summary>
        /// What the current project wants from the library - its chosen subset when it has one,
        /// otherwise everything.
        /// </summary>
        public static List<MaterialDef> LoadForProject()
        {
            return LoadForProject(csAppConfig.yachtId);
        }

        /// <summary>
        /// The project's chosen subset for a given yacht, falling back to everything when the project has
        /// no selection or the selection matches nothing.
        /// </summary>
        public static List<MaterialDef> LoadForProject(int yachtId)
        {
            var all = Load();
            // yachtId 0 or less means no project, and an empty library (including a failed read)
            // has nothing to filter.
            if (yachtId <= 0 || all.Count == 0)
            {
                return all;
            }

            // A recalled id may be any id a material is or was known by - see MatchesAnyId.
            var wanted = csAppConfig.GetProjectMaterialIds(yachtId);
            if (wanted.Count == 0)
            {
                return all;
            }

            var chosen = all.Where(m => MatchesAnyId(m, wanted)).ToList();
            // A selection that matches nothing, e.g. after every chosen material was deleted,
            // falls back to the whole library instead of an empty list.
            return chosen.Count > 0 ? chosen : all;
        }

        /// <summary>
        /// Library materials of one kind for the current project, falling back to all library materials
        /// of that kind when the project's subset holds none.
        /// </summary>
        public static List<MaterialDef> LoadForProject(WeightType type)
        {
            var chosen = LoadForProject().Where(m => m.Type == type).ToList();
            if (chosen.Count > 0)
            {
                return chosen;
            }

            // The recalled subset may not cover this kind at all - still offer the whole library rather
            // than an empty menu.
            return Load().Where(m => m.Type == type).ToList();
        }

        /// <summary>True when a material's id (or any recorded alias) appears in a recalled set.</summary>
        private static bool MatchesAnyId(MaterialDef m, HashSet<string> wanted)
        {
            if (m == null)
            {
                return false;
            }
            if (wanted.Contains(m.EffectiveId))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(m.MovedFromId) && wanted.Contains(m.MovedFromId))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(m.LegacyId) && wanted.Contains(m.LegacyId))
            {
                return true;
            }
            return wanted.Contains(DeriveId(m.Name, m.Type));
        }

        /// <summary>
        /// Records library materials as part of the current project's material set. Only widens a set the
        /// user already chose: a project that never chose one stays "use everything".
        /// </summary>
        public static void AddToProjectSelection(IEnumerable<string> materialIds)
        {
            int yachtId = csAppConfig.yachtId;
            if (yachtId <= 0 || materialIds == null)
            {
                return;
            }

            var ids = csAppConfig.GetProjectMaterialIds(yachtId);
            // An empty set means "use everything"; adding ids would shrink it to just those ids.
            if (ids.Count == 0)
            {
                return;
            }

            bool changed = false;
            foreach (string id in materialIds)
            {
                // HashSet.Add returns false for ids already present, so only real additions
                // trigger a write.
                if (!string.IsNullOrEmpty(id) && ids.Add(id))
                {
                    changed = true;
                }
            }
            if (changed)
            {
                csAppConfig.SetProjectMaterialIds(yachtId, ids);
            }
        }

        /// <summary>
        /// The library as the plugin's own files hold it, bypassing the database: the local materials.txt
        /// first, then the plugin settings. Null when neither holds anything.
        /// </summary>
        private static List<MaterialDef> LoadStoredLocal()
        {
            try
            {
                // A non-empty materials.txt wins over the settings copy; stored ids are applied
                // only to the file copy.
                if (File.Exists(MaterialsFile))
                {
                    var parsed = Parse(File.ReadAllText(MaterialsFile));
                    if (parsed.Count > 0)
                    {
                        ApplyStoredIds(parsed);
                        return parsed;
                    }
                }
            }
            catch
            {
                // Unreadable local copy - fall through to the settings copy.
            }

            var plugin = BrareLinPlugin.Instance;
            // The settings copy is used when the file is missing, unreadable or yields no entries.
            if (plugin != null && plugin.Settings.TryGetString(SettingsKey, out string raw) && !string.IsNullOrEmpty(raw))
            {
                var parsed = Parse(raw);
                if (parsed.Count > 0)
                {
                    return parsed;
                }
            }
            return null;
        }

        /// <summary>
        /// Moves every library entry that only exists in the plugin's own files into the database - once
        /// per session, and only while the database is in use.
        /// </summary>
        public static LocalImportResult ImportLocalLibraryOnce()
        {
            // Returns null, not a result, when skipped; callers must tell "not run" apart from
            // "ran with nothing to do".
            if (_localImportDone || !UseDatabase)
            {
                return null;
            }

            // Marked done only on success, so a failed import is tried again next time.
            var imported = ImportLocalLibrary();
            // An import with no local file or no entries also counts as success and is not retried
            // this session.
            if (string.IsNullOrEmpty(imported.Error))
            {
                _localImportDone = true;
            }
            return imported;
        }

        /// <summary>
        /// See ImportLocalLibraryOnce. Only entries whose Name+Type pair the database does not already
        /// hold are inserted; a pair the database holds as deleted is reported and left alone.
        /// </summary>
        public static LocalImportResult ImportLocalLibrary()
        {
            var result = new LocalImportResult { FilePath = MaterialsFile };

            if (!UseDatabase)
            {
                result.Error = "No database connection.";
                return result;
            }

            List<MaterialDef> local = LoadStoredLocal();
            if (local == null || local.Count == 0)
            {
                return result;
            }
            result.LocalCount = local.Count;

            int company = TorriTra.csDbConfig.companyId;
            // Deleted rows are included (true) so a pair the user removed is not brought back from
            // the old file.
            var before = TorriTra.DataAccessLayer.repoWeightMaterial.GetByCompany(company, true);
            // The base read runs only after a successful weight read; the check below then covers
            // whichever read failed.
            var beforeBases = string.IsNullOrEmpty(TorriTra.DataAccessLayer.repoWeightMaterial.LastReadError)
                ? TorriTra.DataAccessLayer.repoWeightMaterial.GetBaseByCompany(company, true)
                : null;
            if (!string.IsNullOrEmpty(TorriTra.DataAccessLayer.repoWeightMaterial.LastReadError))
            {
                result.Error = TorriTra.DataAccessLayer.repoWeightMaterial.LastReadError;
                return result;
            }

            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var gone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in before)
            {
                (r.IsDeleted ? gone : have).Add(NameTypeKey(r.Name, r.Type));
            }
            // A base material is a Volume entry.
            foreach (var b in beforeBases)
            {
                (b.IsDeleted ? gone : have).Add(NameTypeKey(b.Name, WeightType.Volume.ToString()));
            }

            var missing = new List<MaterialDef>();
            var queued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in local)
            {
                string key = NameTypeKey(m.Name, m.Type.ToString());
                // The first entry for a Name+Type pair in the file decides; later duplicates are
                // not counted anywhere.
                if (!queued.Add(key))
                {
                    continue;                       // the same pair listed twice in the file
                }
                if (have.Contains(key))
                {
                    result.AlreadyThere++;
                }
                else if (gone.Contains(key))
                {
                    result.SkippedDeleted.Add(m.Name);
                }
                else
                {
                    missing.Add(m);
                }
            }

            if (missing.Count > 0)
            {
                try
                {
                    // Bases first, so a weight row's reference can find its base. The imported row keeps
                    // the file's own id as its LegacyId.
                    result.Inserted += TorriTra.DataAccessLayer.repoWeightMaterial
                        .SeedBaseFromLocal(missing.Where(m => m.IsBase)
                            .Select(m => new TorriTra.DataAccessLayer.WeightBaseMaterialRow
                            {
                                Name = m.Name,
                                Density = m.UnitWeight,
                                LegacyId = m.EffectiveId
                            }));

                    // The bases are re-read after seeding so new bases are found by name; a
                    // same-named existing base seen first wins.
                    var baseIdByName = BaseIdsByName(TorriTra.DataAccessLayer.repoWeightMaterial
                        .GetBaseByCompany(company, false).Select(b => new KeyValuePair<string, int>(b.Name, b.ID)));

                    // A weight's reference must land on the base that was just written.
                    result.Inserted += TorriTra.DataAccessLayer.repoWeightMaterial
                        .SeedFromLocal(missing.Where(m => !m.IsBase)
                            .Select(m => new TorriTra.DataAccessLayer.WeightMaterialRow
                            {
                                Name = m.Name,
                                Type = m.Type.ToString(),
                                UnitWeight = m.UnitWeight,
                                Unit = WeightData.UnitLabel(m.Type),
                                BaseMaterialID = ResolveBaseId(m, baseIdByName),
                                LegacyId = m.EffectiveId
                            }));

                    // Added lists every missing entry only when both seeds succeed; on an
                    // exception it stays empty and Inserted may be partial.
                    result.Added.AddRange(missing.Select(m => m.Name));
                }
                catch (Exception ex)
                {
                    result.Error = ex.Message;
                }
            }

            // The caches are dropped even on failure, since a partial insert may already have
            // changed the table.
            InvalidateCache();
            WeightData.InvalidateLibraryCache();
            return result;
        }

        /// <summary>
        /// Writes the library to the database.
        ///
        /// replaceLibrary: true removes every database row not in the list. The same happens whenever any
        /// entry in the list carries a database id.
        /// </summary>
        public static MaterialSaveResult Save(IEnumerable<MaterialDef> materials, bool replaceLibrary = false)
        {
            if (materials == null)
            {
                return new MaterialSaveResult();
            }

            // Null entries are dropped; list order is kept.
            var list = (materials as IList<MaterialDef> ?? materials.ToList())
                .Where(m => m != null).ToList();

            // Two distinct unkeyed materials may share an id; give the later one a fresh id.
            EnsureUniqueIds(list);

            MaterialSaveResult result;
            if (!UseDatabase)
            {
                result = new MaterialSaveResult
                {
                    Failed = true,
                    Error = "There is no database connection. The material library is stored in the company "
                        + "database and cannot be saved offline."
                };
            }
            else
            {
                try
                {
                    result = SaveToDatabase(list, replaceLibrary);
                }
                catch (Exception ex)
                {
                    result = new MaterialSaveResult { Failed = true, Error = ex.Message };
                }
            }

            InvalidateCache();
            // The import/pick windows cache their own load.
            WeightData.InvalidateLibraryCache();
            return result;
        }

        /// <summary>
        /// Two tables behind one palette. The Volume group is the base material (density only) and drives
        /// the WeightMaterial.BaseMaterialID foreign key; the Area/Length groups are the weight materials.
        /// </summary>
        private static MaterialSaveResult SaveToDatabase(IList<MaterialDef> list, bool replaceLibrary)
        {
            var result = new MaterialSaveResult();
            int company = TorriTra.csDbConfig.companyId;
            // Taken before SaveBases and SavePresets run, because they assign DbId to unkeyed
            // entries and would make this true for every save.
            bool hasIds = list.Any(m => m != null && m.DbId > 0);

            // Base library first, so a weight row can point at its base's new / existing row.
            var beforeBases = TorriTra.DataAccessLayer.repoWeightMaterial.GetBaseByCompany(company, false);
            // A failed read throws, so nothing is written or deleted against an incomplete view of
            // the table; Save turns the throw into Failed.
            if (!string.IsNullOrEmpty(TorriTra.DataAccessLayer.repoWeightMaterial.LastReadError))
            {
                throw new InvalidOperationException(TorriTra.DataAccessLayer.repoWeightMaterial.LastReadError);
            }
            var before = TorriTra.DataAccessLayer.repoWeightMaterial.GetByCompany(company);
            if (!string.IsNullOrEmpty(TorriTra.DataAccessLayer.repoWeightMaterial.LastReadError))
            {
                throw new InvalidOperationException(TorriTra.DataAccessLayer.repoWeightMaterial.LastReadError);
            }

            // Bases are saved before the weight rows so that a base new in this save already has
            // its DbId when baseIdByName is built.
            var keptBases = SaveBases(list.Where(m => m != null && m.IsBase).ToList(), beforeBases, result);

            // A base added in this very save already carries its new id (SaveBases sets it).
            var baseIdByName = BaseIdsByName(
                list.Where(m => m != null && m.IsBase && m.DbId > 0).Select(m => new KeyValuePair<string, int>(m.Name, m.DbId)));

            var keptWeights = SavePresets(list.Where(m => m != null && !m.IsBase).ToList(), before, baseIdByName, result);

            // Soft-deletes every row of the prior read not matched or written in this save. When
            // hasIds is true, a partial list removes the rest of the library.
            if (replaceLibrary || hasIds)
            {
                foreach (var r in before)
                {
                    if (!keptWeights.Contains(r.ID))
                    {
                        // Soft delete only; ImportLocalLibrary sees these rows as deleted and will
                        // not insert their Name+Type again.
                        result.Deleted += TorriTra.DataAccessLayer.repoWeightMaterial.SoftDelete(r.ID);
                    }
                }
                foreach (var b in beforeBases)
                {
                    if (!keptBases.Contains(b.ID))
                    {
                        result.Deleted += TorriTra.DataAccessLayer.repoWeightMaterial.SoftDeleteBase(b.ID);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Saves the base rows and records each one's ID onto its palette entry. Id first; an unkeyed entry
        /// takes the first base row bearing its name.
        /// </summary>
        private static HashSet<int> SaveBases(IList<MaterialDef> bases,
            List<TorriTra.DataAccessLayer.WeightBaseMaterialRow> before,
            MaterialSaveResult result)
        {
            var byId = before.ToDictionary(r => r.ID);
            var unique = new Dictionary<string, TorriTra.DataAccessLayer.WeightBaseMaterialRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in before)
            {
                string key = (r.Name ?? "").Trim();
                if (!unique.ContainsKey(key))
                {
                    unique[key] = r;
                }
            }

            var kept = new HashSet<int>();
            foreach (var m in bases)
            {
                if (string.IsNullOrWhiteSpace(m.Name))
                {
                    continue;
                }

                // An unkeyed entry adopts the first existing row with the same trimmed name
                // (case-insensitive), so re-saving a palette without ids updates rows instead of
                // adding duplicates.
                if (m.DbId <= 0 && unique.TryGetValue(m.Name.Trim(), out var holder))
                {
                    m.DbId = holder.ID;
                }

                TorriTra.DataAccessLayer.WeightBaseMaterialRow existing = null;
                if (m.DbId > 0)
                {
                    // A DbId no longer in the prior read leaves existing null, and the row is
                    // saved with that ID as the repository sees fit.
                    byId.TryGetValue(m.DbId, out existing);
                }

                if (existing != null)
                {
                    kept.Add(existing.ID);
                    // The name is compared case-sensitively, so a change of case alone is still
                    // written.
                    if (string.Equals((existing.Name ?? "").Trim(), m.Name.Trim(), StringComparison.Ordinal)
                        && Math.Abs(existing.Density - m.UnitWeight) <= 1e-9)
                    {
                        continue;   // unchanged - no write, no count
                    }
                }

                var saved = TorriTra.DataAccessLayer.repoWeightMaterial.SaveBase(
                    new TorriTra.DataAccessLayer.WeightBaseMaterialRow
                    {
                        ID = m.DbId,
                        Name = m.Name.Trim(),
                        Density = m.UnitWeight,
                        LegacyId = m.LegacyId
                    }, true);
                // A save that returns no id is neither kept nor counted; under replace it is not
                // protected from deletion by this pass.
                if (saved.MaterialID > 0)
                {
                    m.DbId = saved.MaterialID;
                    kept.Add(saved.MaterialID);
                    Count(result, saved);
                }
            }

            return kept;
        }

        /// <summary>
        /// Same resolution as SaveBases, for the weight rows: Id first, an unkeyed entry takes the first
        /// row with its Name+Type, then it is saved. baseIdByName resolves a weight's base by name.
        /// </summary>
        private static HashSet<int> SavePresets(IList<MaterialDef> presets,
            List<TorriTra.DataAccessLayer.WeightMaterialRow> before,
            Dictionary<string, int> baseIdByName,
            MaterialSaveResult result)
        {
            var byId = before.ToDictionary(r => r.ID);
            var unique = new Dictionary<string, TorriTra.DataAccessLayer.WeightMaterialRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in before)
            {
                if (!unique.ContainsKey(NameTypeKey(r.Name, r.Type)))
                {
                    unique[NameTypeKey(r.Name, r.Type)] = r;
                }
            }

            var kept = new HashSet<int>();
            foreach (var m in presets)
            {
                if (string.IsNullOrWhiteSpace(m.Name))
                {
                    continue;
                }

                // The match key is Name+Type, so "Paint" as Area and as Length map to separate
                // rows.
                if (m.DbId <= 0 && unique.TryGetValue(NameTypeKey(m.Name, m.Type.ToString()), out var holder))
                {
                    m.DbId = holder.ID;
                }

                // Resolved before the unchanged check, so a changed base reference alone is enough
                // to write the row.
                int? baseId = ResolveBaseId(m, baseIdByName);

                TorriTra.DataAccessLayer.WeightMaterialRow existing = null;
                if (m.DbId > 0)
                {
                    byId.TryGetValue(m.DbId, out existing);
                }

                if (existing != null)
                {
                    kept.Add(existing.ID);
                    if (string.Equals((existing.Name ?? "").Trim(), (m.Name ?? "").Trim(), StringComparison.Ordinal)
                        && string.Equals(existing.Type, m.Type.ToString(), StringComparison.OrdinalIgnoreCase)
                        && Math.Abs(existing.UnitWeight - m.UnitWeight) <= 1e-9
                        && existing.BaseMaterialID == baseId)
                    {
                        continue;   // unchanged - no write, no count
                    }
                }

                var saved = TorriTra.DataAccessLayer.repoWeightMaterial.Save(ToRow(m, baseId), true);
                if (saved.MaterialID > 0)
                {
                    m.DbId = saved.MaterialID;
                    kept.Add(saved.MaterialID);
                    Count(result, saved);
                }
            }

            return kept;
        }

        /// <summary>
        /// Inserted vs Updated follows the repository's report; the weight-row counters and ids add
        /// up across every base and preset save.
        /// </summary>
        private static void Count(MaterialSaveResult result, TorriTra.DataAccessLayer.MaterialUpdateResult saved)
        {
            if (saved.Inserted)
            {
                result.Inserted++;
            }
            else
            {
                result.Updated++;
            }
            result.WeightRowsUpdated += saved.WeightRowsUpdated;
            result.WeightRowsSkipped += saved.WeightRowsSkipped;
            result.UpdatedRowIds.AddRange(saved.UpdatedRowIds);
        }

        /// <summary>
        /// Base name -> base ID for resolving a weight row's reference by name. The first holder of a name
        /// wins; blank names are skipped.
        /// </summary>
        private static Dictionary<string, int> BaseIdsByName(IEnumerable<KeyValuePair<string, int>> bases)
        {
            var taken = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in bases)
            {
                string key = (b.Key ?? "").Trim();
                if (key.Length > 0 && !taken.ContainsKey(key))
                {
                    taken[key] = b.Value;
                }
            }
            return taken;
        }

        /// <summary>
        /// The base a weight points at, by its base name (the Material field). Fallback: the base embedded
        /// in an old auto-derived palette name ("Area-benzel").
        /// </summary>
        private static int? ResolveBaseId(MaterialDef m, Dictionary<string, int> baseIdByName)
        {
            if (m == null || m.IsBase || baseIdByName == null || baseIdByName.Count == 0)
            {
                return null;
            }

            string baseName = (m.Material ?? "").Trim();
            if (baseName.Length == 0)
            {
                string name = (m.Name ?? "").Trim();
                int dash = name.IndexOf('-');
                // The dash must have text on both sides; "Area-benzel" gives "benzel", while "-x"
                // or "x-" give no fallback name.
                if (dash > 0 && dash < name.Length - 1)
                {
                    baseName = name.Substring(dash + 1).Trim();
                }
            }

            // An unknown base name yields null, and the row is saved without a base reference.
            return baseName.Length > 0 && baseIdByName.TryGetValue(baseName, out int id) ? id : (int?)null;
        }

        /// <summary>Palette entry -> the weight row to save.</summary>
        private static TorriTra.DataAccessLayer.WeightMaterialRow ToRow(MaterialDef m, int? baseId)
        {
            return new TorriTra.DataAccessLayer.WeightMaterialRow
            {
                ID = m.DbId,
                Name = (m.Name ?? "").Trim(),
                Type = m.Type.ToString(),
                UnitWeight = m.UnitWeight,
                Unit = WeightData.UnitLabel(m.Type),
                BaseMaterialID = baseId,
                LegacyId = m.LegacyId
            };
        }

        /// <summary>
        /// A weight palette entry from the weight table. baseNameById resolves BaseMaterialID back to the
        /// base's name. Returns null for a row whose Type is neither Area nor Length.
        /// </summary>
        private static MaterialDef FromRow(TorriTra.DataAccessLayer.WeightMaterialRow r,
            Dictionary<int, string> baseNameById)
        {
            if (r == null)
            {
                return null;
            }

            WeightType type;
            // Type text matches case-insensitively here, while Parse matches the local file's type
            // text exactly.
            if (string.Equals(r.Type, "Area", StringComparison.OrdinalIgnoreCase))
            {
                type = WeightType.Area;
            }
            else if (string.Equals(r.Type, "Length", StringComparison.OrdinalIgnoreCase))
            {
                type = WeightType.Length;
            }
            else
            {
                return null;
            }

            return new MaterialDef
            {
                Name = (r.Name ?? "").Trim(),
                Type = type,
                UnitWeight = r.UnitWeight,
                Material = r.BaseMaterialID != null && baseNameById.TryGetValue(r.BaseMaterialID.Value, out var b) ? b : "",
                DbId = r.ID,
                LegacyId = r.LegacyId
            };
        }

        /// <summary>A base material shown as the palette's Volume group - its density is the weight.
        /// movedIds marks a base that took over a former weight; its "db:" id is kept as MovedFromId.</summary>
        private static MaterialDef FromBaseRow(TorriTra.DataAccessLayer.WeightBaseMaterialRow b, HashSet<int> movedIds)
        {
            return new MaterialDef
            {
                Name = (b.Name ?? "").Trim(),
                Type = WeightType.Volume,
                UnitWeight = b.Density,
                Material = "",
                DbId = b.ID,
                LegacyId = b.LegacyId,
                MovedFromId = movedIds != null && movedIds.Contains(b.ID) ? "db:" + b.ID.ToString(CultureInfo.InvariantCulture) : null
            };
        }

        private static string NameTypeKey(string name, string type)
        {
            // Name is lower-cased but type is not; the HashSets and dictionaries using this key
            // are case-insensitive anyway.
            return (name ?? "").Trim().ToLowerInvariant() + "|" + (type ?? "").Trim();
        }

        /// <summary>
        /// A FNV-1a hash of the lower-cased Name+Type pair, prefixed "n". Deterministic, so the same
        /// Name+Type always yields the same id.
        /// </summary>
        public static string DeriveId(string name, WeightType type)
        {
            // Same lowering and separator as NameTypeKey but with the enum name, so "Paint " and
            // "paint" as Area give the same id.
            string key = (name ?? "").Trim().ToLowerInvariant() + "|" + type.ToString();
            uint hash = 2166136261;
            foreach (char c in key)
            {
                hash ^= c;
                // 32-bit FNV-1a: the multiply wraps in uint; "x8" always yields 8 hex digits,
                // making 9 characters with the prefix.
                hash *= 16777619;
            }
            return "n" + hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        private static string Clean(string name)
        {
            // Free text carries no delimiters - ";" between entries, "|" between fields.
            return (name ?? "").Replace("|", "/").Replace(";", ",");
        }

        /// <summary>
        /// Guarantees no two unkeyed entries in a saved list share an id. A row with a database id is never
        /// touched. When two unkeyed entries claim the same id, the one whose id is its own derived id
        /// (DeriveId) keeps it if the earlier holder's is not; otherwise the later entry gets a fresh one.
        /// Entries without an id take their derived id, or a fresh one when that is taken.
        /// </summary>
        private static void EnsureUniqueIds(IList<MaterialDef> list)
        {
            if (list == null)
            {
                return;
            }

            // Keyed entries own their ids.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ids of database rows are reserved first, so no unkeyed entry can be given one of
            // them.
            foreach (var m in list)
            {
                if (m != null && m.DbId > 0)
                {
                    taken.Add(m.EffectiveId);
                }
            }

            var holder = new Dictionary<string, MaterialDef>(StringComparer.OrdinalIgnoreCase);

            // Pass 1 - unkeyed entries that already carry an id.
            for (int i = 0; i < list.Count; i++)
            {
                var m = list[i];
                if (m == null || m.DbId > 0 || string.IsNullOrEmpty(m.Id))
                {
                    continue;
                }

                // The first unkeyed holder of an id keeps it unless the rule below hands it to a
                // later entry.
                if (taken.Add(m.Id))
                {
                    holder[m.Id] = m;
                    continue;
                }

                MaterialDef first = holder.TryGetValue(m.Id, out var found) ? found : null;
                bool ownsDerived = string.Equals(m.Id, DeriveId(m.Name, m.Type), StringComparison.OrdinalIgnoreCase);
                bool firstOwnsDerived = first != null
                    && string.Equals(first.Id, DeriveId(first.Name, first.Type), StringComparison.OrdinalIgnoreCase);
                // A later entry whose id is its own DeriveId takes the id from an earlier holder
                // that merely borrowed it, so lookups by derived id land on the matching
                // Name+Type.
                if (first != null && ownsDerived && !firstOwnsDerived)
                {
                    first.Id = NewId(taken);
                    // holder keeps the new owner; the displaced entry's fresh id is already
                    // reserved in taken by NewId.
                    holder[m.Id] = m;
                }
                else
                {
                    m.Id = NewId(taken);
                    holder[m.Id] = m;
                }
            }

            // Pass 2 - unkeyed entries without an id: their derived id, else a fresh one.
            for (int i = 0; i < list.Count; i++)
            {
                var m = list[i];
                if (m == null || m.DbId > 0 || !string.IsNullOrEmpty(m.Id))
                {
                    continue;
                }

                // EffectiveId is taken here as the entry's derived id when Id is empty.
                string derived = m.EffectiveId;
                // A clash goes to a fresh "u" id, so the result never duplicates an id in taken.
                m.Id = taken.Add(derived) ? derived : NewId(taken);
                holder[m.Id] = m;
            }
        }

        /// <summary>
        /// A fresh id not yet in the set: "u" + 12 lowercase hex digits.
        /// </summary>
        private static string NewId(HashSet<string> taken)
        {
            string candidate;
            do
            {
                // 12 hex digits from a new Guid; the loop retries only on the unlikely clash with
                // taken.
                candidate = "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
            }
            while (!taken.Add(candidate));
            return candidate;
        }

        /// <summary>
        /// The per-name+type ids written by older plugin versions. The first id recorded for a key wins,
        /// and an id is given to one material only.
        /// </summary>
        private static void ApplyStoredIds(List<MaterialDef> materials)
        {
            try
            {
                if (!File.Exists(MaterialIdsFile))
                {
                    return;
                }
                string raw = File.ReadAllText(MaterialIdsFile);
                if (string.IsNullOrEmpty(raw))
                {
                    return;
                }
                var stored = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string pair in raw.Split(';'))
                {
                    var kv = pair.Split('|');
                    if (kv.Length == 3 && kv[2].Trim().Length > 0)
                    {
                        // The stored key is trimmed name + "|" + type text, matched
                        // case-insensitively against the cleaned name and enum name below.
                        string key = kv[0].Trim() + "|" + kv[1].Trim();
                        // When a file lists a key twice, the first id wins.
                        if (!stored.ContainsKey(key))
                        {
                            stored[key] = kv[2].Trim();
                        }
                    }
                }
                var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var m in materials)
                {
                    // taken keeps one stored id from going to two materials; a later material
                    // keeps its own id.
                    if (stored.TryGetValue(Clean(m.Name).Trim() + "|" + m.Type.ToString(), out string id) && taken.Add(id))
                    {
                        m.Id = id;
                    }
                }
            }
            catch
            {
                // No stored ids - each material keeps its assigned / derived id.
            }
        }

        /// <summary>
        /// Resolves an id against the library under every id a material is or was known by: EffectiveId
        /// first, then MovedFromId, LegacyId, and the deterministic Name+Type derivation (DeriveId).
        /// </summary>
        public static MaterialDef FindById(IEnumerable<MaterialDef> library, string id)
        {
            if (library == null || string.IsNullOrEmpty(id))
            {
                return null;
            }

            var list = library as IList<MaterialDef> ?? library.ToList();
            MaterialDef hit = list.FirstOrDefault(m => string.Equals(m.EffectiveId, id, StringComparison.OrdinalIgnoreCase));
            if (hit != null)
            {
                return hit;
            }
            hit = list.FirstOrDefault(m => !string.IsNullOrEmpty(m.MovedFromId)
                && string.Equals(m.MovedFromId, id, StringComparison.OrdinalIgnoreCase));
            if (hit != null)
            {
                return hit;
            }
            hit = list.FirstOrDefault(m => !string.IsNullOrEmpty(m.LegacyId)
                && string.Equals(m.LegacyId, id, StringComparison.OrdinalIgnoreCase));
            if (hit != null)
            {
                return hit;
            }
            // The last fallback recomputes DeriveId for each entry, so an id saved from Name+Type
            // still resolves after the entry gains a database id.
            return list.FirstOrDefault(m => string.Equals(DeriveId(m.Name, m.Type), id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The library material of a given name and type - Type is part of the key.</summary>
        public static MaterialDef FindByNameType(IEnumerable<MaterialDef> library, string name, WeightType type)
        {
            if (library == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            string needle = name.Trim();
            // Type is part of the match; the same name under another type returns null.
            return library.FirstOrDefault(m => m.Type == type
                && string.Equals((m.Name ?? "").Trim(), needle, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The library material behind an id, only when it has a database row; null otherwise.
        /// </summary>
        public static MaterialDef FindDbMaterial(IEnumerable<MaterialDef> library, string id)
        {
            var hit = FindById(library, id);
            // Entries from the built-in defaults or unsaved edits have DbId 0 and give null here.
            return hit != null && hit.DbId > 0 ? hit : null;
        }

        private static List<MaterialDef> Parse(string raw)
        {
            var list = new List<MaterialDef>();
            if (string.IsNullOrEmpty(raw))
            {
                return list;
            }
            foreach (string entry in raw.Split(';'))
            {
                var fields = entry.Split('|');
                // Entries with fewer than three fields or a non-invariant number are skipped;
                // "7,85" does not parse.
                if (fields.Length >= 3 && double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    WeightType type;
                    // Case-sensitive: "area" is skipped here, unlike FromRow.
                    if (fields[1] == "Area")
                    {
                        type = WeightType.Area;
                    }
                    else if (fields[1] == "Volume")
                    {
                        type = WeightType.Volume;
                    }
                    else if (fields[1] == "Length")
                    {
                        type = WeightType.Length;
                    }
                    else
                    {
                        continue;
                    }
                    list.Add(new MaterialDef
                    {
                        Name = fields[0].Trim(),
                        Type = type,
                        UnitWeight = value,
                        Material = fields.Length > 3 ? fields[3].Trim() : ""
                    });
                }
            }
            return list;
        }
    }
}
