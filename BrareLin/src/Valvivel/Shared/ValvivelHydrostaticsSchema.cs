/*
 * Static string constants naming hydrostatic result entries, each built by joining Prefix to a
 * descriptive name so every key shares one prefix.
 */
namespace Valvivel.Shared
{
    public static class ValvivelHydrostaticsSchema
    {
        /// <summary>
        /// Changing this renames every key built from it; const values are compiled into callers,
        /// so other assemblies keep old keys until rebuilt.
        /// </summary>
        public const string Prefix = "NHS_";
        public const string Lwl = Prefix + "WaterlineLength";
        public const string Bwl = Prefix + "WaterlineBeam";
        public const string Tc = Prefix + "CanoeBodyDraft";
        public const string Vc = Prefix + "DisplacedVolume";
        public const string Sc = Prefix + "WettedSurface";
        public const string Cp = Prefix + "PrismaticCoeff";
        public const string LcbFromZero = Prefix + "LCBFromZero";
        public const string LcfFromZero = Prefix + "LCFFromZero";
        public const string MidshipFromZero = Prefix + "MidshipFromZero";
        
        /// <summary>
        /// The midship-relative keys get the short names, while zero-referenced positions carry the
        /// FromZero suffix, so pick the matching pair.
        /// </summary>
        public const string LcbFromMidship = Prefix + "LCB";       // LCBFromMidship kısaltması
        public const string LcfFromMidship = Prefix + "LCF";       // LCFFromMidship kısaltması
        public const string WaterplaneArea = Prefix + "WaterplaneArea";
        public const string Gmt = Prefix + "GMt";
        public const string ComputedAt = Prefix + "ComputedAt";
        public const string Source = Prefix + "Source";

        // Katamaran hull separation
        public const string HullSeparation = Prefix + "HullSeparation";
        public const string DemihullBeam = Prefix + "DemihullBeam";

        /// <summary>
        /// A literal rather than Prefix-built, so editing Prefix leaves this key unchanged.
        /// </summary>
        public const string Vcg = "NHS_Vcg";

    }

}
