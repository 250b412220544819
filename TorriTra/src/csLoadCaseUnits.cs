namespace TorriTra
{
    /// <summary>
    /// Light ship load cases store their mass in KILOGRAM; every other load case stores tonne.
    /// </summary>
    public static class csLoadCaseUnits
    {
        public const string LightShipSource = "LightShip";

        public static bool StoresMassInKg(this LoadCase lc)
        {
            // The comparison ignores case, so "lightship" matches too; a null case gives false.
            return lc != null && string.Equals(lc.Source, LightShipSource, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: a light ship case holding 250000 gives 250 tonnes; a null case or null mass
        /// gives 0.
        /// </summary>
        public static double DisplacementTonnes(this LoadCase lc)
        {
            if (lc == null) { return 0; }
            double displacement = lc.TotalMassTonne ?? 0;
            return lc.StoresMassInKg() ? displacement / 1000.0 : displacement;
        }

        public static double DisplacementKg(this LoadCase lc)
        {
            return lc.DisplacementTonnes() * 1000.0;
        }
    }
}
