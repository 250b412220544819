using System.Collections.Generic;

namespace TorriTra
{
    /// <summary>
    /// One project of a company. HullData holds the serialised hull; the two material IDs point at
    /// naMaterial rows.
    /// </summary>
    public class Yacht
    {
        public Yacht()
        {
            this.Compartment = new HashSet<Compartment>();
            this.LoadCase = new HashSet<LoadCase>();
            this.LoadCaseRevision = new HashSet<LoadCaseRevision>();
            this.LoadCondition = new HashSet<LoadCondition>();
            this.MonitoringReport = new HashSet<MonitoringReport>();
            this.WeightInfo = new HashSet<WeightInfo>();
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public int CompanyID { get; set; }
        public byte[] HullData { get; set; }
        public int HullMaterialID { get; set; }
        public int SSMaterialID { get; set; }
        /// <summary>
        /// "Motoryacht" or "Sailing Yacht".
        /// </summary>
        public string YachtType { get; set; }
        /// <summary>
        /// "Mono Hull" or "Catamaran".
        /// </summary>
        public string HullType { get; set; }

        public virtual Company Company { get; set; }
        public virtual ICollection<Compartment> Compartment { get; set; }
        public virtual ICollection<LoadCase> LoadCase { get; set; }
        public virtual ICollection<LoadCaseRevision> LoadCaseRevision { get; set; }
        /// <summary>
        /// Load conditions point here through their ProjectID.
        /// </summary>
        public virtual ICollection<LoadCondition> LoadCondition { get; set; }
        public virtual ICollection<MonitoringReport> MonitoringReport { get; set; }
        public virtual ICollection<WeightInfo> WeightInfo { get; set; }
    }
}
