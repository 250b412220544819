namespace TorriTra
{
    /// <summary>
    /// A tank link frozen in a RevisionSet, kept as plain source IDs.
    /// </summary>
    public class TankInfoRelationSnapshot
    {
        public int ID { get; set; }
        public int RevisionSetID { get; set; }
        public int SourceWeightInfoID { get; set; }
        public int SourceCompartmentID { get; set; }

        public virtual RevisionSet RevisionSet { get; set; }
    }
}
