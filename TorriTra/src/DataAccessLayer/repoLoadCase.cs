/*
 * Reads load cases and their items, serving the sample project's in-memory data when an ID or
 * yacht belongs to it and the database otherwise. The sample check runs before the
 * disabled-database check, so sample data is returned even when the database is off.
 * DeleteLoadCase removes a case, its items and any linked twin inside one transaction.
 * DeleteSingleLoadCase stages each removal on the shared context, and a single SaveChanges writes
 * them all.
 */
using TorriTra.Objects;
using System.Collections.Generic;
using System.Linq;

namespace TorriTra.DataAccessLayer
{
    public class repoLoadCase
    {

        public static LoadCase GetById(int id)
        {
            if (csSampleProject.HasLoadCase(id))
            {
                return csSampleProject.GetLoadCase(id);
            }

            if (csDbConfig.DatabaseDisabled)
            {
                return null;
            }

            using (analyticsEntities db = new analyticsEntities())
            {
                // Returns null when no load case has this ID.
                return db.LoadCase.FirstOrDefault(x => x.ID == id);
            }
        }

        public static LoadCase GetLightShipById(int yachtId)
        {
            if (csSampleProject.IsSampleYacht(yachtId))
            {
                return csSampleProject.GetLightShip();
            }

            if (csDbConfig.DatabaseDisabled)
            {
                return null;
            }

            using (analyticsEntities db = new analyticsEntities())
            {
                // The light ship is the load case whose Source is exactly "LightShip". If a yacht
                // has several, whichever the query returns first is used, and null is returned if
                // there is none.
                return db.LoadCase.FirstOrDefault(x => x.YachtID == yachtId && x.Source == "LightShip");
            }
        }

        public static List<LoadCaseItem> GetLoadCaseItemsByLoadCaseId(int loadCaseId)
        {
            if (csSampleProject.HasLoadCase(loadCaseId))
            {
                return csSampleProject.GetLoadCaseItems(loadCaseId);
            }

            if (csDbConfig.DatabaseDisabled)
            {
                return new List<LoadCaseItem>();
            }

            using (analyticsEntities db = new analyticsEntities())
            {
                // Sorted by ID so callers get the items in a stable order.
                return db.LoadCaseItem
                         .Where(x => x.LoadCaseID == loadCaseId)
                         .OrderBy(x => x.ID)
                         .ToList();
            }
        }

        // Remove a computation and, when it is one side of a weight/HS pair, its twin,
        // so that neither side is left behind on its own. LoadCaseItem rows are children
        // of their LoadCase, so they go too.
        public static void DeleteLoadCase(int loadCaseId)
        {
            if (csSampleProject.HasLoadCase(loadCaseId))
            {
                // Sample load cases are never deleted, and the call returns without effect or
                // error.
                return;
            }

            if (csDbConfig.DatabaseDisabled)
            {
                return;
            }

            // The retry suspension and the context are both disposed when the block ends, after
            // the commit or the rollback.
            using (csDbRetry.Suspend())
            using (analyticsEntities db = new analyticsEntities())
            {
                using (var tr = db.Database.BeginTransaction())
                {
                    try
                    {
                        // Only the first link that mentions this ID is followed. When one is
                        // found, both of its cases are deleted, whichever side was passed in.
                        LoadCaseLink link = db.LoadCaseLink
                            .FirstOrDefault(x => x.HydroStabLoadCaseID == loadCaseId || x.WeightLoadCaseID == loadCaseId);
                        if (link != null)
                        {
                            DeleteSingleLoadCase(db, link.HydroStabLoadCaseID);
                            DeleteSingleLoadCase(db, link.WeightLoadCaseID);
                            db.LoadCaseLink.Remove(link);
                        }
                        else
                        {
                            DeleteSingleLoadCase(db, loadCaseId);
                        }

                        // Nothing reaches the database before this one SaveChanges, so the link,
                        // both cases and their items are committed together. Any exception rolls
                        // the transaction back and is rethrown.
                        db.SaveChanges();
                        tr.Commit();
                    }
                    catch
                    {
                        tr.Rollback();
                        throw;
                    }
                }
            }
        }

        private static void DeleteSingleLoadCase(analyticsEntities db, int loadCaseId)
        {
            // A missing case is skipped quietly, and its items are then not removed either.
            // Removals are only staged here, and the caller's SaveChanges writes them.
            LoadCase loadCase = db.LoadCase.FirstOrDefault(x => x.ID == loadCaseId);
            if (loadCase == null)
            {
                return;
            }

            List<LoadCaseItem> rows = db.LoadCaseItem.Where(x => x.LoadCaseID == loadCaseId).ToList();
            db.LoadCaseItem.RemoveRange(rows);
            db.LoadCase.Remove(loadCase);
        }
    }
}
