/*
 * Frozen copy of a compartment's scalar fields held under one RevisionSet. It has no navigation
 * property to the live Compartment, only the int SourceCompartmentID. It also leaves out the tank
 * geometry bytes and the child collections.
 */
namespace TorriTra
{
    public class CompartmentSnapshot
    {
        public int ID { get; set; }
        public int RevisionSetID { get; set; }
        public int SourceCompartmentID { get; set; }
        public int YachtID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public double IntactPermability { get; set; }
        public double DamagedPermability { get; set; }
        public double SpecificGravity { get; set; }
        public string FluidType { get; set; }
        public double Aft { get; set; }
        public double Fore { get; set; }
        public double Port { get; set; }
        public double Starboard { get; set; }
        public double Top { get; set; }
        public double Bottom { get; set; }
        public double Volume { get; set; }
        public double? LCG { get; set; }
        public double? TCG { get; set; }
        public double? VCG { get; set; }

        public virtual RevisionSet RevisionSet { get; set; }
    }
}
