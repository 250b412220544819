/*
 * Returns a yacht's load conditions: the built-in conditions for the sample yacht, an empty list
 * when the database is disabled, and otherwise the rows whose ProjectID equals the id, ordered by
 * ID.
 */
using System.Collections.Generic;
using System.Linq;
using TorriTra.Objects;

namespace TorriTra.DataAccessLayer
{
    public class repoLoadCondition
    {
        public static List<LoadCondition> GetByYachtId(int yachtId)
        {
            if (csSampleProject.IsSampleYacht(yachtId))
                return csSampleProject.GetConditions();
            if (csDbConfig.DatabaseDisabled)
                return new List<LoadCondition>();

            using (var db = new analyticsEntities())
            {
                return db.LoadCondition.Where(l => l.ProjectID == yachtId).OrderBy(l => l.ID).ToList();
            }
        }
    }
}
