using BrareLin.Logic.Extensions;
using TorriTra;
using TorriTra.DataAccessLayer;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// The one place where the load-case item table's mass unit lives.
    ///
    /// The displacement is tonnes and the overview boxes say <c>t</c>, so the cargo
    /// that makes it up has to be entered in tonnes as well. It used to be
    /// kilograms in this one table.
    ///
    /// So every mass the load case holds — on the load case itself and on the rows —
    /// is stored in tonnes and typed as tonnes, and this is the only way we edit it.
    /// The storage format is "0.000000" tonnes and the display format is "0.000" tonnes.
    /// </summary>
    public static class csLoadCaseItemUnits
    {
        /// <summary>
        /// Used only for conversion; there is no opposite direction, because nothing is written
        /// back in kilograms.
        /// </summary>
        private const double KgPerTonne = 1000.0;

        /// <summary>Six decimals is exactly one kilogram, so reloading never invents mass.</summary>
        public const string StorageFormat = "0.000000";

        /// <summary>What the grid shows — 3 decimals.</summary>
        public const string DisplayFormat = "0.000";

        // A kilogram-era row is this fraction of the displacement. Tonnes of
        // cargo, or fuel and ballast added on top of it, sit well clear of both
        // bounds, so legitimate numbers are never touched.
        private const double MinKilogramRatio = 300.0;
        /// <summary>
        /// Together with MinKilogramRatio this is the only window in which a load case is
        /// converted. A 5 t case whose rows sum to 5000 gives a ratio of 1000 and is converted,
        /// while rows summing to 5.2 give about 1 and are left alone.
        /// </summary>
        private const double MaxKilogramRatio = 3000.0;

        /// <summary>
        /// Kilograms to the tonnes the table works in. Migration only — there is no
        /// matching tonnes to kilograms any more, because nothing is stored in kilograms.
        /// </summary>
        public static double KilogramsToTonnes(double kilograms)
        {
            return kilograms / KgPerTonne;
        }

        public static string FormatMass(double tonnes)
        {
            // Invariant culture, so the stored text reads back the same whatever the machine's
            // decimal separator is.
            return tonnes.ToString(StorageFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>Nothing or an unreadable value is zero — a blank cell is not an error.</summary>
        public static double ParseMass(string stored)
        {
            double value;
            (stored ?? "").TryToNumber(out value);
            return value;
        }

        /// <summary>
        /// Summary rows say what they are. They never had a kilogram total written into them, so
        /// counting them would only ever push a load case over the threshold on arithmetic that has
        /// nothing to do with it.
        ///
        /// The names are stable strings, not prose we paraphrase.
        /// </summary>
        private static bool IsSummary(LoadCaseItem x)
        {
            var name = x?.CustomItemName;
            // Exact, case-sensitive matches. A renamed summary row would be counted as a real row
            // and would move the ratio.
            return name == "Total Loadcase" || name == "FS correction" || name == "VCG fluid";
        }

        /// <summary>
        /// Converts a load case that was written in kilograms into tonnes.
        ///
        /// The switch from kilograms to tonnes happened in the UI and never touched what was already
        /// stored, so a database kept across the change carries items in kilogram numbers that are
        /// read back, unannounced, as tonnes: a 5 t case becomes 5 000 t.
        ///
        /// Deciding is deliberately conservative. A load case that carries no items at all is left
        /// alone, because no items means nothing here says which unit they used. A table that totals
        /// anywhere near the case is already in the right unit and is not touched. Only a table whose
        /// rows total between 300 and 3000 times the displacement is converted; anything else far from
        /// the case is left as it is, with a line in the log, to be put right by hand.
        ///
        /// Returns the number of rows converted. Safe to run more than once: once every row is in
        /// tonnes the ratio is about 1 and nothing is converted twice.
        /// </summary>
        /// <param name="loadCase">The case and its displacement, rewritten in tonnes on the next save.</param>
        /// <param name="items">The rows, converted in place. Order is preserved.</param>
        public static int HealLegacyKilogramItems(LoadCase loadCase, List<LoadCaseItem> items)
        {
            // An empty or missing table gives no evidence of a unit, so it is never converted.
            if (loadCase == null || items == null || items.Count == 0) return 0;

            // The displacement, in tonnes.
            var displacementTonnes = csLoadCaseUnits.DisplacementTonnes(loadCase);
            // A zero or negative displacement would make the ratio meaningless or divide by zero.
            if (displacementTonnes <= 0.000000001) return 0;

            // Summary rows carry no mass a user wrote, so they say nothing about which unit
            // the rows around them were entered in, and counting them would only move the ratio.
            var real = items.Where(x => !IsSummary(x)).ToList();
            if (real.Count == 0) return 0;

            // Blank or unreadable totals count as zero, so they add nothing to the sum.
            var total = real.Sum(x => ParseMass(x.TotalMassTonne));
            // Rows that carry no mass say nothing about their unit.
            if (total <= 0.000000001) return 0;

            // Example: 3 rows totalling 12000 against a 6 t displacement give a ratio of 2000,
            // which is inside the window, so every mass is divided by 1000.
            var ratio = total / displacementTonnes;
            // Both bounds are inclusive of conversion, so a ratio of exactly 300 or 3000 is
            // converted.
            if (ratio < MinKilogramRatio || ratio > MaxKilogramRatio)
            {
                // Only a ratio clearly away from 1 is worth a sentence to anybody reading the log.
                if (ratio > 2.0)
                {
                    csLogger.log(
                        $"[LoadCaseUnits] '{loadCase.Name}' (#{loadCase.ID}): item rows sum to " +
                        $"{total:0.###} against a stored total of {displacementTonnes:0.###} t " +
                        $"(×{ratio:0.#}). Neither tonnes nor kilograms throughout — probably a " +
                        $"mix left by the old kilogram convention. Left untouched; check the " +
                        $"Unit Mass column by hand.");
                }
                // Out-of-window cases are never partly converted; the rows are left exactly as
                // they were.
                return 0;
            }

            // Every mass the load case holds, on its non-summary rows.
            foreach (var x in real)
            {
                // Unit mass, total and free-surface moment are all divided by the same factor, so
                // they stay consistent with each other.
                if (x.UnitMassTonne.HasValue) x.UnitMassTonne = x.UnitMassTonne.Value / KgPerTonne;
                if (!string.IsNullOrWhiteSpace(x.TotalMassTonne))
                    x.TotalMassTonne = FormatMass(ParseMass(x.TotalMassTonne) / KgPerTonne);
                if (x.TotalFSMTonne.HasValue) x.TotalFSMTonne = x.TotalFSMTonne.Value / KgPerTonne;
            }

            csLogger.log(
                $"[LoadCaseUnits] '{loadCase.Name}' (#{loadCase.ID}): {real.Count} item row(s) " +
                $"were stored in kilograms and have been converted to tonnes. The load case is " +
                $"rewritten in tonnes on the next save.");

            // The count is of non-summary rows only.
            return real.Count;
        }

        public static int HealLegacyKilogramItems(int loadCaseId, List<LoadCaseItem> items)
        {
            // A case the repository does not find reaches the overload above as null, which
            // returns 0.
            return HealLegacyKilogramItems(repoLoadCase.GetById(loadCaseId), items);
        }
    }
}
