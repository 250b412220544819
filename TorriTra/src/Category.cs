/*
 * Analytics entity for a category that may belong to a company and may carry a sort order. The
 * constructor fills its three child collections with empty hash sets, so subcategories and weight
 * records can be added before anything is loaded.
 */
using System.Collections.Generic;

namespace TorriTra
{
    public class Category
    {
        public Category()
        {
            this.SubCategory = new HashSet<SubCategory>();
            this.WeightInfo = new HashSet<WeightInfo>();
            this.WeightInfoSnapshot = new HashSet<WeightInfoSnapshot>();
        }

        public string Name { get; set; }
        public int ID { get; set; }
        public int? CompanyID { get; set; }
        public int? Order { get; set; }

        public virtual Company Company { get; set; }
        public virtual ICollection<SubCategory> SubCategory { get; set; }
        public virtual ICollection<WeightInfo> WeightInfo { get; set; }
        public virtual ICollection<WeightInfoSnapshot> WeightInfoSnapshot { get; set; }
    }
}
