/*
 * One line of a monitoring report: expected and actual weight, on-board ratio and estimated final
 * weight for an item named by text, not by id.
 */
namespace TorriTra
{
    public class MonitoringReportItem
    {
        public int ID { get; set; }
        public int MonitoringReportID { get; set; }
        public double ExpectedWeight { get; set; }
        public double ActualWeight { get; set; }
        public double OnBoardRatio { get; set; }
        public double EstimatedFinalWeight { get; set; }
        public string ItemName { get; set; }
        public string ItemCategory { get; set; }

        public virtual MonitoringReport MonitoringReport { get; set; }
    }
}
