/*
 * Copy of one load case link under a RevisionSet, holding both linked load case ids as plain
 * source ids.
 */
namespace TorriTra
{
    public class LoadCaseLinkSnapshot
    {
        public int ID { get; set; }
        public int RevisionSetID { get; set; }
        public int SourceHydroStabLoadCaseID { get; set; }
        public int SourceWeightLoadCaseID { get; set; }
        public virtual RevisionSet RevisionSet { get; set; }
    }
}
