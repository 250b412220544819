/*
 * Entity row for a subdivision of a category: its id, its name, the parent category's id, and the
 * weight items filed under it.
 */
using System.Collections.Generic;

namespace TorriTra
{
    /// <summary>
    /// A subdivision of a Category, linked through MainCategoryID.
    /// </summary>
    public class SubCategory
    {
        public SubCategory()
        {
            // Starts as an empty set, so items can be added to a new row without a null check.
            this.WeightInfo = new HashSet<WeightInfo>();
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public int MainCategoryID { get; set; }

        public virtual Category Category { get; set; }
        public virtual ICollection<WeightInfo> WeightInfo { get; set; }
    }
}
