namespace TorriTra
{
    //Links a HydroStab load case to a Weight load case.
    public class LoadCaseLink
    {
        public int ID { get; set; }
        public int HydroStabLoadCaseID { get; set; }
        public int WeightLoadCaseID { get; set; }

        /// <summary>
        /// The two navigations map HydroStabLoadCaseID and WeightLoadCaseID; the mapping decides
        /// which is which.
        /// </summary>
        public virtual LoadCase LoadCase { get; set; }
        public virtual LoadCase LoadCase1 { get; set; }
    }
}
