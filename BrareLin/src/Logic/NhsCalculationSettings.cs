// Calculation precision: one preset per CalculationMode, read by the hydrostatic and GZ solvers.
namespace BrareLin.Logic
{
    /// <summary>
    /// The precision the solvers work to. Only <see cref="Mode"/> is set (by the settings
    /// dialog); every tolerance and iteration limit below is read from the preset of the current
    /// mode. The mode is kept in memory for the session and starts as Medium.
    /// </summary>
    internal static class NhsCalculationSettings
    {
        /// <summary>
        /// One row of solver limits. Volumes are in cubic millimetres or cubic metres as the
        /// member names say, lengths in millimetres and angles in degrees.
        /// </summary>
        private sealed class Preset
        {
            public double VolumeTolerance_mm3;
            public double GZVolumeTolerance_mm3;
            public double MeshVolumeTolerance_m3;
            public double LcbLcgTolerance_mm;
            public int MaxIterations;
            public int MaxIterationsLarge;
            public int MaxIterationsMesh;
            public int MeshGridMinCount;
            public double MeshRelativeTolerance;
            public double GZAngleStep;
            public int TrimIterations;
            public int DraftIterations;
        }

        /// <summary>
        /// Loose volume tolerance (0.5 L = 5e5 mm³) and few iterations, as the settings dialog
        /// describes the Fast mode.
        /// </summary>
        private static readonly Preset Fast = new Preset
        {
            VolumeTolerance_mm3 = 5.0e5,
            GZVolumeTolerance_mm3 = 5.0e5,
            MeshVolumeTolerance_m3 = 5.0e-4,
            LcbLcgTolerance_mm = 5.0,
            MaxIterations = 30,
            MaxIterationsLarge = 60,
            MaxIterationsMesh = 30,
            MeshGridMinCount = 16,
            MeshRelativeTolerance = 0.05,
            GZAngleStep = 5.0,
            TrimIterations = 4,
            DraftIterations = 8
        };

        /// <summary>Balanced tolerance (0.1 L = 1e5 mm³), the default.</summary>
        private static readonly Preset Medium = new Preset
        {
            VolumeTolerance_mm3 = 1.0e5,
            GZVolumeTolerance_mm3 = 1.0e5,
            MeshVolumeTolerance_m3 = 1.0e-4,
            LcbLcgTolerance_mm = 2.0,
            MaxIterations = 50,
            MaxIterationsLarge = 100,
            MaxIterationsMesh = 60,
            MeshGridMinCount = 32,
            MeshRelativeTolerance = 0.02,
            GZAngleStep = 2.5,
            TrimIterations = 8,
            DraftIterations = 15
        };

        /// <summary>Tight volume tolerance (0.01 L = 1e4 mm³) and more iterations.</summary>
        private static readonly Preset Precise = new Preset
        {
            VolumeTolerance_mm3 = 1.0e4,
            GZVolumeTolerance_mm3 = 1.0e4,
            MeshVolumeTolerance_m3 = 1.0e-5,
            LcbLcgTolerance_mm = 0.5,
            MaxIterations = 100,
            MaxIterationsLarge = 200,
            MaxIterationsMesh = 120,
            MeshGridMinCount = 64,
            MeshRelativeTolerance = 0.005,
            GZAngleStep = 1.0,
            TrimIterations = 15,
            DraftIterations = 30
        };

        /// <summary>The current precision. Medium until the settings dialog changes it.</summary>
        public static CalculationMode Mode { get; set; } = CalculationMode.Medium;

        /// <summary>
        /// The preset of the current mode. A value outside the enum falls back to Medium, as the
        /// settings dialog does when it shows the mode.
        /// </summary>
        private static Preset Current
        {
            get
            {
                switch (Mode)
                {
                    case CalculationMode.Fast: return Fast;
                    case CalculationMode.Precise: return Precise;
                    default: return Medium;
                }
            }
        }

        /// <summary>Accepted error of the upright Brep displacement solve, in mm³.</summary>
        public static double VolumeTolerance_mm3 => Current.VolumeTolerance_mm3;

        /// <summary>Accepted error of the Brep displacement solve at each GZ heel, in mm³.</summary>
        public static double GZVolumeTolerance_mm3 => Current.GZVolumeTolerance_mm3;

        /// <summary>Accepted error of the mesh displacement solves, in m³.</summary>
        public static double MeshVolumeTolerance_m3 => Current.MeshVolumeTolerance_m3;

        /// <summary>Accepted LCB-to-LCG distance of the trim solves, in mm.</summary>
        public static double LcbLcgTolerance_mm => Current.LcbLcgTolerance_mm;

        /// <summary>Iteration limit of the Brep draft bisections.</summary>
        public static int MaxIterations => Current.MaxIterations;

        /// <summary>Iteration limit of the upright draft bisection, which starts from the whole hull height.</summary>
        public static int MaxIterationsLarge => Current.MaxIterationsLarge;

        /// <summary>Iteration limit of the mesh draft and trim solves.</summary>
        public static int MaxIterationsMesh => Current.MaxIterationsMesh;

        /// <summary>Minimum grid count of the hull meshing; more quads per face when higher.</summary>
        public static int MeshGridMinCount => Current.MeshGridMinCount;

        /// <summary>Relative meshing tolerance of the hull meshing; a finer mesh when lower.</summary>
        public static double MeshRelativeTolerance => Current.MeshRelativeTolerance;

        /// <summary>Heel step of the full GZ sweep from 0° to 90°, in degrees.</summary>
        public static double GZAngleStep => Current.GZAngleStep;

        /// <summary>Outer trim passes of the trimmed-float solve.</summary>
        public static int TrimIterations => Current.TrimIterations;

        /// <summary>Draft steps inside each trim pass of the trimmed-float solve.</summary>
        public static int DraftIterations => Current.DraftIterations;
    }
}
