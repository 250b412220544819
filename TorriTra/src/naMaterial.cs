/*
 * Named material belonging to exactly one company through CompanyID.
 */
namespace TorriTra
{
    public class naMaterial
    {
        public string Name { get; set; }
        public int ID { get; set; }
        public int CompanyID { get; set; }
        public virtual Company Company { get; set; }
    }
}
