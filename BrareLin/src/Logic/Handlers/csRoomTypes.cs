using System;
using System.Collections.Generic;
using System.Linq;


using TorriTra;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// What a flooding preset is allowed to be, and how damage of it is treated.
    ///
    /// A room is either a Tank or a Compartment; anything not typed as a compartment is treated
    /// as a tank.
    /// </summary>
    internal static class csRoomTypes
    {
        public const string Tank = "Tank";
        public const string CompartmentType = "Compartment";

        //////////////////////////////////////////////////////////////////
        // Classification

        public static bool IsTank(Compartment c)
        {
            // A type we do not recognise is held to the compliance standard, not to the lenient one.
            return c != null && !IsCompartment(c);
        }

        public static bool IsCompartment(Compartment c)
        {
            // Trimmed and case-insensitive, so " compartment " counts as a compartment. Anything
            // else, including null, does not.
            return c != null && string.Equals(c.Type?.Trim(), CompartmentType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The name written into the report. Anything that is not a compartment is a Tank, because that
        /// is what the report has always labelled the rest.
        /// </summary>
        public static string Display(Compartment c)
        {
            return IsCompartment(c) ? CompartmentType : Tank;
        }

        /// <summary>
        /// Permeability of the imaginary damage for compliance-check purposes, as a fraction.
        ///
        /// DamagedPermability is a percent and is per room. An empty or out-of-range value falls
        /// back to the Intact value, and only where that is also out of range is it the kind's own
        /// default — 95 % for compartments, 98 % for tanks.
        /// </summary>
        public static double DamagedPermeabilityFraction(Compartment c)
        {
            // A null room gets the compartment default of 95 %.
            if (c == null) return 0.95;

            var p = c.DamagedPermability;
            // Valid values are those above 0 and up to 100. Example: DamagedPermability 0 with
            // IntactPermability 85 gives 0.85, and both at 0 gives 0.98 for a tank.
            if (p <= 0 || p > 100)
                p = c.IntactPermability > 0 && c.IntactPermability <= 100
                    ? c.IntactPermability
                    : IsCompartment(c)
                        ? 95.0
                        : 98.0;

            return p / 100.0;
        }

        /// <summary>
        /// Rooms myFlooding may be handed to flood: every room with a box or a custom geometry.
        /// </summary>
        public static List<Compartment> FloodableRooms(IEnumerable<Compartment> all)
        {
            return (all ?? Enumerable.Empty<Compartment>())
                .Where(HasGeometryDefinition)
                .ToList();
        }

        public static bool HasGeometryDefinition(Compartment c)
        {
            return HasBoxDefinition(c) || HasCustomGeometry(c);
        }

        public static bool HasCustomGeometry(Compartment c)
        {
            // An empty geometry array counts as no custom geometry.
            return c != null && c.TankGeometry != null && c.TankGeometry.Length > 0;
        }

        public static bool HasBoxDefinition(Compartment c)
        {
            if (c == null) return false;
            // Any single non-zero bound counts as a box. A room with all six bounds at zero is not
            // floodable unless it has custom geometry.
            return c.Aft != 0
                || c.Fore != 0
                || c.Port != 0
                || c.Starboard != 0
                || c.Top != 0
                || c.Bottom != 0;
        }

        public static readonly string[] All = { Tank, CompartmentType };
    }
}
