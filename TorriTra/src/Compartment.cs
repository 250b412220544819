/*
 * Analytics entity for one compartment of a yacht: its type, fluid, permeabilities, specific
 * gravity, bounding planes, volume, optional centres of gravity and raw geometry bytes. It starts
 * with empty collections of load case items and tank relations, and CompartmentSnapshot carries
 * the same scalar fields under a revision set.
 */
using System.Collections.Generic;

namespace TorriTra
{
    public class Compartment
    {
        public Compartment()
        {
            this.LoadCaseItem = new HashSet<LoadCaseItem>();
            this.TankInfoRelation = new HashSet<TankInfoRelation>();
        }

        public int ID { get; set; }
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
        public int YachtID { get; set; }
        public double Volume { get; set; }
        /// <summary>
        /// The three centres are nullable, unlike the bounds and volume, so they may be missing
        /// while those are always present.
        /// </summary>
        public double? LCG { get; set; }
        public double? TCG { get; set; }
        public double? VCG { get; set; }

        public byte[] TankGeometry { get; set; }

        public virtual ICollection<LoadCaseItem> LoadCaseItem { get; set; }
        public virtual ICollection<TankInfoRelation> TankInfoRelation { get; set; }
        public virtual Yacht Yacht { get; set; }
    }
}
