namespace TorriTra
{
    /// <summary>
    /// Links a tank Compartment to the WeightInfo row that mirrors it in the weight list.
    /// </summary>
    public class TankInfoRelation
    {
        public int ID { get; set; }
        public int WeightInfoID { get; set; }
        public int CompartmentID { get; set; }

        public virtual Compartment Compartment { get; set; }
        public virtual WeightInfo WeightInfo { get; set; }
    }
}
