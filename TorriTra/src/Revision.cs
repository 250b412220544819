/*
 * Flat record of one weight entry revision for a yacht: weight, arms, optional area, density,
 * margin, on-board ratio and actual weight, plus status and RevNumber. It has no navigation
 * properties, and location, category, item and brand are stored as names rather than ids.
 */
namespace TorriTra
{
    public class Revision
    {
        public System.DateTime Date { get; set; }
        public int YachtID { get; set; }
        public double Weight { get; set; }
        public string Location { get; set; }
        public double LCG { get; set; }
        public double TCG { get; set; }
        public double VCG { get; set; }
        public string Category { get; set; }
        public string Item { get; set; }
        public string Brand { get; set; }
        public double? Area { get; set; }
        public double? Density { get; set; }
        public int RevNumber { get; set; }
        public int ID { get; set; }
        public string Note { get; set; }
        public double? Margin { get; set; }
        public double? OnboardRatio { get; set; }
        public double? ActualWeight { get; set; }
        public string Status { get; set; }
    }
}
