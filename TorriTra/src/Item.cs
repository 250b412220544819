/*
 * Named item belonging to exactly one company through CompanyID.
 */
namespace TorriTra
{
    public class Item
    {
        public string Name { get; set; }
        public int ID { get; set; }
        public int CompanyID { get; set; }
        public virtual Company Company { get; set; }
    }
}
