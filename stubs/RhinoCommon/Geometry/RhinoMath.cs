// A stand-in for RhinoCommon's Rhino.RhinoMath, Rhino.UnitSystem and Rhino.IndexPair, written for
// this project: only the members the project calls.
using System;

namespace Rhino
{
    /// <summary>
    /// Length units of a model. The numbers are those the host uses for the same units.
    /// </summary>
    public enum UnitSystem
    {
        /// <summary>Millimeters.</summary>
        Millimeters = 2,
        /// <summary>Meters.</summary>
        Meters = 4,
        /// <summary>Inches.</summary>
        Inches = 8,
    }

    /// <summary>
    /// A pair of indices, such as the two topology vertices of a mesh edge.
    /// </summary>
    [Serializable]
    public struct IndexPair
    {
        private int m_i;
        private int m_j;

        internal IndexPair(int i, int j)
        {
            m_i = i;
            m_j = j;
        }

        /// <summary>The first index.</summary>
        public int I { get { return m_i; } set { m_i = value; } }

        /// <summary>The second index.</summary>
        public int J { get { return m_j; } set { m_j = value; } }
    }

    /// <summary>
    /// Constants and small helpers for angles and units.
    /// </summary>
    public static class RhinoMath
    {
        /// <summary>A number this small counts as zero.</summary>
        public const double ZeroTolerance = 1.0e-12;

        /// <summary>The square root of the double-precision machine epsilon.</summary>
        public const double SqrtEpsilon = 1.490116119384765625e-8;

        /// <summary>The index that marks "no index".</summary>
        public const int UnsetIntIndex = -2147483647;

        /// <summary>The number that marks an unset double.</summary>
        internal const double UnsetValue = -1.23432101234321e+308;

        /// <summary>
        /// Converts degrees to radians.
        /// </summary>
        public static double ToRadians(double degrees)
        {
            return degrees * (Math.PI / 180.0);
        }

        /// <summary>
        /// Converts radians to degrees.
        /// </summary>
        public static double ToDegrees(double radians)
        {
            return radians * (180.0 / Math.PI);
        }

        /// <summary>
        /// The factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units.
        /// </summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            return MetersPerUnit(from) / MetersPerUnit(to);
        }

        private static double MetersPerUnit(UnitSystem units)
        {
            switch (units)
            {
                case UnitSystem.Millimeters: return 0.001;
                case UnitSystem.Meters: return 1.0;
                case UnitSystem.Inches: return 0.0254;
                default: return 1.0;
            }
        }

        /// <summary>
        /// True when the value is finite and not the unset marker.
        /// </summary>
        internal static bool IsValidDouble(double x)
        {
            return x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        }
    }
}
