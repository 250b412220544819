/*
 * Weight and centre of gravity for one condition of a yacht, identified by ProjectID and a Type
 * string.
 */
namespace TorriTra
{
    public class LoadCondition
    {
        public int ID { get; set; }
        public int ProjectID { get; set; }
        public string Type { get; set; }
        public double Weight { get; set; }
        public double LCG { get; set; }
        public double TCG { get; set; }
        public double VCG { get; set; }
        public virtual Yacht Yacht { get; set; }
    }
}
