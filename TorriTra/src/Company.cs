/*
 * Root analytics entity for a company that owns categories, items, locations, materials, yachts
 * and weight material records. The constructor gives each navigation collection an empty hash set,
 * so a new company can be filled and added to the analyticsEntities context without null checks on
 * any of them.
 */
using System.Collections.Generic;

namespace TorriTra
{
    public class Company
    {
        public Company()
        {
            this.Category = new HashSet<Category>();
            this.Item = new HashSet<Item>();
            this.Location = new HashSet<Location>();
            this.naMaterial = new HashSet<naMaterial>();
            this.Yacht = new HashSet<Yacht>();
            this.WeightMaterial = new HashSet<WeightMaterial>();
            this.WeightBaseMaterial = new HashSet<WeightBaseMaterial>();
        }

        public int ID { get; set; }
        public string Name { get; set; }

        public virtual ICollection<Category> Category { get; set; }
        public virtual ICollection<Item> Item { get; set; }
        public virtual ICollection<Location> Location { get; set; }
        public virtual ICollection<naMaterial> naMaterial { get; set; }
        public virtual ICollection<Yacht> Yacht { get; set; }
        public virtual ICollection<WeightMaterial> WeightMaterial { get; set; }
        public virtual ICollection<WeightBaseMaterial> WeightBaseMaterial { get; set; }
    }
}
