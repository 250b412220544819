/*
 * Reads the items of one load case straight from the database, unordered and without the
 * sample-project or disabled-database checks that repoLoadCase applies.
 */
using TorriTra.Objects;
using System.Collections.Generic;
using System.Linq;

namespace TorriTra.DataAccessLayer
{
    public class repoLoadCaseItem
    {

        public static List<LoadCaseItem> GetLoadCaseItemsByLoadCaseId(int loadCaseId)
        {
            using (analyticsEntities db = new analyticsEntities())
            {
                return db.LoadCaseItem.Where(x => x.LoadCaseID == loadCaseId).ToList();
            }
        }
    }
}
