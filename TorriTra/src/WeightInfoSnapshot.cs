namespace TorriTra
{
    /// <summary>
    /// A WeightInfo row frozen in a RevisionSet; SourceWeightInfoID is the copied row's ID, not a
    /// foreign key.
    /// </summary>
    public class WeightInfoSnapshot
    {
        public int ID { get; set; }
        public int RevisionSetID { get; set; }
        public int SourceWeightInfoID { get; set; }
        public int YachtID { get; set; }
        public double Weight { get; set; }
        public string Location { get; set; }
        public double LCG { get; set; }
        public double TCG { get; set; }
        public double VCG { get; set; }
        public string Category { get; set; }
        public string Item { get; set; }
        public string Brand { get; set; }
        public System.DateTime? LastEdit { get; set; }
        public double? Area { get; set; }
        public double? Density { get; set; }
        public double? Margin { get; set; }
        public double? OnboardRatio { get; set; }
        public double? ActualWeight { get; set; }
        /// <summary>
        /// "Pending" or "PushedByHydroStab".
        /// </summary>
        public string Status { get; set; }
        public int? CategoryID { get; set; }

        public virtual RevisionSet RevisionSet { get; set; }
        public virtual Category Category1 { get; set; }
    }
}
