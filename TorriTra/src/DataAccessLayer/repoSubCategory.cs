/*
 * Reads the sub-category rows of one main category, sorted by name, with a raw SQL query. When the
 * database is disabled or the query fails, it returns an empty list instead.
 */
using System.Collections.Generic;
using System.Linq;
using TorriTra.Objects;

namespace TorriTra.DataAccessLayer
{
    /// <summary>Alt kategori satırı</summary>
    public class SubCategoryRow
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int MainCategoryID { get; set; }
    }

    /// <summary>SubCategory tablosu erişimi</summary>
    public class repoSubCategory
    {
        /// <summary>Verilen ana kategoriye ait alt kategoriler</summary>
        public static List<SubCategoryRow> GetByMainCategory(int mainCategoryId)
        {
            if (csDbConfig.DatabaseDisabled) return new List<SubCategoryRow>();
            try
            {
                using (analyticsEntities db = new analyticsEntities())
                {
                    // The {0} placeholder is sent as a query parameter. The result columns ID,
                    // Name and MainCategoryID are mapped onto the SubCategoryRow properties by
                    // name.
                    return db.Database.SqlQuery<SubCategoryRow>(
                        "SELECT ID, Name, MainCategoryID FROM SubCategory WHERE MainCategoryID = {0} ORDER BY Name",
                        mainCategoryId).ToList();
                }
            }
            catch { return new List<SubCategoryRow>(); }
        }
    }
}
