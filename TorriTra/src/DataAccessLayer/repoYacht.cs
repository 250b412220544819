/*
 * Reads and writes yacht projects with their hull data, compartments, weight items, load
 * conditions and load cases through a fresh analyticsEntities context on each call. Most methods
 * first ask csSampleProject whether the ID belongs to the built-in sample project, serving it from
 * memory and ignoring writes to it, then check csDbConfig.DatabaseDisabled and return an empty or
 * default result without touching the database. Yacht queries are scoped to csDbConfig.companyId.
 * Saved load cases come in pairs, a HydroStab record and a Weight record joined by a LoadCaseLink,
 * and both receive the same non-summary line items inside one transaction. Each compartment has a
 * companion WeightInfo row joined through TankInfoRelation, which adding, updating and deleting
 * keep in step.
 */
using TorriTra.Objects;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text;

namespace TorriTra.DataAccessLayer
{
    /// <summary>
    /// Holds no state of its own: the company scope and the disabled flag are read from csDbConfig
    /// on every call, so a change to them applies from the next call on.
    /// </summary>
    public static class repoYacht
    {
        public static void saveObjectData(int yachtId, byte[] data)
        {
            // Writes to the sample project are dropped without error, and the void return gives
            // the caller no sign that nothing was saved.
            if (csSampleProject.IsSampleYacht(yachtId)) return;
            if (csDbConfig.DatabaseDisabled) return;
            using (var db = new analyticsEntities())
            {
                // Matching on CompanyID as well as ID means a yacht of another company is not
                // found, and the save is skipped silently.
                var yacht = db.Yacht.Where(r => r.ID == yachtId && r.CompanyID == csDbConfig.companyId).FirstOrDefault();
                // HullData is replaced as a whole; passing null clears it, after which HasHullData
                // reports false for this yacht.
                if (yacht != null) { yacht.HullData = data; db.SaveChanges(); }
            }
        }

        /// <summary>
        /// Updates the stored line items of an existing load case in place, rather than creating a
        /// new load case. The HydroStab load case is edited directly; the Weight load case it is
        /// linked to is kept in step.
        /// </summary>
        public static void UpdateLoadCaseItems(int loadCaseId, List<LoadCaseItem> items,
            string loadCaseName, double totalMassTonne, double longitudinalArm, double transversalArm, double verticalArm)
        {
            // Guarded by load case ID because no yacht ID is passed in; sample load cases are
            // read-only.
            if (csSampleProject.HasLoadCase(loadCaseId)) return;
            if (csDbConfig.DatabaseDisabled) return;

            // The using blocks dispose in reverse order, so the transaction ends first, then the
            // context, and the retry suspension is released last.
            using (var retrySuspend = csDbRetry.Suspend())
            using (var db = new analyticsEntities())
            using (var transaction = db.Database.BeginTransaction())
            {
                try
                {
                    // This record is only checked for existence; the records that are actually
                    // edited are found through the link below.
                    var requestedLoadCase = db.LoadCase.FirstOrDefault(x => x.ID == loadCaseId);
                    if (requestedLoadCase == null)
                        throw new Exception("Load case not found.");

                    // The given ID may be either side of the pair, so both link columns are
                    // searched, and an edit started from the Weight record updates the same pair.
                    var link = db.LoadCaseLink.FirstOrDefault(x =>
                        x.HydroStabLoadCaseID == loadCaseId || x.WeightLoadCaseID == loadCaseId);
                    if (link == null)
                        throw new Exception("Load case link not found.");

                    var hydroStabLoadCaseInDb = db.LoadCase.FirstOrDefault(x => x.ID == link.HydroStabLoadCaseID);
                    var weightLoadCaseInDb = db.LoadCase.FirstOrDefault(x => x.ID == link.WeightLoadCaseID);
                    // These exceptions are thrown inside the try, so they roll the transaction
                    // back and reach the caller unchanged.
                    if (hydroStabLoadCaseInDb == null || weightLoadCaseInDb == null)
                        throw new Exception("Linked load cases not found.");

                    // Update both linked load-case records with the same name and
                    // centre-of-gravity values.
                    hydroStabLoadCaseInDb.Name = loadCaseName;
                    hydroStabLoadCaseInDb.TotalMassTonne = totalMassTonne;
                    hydroStabLoadCaseInDb.Longitudinal_Arm = longitudinalArm;
                    hydroStabLoadCaseInDb.Transversal_Arm = transversalArm;
                    hydroStabLoadCaseInDb.Vertical_Arm = verticalArm;

                    weightLoadCaseInDb.Name = loadCaseName;
                    weightLoadCaseInDb.TotalMassTonne = totalMassTonne;
                    weightLoadCaseInDb.Longitudinal_Arm = longitudinalArm;
                    weightLoadCaseInDb.Transversal_Arm = transversalArm;
                    weightLoadCaseInDb.Vertical_Arm = verticalArm;

                    // Replace the line items with the supplied ones.
                    var oldHydroStabItems = db.LoadCaseItem.Where(x => x.LoadCaseID == hydroStabLoadCaseInDb.ID).ToList();
                    var oldWeightItems = db.LoadCaseItem.Where(x => x.LoadCaseID == weightLoadCaseInDb.ID).ToList();
                    // Both old item sets are marked for removal before the new ones are added, and
                    // nothing reaches the database until SaveChanges; an empty items list leaves
                    // both load cases with no items.
                    db.LoadCaseItem.RemoveRange(oldHydroStabItems);
                    db.LoadCaseItem.RemoveRange(oldWeightItems);

                    // Summary rows, identified by IsSummary, are not stored as items; the totals
                    // are kept in the load case fields set above.
                    foreach (var item in items.Where(x => !IsSummary(x)))
                    {
                        // Every source item becomes two new rows, one per load case, because the
                        // same row cannot belong to both.
                        var hydroStabItem = CloneLoadCaseItem(item, hydroStabLoadCaseInDb.ID);
                        var weightItem = CloneLoadCaseItem(item, weightLoadCaseInDb.ID);

                        db.LoadCaseItem.Add(hydroStabItem);
                        db.LoadCaseItem.Add(weightItem);
                    }

                    // One SaveChanges applies the field changes, deletes and inserts together, and
                    // Commit makes them durable; a failure before Commit leaves the database as it
                    // was.
                    db.SaveChanges();
                    transaction.Commit();
                }
                catch
                {
                    // Rollback discards everything done in this transaction, and the bare throw
                    // passes the original exception to the caller.
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public static byte[] getObjectData(int yachtId)
        {
            // The sample check runs before the disabled check, so the sample hull data is returned
            // even when the database is off.
            if (csSampleProject.IsSampleYacht(yachtId)) return csSampleProject.GetHullData();
            if (csDbConfig.DatabaseDisabled) return null;
            using (var db = new analyticsEntities())
            {
                // Only the HullData column is selected, so the rest of the row is not loaded; the
                // result is null both when no yacht matches and when it has no hull data.
                return db.Yacht.Where(r => r.ID == yachtId && r.CompanyID == csDbConfig.companyId)
                    .Select(r => r.HullData).FirstOrDefault();
            }
        }

        public static bool HasHullData(int yachtId)
        {
            if (csSampleProject.IsSampleYacht(yachtId)) return csSampleProject.HasHullData();
            if (csDbConfig.DatabaseDisabled) return false;
            using (var db = new analyticsEntities())
            {
                // Any with the null test lets the database answer the question without sending the
                // hull data back.
                return db.Yacht.Any(r => r.ID == yachtId && r.CompanyID == csDbConfig.companyId && r.HullData != null);
            }
        }

        public static List<LoadCondition> GetConditionTypeByYachtId(int yachtId)
        {
            if (csSampleProject.IsSampleYacht(yachtId)) return csSampleProject.GetConditions();
            if (csDbConfig.DatabaseDisabled) return new List<LoadCondition>();
            using (var db = new analyticsEntities())
            {
                // The company is checked through the Yacht navigation, while the yacht itself is
                // matched on the ProjectID column.
                return db.LoadCondition.Where(r => r.Yacht.CompanyID == csDbConfig.companyId && r.ProjectID == yachtId).ToList();
            }
        }

        public static List<Compartment> GetTanksByProjectId(int projectId)
        {
            if (csSampleProject.IsSampleYacht(projectId)) return csSampleProject.GetCompartments();
            if (csDbConfig.DatabaseDisabled) return new List<Compartment>();
            using (var db = new analyticsEntities())
            {
                // No company filter and no ordering are applied here;
                // GetCompartmentRecordsByYachtId returns the same rows sorted by name.
                return db.Compartment.Where(c => c.YachtID == projectId).ToList();
            }
        }

        /// <summary>
        /// Creates a fresh LoadCaseItem for the given target load case, copying all the relevant
        /// fields from the source. A new instance is needed for each load case, as the same row
        /// cannot be attached to two different load cases for saving.
        /// </summary>
        private static LoadCaseItem CloneLoadCaseItem(LoadCaseItem item, int loadCaseId)
        {
            // ID and navigation properties are not copied, so the new row gets its own key on
            // insert and is tied to its load case only through LoadCaseID.
            return new LoadCaseItem
            {
                CompartmentID = item.CompartmentID,
                CustomItemName = item.CustomItemName,
                Quantity = item.Quantity,
                Percentage = item.Percentage,
                UnitMassTonne = item.UnitMassTonne,
                TotalMassTonne = item.TotalMassTonne,
                LongitudinalArm = item.LongitudinalArm,
                TransversalArm = item.TransversalArm,
                VerticalArm = item.VerticalArm,
                UnitVolume = item.UnitVolume,
                TotalVolume = item.TotalVolume,
                TotalFSMTonne = item.TotalFSMTonne,
                FSMType = item.FSMType,
                LoadCaseID = loadCaseId
            };
        }

        /// <summary>
        /// Matches the summary rows by exact, case-sensitive name; an item with no name is not a
        /// summary and is kept.
        /// </summary>
        private static bool IsSummary(LoadCaseItem x)
        {
            var n = x?.CustomItemName;
            // For example, an item named "Total Loadcase" is filtered out, while one named "total
            // loadcase" is stored as a normal item.
            return n == "Total Loadcase" || n == "FS correction" || n == "VCG fluid";
        }

        /// <summary>
        /// Saves a load case together with its line items in a single transaction. Creates two
        /// LoadCase records (one for the HydroStab model and one linked to the Weight program) and
        /// stores every line item against both.
        /// </summary>
        public static void SaveLoadCaseItems(
        int yachtId,
        List<LoadCaseItem> items,
        string loadCaseName,
        double totalMassTonne,
        double longitudinalArm,
        double transversalArm,
        double verticalArm)
        {
            // Writes for the sample project are ignored, just as in UpdateLoadCaseItems.
            if (csSampleProject.IsSampleYacht(yachtId)) return;
            if (csDbConfig.DatabaseDisabled) return;

            using (var retrySuspend = csDbRetry.Suspend())
            using (var db = new analyticsEntities())
            using (var transaction = db.Database.BeginTransaction())
            {
                try
                {
                    // One timestamp is shared so both records of the pair get the same CreateDate;
                    // it is local time, not UTC.
                    var now = DateTime.Now;

                    // The two records are identical except for Source, which is the only thing
                    // getLoadCasesByYachtId uses to tell them apart.
                    var hydroStabLoadCase = new LoadCase
                    {
                        YachtID = yachtId,
                        Name = loadCaseName,
                        CreateDate = now,
                        Source = "HydroStab",
                        TotalMassTonne = totalMassTonne,
                        Longitudinal_Arm = longitudinalArm,
                        Transversal_Arm = transversalArm,
                        Vertical_Arm = verticalArm
                    };

                    var weightLoadCase = new LoadCase
                    {
                        YachtID = yachtId,
                        Name = loadCaseName,
                        CreateDate = now,
                        Source = "Weight",
                        TotalMassTonne = totalMassTonne,
                        Longitudinal_Arm = longitudinalArm,
                        Transversal_Arm = transversalArm,
                        Vertical_Arm = verticalArm
                    };

                    db.LoadCase.Add(hydroStabLoadCase);
                    db.LoadCase.Add(weightLoadCase);

                    // Save so both load cases get their IDs before we attach the items.
                    db.SaveChanges();

                    // The link records the pair, and UpdateLoadCaseItems uses it to find both
                    // records from either ID.
                    var loadCaseLink = new LoadCaseLink
                    {
                        HydroStabLoadCaseID = hydroStabLoadCase.ID,
                        WeightLoadCaseID = weightLoadCase.ID
                    };

                    db.LoadCaseLink.Add(loadCaseLink);

                    // The items use the IDs assigned by the first save; the link and items are
                    // written together by the second SaveChanges.
                    foreach (var item in items.Where(x => !IsSummary(x)))
                    {
                        var hydroStabItem = CloneLoadCaseItem(item, hydroStabLoadCase.ID);
                        var weightItem = CloneLoadCaseItem(item, weightLoadCase.ID);

                        db.LoadCaseItem.Add(hydroStabItem);
                        db.LoadCaseItem.Add(weightItem);
                    }

                    db.SaveChanges();
                    // Both saves happen inside the transaction, so a failure in the second one
                    // also discards the two load cases written by the first.
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public static List<String> GetYachtTypes()
        {
            // CreateProject uses the first entry as the default when a project has no type.
            return new List<string> { "Motoryacht", "Sailing Yacht" };
        }

        public static List<String> GetHullTypes()
        {
            // CreateProject uses the first entry as the default when a project has no hull type.
            return new List<string> { "Mono Hull", "Catamaran" };
        }

        public static List<csMaterial> GetMaterials()
        {
            // There is no sample check here; when the database is off the list is empty.
            if (csDbConfig.DatabaseDisabled) return new List<csMaterial>();
            using (var db = new analyticsEntities())
            {
                var companyId = csDbConfig.companyId;
                // The company's own materials are read first, sorted by name and reduced to ID and
                // name.
                var materials = db.naMaterial.AsNoTracking()
                    .Where(m => m.CompanyID == companyId)
                    .OrderBy(m => m.Name)
                    .Select(m => new csMaterial { Id = m.ID, Name = m.Name })
                    .ToList();
                // A company with no materials gets every material of all companies instead, so the
                // result is empty only when the table is.
                if (materials.Count == 0)
                {
                    materials = db.naMaterial.AsNoTracking()
                        .OrderBy(m => m.Name)
                        .Select(m => new csMaterial { Id = m.ID, Name = m.Name })
                        .ToList();
                }
                return materials;
            }
        }

        public static csEnum.DatabaseResult CreateProject(Yacht yacht, bool appendDefaultWeightItems, out int newYachtId, out string errorMessage)
        {
            // Both outputs are set first so every return path leaves them defined; newYachtId
            // stays -1 unless creation succeeds.
            newYachtId = -1;
            errorMessage = string.Empty;

            if (csDbConfig.DatabaseDisabled) { errorMessage = "The database connection is disabled."; return csEnum.DatabaseResult.Failed; }
            if (yacht == null) { errorMessage = "No project data was supplied."; return csEnum.DatabaseResult.Failed; }

            // The name is trimmed before the empty and duplicate checks, so "  Alpha " is checked
            // and stored as "Alpha".
            var projectName = (yacht.Name ?? string.Empty).Trim();
            if (projectName.Length == 0) { errorMessage = "Project name cannot be empty."; return csEnum.DatabaseResult.Failed; }

            try
            {
                using (var db = new analyticsEntities())
                {
                    var companyId = csDbConfig.companyId;

                    // A duplicate name within the same company returns AlreadyExists with an empty
                    // errorMessage; the same name under another company is allowed.
                    if (db.Yacht.Any(r => r.Name == projectName && r.CompanyID == companyId)) return csEnum.DatabaseResult.AlreadyExists;

                    yacht.Name = projectName;
                    yacht.CompanyID = companyId;

                    // Make sure the material references point to existing material records
                    bool hullMaterialExists = db.naMaterial.Any(m => m.ID == yacht.HullMaterialID);
                    // Each material ID is checked against every material, not just the company's.
                    bool ssMaterialExists = db.naMaterial.Any(m => m.ID == yacht.SSMaterialID);
                    // Only the invalid ID is replaced: the fallback is the company's lowest-ID
                    // material, or otherwise the lowest-ID material of any company.
                    if (!hullMaterialExists || !ssMaterialExists)
                    {
                        var fallback = db.naMaterial.Where(m => m.CompanyID == companyId).OrderBy(m => m.ID).FirstOrDefault()
                                       ?? db.naMaterial.OrderBy(m => m.ID).FirstOrDefault();
                        // With no material records at all, the result is NotFound with a message
                        // showing the company and both requested material IDs.
                        if (fallback == null)
                        {
                            errorMessage = "No material records were found, so a project cannot be created here. Please add the project from Valvivel Weight."
                                           + Environment.NewLine + "(company " + companyId + ", hull material id " + yacht.HullMaterialID + ", superstructure material id " + yacht.SSMaterialID + ")";
                            return csEnum.DatabaseResult.NotFound;
                        }
                        if (!hullMaterialExists) yacht.HullMaterialID = fallback.ID;
                        if (!ssMaterialExists) yacht.SSMaterialID = fallback.ID;
                    }

                    // Empty or whitespace values become "Motoryacht" and "Mono Hull", the first
                    // entries of the fixed lists.
                    if (string.IsNullOrWhiteSpace(yacht.YachtType)) yacht.YachtType = GetYachtTypes()[0];
                    if (string.IsNullOrWhiteSpace(yacht.HullType)) yacht.HullType = GetHullTypes()[0];

                    db.Yacht.Add(yacht);
                    // The yacht is saved before the follow-up rows so yacht.ID is assigned for
                    // them to reference.
                    db.SaveChanges();

                    // The yacht row is already committed here, and the default weight items commit
                    // through their own SaveChanges in AppendDefaultWeightItems.
                    if (appendDefaultWeightItems) AppendDefaultWeightItems(db, yacht.ID, companyId);

                    // Every project gets an empty LightShip load case straight away.
                    db.LoadCase.Add(new LoadCase
                    {
                        YachtID = yacht.ID,
                        Name = "LightShip",
                        Source = "LightShip",
                        CreateDate = DateTime.Now,
                        TotalMassTonne = 0,
                        Longitudinal_Arm = 0,
                        Transversal_Arm = 0,
                        Vertical_Arm = 0
                    });
                    db.SaveChanges();

                    // Copied out only after the LightShip load case is saved, so a failure before
                    // this leaves the output at -1.
                    newYachtId = yacht.ID;
                    return csEnum.DatabaseResult.Success;
                }
            }
            catch (Exception ex)
            {
                // The messages of the whole InnerException chain are joined one per line, so a
                // database error wrapped in inner exceptions still reaches the caller.
                var sb = new StringBuilder(ex.Message);
                for (var inner = ex.InnerException; inner != null; inner = inner.InnerException) sb.Append(Environment.NewLine).Append(inner.Message);
                errorMessage = sb.ToString();
                return csEnum.DatabaseResult.Failed;
            }
        }

        /// <summary>
        /// Copies the categories and item names from the company's template project, the yacht
        /// named "Default", onto the new yacht as rows with zero weight, centres, area, density and
        /// margin.
        /// </summary>
        private static void AppendDefaultWeightItems(analyticsEntities db, int newYachtId, int companyId)
        {
            var defaultYachtWeights = db.WeightInfo.AsNoTracking()
                .Where(r => r.Yacht.Name == "Default" && r.Yacht.CompanyID == companyId);

            // Only the four descriptive columns are loaded; every other value of the template rows
            // is ignored.
            var defaults = defaultYachtWeights
                .Select(r => new { r.Category, r.CategoryID, r.SubCategoryID, r.Item })
                .ToList();
            // When the company has no template project or it has no rows, nothing is added and no
            // save is made.
            if (defaults.Count == 0) return;

            // One timestamp is shared so every copied row gets the same LastEdit.
            var now = DateTime.Now;
            foreach (var d in defaults)
            {
                db.WeightInfo.Add(new WeightInfo
                {
                    YachtID = newYachtId,
                    Category = d.Category,
                    CategoryID = d.CategoryID,
                    SubCategoryID = d.SubCategoryID,
                    Item = d.Item,
                    Brand = string.Empty,
                    Location = string.Empty,
                    Weight = 0,
                    LCG = 0,
                    TCG = 0,
                    VCG = 0,
                    Area = 0,
                    Density = 0,
                    Margin = 0,
                    LastEdit = now
                });
            }
            // Saves on the caller's context, which CreateProject then goes on using for the
            // LightShip load case.
            db.SaveChanges();
        }

        public static List<csYacht> GetRecordsToCsYacht()
        {
            // With the database off, the list holds only the sample project when it is registered,
            // and is empty otherwise.
            if (csDbConfig.DatabaseDisabled)
            {
                var demo = new List<csYacht>();
                if (csSampleProject.IsRegistered) demo.Insert(0, csSampleProject.GetCsYacht());
                return demo;
            }
            using (var db = new analyticsEntities())
            {
                // Only ID and name are projected, so no hull data is loaded for the list.
                var result = db.Yacht.AsNoTracking()
                    .Where(r => r.CompanyID == csDbConfig.companyId)
                    .OrderBy(r => r.Name)
                    .Select(r => new csYacht { Id = r.ID, Name = r.Name }).ToList();
                // The sample project is placed first, ahead of the company's projects sorted by
                // name.
                if (csSampleProject.IsRegistered) result.Insert(0, csSampleProject.GetCsYacht());
                return result;
            }
        }

        public static List<Yacht> GetRecords()
        {
            if (csDbConfig.DatabaseDisabled) return new List<Yacht>();
            using (var db = new analyticsEntities())
            {
                // Returns full entities, so each row's HullData is loaded as well, unlike
                // GetRecordsToCsYacht.
                return db.Yacht.Where(r => r.CompanyID == csDbConfig.companyId).OrderBy(r => r.Name).ToList();
            }
        }

        public static List<Compartment> GetCompartmentRecordsByYachtId(int yachtId)
        {
            if (csSampleProject.IsSampleYacht(yachtId)) return csSampleProject.GetCompartments();
            if (csDbConfig.DatabaseDisabled) return new List<Compartment>();
            using (var db = new analyticsEntities())
            {
                // Returns the same rows as getCompartmentByYachtId and GetTanksByProjectId, but
                // sorted by name.
                return db.Compartment.Where(r => r.YachtID == yachtId).OrderBy(r => r.Name).ToList();
            }
        }

        public static void AddCompartment(Compartment tank)
        {
            // Sample compartments are recognised here by their yacht ID.
            if (tank != null && csSampleProject.IsSampleYacht(tank.YachtID)) return;
            if (csDbConfig.DatabaseDisabled) return;
            using (var db = new analyticsEntities())
            {
                db.Compartment.Add(tank);
                // Saved first so tank.ID is assigned for the relation row below.
                db.SaveChanges();

                // Weight is volume times specific gravity, so 10 with 0.85 gives 8.5; missing
                // centres of gravity become 0.
                var newWeightInfo = new WeightInfo
                {
                    YachtID = tank.YachtID,
                    Weight = tank.Volume * tank.SpecificGravity,
                    LCG = tank.LCG ?? 0,
                    TCG = tank.TCG ?? 0,
                    VCG = tank.VCG ?? 0,
                    Category = "Consumables Vb",
                    Location = tank.Name,
                    Item = tank.Name,
                    Brand = null,
                    LastEdit = DateTime.Now,
                    Area = null,
                    Density = null,
                    Margin = null,
                    OnboardRatio = null,
                    ActualWeight = null
                };

                db.WeightInfo.Add(newWeightInfo);
                // Saved on its own so newWeightInfo.ID is known before the relation is built.
                db.SaveChanges();

                var newTankInfoRelation = new TankInfoRelation
                {
                    WeightInfoID = newWeightInfo.ID,
                    CompartmentID = tank.ID
                };

                // This relation is what UpdateCompartment and DeleteCompartments follow to reach
                // the companion weight row.
                db.TankInfoRelation.Add(newTankInfoRelation);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Returns the set of (room, load case) pairs that reference the given compartments through
        /// their stored line items. Each tuple's Item1 is the room name, Item2 the load case name.
        /// An empty list means no load case uses any of the listed compartments.
        /// </summary>
        public static List<System.Tuple<string, string>> GetCompartmentLoadCaseUsage(List<int> tankIds)
        {
            var usage = new List<System.Tuple<string, string>>();
            // The result is never null: an empty list comes back for no IDs, a disabled database
            // or a failed query.
            if (tankIds == null || tankIds.Count == 0) return usage;
            if (csDbConfig.DatabaseDisabled) return usage;

            try
            {
                using (var db = new analyticsEntities())
                {
                    // Distinct on room and case names means several items of the same tank in one
                    // load case give one pair, and a saved pair of HydroStab and Weight records,
                    // which share a name, also gives just one entry.
                    var pairs = db.LoadCaseItem
                        .Where(i => i.CompartmentID.HasValue && tankIds.Contains(i.CompartmentID.Value))
                        .Select(i => new { Room = i.Compartment.Name, Case = i.LoadCase.Name })
                        .Distinct()
                        .ToList();

                    foreach (var pair in pairs)
                        usage.Add(System.Tuple.Create(pair.Room ?? "", pair.Case ?? ""));
                }
            }
            catch
            {
                // If the lookup fails, return whatever was gathered so far (possibly nothing).
            }

            return usage;
        }

        public static csEnum.DatabaseResult DeleteCompartments(List<int> tankIds, out string errorMessage, bool removeFromLoadCases = false)
        {
            errorMessage = "";
            // If any ID belongs to the sample project, the whole call returns Success without
            // deleting anything, including non-sample IDs in the same list.
            if (tankIds != null && tankIds.Any(csSampleProject.HasCompartment)) return csEnum.DatabaseResult.Success;
            if (csDbConfig.DatabaseDisabled) return csEnum.DatabaseResult.Success;

            try
            {
                using (var db = new analyticsEntities())
                {
                    // Optionally remove the line items that reference these tanks. This happens
                    // first, since those rows are what would otherwise block the deletion below.
                    if (removeFromLoadCases)
                    {
                        var loadCaseItems = db.LoadCaseItem
                            .Where(i => i.CompartmentID.HasValue && tankIds.Contains(i.CompartmentID.Value))
                            .ToList();
                        if (loadCaseItems.Any()) db.LoadCaseItem.RemoveRange(loadCaseItems);
                    }

                    // First, remove the TankInfoRelation entries and collect their WeightInfoIDs
                    var tankInfoRelations = db.TankInfoRelation
                        .Where(r => tankIds.Contains(r.CompartmentID))
                        .ToList();

                    // The IDs of the companion weight rows are read while the relations are still
                    // loaded.
                    var weightInfoIds = tankInfoRelations
                        .Select(r => r.WeightInfoID)
                        .Distinct()
                        .ToList();

                    if (tankInfoRelations.Any())
                    {
                        db.TankInfoRelation.RemoveRange(tankInfoRelations);
                    }

                    // Now delete the WeightInfo entries
                    var weightInfos = db.WeightInfo
                        .Where(w => weightInfoIds.Contains(w.ID))
                        .ToList();

                    if (weightInfos.Any())
                    {
                        db.WeightInfo.RemoveRange(weightInfos);
                    }

                    // Finally, delete the Compartments
                    var compartments = db.Compartment
                        .Where(c => tankIds.Contains(c.ID))
                        .ToList();

                    if (compartments.Any())
                    {
                        db.Compartment.RemoveRange(compartments);
                    }

                    // Without removeFromLoadCases, line items still pointing at these tanks can
                    // make this save fail, which is returned as GeneralError_NotHandled with the
                    // messages.
                    db.SaveChanges();
                }
                return csEnum.DatabaseResult.Success;
            }
            catch (Exception ex)
            {
                // Collects at most three levels of messages, the exception and two inner levels,
                // one per line, whereas CreateProject follows the whole chain.
                errorMessage = ex.Message;
                if (ex.InnerException != null)
                {
                    errorMessage += Environment.NewLine + ex.InnerException.Message;
                }
                if (ex.InnerException?.InnerException != null)
                {
                    errorMessage += Environment.NewLine + ex.InnerException.InnerException.Message;
                }
                return csEnum.DatabaseResult.GeneralError_NotHandled;
            }
        }

        public static Compartment GetCompartmentByTankId(int tankId)
        {
            // Looked up by tank ID, since the yacht is not known here.
            if (csSampleProject.HasCompartment(tankId)) return csSampleProject.GetCompartment(tankId);
            if (csDbConfig.DatabaseDisabled) return null;
            using (var db = new analyticsEntities())
            {
                return db.Compartment.Where(r => r.ID == tankId).FirstOrDefault();
            }
        }

        public static void UpdateCompartment(Compartment tank)
        {
            if (tank != null && (csSampleProject.IsSampleYacht(tank.YachtID) || csSampleProject.HasCompartment(tank.ID))) return;
            if (csDbConfig.DatabaseDisabled) return;
            using (var db = new analyticsEntities())
            {
                // Marking the passed object as Modified writes every mapped column from it,
                // including any the caller left unset.
                db.Entry(tank).State = System.Data.Entity.EntityState.Modified;
                db.SaveChanges();

                // Only the first relation is followed, and its weight row is rewritten with the
                // same formula as in AddCompartment so both stay consistent.
                var relation = db.TankInfoRelation.FirstOrDefault(r => r.CompartmentID == tank.ID);
                if (relation != null)
                {
                    var weightInfo = db.WeightInfo.FirstOrDefault(w => w.ID == relation.WeightInfoID);
                    if (weightInfo != null)
                    {
                        weightInfo.LCG = tank.LCG ?? 0;
                        weightInfo.TCG = tank.TCG ?? 0;
                        weightInfo.VCG = tank.VCG ?? 0;
                        weightInfo.Weight = tank.Volume * tank.SpecificGravity;
                        weightInfo.Location = tank.Name;
                        weightInfo.Item = tank.Name;
                        // LastEdit records the time of this sync, in local time.
                        weightInfo.LastEdit = DateTime.Now;
                        db.SaveChanges();
                    }
                }
            }
        }

        public static List<Compartment> getCompartmentByYachtId(int yachtId)
        {
            if (csSampleProject.IsSampleYacht(yachtId)) return csSampleProject.GetCompartments();
            if (csDbConfig.DatabaseDisabled) return new List<Compartment>();
            using (var db = new analyticsEntities())
            {
                // Returns the rows unsorted, with no company filter, just as GetTanksByProjectId
                // does.
                return db.Compartment.Where(r => r.YachtID == yachtId).ToList();
            }
        }

        public static List<LoadCase> getLoadCasesByYachtId(int yachtId)
        {
            if (csSampleProject.IsSampleYacht(yachtId)) return csSampleProject.GetLoadCases();
            if (csDbConfig.DatabaseDisabled) return new List<LoadCase>();
            using (var db = new analyticsEntities())
            {
                // Weight-side records are left out, so each saved pair appears once through its
                // HydroStab record; LightShip sorts first (key 0), then the rest by name.
                return db.LoadCase.Where(x =>
                     new[] { "HydroStab", "LightShip" }.Contains(x.Source)
                     && x.YachtID == yachtId)
                    .OrderBy(x => x.Source == "LightShip" ? 0 : 1)
                    .ThenBy(x => x.Name)
                    .ToList();
            }
        }

        public static List<LoadCaseItem> getLoadCasesByLoadCaseId(int yachtId, int loadCaseId)
        {
            if (csSampleProject.HasLoadCase(loadCaseId)) return csSampleProject.GetLoadCaseItems(loadCaseId);
            if (csDbConfig.DatabaseDisabled) return new List<LoadCaseItem>();
            using (var db = new analyticsEntities())
            {
                // Items are matched through the LoadCase navigation and returned unsorted; items
                // written by this class never include summary rows.
                return db.LoadCaseItem.Where(r => r.LoadCase.ID == loadCaseId)
                    .ToList();
            }
        }

        public static LoadCondition getLoadConditionById(int selectedId)
        {
            // There is no sample check here, so a sample condition ID gets null when the database
            // is off and is otherwise looked up in the database.
            if (csDbConfig.DatabaseDisabled) return null;
            using (var db = new analyticsEntities())
            {
                return db.LoadCondition.Where(r => r.ID == selectedId).FirstOrDefault();
            }
        }
    }
}
