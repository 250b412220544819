/*
 * Numbered weight monitoring report for a yacht, with a creation date and note. The constructor
 * gives it an empty item collection, so MonitoringReportItem rows can be added straight away.
 */
using System.Collections.Generic;

namespace TorriTra
{
    public class MonitoringReport
    {
        public MonitoringReport()
        {
            this.MonitoringReportItem = new HashSet<MonitoringReportItem>();
        }

        public int ID { get; set; }
        public int YachtID { get; set; }
        public int Number { get; set; }
        public System.DateTime CreateDate { get; set; }
        public string Note { get; set; }

        public virtual Yacht Yacht { get; set; }
        public virtual ICollection<MonitoringReportItem> MonitoringReportItem { get; set; }
    }
}
