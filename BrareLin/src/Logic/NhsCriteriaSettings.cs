/*
 * Builds an in-memory dictionary of stability thresholds and check switches on first use, starting
 * from the built-in defaults and overlaying key=value pairs parsed from one application-settings
 * string. Every public property reads and writes that dictionary through a fixed string key, so
 * nothing reaches disk until Save serializes the whole dictionary back into the setting and saves
 * the settings. ResetToDefaults only replaces the in-memory dictionary, so callers must still call
 * Save to persist the reset. Flags are stored as 0/1 doubles, and the integer choices are rounded
 * and clamped when read, not when written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BrareLin.Logic.Extensions;

// Stability-criteria thresholds, kept as one key/value store in the user settings.
namespace BrareLin.Logic
{
    internal static class NhsCriteriaSettings
    {
        /// <summary>
        /// Stays null until the first access through Values, and null is the only signal that the
        /// saved string has not been parsed yet.
        /// </summary>
        private static Dictionary<string, double> _values;

        private static Dictionary<string, double> Values
        {
            // Any property get or set goes through here, so the first one triggers Load. After
            // ResetToDefaults, _values is no longer null and the saved string is not parsed again.
            get { if (_values == null) Load(); return _values; }
        }

        private static void Load()
        {
            // Starting from a copy means a key that is missing or unparsable in the saved data
            // keeps its default, and the shared Defaults table itself is never changed by Set. The
            // copy uses the default ordinal, case-sensitive key comparer.
            _values = new Dictionary<string, double>(Defaults);
            string data = Properties.Settings.Default.CriteriaData;
            // A blank or missing setting leaves pure defaults, which is the first-run state.
            if (string.IsNullOrWhiteSpace(data)) return;
            // Save ends every pair with ';', so the last piece of a saved string is always empty
            // and is dropped by the blank check below.
            foreach (var pair in data.Split(new[] { ';' }))
            {
                if (string.IsNullOrWhiteSpace(pair)) continue;
                int eq = pair.IndexOf('=');
                // A negative index means there is no '=', and zero means an empty key, as in "=5";
                // both pieces are skipped rather than stored.
                if (eq <= 0) continue;
                // The key is trimmed but keeps its case, so " GustRatio =1.6" overrides GustRatio,
                // while "gustratio=1.6" becomes a separate, unused entry.
                string key = pair.Substring(0, eq).Trim();
                double value;
                // An unparsable value leaves the current entry untouched. Keys not found in
                // Defaults are still added and will be written back by Save, and a repeated key
                // keeps its last parsed value.
                if (pair.Substring(eq + 1).Trim().TryToNumber(out value))
                    _values[key] = value;
            }
        }

        /// <summary>
        /// Writes every entry, including extra keys that arrived only from the saved string, and
        /// then asks the settings object to save.
        /// </summary>
        public static void Save()
        {
            var sb = new StringBuilder();
            // Going through Values instead of _values forces a load first, so saving before any
            // read writes the defaults plus earlier overrides rather than an empty string.
            foreach (var pair in Values)
            {
                sb.Append(pair.Key);
                sb.Append('=');
                // Round-trip format with the invariant culture keeps '.' as the decimal separator
                // whatever the user's locale, so Load can read it back. For example, {GustRatio,
                // 1.5} produces "GustRatio=1.5;".
                sb.Append(pair.Value.ToString("R", CultureInfo.InvariantCulture));
                sb.Append(';');
            }
            // The string is assigned first, and only the following Save call commits it to the
            // settings store.
            Properties.Settings.Default.CriteriaData = sb.ToString();
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Drops every override and every extra key in memory only; the persisted string is
        /// unchanged until Save is called.
        /// </summary>
        public static void ResetToDefaults() { _values = new Dictionary<string, double>(Defaults); }

        #region Fields

        /// <summary>
        /// The master key list. Each property key below must appear here, because Get falls back to
        /// indexing this table. Flag entries hold 0 or 1, and the category, option and boat-type
        /// entries hold whole numbers.
        /// </summary>
        private static readonly Dictionary<string, double> Defaults = new Dictionary<string, double>
        {
            {"Area0to30Min_mrad", 0.055},
            {"Area0to40Min_mrad", 0.09},
            {"Area30to40Min_mrad", 0.03},
            {"MaxGZMin_m", 0.2},
            {"MaxGZRangeLower_deg", 30},
            {"MaxGZRangeUpper_deg", 90},
            {"AngleOfMaxGZMin_deg", 25},
            {"InitialGMtMin_m", 0.15},
            {"WindPressure_Pa", 504},
            {"GustRatio", 1.5},
            {"RollBackAngle_deg", 15},
            {"CosinePower_n", 0},
            {"WindConstant_a", 0.99966},
            {"LateralArea_m2", 0},
            {"AreaCentroidHeight_m", 0},
            {"SteadyHeelMax_deg", 16},
            {"AreaRatioMin_pct", 100},
            {"DownfloodingAngle_deg", 50},
            {"PassengerCount", 0},
            {"PassengerMass_t", 0.075},
            {"PassengerDistance_m", 0},
            {"PassengerCosinePower_n", 0},
            {"PassengerHeelMax_deg", 10},
            {"EnableImoIntact", 1},
            {"EnablePassengerCrowding", 0},
            {"EnableIso12217_1", 0},
            {"EnableIso12217_2", 0},
            {"EnableIso12217_3", 0},
            // 0=A (Ocean) … 3=D (Sheltered waters).
            {"IsoDesignCategory", 2},
            {"IsoOption", 1},
            {"IsoHullLength_m", 0},
            {"CrewLimit", 0},
            {"CrewAreaBreadth_m", 0},
            {"CrewNarrowSideDecks", 0},
            {"IsoFreeboardMid_m", 0},
            {"SailAreaAs_m2", 0},
            {"IsoWindageArea_m2", 0},
            {"IsoWindageLever_m", 0},
            {"IsoAvsMin_deg", 130},
            {"IsoDownfloodAngleMin_deg", 40},
            {"Iso1ResWavesGZMin_m", 0.2},
            {"Iso1ResWavesRMMin_kNm", 25},
            {"Iso1OffsetHeelValue_deg", 0},
            {"Iso1OffsetHeelMax_deg", 10},
            {"Iso1DownfloodHeightValue_m", 0},
            {"Iso1DownfloodHeightMin_m", 1.42},
            {"Iso1FreeboardValue_m", 0},
            {"Iso1FreeboardMin_m", 0.045},
            {"Iso2DownfloodHeightValue_m", 0},
            {"Iso2DownfloodHeightMin_m", 1.42},
            {"Iso2StixValue", 0},
            {"Iso2StixMin", 32},
            {"Iso2BoatType", 0},
            {"Iso2Lwl_m", 0},
            {"Iso2Bwl_m", 0},
            {"Iso2SailCoeHeight_m", 0},
            {"Iso2Hlp_m", 0},
            {"Iso2ReserveBuoyancy", 0},
            {"Iso2Bcb_m", 0},
            {"Iso2VbpKnots", 0},
            {"Iso2PitchpoleArea_kNmRad", 0},
            {"Iso2DiagonalRm1_Nm", 0},
            {"Iso2StixFdl", 1},
            {"Iso2StixFbd", 1},
            {"Iso2StixFwm", 1},
            {"Iso2KnockdownValue_deg", 0},
            {"Iso2KnockdownMin_deg", 90},
            {"Iso2WindStiffnessValue_deg", 0},
            {"Iso2WindStiffnessMax_deg", 45},
            {"Iso3OffsetHeelValue_deg", 0},
            {"Iso3OffsetHeelMax_deg", 19.7},
            {"Iso3DownfloodHeightValue_m", 0},
            {"Iso3DownfloodHeightMin_m", 0.5},
            {"EnableDamageStability", 1},
            {"DamageMinFreeboard_m", 0.075},
            {"DamageEquilibriumHeelMax_deg", 7},
            {"DamageRangeMin_deg", 15},
            {"DamageMaxGZMin_m", 0.1},
            {"DamageAreaMin_mrad", 0.015},
        };

        private static double Get(string key)
        {
            double v;
            // Values starts as a copy of this table, so every default key is normally found on the
            // first lookup. A key that is absent from both dictionaries makes the Defaults indexer
            // throw KeyNotFoundException.
            return Values.TryGetValue(key, out v) ? v : Defaults[key];
        }

        /// <summary>
        /// Writing through Values loads the saved string first, so a later first read cannot
        /// overwrite this value with stored data. An unknown key is added rather than rejected.
        /// </summary>
        private static void Set(string key, double value) { Values[key] = value; }

        // Flags round-trip as 0/1 through the same double store.
        private static bool GetBool(string key) { return Get(key) != 0; }
        /// <summary>
        /// GetBool treats any nonzero number as true, so a hand-edited 0.5 or -1 reads as enabled.
        /// SetBool writes only 1 or 0.
        /// </summary>
        private static void SetBool(string key, bool value) { Set(key, value ? 1 : 0); }

        #endregion

        #region Properties

        /// <summary>
        /// Each property uses its own name as the store key. Renaming a key string detaches it from
        /// previously saved values, which then linger as extra entries that Save keeps writing.
        /// </summary>
        public static double Area0to30Min_mrad
        {
            get { return Get("Area0to30Min_mrad"); }
            set { Set("Area0to30Min_mrad", value); }
        }

        public static double Area0to40Min_mrad
        {
            get { return Get("Area0to40Min_mrad"); }
            set { Set("Area0to40Min_mrad", value); }
        }

        public static double Area30to40Min_mrad
        {
            get { return Get("Area30to40Min_mrad"); }
            set { Set("Area30to40Min_mrad", value); }
        }

        public static double MaxGZMin_m
        {
            get { return Get("MaxGZMin_m"); }
            set { Set("MaxGZMin_m", value); }
        }

        public static double MaxGZRangeLower_deg
        {
            get { return Get("MaxGZRangeLower_deg"); }
            set { Set("MaxGZRangeLower_deg", value); }
        }

        public static double MaxGZRangeUpper_deg
        {
            get { return Get("MaxGZRangeUpper_deg"); }
            set { Set("MaxGZRangeUpper_deg", value); }
        }

        public static double AngleOfMaxGZMin_deg
        {
            get { return Get("AngleOfMaxGZMin_deg"); }
            set { Set("AngleOfMaxGZMin_deg", value); }
        }

        public static double InitialGMtMin_m
        {
            get { return Get("InitialGMtMin_m"); }
            set { Set("InitialGMtMin_m", value); }
        }

        public static double WindPressure_Pa
        {
            get { return Get("WindPressure_Pa"); }
            set { Set("WindPressure_Pa", value); }
        }

        public static double GustRatio
        {
            get { return Get("GustRatio"); }
            set { Set("GustRatio", value); }
        }

        public static double RollBackAngle_deg
        {
            get { return Get("RollBackAngle_deg"); }
            set { Set("RollBackAngle_deg", value); }
        }

        public static double CosinePower_n
        {
            get { return Get("CosinePower_n"); }
            set { Set("CosinePower_n", value); }
        }

        public static double WindConstant_a
        {
            get { return Get("WindConstant_a"); }
            set { Set("WindConstant_a", value); }
        }

        public static double LateralArea_m2
        {
            get { return Get("LateralArea_m2"); }
            set { Set("LateralArea_m2", value); }
        }

        public static double AreaCentroidHeight_m
        {
            get { return Get("AreaCentroidHeight_m"); }
            set { Set("AreaCentroidHeight_m", value); }
        }

        public static double SteadyHeelMax_deg
        {
            get { return Get("SteadyHeelMax_deg"); }
            set { Set("SteadyHeelMax_deg", value); }
        }

        public static double AreaRatioMin_pct
        {
            get { return Get("AreaRatioMin_pct"); }
            set { Set("AreaRatioMin_pct", value); }
        }

        public static double DownfloodingAngle_deg
        {
            get { return Get("DownfloodingAngle_deg"); }
            set { Set("DownfloodingAngle_deg", value); }
        }

        public static double PassengerCount
        {
            get { return Get("PassengerCount"); }
            set { Set("PassengerCount", value); }
        }

        public static double PassengerMass_t
        {
            get { return Get("PassengerMass_t"); }
            set { Set("PassengerMass_t", value); }
        }

        public static double PassengerDistance_m
        {
            get { return Get("PassengerDistance_m"); }
            set { Set("PassengerDistance_m", value); }
        }

        public static double PassengerCosinePower_n
        {
            get { return Get("PassengerCosinePower_n"); }
            set { Set("PassengerCosinePower_n", value); }
        }

        public static double PassengerHeelMax_deg
        {
            get { return Get("PassengerHeelMax_deg"); }
            set { Set("PassengerHeelMax_deg", value); }
        }

        /// <summary>
        /// The default of 1 makes this check enabled on a first run; among the Enable flags, only
        /// this one and EnableDamageStability default to on.
        /// </summary>
        public static bool EnableImoIntact
        {
            get { return GetBool("EnableImoIntact"); }
            set { SetBool("EnableImoIntact", value); }
        }

        public static bool EnablePassengerCrowding
        {
            get { return GetBool("EnablePassengerCrowding"); }
            set { SetBool("EnablePassengerCrowding", value); }
        }

        public static bool EnableIso12217_1
        {
            get { return GetBool("EnableIso12217_1"); }
            set { SetBool("EnableIso12217_1", value); }
        }

        public static bool EnableIso12217_2
        {
            get { return GetBool("EnableIso12217_2"); }
            set { SetBool("EnableIso12217_2", value); }
        }

        public static bool EnableIso12217_3
        {
            get { return GetBool("EnableIso12217_3"); }
            set { SetBool("EnableIso12217_3", value); }
        }

        // 0=A (Ocean) … 3=D (Sheltered waters).
        public static int IsoDesignCategory
        {
            get
            {
                // Math.Round uses round-half-to-even here, so a stored 2.5 becomes 2. A stored 3.7
                // rounds to 4 and is clamped to 3, and -1 is clamped to 0.
                int v = (int)Math.Round(Get("IsoDesignCategory"));
                return v < 0 ? 0 : v > 3 ? 3 : v;
            }
            // The setter does no clamping. Storing 7 keeps 7 in the dictionary and in the saved
            // string, but the getter still reports 3.
            set { Set("IsoDesignCategory", value); }
        }

        public static int IsoOption
        {
            get
            {
                // Clamped to the range 1 to 6, so a stored 0 reads as 1, which is also the
                // default.
                int v = (int)Math.Round(Get("IsoOption"));
                return v < 1 ? 1 : v > 6 ? 6 : v;
            }
            set { Set("IsoOption", value); }
        }

        public static double IsoHullLength_m
        {
            get { return Get("IsoHullLength_m"); }
            set { Set("IsoHullLength_m", value); }
        }

        public static double CrewLimit
        {
            get { return Get("CrewLimit"); }
            set { Set("CrewLimit", value); }
        }

        public static double CrewAreaBreadth_m
        {
            get { return Get("CrewAreaBreadth_m"); }
            set { Set("CrewAreaBreadth_m", value); }
        }

        /// <summary>
        /// Stored as a 0/1 double like the other flags, so the default of 0 reads as false.
        /// </summary>
        public static bool CrewNarrowSideDecks
        {
            get { return GetBool("CrewNarrowSideDecks"); }
            set { SetBool("CrewNarrowSideDecks", value); }
        }

        public static double IsoFreeboardMid_m
        {
            get { return Get("IsoFreeboardMid_m"); }
            set { Set("IsoFreeboardMid_m", value); }
        }

        public static double SailAreaAs_m2
        {
            get { return Get("SailAreaAs_m2"); }
            set { Set("SailAreaAs_m2", value); }
        }

        public static double IsoWindageArea_m2
        {
            get { return Get("IsoWindageArea_m2"); }
            set { Set("IsoWindageArea_m2", value); }
        }

        public static double IsoWindageLever_m
        {
            get { return Get("IsoWindageLever_m"); }
            set { Set("IsoWindageLever_m", value); }
        }

        /// <summary>
        /// Read-only and derived from the clamped category, so only 0, 1, 2 or 3 reach the switch.
        /// The default branch therefore handles just 2, giving "C", which is the default category.
        /// </summary>
        public static string IsoDesignCategoryLetter
        {
            get
            {
                switch (IsoDesignCategory)
                {
                    case 0: return "A";
                    case 1: return "B";
                    case 3: return "D";
                    default: return "C";
                }
            }
        }

        public static double IsoAvsMin_deg
        {
            get { return Get("IsoAvsMin_deg"); }
            set { Set("IsoAvsMin_deg", value); }
        }

        public static double IsoDownfloodAngleMin_deg
        {
            get { return Get("IsoDownfloodAngleMin_deg"); }
            set { Set("IsoDownfloodAngleMin_deg", value); }
        }

        public static double Iso1ResWavesGZMin_m
        {
            get { return Get("Iso1ResWavesGZMin_m"); }
            set { Set("Iso1ResWavesGZMin_m", value); }
        }

        public static double Iso1ResWavesRMMin_kNm
        {
            get { return Get("Iso1ResWavesRMMin_kNm"); }
            set { Set("Iso1ResWavesRMMin_kNm", value); }
        }

        public static double Iso1OffsetHeelValue_deg
        {
            get { return Get("Iso1OffsetHeelValue_deg"); }
            set { Set("Iso1OffsetHeelValue_deg", value); }
        }

        public static double Iso1OffsetHeelMax_deg
        {
            get { return Get("Iso1OffsetHeelMax_deg"); }
            set { Set("Iso1OffsetHeelMax_deg", value); }
        }

        public static double Iso1DownfloodHeightValue_m
        {
            get { return Get("Iso1DownfloodHeightValue_m"); }
            set { Set("Iso1DownfloodHeightValue_m", value); }
        }

        public static double Iso1DownfloodHeightMin_m
        {
            get { return Get("Iso1DownfloodHeightMin_m"); }
            set { Set("Iso1DownfloodHeightMin_m", value); }
        }

        public static double Iso1FreeboardValue_m
        {
            get { return Get("Iso1FreeboardValue_m"); }
            set { Set("Iso1FreeboardValue_m", value); }
        }

        public static double Iso1FreeboardMin_m
        {
            get { return Get("Iso1FreeboardMin_m"); }
            set { Set("Iso1FreeboardMin_m", value); }
        }

        public static double Iso2DownfloodHeightValue_m
        {
            get { return Get("Iso2DownfloodHeightValue_m"); }
            set { Set("Iso2DownfloodHeightValue_m", value); }
        }

        public static double Iso2DownfloodHeightMin_m
        {
            get { return Get("Iso2DownfloodHeightMin_m"); }
            set { Set("Iso2DownfloodHeightMin_m", value); }
        }

        public static double Iso2StixValue
        {
            get { return Get("Iso2StixValue"); }
            set { Set("Iso2StixValue", value); }
        }

        public static double Iso2StixMin
        {
            get { return Get("Iso2StixMin"); }
            set { Set("Iso2StixMin", value); }
        }

        public static int Iso2BoatType
        {
            get
            {
                // Clamped to the range 0 to 2. For example, a stored 2.6 rounds to 3 and reads as
                // 2.
                int v = (int)Math.Round(Get("Iso2BoatType"));
                return v < 0 ? 0 : v > 2 ? 2 : v;
            }
            set { Set("Iso2BoatType", value); }
        }

        public static double Iso2Lwl_m
        {
            get { return Get("Iso2Lwl_m"); }
            set { Set("Iso2Lwl_m", value); }
        }

        public static double Iso2Bwl_m
        {
            get { return Get("Iso2Bwl_m"); }
            set { Set("Iso2Bwl_m", value); }
        }

        public static double Iso2SailCoeHeight_m
        {
            get { return Get("Iso2SailCoeHeight_m"); }
            set { Set("Iso2SailCoeHeight_m", value); }
        }

        public static double Iso2Hlp_m
        {
            get { return Get("Iso2Hlp_m"); }
            set { Set("Iso2Hlp_m", value); }
        }

        /// <summary>
        /// A flag kept in the double store; its default of 0 reads as false until set.
        /// </summary>
        public static bool Iso2ReserveBuoyancy
        {
            get { return GetBool("Iso2ReserveBuoyancy"); }
            set { SetBool("Iso2ReserveBuoyancy", value); }
        }

        public static double Iso2Bcb_m
        {
            get { return Get("Iso2Bcb_m"); }
            set { Set("Iso2Bcb_m", value); }
        }

        public static double Iso2VbpKnots
        {
            get { return Get("Iso2VbpKnots"); }
            set { Set("Iso2VbpKnots", value); }
        }

        public static double Iso2PitchpoleArea_kNmRad
        {
            get { return Get("Iso2PitchpoleArea_kNmRad"); }
            set { Set("Iso2PitchpoleArea_kNmRad", value); }
        }

        public static double Iso2DiagonalRm1_Nm
        {
            get { return Get("Iso2DiagonalRm1_Nm"); }
            set { Set("Iso2DiagonalRm1_Nm", value); }
        }

        public static double Iso2KnockdownValue_deg
        {
            get { return Get("Iso2KnockdownValue_deg"); }
            set { Set("Iso2KnockdownValue_deg", value); }
        }

        public static double Iso2KnockdownMin_deg
        {
            get { return Get("Iso2KnockdownMin_deg"); }
            set { Set("Iso2KnockdownMin_deg", value); }
        }

        public static double Iso2WindStiffnessValue_deg
        {
            get { return Get("Iso2WindStiffnessValue_deg"); }
            set { Set("Iso2WindStiffnessValue_deg", value); }
        }

        public static double Iso2WindStiffnessMax_deg
        {
            get { return Get("Iso2WindStiffnessMax_deg"); }
            set { Set("Iso2WindStiffnessMax_deg", value); }
        }

        public static double Iso3OffsetHeelValue_deg
        {
            get { return Get("Iso3OffsetHeelValue_deg"); }
            set { Set("Iso3OffsetHeelValue_deg", value); }
        }

        public static double Iso3OffsetHeelMax_deg
        {
            get { return Get("Iso3OffsetHeelMax_deg"); }
            set { Set("Iso3OffsetHeelMax_deg", value); }
        }

        public static double Iso3DownfloodHeightValue_m
        {
            get { return Get("Iso3DownfloodHeightValue_m"); }
            set { Set("Iso3DownfloodHeightValue_m", value); }
        }

        public static double Iso3DownfloodHeightMin_m
        {
            get { return Get("Iso3DownfloodHeightMin_m"); }
            set { Set("Iso3DownfloodHeightMin_m", value); }
        }

        /// <summary>
        /// Defaults to 1, so damage-stability checks are enabled on a first run.
        /// </summary>
        public static bool EnableDamageStability
        {
            get { return GetBool("EnableDamageStability"); }
            set { SetBool("EnableDamageStability", value); }
        }

        public static double DamageMinFreeboard_m
        {
            get { return Get("DamageMinFreeboard_m"); }
            set { Set("DamageMinFreeboard_m", value); }
        }

        public static double DamageEquilibriumHeelMax_deg
        {
            get { return Get("DamageEquilibriumHeelMax_deg"); }
            set { Set("DamageEquilibriumHeelMax_deg", value); }
        }

        public static double DamageRangeMin_deg
        {
            get { return Get("DamageRangeMin_deg"); }
            set { Set("DamageRangeMin_deg", value); }
        }

        public static double DamageMaxGZMin_m
        {
            get { return Get("DamageMaxGZMin_m"); }
            set { Set("DamageMaxGZMin_m", value); }
        }

        /// <summary>
        /// The last key in Defaults, with a default of 0.015; like every other threshold, it is
        /// persisted only when Save runs.
        /// </summary>
        public static double DamageAreaMin_mrad
        {
            get { return Get("DamageAreaMin_mrad"); }
            set { Set("DamageAreaMin_mrad", value); }
        }

        #endregion
    }
}
