/*
 * Reads the configured company's category rows from the analytics database and returns them in two
 * shapes: a lookup from normalized name to sort order, and a sorted list. NormalizeKey builds the
 * lookup key, so names that differ only in case, spacing or punctuation share one entry. Both
 * queries rank a missing or non-positive Order as int.MaxValue, which puts such categories last.
 * Both return an empty result when no company is set or the query throws.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TorriTra.Objects;

namespace TorriTra.DataAccessLayer
{
    public class repoCategory
    {
        /// <summary>
        /// Aktif şirketin tanımlı kategorileri: normalize edilmiş ad → sıra (küçük önce).
        /// Eşleme yalnızca bu şirkete ait satırlara uygulanır; diğer firmaların verisi dahil edilmez.
        /// </summary>
        public static Dictionary<string, int> GetCategoryOrderByYacht(int yachtId)
        {
            // An ordinal comparer is enough here because NormalizeKey has already upper-cased
            // every key.
            var dict = new Dictionary<string, int>(System.StringComparer.Ordinal);
            if (csSampleProject.IsSampleYacht(yachtId))
                return dict;

            int companyId = csDbConfig.companyId;
            if (companyId <= 0)
                return dict;

            try
            {
                using (var db = new analyticsEntities())
                {
                    var cats = db.Category.Where(c => c.CompanyID == companyId).ToList();
                    foreach (var c in cats)
                    {
                        string key = NormalizeKey(c.Name);
                        if (key.Length == 0) continue;
                        // Duplicate keys keep the smallest order. For example, "Fuel Oil" with
                        // Order 3 and "FUEL-OIL" with Order 0 both become "FUELOIL"; the 0 counts
                        // as int.MaxValue, so 3 is kept.
                        int order = c.Order.HasValue && c.Order.Value > 0 ? c.Order.Value : int.MaxValue;
                        if (!dict.ContainsKey(key) || order < dict[key])
                            dict[key] = order;
                    }
                }
            }
            catch
            {
                // A failure returns a fresh empty map, not the partly filled dict.
                return new Dictionary<string, int>(System.StringComparer.Ordinal);
            }

            return dict;
        }

        /// <summary>
        /// Aktif şirket kategorileri; sıra: Order küçük önce (tanımsızlar sonda), eşitlikte ada göre.
        /// </summary>
        public static List<Category> GetCategoriesForCompany()
        {
            if (csDbConfig.DatabaseDisabled)
                return new List<Category>();

            int companyId = csDbConfig.companyId;
            if (companyId <= 0)
                return new List<Category>();

            try
            {
                using (var db = new analyticsEntities())
                {
                    // The rows are materialized first, so the culture-aware name comparer in
                    // ThenBy runs in memory.
                    return db.Category
                        .Where(c => c.CompanyID == companyId)
                        .ToList()
                        .OrderBy(c => (c.Order.HasValue && c.Order.Value > 0) ? c.Order.Value : int.MaxValue)
                        .ThenBy(c => c.Name, System.StringComparer.CurrentCultureIgnoreCase)
                        .ToList();
                }
            }
            catch
            {
                return new List<Category>();
            }
        }

        /// <summary>Yükleme koşulu kategori adı ile eşleme anahtarı.</summary>
        public static string NormalizeKey(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            // Turkish upper-casing maps "i" to "İ" and "ı" to "I", so "yakıt" becomes "YAKIT".
            string n = name.Trim().ToUpper(new CultureInfo("tr-TR"));
            var sb = new StringBuilder(n.Length);
            foreach (char c in n)
            {
                // Only letters and digits survive, so "Yakıt Tankı-1" becomes "YAKITTANKI1".
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
