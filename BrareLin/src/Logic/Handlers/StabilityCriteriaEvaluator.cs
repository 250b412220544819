/*
 * Checks a heeled righting-lever (GZ) curve against stability criteria and returns one
 * CriterionResult row per check. Evaluate takes parallel lists of heel angles and GZ values, plus
 * initial GMt and displacement, and adds rows section by section: the IMO intact and severe-wind
 * checks, passenger crowding, and ISO 12217 parts 1, 2 and 3, each switched on by a flag in
 * NhsCriteriaSettings. Thresholds and most per-boat inputs come from the static
 * NhsCriteriaSettings. Downflooding, hull-dimension and margin-line results come from an
 * IsoEvalContext. A row whose Pass is null is pending, and its Note says which input is missing.
 * Curve lookups interpolate linearly between samples, so the angle list is expected in ascending
 * order.
 */
using System;
using System.Collections.Generic;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Stateless: every method works only on its arguments and on NhsCriteriaSettings, so
    /// evaluations with different curves do not affect each other.
    /// </summary>
    public static class StabilityCriteriaEvaluator
    {
        /// <summary>
        /// Conversion factors. Trapezoid areas are built in radians, giving m·rad, and are
        /// multiplied by Rad2Deg where an ISO table expects m·deg.
        /// </summary>
        private const double Deg2Rad = Math.PI / 180.0;
        private const double Rad2Deg = 180.0 / Math.PI;

        /// <summary>
        /// Entry point. anglesDeg and gz_m are parallel lists sampled from the upright outward. The
        /// last angle is taken as the end of the sweep. Rows are appended in the order the sections
        /// run, and a disabled section adds no rows.
        /// </summary>
        public static List<CriterionResult> Evaluate(List<double> anglesDeg, List<double> gz_m,
                                                     double initialGMt_m, double displacementTonnes,
                                                     IsoEvalContext iso = null)
        {
            var results = new List<CriterionResult>();
            // Fewer than two points, or lists of different length, give an empty result rather
            // than an exception. This also guarantees the anglesDeg[Count - 1] lookups below have
            // a valid index.
            if (anglesDeg == null || gz_m == null || anglesDeg.Count < 2 || anglesDeg.Count != gz_m.Count)
                return results;

            // End of the swept range. Upper limits further down are clamped to it, because GZAt
            // would return the last GZ value for any angle beyond it.
            double maxAngle = anglesDeg[anglesDeg.Count - 1];

            // --- Max GZ over upper rolling range ---
            double loR = NhsCriteriaSettings.MaxGZRangeLower_deg;
            // The upper bound is capped at the sweep end. If the sweep stops below the lower
            // bound, FindMaxGZ scans nothing and returns 0, so the max-GZ row then fails instead
            // of reading GZ from outside the curve.
            double hiR = Math.Min(NhsCriteriaSettings.MaxGZRangeUpper_deg, maxAngle);
            // The angle found here is discarded; the angle row below uses a separate scan over the
            // whole curve.
            double maxGZ = FindMaxGZ(anglesDeg, gz_m, loR, hiR, out _);
            // Computed once and passed to the ISO sections. It is NaN when the curve never drops
            // from positive to negative within the sweep.
            double avs = AngleOfVanishingStability(anglesDeg, gz_m);

            // Angle of maximum GZ (whole curve)
            FindMaxGZ(anglesDeg, gz_m, 0.0, maxAngle, out double angleOfMaxGZ);

            // The IMO intact block adds the three area rows, max GZ, angle of max GZ, initial GMt
            // and then the two severe-wind rows.
            if (NhsCriteriaSettings.EnableImoIntact)
            {
                // --- 2.1 General intact stability ---
                AddAreaCriterion(results, "2.1 General intact stability", "Area 0° to 30°",
                                 anglesDeg, gz_m, 0.0, 30.0, NhsCriteriaSettings.Area0to30Min_mrad, maxAngle);
                AddAreaCriterion(results, "2.1 General intact stability", "Area 0° to 40°",
                                 anglesDeg, gz_m, 0.0, 40.0, NhsCriteriaSettings.Area0to40Min_mrad, maxAngle);
                AddAreaCriterion(results, "2.1 General intact stability", "Area 30° to 40°",
                                 anglesDeg, gz_m, 30.0, 40.0, NhsCriteriaSettings.Area30to40Min_mrad, maxAngle);

                // The row title shows the lower bound only. The value compared is the maximum GZ
                // found between that bound and the clamped upper bound.
                results.Add(new CriterionResult("2.1 General intact stability",
                                                $"Max GZ at {NhsCriteriaSettings.MaxGZRangeLower_deg:0}° or greater")
                {
                    Required    = NhsCriteriaSettings.MaxGZMin_m,
                    Comparison  = ">=",
                    Actual      = maxGZ,
                    Unit        = "m",
                    Pass        = maxGZ >= NhsCriteriaSettings.MaxGZMin_m
                });

                // Compared against the whole-curve maximum. A curve that peaks early therefore
                // reports a small angle even if GZ stays nearly level later.
                results.Add(new CriterionResult("2.1 General intact stability", "Angle of maximum GZ")
                {
                    Required    = NhsCriteriaSettings.AngleOfMaxGZMin_deg,
                    Comparison  = ">=",
                    Actual      = angleOfMaxGZ,
                    Unit        = "deg",
                    Pass        = angleOfMaxGZ >= NhsCriteriaSettings.AngleOfMaxGZMin_deg
                });

                // Built without Actual so that a missing GMt can leave the row pending.
                var gmtRow = new CriterionResult("2.1 General intact stability", "Initial GMt")
                {
                    Required    = NhsCriteriaSettings.InitialGMtMin_m,
                    Comparison  = ">=",
                    Unit        = "m"
                };
                // NaN is the caller's signal that GMt is unknown. Comparing NaN would always give
                // false, so it is turned into a pending row instead of a fail.
                if (!double.IsNaN(initialGMt_m))
                {
                    gmtRow.Actual = initialGMt_m;
                    gmtRow.Pass   = initialGMt_m >= NhsCriteriaSettings.InitialGMtMin_m;
                }
                else
                {
                    gmtRow.Pass = null;
                    gmtRow.Note = "GMt not available";
                }
                results.Add(gmtRow);

                // --- 3.2 Severe wind and rolling ---
                EvaluateWeatherCriterion(results, anglesDeg, gz_m, displacementTonnes);
            }

            // --- 3.1.2.5 Passenger Crowding ---
            if (NhsCriteriaSettings.EnablePassengerCrowding)
            {
                EvaluatePassengerCrowding(results, anglesDeg, gz_m, displacementTonnes);
            }

            // A context is captured only when ISO part 1 or 2 will read it. Part 3 uses only the
            // AVS, so it runs with iso still null.
            if (iso == null && (NhsCriteriaSettings.EnableIso12217_1 || NhsCriteriaSettings.EnableIso12217_2))
                iso = IsoEvalContext.Capture(double.NaN);

            // --- 12217-1: Non-sailing boats ---
            if (NhsCriteriaSettings.EnableIso12217_1)
            {
                // The AVS and the possibly captured context are shared by both ISO sections, so
                // the curve is scanned for vanishing stability only once.
                EvaluateIso12217_1(results, anglesDeg, gz_m, avs, displacementTonnes, iso);
            }

            // --- 12217-2: Sailing boats ---
            if (NhsCriteriaSettings.EnableIso12217_2)
            {
                EvaluateIso12217_2(results, anglesDeg, gz_m, avs, displacementTonnes, iso);
            }

            // --- 12217-3 ---
            if (NhsCriteriaSettings.EnableIso12217_3)
            {
                // Part 3 receives only the AVS; its other two rows are manual entries.
                EvaluateIso12217_3(results, avs);
            }

            return results;
        }

        // =====================================================================
        // ISO 12217 helpers — criteria that cannot be derived from a GZ curve
        // show a manual-entry row unless a manual value is present.
        // =====================================================================

        private static CriterionResult Info(string section, string name, string note)
        {
            // Helper for a row with no numbers: Pass stays null and only the note explains the
            // status.
            return new CriterionResult(section, name) { Pass = null, Note = note };
        }

        /// <summary>
        /// Builds a row for a value the user types in. greaterOrEqual chooses between a minimum
        /// (&gt;=) and a maximum (&lt;=) requirement.
        /// </summary>
        private static CriterionResult Manual(string section, string name, double actual,
                                              double required, bool greaterOrEqual, string unit)
        {
            var row = new CriterionResult(section, name)
            {
                Unit = unit,
                Comparison = greaterOrEqual ? ">=" : "<="
            };
            // An actual of exactly 0 means nothing was entered. Example: required 0.3 with value 0
            // gives a pending row showing 0.3. A required value of 0 or less is hidden rather than
            // shown as a meaningless 0.
            if (actual == 0.0)
            {
                row.Required = required > 0 ? required : (double?)null;
                row.Pass = null;
                row.Note = "Enter value in Criteria settings";
                return row;
            }
            // With a value present, the comparison is inclusive in both directions. For example,
            // 0.3 against a required minimum of 0.3 passes.
            row.Required = required;
            row.Actual = actual;
            row.Pass = greaterOrEqual ? actual >= required : actual <= required;
            return row;
        }

        /// <summary>
        /// ISO 12217-1 (non-sailing boats): 5.2 non-sailing check, 6.1.3 downflooding angle,
        /// 6.3.3 resistance to waves and 6.3.2 rolling in waves and wind (categories A/B),
        /// 6.4 heel due to wind action (categories C/D), 6.2 offset-load heel and crew moment,
        /// 6.2.3 b) heeled freeboard margin and 6.1.2 downflooding height. Criteria that need
        /// per-boat data not available here fall back to a manual-entry row.
        /// </summary>
        private static void EvaluateIso12217_1(List<CriterionResult> results, List<double> anglesDeg,
                                               List<double> gz_m, double avs, double displacementTonnes,
                                               IsoEvalContext iso)
        {
            // The design category is an index. cat <= 1 is treated as categories A/B, and cat == 3
            // is the Cat D case noted in the offset-load row.
            int cat = NhsCriteriaSettings.IsoDesignCategory;
            int option = NhsCriteriaSettings.IsoOption;
            // catAB decides which rows appear. Downflooding angle and resistance to waves are
            // added for A/B, heel due to wind for C/D.
            bool catAB = cat <= 1;
            string sec = $"ISO 12217-1 (Cat {NhsCriteriaSettings.IsoDesignCategoryLetter}, " +
                         $"option {option})";

            // Every context-derived value falls back to NaN when no context exists, and each row
            // below treats NaN as unavailable.
            double lh = iso != null ? iso.HullLength_m : double.NaN;

            double dfAngle = iso != null ? iso.MinDownfloodAngleDeg : double.NaN;
            string dfPoint = iso != null ? iso.MinDownfloodPointName : null;
            double maxAngle = anglesDeg[anglesDeg.Count - 1];

            // Offset-load heel: crew moment and the resulting heel (computed or manual)
            double cmNm = Iso12217Rules.OffsetLoadMoment0_Nm(NhsCriteriaSettings.CrewLimit,
                                                             NhsCriteriaSettings.CrewAreaBreadth_m,
                                                             NhsCriteriaSettings.CrewNarrowSideDecks);
            // The heel computed from the crew moment wins. The manual heel is used only when the
            // computation gives NaN and the manual value is above 0. Otherwise heelUsed stays NaN
            // and the rows that depend on it become pending.
            double heelComputed = ComputeOffsetLoadHeel(anglesDeg, gz_m, displacementTonnes);
            double heelManual = NhsCriteriaSettings.Iso1OffsetHeelValue_deg;
            bool heelFromCompute = !double.IsNaN(heelComputed);
            // Example: computed NaN and manual 8° → heelUsed = 8°. Computed 6.3° and manual 8° →
            // heelUsed = 6.3°.
            double heelUsed = heelFromCompute ? heelComputed : (heelManual > 0 ? heelManual : double.NaN);
            bool heelAvail = !double.IsNaN(heelUsed);
            string heelNote = heelFromCompute
                ? "computed (Annex B simplified crew moment)"
                : "manual value from Criteria settings";

            // Non-sailing check (clause 5.2): AS < 0,07·(mLDC)^(2/3), mLDC in kg.
            // Boats failing this are SAILING boats and belong under ISO 12217-2.
            double areaAs_sail = NhsCriteriaSettings.SailAreaAs_m2;
            // A sail area of 0 or less adds an information row. A positive area with zero
            // displacement adds no 5.2 row at all.
            if (areaAs_sail <= 0)
            {
                results.Add(Info(sec, "5.2 Non-sailing check",
                    "AS = 0 (no sails) — non-sailing by definition; enter the reference sail area in Criteria settings if masts/sails are fitted"));
            }
            else if (displacementTonnes > 0)
            {
                // Displacement in tonnes is converted to kg before the 2/3 power. Example: 2 t →
                // 2000^(2/3) ≈ 158.7, times 0.07 gives a limit of about 11.1 m².
                double nonSailingLimit = 0.07 * Math.Pow(displacementTonnes * 1000.0, 2.0 / 3.0);
                results.Add(new CriterionResult(sec, "5.2 Non-sailing check")
                {
                    Required   = nonSailingLimit,
                    Comparison = "<=",
                    Actual     = areaAs_sail,
                    Unit       = "m²",
                    Pass       = areaAs_sail < nonSailingLimit,
                    Note       = "AS < 0,07·(mLDC)^(2/3), mLDC in kg — boats failing this are SAILING boats and must be assessed to ISO 12217-2"
                });
            }

            // 6.1.3 Downflooding angle (categories A and B)
            double dfReq;
            string dfReqNote;
            // The required angle comes from Iso12217Rules using the heel φ0. The NaN test below
            // shows it can be undefined, and the notes tell the user which floor applies when φ0
            // is missing.
            if (catAB)
            {
                // heelUsed may be NaN here; that case is covered by the "φ0 unknown" note text.
                dfReq = Iso12217Rules.DownfloodAngleRequiredDeg(cat, heelUsed);
                dfReqNote = heelAvail
                    ? $"req = max(φ0 + {(cat == 0 ? 25 : 15)}°, {(cat == 0 ? 30 : 25)}°) with φ0 = {heelUsed:0.#}° ({heelNote})"
                    : $"φ0 unknown — requirement shown is the floor ({(cat == 0 ? 30 : 25)}°); enter crew limit & crew-area breadth (or the measured heel) in Criteria settings";

                var dfRow = new CriterionResult(sec, "6.1.3 Downflooding angle")
                {
                    Required = double.IsNaN(dfReq) ? (double?)null : dfReq,
                    Comparison = ">=", Unit = "deg"
                };
                // Without a computed downflooding angle the row stays pending even if the
                // requirement is known. The note points to the Downflooding Points calculation.
                if (double.IsNaN(dfAngle))
                {
                    dfRow.Pass = null;
                    dfRow.Note = "No computed angle — run the Downflooding Points calculation. " + dfReqNote;
                }
                else
                {
                    dfRow.Actual = dfAngle;
                    // If dfReq is NaN, this comparison is false and the row fails while Required
                    // is shown empty.
                    dfRow.Pass = dfAngle >= dfReq;
                    dfRow.Note = (string.IsNullOrEmpty(dfPoint) ? "" : "governing point: " + dfPoint + " (last Downflooding Points run); ") + dfReqNote;
                }
                results.Add(dfRow);
            }

            // 6.3.3 Resistance to waves and 6.3.2 rolling in waves and wind (categories A and B)
            if (catAB)
            {
                // The upper end of the wave-resistance window is the least of 50°, the
                // downflooding angle, the AVS and the sweep end. Example: downflooding 42°, AVS
                // 95°, sweep to 60° → window 0–42°.
                double winHi = 50.0;
                if (!double.IsNaN(dfAngle)) winHi = Math.Min(winHi, dfAngle);
                if (!double.IsNaN(avs)) winHi = Math.Min(winHi, avs);
                winHi = Math.Min(winHi, maxAngle);
                string winNote = $"window 0°–{winHi:0.#}° (least of downflooding angle, vanishing stability, 50°)" +
                                 (double.IsNaN(dfAngle) ? " — no computed downflooding angle, window not capped by φDA" : "");
                // Weight in newtons from displacement in tonnes. Multiplying by a GZ in metres and
                // dividing by 1000 gives a righting moment in kN·m.
                double weightN = displacementTonnes * 1000.0 * 9.81;
                double gzMax = FindMaxGZ(anglesDeg, gz_m, 0.0, winHi, out double gzMaxAngle);
                // The branch depends on where GZ peaks inside the window. If the peak is at 30° or
                // more, GZ and RM at 30° are checked (6.3.3 a). Otherwise the peak values are
                // checked against requirements that depend on the peak angle (6.3.3 b).
                if (gzMaxAngle >= 30.0)
                {
                    double gz30 = GZAt(anglesDeg, gz_m, 30.0);
                    // Example: 5 t → 49,050 N. With GZ at 30° of 0.3 m this gives 14,715 N·m,
                    // about 14.7 kN·m.
                    double rm30 = weightN * gz30 / 1000.0;
                    double gz30Req = NhsCriteriaSettings.Iso1ResWavesGZMin_m;
                    double rm30Req = Iso12217Rules.Res633RM30Min_kNm(cat);
                    results.Add(new CriterionResult(sec, "6.3.3 a) GZ at 30°")
                    {
                        Required = gz30Req, Comparison = ">=", Actual = gz30, Unit = "m",
                        Pass = gz30 >= gz30Req, Note = winNote
                    });
                    results.Add(new CriterionResult(sec, "6.3.3 a) RM at 30°")
                    {
                        Required = rm30Req, Comparison = ">=", Actual = rm30, Unit = "kN·m",
                        Pass = rm30 >= rm30Req, Note = winNote
                    });
                }
                else
                {
                    // For a low peak, the required values from Iso12217Rules may be NaN; both rows
                    // then become pending instead of failing.
                    double rmMax = weightN * gzMax / 1000.0;
                    double rmMaxReq = Iso12217Rules.Res633RMmaxMin_kNm(cat, gzMaxAngle);
                    double gzMaxReq = Iso12217Rules.Res633GZmaxMin_m(gzMaxAngle);
                    string lowNote = $"φGZmax = {gzMaxAngle:0.#}° (< 30°); {winNote}";
                    results.Add(new CriterionResult(sec, "6.3.3 b) Max RM (φGZmax < 30°)")
                    {
                        Required = double.IsNaN(rmMaxReq) ? (double?)null : rmMaxReq,
                        Comparison = ">=", Actual = rmMax, Unit = "kN·m",
                        Pass = double.IsNaN(rmMaxReq) ? (bool?)null : rmMax >= rmMaxReq,
                        Note = lowNote
                    });
                    results.Add(new CriterionResult(sec, "6.3.3 b) Max GZ (φGZmax < 30°)")
                    {
                        Required = double.IsNaN(gzMaxReq) ? (double?)null : gzMaxReq,
                        Comparison = ">=", Actual = gzMax, Unit = "m",
                        Pass = double.IsNaN(gzMaxReq) ? (bool?)null : gzMax >= gzMaxReq,
                        Note = lowNote
                    });
                }

                // The 6.3.2 rolling check adds its own row. It runs for categories A/B only, after
                // the 6.3.3 rows.
                EvaluateIsoWindRolling(results, sec, anglesDeg, gz_m, displacementTonnes, cat, iso);
            }
            else
            {
                results.Add(Info(sec, "6.3 Resistance to waves and wind", "Applicable to design categories A and B only"));
            }

            // 6.4 Heel due to wind action (categories C and D)
            if (!catAB)
            {
                // The wind-heel limit is the smaller of 0.7 × the offset-load heel limit (which
                // needs LH) and 0.7 × the downflooding angle, using whichever of the two exists.
                double heelLimit0 = Iso12217Rules.OffsetHeelLimitDeg(lh);
                double windHeelMax = double.NaN;
                var limitParts = new List<string>();
                if (!double.IsNaN(heelLimit0))
                {
                    // Example: heel limit 20° → 14°. A downflooding angle of 30° gives 21°, so the
                    // minimum of 14° is kept.
                    windHeelMax = 0.7 * heelLimit0;
                    limitParts.Add($"0,7·φ0(R) = {0.7 * heelLimit0:0.#}°");
                }
                if (!double.IsNaN(dfAngle))
                {
                    // If only the downflooding angle is known, it alone sets the limit. If neither
                    // is known, windHeelMax stays NaN and Pass is left null below.
                    windHeelMax = double.IsNaN(windHeelMax) ? 0.7 * dfAngle : Math.Min(windHeelMax, 0.7 * dfAngle);
                    limitParts.Add($"0,7·φD = {0.7 * dfAngle:0.#}°");
                }
                var windRow = new CriterionResult(sec, "6.4 Heel due to wind action")
                {
                    Required = double.IsNaN(windHeelMax) ? (double?)null : windHeelMax,
                    Comparison = "<=", Unit = "deg"
                };
                double wArea = IsoWindageArea();
                double wLever = IsoWindageLever();
                double vw = Iso12217Rules.WindSpeed_ms(cat);
                double mwNm = Iso12217Rules.WindMoment1_Nm(wArea, wLever, vw);
                string windNote = $"MW = 0,53·ALV·h·vw² with vw = {vw:0} m/s; applies only if ALV ≥ 0,55·LWL·BH" +
                                  (limitParts.Count > 0 ? "; limit = min(" + string.Join(", ", limitParts) + ")" : "");
                // A NaN wind moment (no usable windage inputs) or a displacement of 0 or less
                // makes the row pending. The second test also keeps the lever division below from
                // dividing by zero.
                if (double.IsNaN(mwNm) || displacementTonnes <= 0)
                {
                    windRow.Pass = null;
                    windRow.Note = "Enter windage area & lever (ISO wind or IMO weather inputs) in Criteria settings";
                }
                else
                {
                    // The wind moment divided by the weight becomes a constant heeling lever in
                    // metres. It is not reduced with heel here, unlike the cosine-scaled levers
                    // used for the IMO and crew cases.
                    double windLever = mwNm / (displacementTonnes * 1000.0 * 9.81);
                    // The steady wind heel is the first angle where GZ reaches the constant lever.
                    double windHeel = FindLeverCrossing(anglesDeg, gz_m, phiDeg => windLever);
                    if (double.IsNaN(windHeel))
                    {
                        windRow.Pass = null;
                        windRow.Note = "No wind equilibrium found within the swept range. " + windNote;
                    }
                    else
                    {
                        windRow.Actual = windHeel;
                        // Here the comparison is strict: a heel exactly equal to the limit fails.
                        windRow.Pass = double.IsNaN(windHeelMax) ? (bool?)null : windHeel < windHeelMax;
                        windRow.Note = windNote + (double.IsNaN(windHeelMax)
                            ? "; set hull length LH and run the Downflooding Points calculation to derive the limit"
                            : "");
                    }
                }
                results.Add(windRow);
            }
            else
            {
                results.Add(Info(sec, "6.4 Heel due to wind action", "Not required for design categories A and B (covered by 6.3)"));
            }

            // 6.2 Offset load test — angle of equilibrium with the crew moment applied
            var cmRow = new CriterionResult(sec, "6.2 Offset load test (heel)")
            {
                Comparison = "<=", Unit = "deg"
            };
            // The offset-load limit depends only on hull length LH. Without LH, no limit and no
            // heel are reported.
            double limit = Iso12217Rules.OffsetHeelLimitDeg(lh);
            if (double.IsNaN(limit))
            {
                cmRow.Pass = null;
                cmRow.Note = "Set hull length LH in Criteria settings (limit = 11,5 + (24 − LH)³/520)";
            }
            else if (!heelAvail)
            {
                cmRow.Required = limit;
                cmRow.Pass = null;
                cmRow.Note = $"Enter crew limit & crew-area breadth (or the measured heel) in Criteria settings " +
                             $"(limit for LH = {lh:0.#} m)";
            }
            else
            {
                cmRow.Required = limit;
                cmRow.Actual = heelUsed;
                cmRow.Pass = heelUsed <= limit;
                cmRow.Note = $"φ0 {heelNote}; limit = 11,5 + (24 − LH)³/520 with LH = {lh:0.#} m" +
                             (cat == 3 ? "; heel-angle limit may be ignored for Cat D boats that are not fully enclosed" : "");
            }
            results.Add(cmRow);

            // Max righting moment up to downflooding must exceed the crew moment at φ0
            if (!double.IsNaN(cmNm) && heelAvail && displacementTonnes > 0)
            {
                // The maximum righting moment is searched up to the downflooding angle, or to the
                // sweep end when that angle is unknown or lies beyond the sweep.
                double maxAngAll = anglesDeg[anglesDeg.Count - 1];
                double rmHi = double.IsNaN(dfAngle) ? maxAngAll : Math.Min(dfAngle, maxAngAll);
                double mlv = FindMaxGZ(anglesDeg, gz_m, 0.0, rmHi, out _);
                double mlvKn = displacementTonnes * 1000.0 * 9.81 * mlv / 1000.0;
                // The crew moment is reduced by cos φ0 to match the heeled state. Example: 4000
                // N·m at φ0 = 10° → 3939 N·m, shown as 3.94 kN·m. The pass test is strict (>),
                // although the comparison label shows >=.
                double cmKn = cmNm * Math.Cos(heelUsed * Deg2Rad) / 1000.0;
                results.Add(new CriterionResult(sec, "6.2 Max RM vs crew moment")
                {
                    Required = cmKn, Comparison = ">=", Actual = mlvKn, Unit = "kN·m",
                    Pass = mlvKn > cmKn,
                    Note = $"max RM up to {(double.IsNaN(dfAngle) ? "sweep end" : "downflooding angle")} ({rmHi:0.#}°) vs crew moment at φ0 = {heelUsed:0.#}°"
                });
            }

            // 6.2.3 b) Table 5 — heeled freeboard margin (angle of equilibrium).
            // Preferred: margin computed from the Margin Line tab. Fallback: a value computed
            // at φ0. Then: manual entry.
            double fbReq = Iso12217Rules.FreeboardMarginRequired_m(cat, option, lh);
            // These context values support the freeboard chain. The earliest branch that applies
            // wins: not applicable, LH missing, margin-line value, value at φ0, manual entry.
            double fbActual = iso != null ? iso.OffsetFreeboard_m : double.NaN;
            string fbPoint = iso != null ? iso.OffsetFreeboardPoint : null;
            double fbMarginSweep = iso != null ? iso.MarginFreeboard_m : double.NaN;
            // Categories A/B and options 1 and 3 get only the not-applicable information row,
            // whatever data exists.
            if (catAB || option == 1 || option == 3)
            {
                results.Add(Info(sec, "6.2.3 b) Heeled freeboard margin",
                    "Not applicable (Table 5: categories A/B and options 1/3 have no freeboard-margin requirement)"));
            }
            else if (double.IsNaN(fbReq))
            {
                results.Add(Info(sec, "6.2.3 b) Heeled freeboard margin",
                    "Set hull length LH in Criteria settings (Table 5 requirement depends on LH)"));
            }
            else if (!double.IsNaN(fbMarginSweep))
            {
                // hf ≤ 0 is reported as upright equilibrium, otherwise as the heel at which the
                // margin line was measured.
                double hf = iso.MarginFreeboardHeel_deg;
                results.Add(new CriterionResult(sec, "6.2.3 b) Heeled freeboard margin")
                {
                    Required = fbReq, Comparison = ">=", Actual = fbMarginSweep, Unit = "m",
                    Pass = fbMarginSweep >= fbReq,
                    Note = "computed from the margin line at " +
                           (hf > 0 ? $"φ0 = {hf:0.#}°" : "upright equilibrium") +
                           $"; Table 5 (Cat {NhsCriteriaSettings.IsoDesignCategoryLetter}, option {option}, LH = {lh:0.#} m)"
                });
            }
            else if (!double.IsNaN(fbActual))
            {
                results.Add(new CriterionResult(sec, "6.2.3 b) Heeled freeboard margin")
                {
                    Required = fbReq, Comparison = ">=", Actual = fbActual, Unit = "m",
                    Pass = fbActual >= fbReq,
                    Note = (string.IsNullOrEmpty(fbPoint) ? "" : "governing point: " + fbPoint + "; ") +
                           $"computed at φ0; Table 5 (Cat {NhsCriteriaSettings.IsoDesignCategoryLetter}, option {option}, LH = {lh:0.#} m)"
                });
            }
            else
            {
                // Manual fallback. The generic "enter value" note is replaced by a margin-line
                // hint when no value was entered and the context reports no margin line. The Table
                // 5 reference is then appended.
                var row = Manual(sec, "6.2.3 b) Heeled freeboard margin",
                                 NhsCriteriaSettings.Iso1FreeboardValue_m, fbReq, true, "m");
                // Only when a context exists; with iso null the generic Manual note remains.
                if (!row.Actual.HasValue && iso != null && !iso.MarginLineDefined)
                    row.Note = "No Margin Line Defined — define it in the Margin Line tab (or enter a manual value in Criteria settings)";
                row.Note = (row.Note == null ? "" : row.Note + "; ") +
                           $"Table 5 (Cat {NhsCriteriaSettings.IsoDesignCategoryLetter}, option {option}, LH = {lh:0.#} m)";
                results.Add(row);
            }

            // 6.1.2 Downflooding-height test — max load condition (Annex A check value).
            // When a measured value is available (downflooding points in the scene) it is a real
            // pass/fail instead of a manual report row.
            double dhAct = iso != null ? iso.DownfloodHeightActual_m : double.NaN;
            double dhReq = iso != null ? iso.DownfloodHeightRequired_m : double.NaN;
            string dhPoint = iso != null ? iso.DownfloodHeightPoint : null;
            // A real pass/fail needs both the measured height and its required value. If either is
            // NaN, the row falls back to a manual entry compared against the lower bound dhq.
            if (!double.IsNaN(dhAct) && !double.IsNaN(dhReq))
            {
                results.Add(new CriterionResult(sec, "6.1.2 Downflooding height (max load)")
                {
                    Required = dhReq, Comparison = ">=", Actual = dhAct, Unit = "m",
                    Pass = dhAct >= dhReq,
                    Note = (string.IsNullOrEmpty(dhPoint) ? "" : "governing point: " + dhPoint + "; ") +
                           "Annex A requirement (F2/F3 from the per-point opening area & recess data; defaults F2 = F3 = 1 when not entered); assess in the maximum load condition"
                });
            }
            else
            {
                // dhq is used as the requirement for the manual row. dhm, when not NaN, is
                // mentioned only in the note as an upper cap.
                Iso12217Rules.DownfloodHeightBounds_m(cat, option, out double dhq, out double dhm);
                var row = Manual(sec, "6.1.2 Downflooding height (max load)",
                                 NhsCriteriaSettings.Iso1DownfloodHeightValue_m, dhq, true, "m");
                // A context reporting zero downflooding points replaces the generic note before
                // the Table A.1 remark is appended.
                if (!row.Actual.HasValue && iso != null && iso.DownfloodPointCount == 0)
                    row.Note = "No Downflooding Point Defined — mark the openings in the Downflooding Points tab (or enter a manual value in Criteria settings)";
                row.Note = (row.Note == null ? "" : row.Note + "; ") + "Table A.1 lower bound; full Annex A requirement may be higher" +
                           (double.IsNaN(dhm) ? "" : $" (never above {dhm:0.##} m)");
                results.Add(row);
            }
        }

        /// <summary>
        /// ISO 12217-2 (sailing boats): downflooding height (Figure 2), then the clause-6
        /// criteria for monohulls and for multihulls with LH > 5·BCB, or the clause-7 criteria
        /// for the other multihulls.
        /// </summary>
        private static void EvaluateIso12217_2(List<CriterionResult> results, List<double> anglesDeg,
                                               List<double> gz_m, double avs, double displacementTonnes,
                                               IsoEvalContext iso)
        {
            // Displacement is converted to kg once, because the clause-6 and clause-7 requirements
            // are stated per kg.
            int cat = NhsCriteriaSettings.IsoDesignCategory;
            string sec = $"ISO 12217-2 (Cat {NhsCriteriaSettings.IsoDesignCategoryLetter})";
            double mKg = displacementTonnes * 1000.0;
            double lh = iso != null ? iso.HullLength_m : double.NaN;
            int boatType = NhsCriteriaSettings.Iso2BoatType;
            // boatType 0 is a monohull, 1 and above a multihull, and 2 is passed on below as the
            // trimaran flag.
            bool multi = boatType >= 1;
            bool assessAsMonohull = !multi;
            // A multihull is reassessed as a monohull when LH exceeds five times BCB. Example: LH
            // 12 m, BCB 2 m → 12 > 10, so clause 6 applies and an information row records why.
            if (multi)
            {
                double bcb = NhsCriteriaSettings.Iso2Bcb_m;
                // Any missing BCB (≤ 0) or LH (NaN) leaves a multihull on the clause-7 path.
                if (bcb > 0 && !double.IsNaN(lh) && lh > 5 * bcb)
                {
                    assessAsMonohull = true;
                    results.Add(Info(sec, "7.1.1 Requirements to be applied",
                        $"LH = {lh:0.##} m > 5·BCB = {5 * bcb:0.##} m — the boat is treated as a monohull (clause 6 requirements)"));
                }
            }

            // Figure 2 — downflooding height
            double dfReq = Iso12217Rules.Iso2DownfloodHeightRequired_m(cat, lh);
            // The note is built before the NaN fallback so it can mention the LH used. On
            // fallback, both the requirement and its note come from Criteria settings.
            string dfReqNote = double.IsNaN(dfReq)
                ? null
                : $"required = Figure 2 (Cat {NhsCriteriaSettings.IsoDesignCategoryLetter}, LH = {lh:0.##} m)";
            if (double.IsNaN(dfReq))
            {
                dfReq = NhsCriteriaSettings.Iso2DownfloodHeightMin_m;
                dfReqNote = "required from Criteria settings — set hull length LH for the Figure 2 value";
            }
            // 7.3 for clause-7 (multihull) boats; plain 6.2.2 for monohull-assessed ones.
            string dfRowName = (multi && !assessAsMonohull) ? "7.3 Downflooding height (6.2.2)" : "6.2.2 Downflooding height at equilibrium";
            // The computed height wins. The manual value is used only when the context gives NaN
            // or is absent.
            double dfActual = iso != null ? iso.EquilibriumDownfloodHeight_m : double.NaN;
            if (!double.IsNaN(dfActual))
            {
                results.Add(new CriterionResult(sec, dfRowName)
                {
                    Required   = dfReq,
                    Comparison = ">=",
                    Actual     = dfActual,
                    Unit       = "m",
                    Pass       = dfActual >= dfReq,
                    Note       = (string.IsNullOrEmpty(iso.EquilibriumDownfloodPoint) ? "" : "governing point: " + iso.EquilibriumDownfloodPoint + "; ") +
                                 "computed at the upright equilibrium of this condition; " + dfReqNote +
                                 "; assess in the maximum load condition"
                });
            }
            else
            {
                // When no manual value is entered, the note explains why: no downflooding points
                // were marked, or this run produced no value. dfReqNote is then appended.
                var row = Manual(sec, dfRowName, NhsCriteriaSettings.Iso2DownfloodHeightValue_m,
                                 dfReq, true, "m");
                if (!row.Actual.HasValue)
                    row.Note = iso != null && iso.DownfloodPointCount == 0
                        ? "No Downflooding Point Defined — mark the openings in the Downflooding Points tab (or enter a manual value in Criteria settings)"
                        : "Not computed in this run — re-run the GZ calculation (or enter a manual value in Criteria settings)";
                row.Note = (row.Note == null ? "" : row.Note + "; ") + dfReqNote;
                results.Add(row);
            }

            // The downflooding-height row above is shared by both paths; only the criteria after
            // it differ.
            if (assessAsMonohull)
            {
                EvaluateIso12217_2_Clause6(results, sec, cat, anglesDeg, gz_m, avs, mKg, iso);
            }
            else
            {
                EvaluateIso12217_2_Clause7(results, sec, cat, boatType == 2, anglesDeg, gz_m, avs, mKg);
            }
        }

        /// <summary>
        /// ISO 12217-2 clause-6 assessment: downflooding angle (Table 3), righting energy
        /// (Table 4), AVS (Table 5), STIX (Table 6 — computed), knockdown-recovery angle and
        /// wind stiffness. The downflooding height is evaluated by the caller.
        /// </summary>
        private static void EvaluateIso12217_2_Clause6(List<CriterionResult> results, string sec,
                                                       int cat, List<double> anglesDeg,
                                                       List<double> gz_m, double avs,
                                                       double mKg, IsoEvalContext iso)
        {
            // 6.2.3 Downflooding angle — Table 3
            double dfAngle = iso != null ? iso.MinDownfloodAngleDeg : double.NaN;
            // The computed downflooding angle wins. The manual angle is used otherwise, and 0 or
            // less in both counts as not available.
            bool dfAvail = !double.IsNaN(dfAngle);
            double dfMan = NhsCriteriaSettings.DownfloodingAngle_deg;
            // If dfAvail is true, iso is non-null, so the Note below can read
            // iso.MinDownfloodPointName safely.
            double dfUsed = dfAvail ? dfAngle : dfMan;
            double dfReq = Iso12217Rules.Iso2DownfloodAngleRequired_deg(cat);
            var dfRow = new CriterionResult(sec, "6.2.3 Downflooding angle")
            {
                Required = dfReq, Comparison = ">=", Unit = "deg"
            };
            // Example: computed NaN and manual 0 → pending. Computed NaN and manual 48° → compared
            // as a manual value.
            if (dfUsed > 0)
            {
                dfRow.Actual = dfUsed;
                dfRow.Pass = dfUsed >= dfReq;
                dfRow.Note = (dfAvail
                                 ? (string.IsNullOrEmpty(iso.MinDownfloodPointName)
                                        ? "computed (Downflooding Points)"
                                        : "computed — governing point: " + iso.MinDownfloodPointName)
                                 : "manual value (no computed downflooding angle available)") +
                             "; required = Table 3";
            }
            else
            {
                dfRow.Pass = null;
                dfRow.Note = "No Downflooding Point Defined — mark the openings in the Downflooding Points tab and run its calculation; required = Table 3";
            }
            results.Add(dfRow);

            // 6.4 Minimum righting energy — Table 4 (categories A and B only)
            double reqKgmDeg = Iso12217Rules.Iso2RightingEnergyRequired_kgmdeg(cat);
            // A NaN requirement means categories C/D, so only an information row is added.
            if (double.IsNaN(reqKgmDeg))
            {
                results.Add(Info(sec, "6.4 Minimum righting energy",
                    "Required for design categories A and B only (Table 4)"));
            }
            else
            {
                var row = new CriterionResult(sec, "6.4 Minimum righting energy")
                {
                    Required = reqKgmDeg, Comparison = ">=", Unit = "kg·m·deg"
                };
                if (double.IsNaN(avs) || mKg <= 0)
                {
                    row.Pass = null;
                    row.Note = "Needs the angle of vanishing stability (extend the heel range) and the displacement";
                }
                else
                {
                    // The area from 0° to the AVS in m·rad is converted to m·deg. Example: 0.5
                    // m·rad × 57.3 ≈ 28.6 m·deg; with 4000 kg this gives about 114,600 kg·m·deg.
                    double agz = IntegrateGZ(anglesDeg, gz_m, 0.0, avs) * Rad2Deg;     // m·deg
                    double actual = mKg * agz;
                    row.Actual = actual;
                    // The pass test is strict (>), although the row's comparison label is >=.
                    row.Pass = actual > reqKgmDeg;
                    row.Note = $"m·AGZ with AGZ = {agz:0.#} m·deg (0°–φV); Table 4; assess in the minimum operating condition";
                }
                results.Add(row);
            }

            // 6.5 Angle of vanishing stability — Table 5
            double avsReq = Iso12217Rules.Iso2AvsRequired_deg(cat, mKg);
            // The default note carries the mass used for Table 5. A missing AVS puts its hint in
            // front of that note instead of replacing it.
            var avsRow = new CriterionResult(sec, "6.5 Angle of vanishing stability")
            {
                Required = avsReq, Comparison = ">=", Unit = "deg",
                Note = $"required = Table 5 with m = {mKg:0} kg"
            };
            // The AVS is NaN when GZ never crossed from positive to negative within the sweep.
            if (double.IsNaN(avs))
            {
                avsRow.Pass = null;
                avsRow.Note = "GZ does not return to zero within the swept range — extend the heel range; " +
                              avsRow.Note;
            }
            else
            {
                avsRow.Actual = avs;
                avsRow.Pass = avs >= avsReq;
            }
            results.Add(avsRow);

            // 6.6 STIX — computed (manual value still overrides)
            results.Add(BuildStixRow(sec, cat, anglesDeg, gz_m, avs, mKg, iso));

            // 6.7 / 6.8 Knockdown-recovery and wind-stiffness tests — manual entry
            results.Add(Manual(sec, "6.7 Knockdown-recovery test",
                               NhsCriteriaSettings.Iso2KnockdownValue_deg,
                               NhsCriteriaSettings.Iso2KnockdownMin_deg, true, "deg"));
            // The wind-stiffness value is a maximum (greaterOrEqual false), unlike the knockdown
            // angle above it.
            results.Add(Manual(sec, "6.8 Wind stiffness test",
                               NhsCriteriaSettings.Iso2WindStiffnessValue_deg,
                               NhsCriteriaSettings.Iso2WindStiffnessMax_deg, false, "deg"));
        }

        /// <summary>
        /// ISO 12217-2 clause-7 assessment of a multihull: 7.8 rolling in breaking waves
        /// (Table 8 / BPF), 7.9 pitchpoling (Table 9 / BPF), 7.10 diagonal stability, and a note
        /// that the clause-6 criteria do not apply.
        /// </summary>
        private static void EvaluateIso12217_2_Clause7(List<CriterionResult> results, string sec,
                                                       int cat, bool trimaran, List<double> anglesDeg,
                                                       List<double> gz_m, double avs, double mKg)
        {
            // Used only in note text; the trimaran flag itself is what selects the Table 8
            // requirement.
            string hullName = trimaran ? "trimaran" : "catamaran";

            // BPF — bare-poles wind speed factor (7.7)
            double vbp = NhsCriteriaSettings.Iso2VbpKnots;
            // BPF is derived from the bare-poles wind speed. When that speed is 0 or less, the
            // note text takes over to tell the user to enter it.
            double bpf = Iso12217Rules.Bpf(vbp);
            string bpfNote = vbp > 0
                ? $"BPF = {bpf:0.###} (vBP = {vbp:0.#} kn, 7.7)"
                : "BPF taken as 1,0 — enter the bare-poles wind speed vBP (Annex G) in Criteria settings for the real factor";

            // 7.8 Rolling in breaking waves — Table 8
            double rollReq = Iso12217Rules.Iso2RollingGZRequired_m(cat, trimaran, bpf);
            // A NaN requirement from Table 8 means the category has no rolling requirement.
            if (double.IsNaN(rollReq))
            {
                results.Add(Info(sec, "7.8 Rolling in breaking waves",
                    "Required for design categories A, B and C only (Table 8)"));
            }
            else
            {
                double maxAng = anglesDeg[anglesDeg.Count - 1];
                // The maximum GZ over the whole sweep is used here, not a window. The pass test is
                // strict (>).
                double mlv = FindMaxGZ(anglesDeg, gz_m, 0.0, maxAng, out double atDeg);
                results.Add(new CriterionResult(sec, "7.8 Rolling in breaking waves (max GZ)")
                {
                    Required = rollReq, Comparison = ">=",
                    Actual = mlv, Unit = "m", Pass = mlv > rollReq,
                    Note = $"max GZ at {atDeg:0.#}°; required = Table 8 ({hullName}) / BPF; {bpfNote}; assess in the minimum operating condition"
                });
            }

            // 7.9 Pitchpoling — Table 9
            double ppReq = Iso12217Rules.Iso2PitchpoleAreaRequired_kNmrad(cat, bpf);
            if (double.IsNaN(ppReq))
            {
                results.Add(Info(sec, "7.9 Pitchpoling", "Required for design categories A, B and C only (Table 9)"));
            }
            else
            {
                // Pitchpoling and diagonal stability are always manual entries here. The notes add
                // the measuring procedure and the BPF status after any "enter value" text.
                var row = Manual(sec, "7.9 Pitchpoling (longitudinal RM area)",
                                 NhsCriteriaSettings.Iso2PitchpoleArea_kNmRad, ppReq, true, "kN·m·rad");
                row.Note = (row.Note == null ? "" : row.Note + "; ") +
                           "design trim → 20° bow-down or weather-deck immersion (Annex H); required = Table 9 / BPF; " + bpfNote;
                results.Add(row);
            }

            // 7.10 Diagonal stability
            double diagReq = Iso12217Rules.Iso2DiagonalRmRequired_Nm(cat, mKg);
            // A NaN requirement means the category has no diagonal requirement.
            if (double.IsNaN(diagReq))
            {
                results.Add(Info(sec, "7.10 Diagonal stability",
                    "Required for design categories A and B only"));
            }
            else
            {
                var row = Manual(sec, "7.10 Diagonal stability (RM at 1°)",
                                 NhsCriteriaSettings.Iso2DiagonalRm1_Nm, diagReq, true, "N·m");
                row.Note = (row.Note == null ? "" : row.Note + "; ") +
                           "worst of the limiting bow-down / stern-down trims (Annex H); " +
                           (cat == 0 ? "required = max(5000; 1,1·mMO) N·m" : "required = 1500 N·m") +
                           "; assess in the minimum operating condition";
                results.Add(row);
            }

            // Clause 6 for such boats: not applicable — note it once
            results.Add(Info(sec, "Clause 6 criteria (AVS, righting energy, STIX)",
                $"Not applicable to a {hullName} with LH ≤ 5·BCB — clause 7 applies (7.1.1). " +
                (double.IsNaN(avs) ? "" : $"For information: φV = {avs:0.#}°.")));
        }

        /// <summary>
        /// Formula 20 / 6.6 STIX — evaluated from the displayed GZ curve, AVS, the computed
        /// downflooding angle and the principal dimensions. Falls back to a pending row when a
        /// needed input is missing.
        /// </summary>
        private static CriterionResult BuildStixRow(string sec, int cat, List<double> anglesDeg,
                                                    List<double> gz_m, double avs, double mKg,
                                                    IsoEvalContext iso)
        {
            // STIX precedence: a manual value above 0 wins. Otherwise the row is computed, and it
            // becomes pending when an input is missing or the formula gives NaN.
            double req = Iso12217Rules.Iso2StixRequired(cat);
            var row = new CriterionResult(sec, "6.6 STIX") { Required = req, Comparison = ">=", Unit = "" };

            // Any positive manual entry overrides the computation, and the note tells the user to
            // clear it to see the computed STIX.
            double manual = NhsCriteriaSettings.Iso2StixValue;
            if (manual > 0)
            {
                row.Actual = manual;
                row.Pass = manual > req;
                row.Note = "manual value from Criteria settings (override — clear it to use the computed STIX); required = Table 6";
                return row;
            }

            double maxAng = anglesDeg[anglesDeg.Count - 1];
            double lh = iso != null ? iso.HullLength_m : double.NaN;
            double bh = iso != null ? iso.HullBeam_m : double.NaN;

            // LWL falls back to LH when it is not set. BWL is passed through even when it is 0 or
            // less, and the assumption note reports that case as BH.
            double lwl = NhsCriteriaSettings.Iso2Lwl_m;
            bool lwlAssumed = lwl <= 0;
            if (lwlAssumed) lwl = lh;
            double bwlUsed = NhsCriteriaSettings.Iso2Bwl_m;
            bool bwlAssumed = bwlUsed <= 0;

            // The righting area up to the AVS in m·deg, or NaN when there is no AVS.
            double avsIntGz = double.IsNaN(avs) ? double.NaN : IntegrateGZ(anglesDeg, gz_m, 0.0, avs) * Rad2Deg;
            // GZ at 90° is used only if the sweep reaches 90° (with a tiny tolerance). Otherwise
            // gzAt90 = false is passed on, and the note says the knockdown factor is at its
            // minimum.
            bool gzAt90 = maxAng >= 90.0 - 1e-9;
            double gz90 = gzAt90 ? GZAt(anglesDeg, gz_m, 90.0) : double.NaN;
            double sailArea = NhsCriteriaSettings.SailAreaAs_m2;
            double hce = NhsCriteriaSettings.Iso2SailCoeHeight_m;
            double hlp = NhsCriteriaSettings.Iso2Hlp_m;
            // The computed downflooding angle wins over the manual setting. A manual value of 0 or
            // less becomes NaN.
            double dfAngle = (iso != null && !double.IsNaN(iso.MinDownfloodAngleDeg))
                ? iso.MinDownfloodAngleDeg
                : (NhsCriteriaSettings.DownfloodingAngle_deg > 0 ? NhsCriteriaSettings.DownfloodingAngle_deg : double.NaN);
            // Without a downflooding angle, 0 is passed as GZ at that angle.
            double gzAtDf = !double.IsNaN(dfAngle) ? GZAt(anglesDeg, gz_m, dfAngle) : 0.0;

            // All missing inputs are collected so that one note lists them together instead of one
            // at a time.
            var missing = new List<string>();
            if (double.IsNaN(lh) || lh <= 0) missing.Add("hull length LH (Criteria settings)");
            if (double.IsNaN(bh) || bh <= 0) missing.Add("hull beam BH (select a hull)");
            if (mKg <= 0) missing.Add("displacement");
            if (double.IsNaN(avs)) missing.Add("angle of vanishing stability (extend the heel range)");
            if (sailArea <= 0) missing.Add("sail area AS (Criteria settings)");
            if (hce <= 0) missing.Add("sail CoE height hCE (Criteria settings)");
            if (missing.Count > 0)
            {
                row.Pass = null;
                row.Note = "STIX not computed — missing: " + string.Join(", ", missing);
                return row;
            }

            string warn;
            // The STIX result and a warning text come back together. A NaN STIX reports the
            // warning as the reason; a valid STIX includes it in the note.
            double stix = Iso12217Rules.Stix(lh, lwl, bh, bwlUsed, mKg, avs, avsIntGz, gz90, gzAt90,
                                             sailArea, hce, hlp, dfAngle, gzAtDf,
                                             NhsCriteriaSettings.Iso2ReserveBuoyancy, out warn);
            if (double.IsNaN(stix))
            {
                row.Pass = null;
                row.Note = "STIX not computed — " + warn;
                return row;
            }

            // The notes record fallbacks that let STIX be computed but may change its value.
            var notes = new List<string>();
            if (lwlAssumed) notes.Add("LWL = LH (set ISO-2 LWL)");
            if (bwlAssumed) notes.Add("BWL = BH (set ISO-2 BWL)");
            if (!gzAt90) notes.Add("FKR at its permitted minimum — sweep to ≥ 90° for the real value");
            if (double.IsNaN(dfAngle)) notes.Add("no downflooding angle — FDF uses φV only (mark Downflooding Points)");

            row.Actual = stix;
            row.Pass = stix > req;
            row.Note = "computed (ISO 12217-2:2013 formula 20); " + warn + "; required = Table 6" +
                       (notes.Count > 0 ? "; assumed: " + string.Join(", ", notes) : "");
            return row;
        }

        /// <summary>
        /// ISO 12217-3: angle of vanishing stability from the GZ curve; the offset-load heel
        /// test and the downflooding height as manual-entry rows.
        /// </summary>
        private static void EvaluateIso12217_3(List<CriterionResult> results, double avs)
        {
            string sec = $"ISO 12217-3 (Cat {NhsCriteriaSettings.IsoDesignCategoryLetter})";

            // Angle of vanishing stability
            double avsMin = NhsCriteriaSettings.IsoAvsMin_deg;
            var avsRow = new CriterionResult(sec, "Angle of vanishing stability")
            {
                Required = avsMin, Comparison = ">=", Unit = "deg"
            };
            if (double.IsNaN(avs))
            {
                avsRow.Pass = null;
                avsRow.Note = "GZ does not return to zero within the swept range — extend the heel range";
            }
            else
            {
                avsRow.Actual = avs;
                avsRow.Pass = avs >= avsMin;
            }
            results.Add(avsRow);

            results.Add(Manual(sec, "Offset-load / heel test", NhsCriteriaSettings.Iso3OffsetHeelValue_deg,
                               NhsCriteriaSettings.Iso3OffsetHeelMax_deg, false, "deg"));
            results.Add(Manual(sec, "Downflooding height", NhsCriteriaSettings.Iso3DownfloodHeightValue_m,
                               NhsCriteriaSettings.Iso3DownfloodHeightMin_m, true, "m"));
        }

        /// <summary>
        /// Windage area and lever for the ISO wind checks. The ISO wind inputs take precedence
        /// over the IMO weather inputs.
        /// </summary>
        private static double IsoWindageArea()
        {
            // An ISO windage area above 0 wins; otherwise the IMO lateral area is used. That
            // fallback may itself be 0, which callers treat as missing.
            double a = NhsCriteriaSettings.IsoWindageArea_m2;
            return a > 0 ? a : NhsCriteriaSettings.LateralArea_m2;
        }

        private static double IsoWindageLever()
        {
            // Same precedence for the lever: the ISO value if above 0, otherwise the IMO centroid
            // height.
            double h = NhsCriteriaSettings.IsoWindageLever_m;
            return h > 0 ? h : NhsCriteriaSettings.AreaCentroidHeight_m;
        }

        /// <summary>
        /// Annex B offset-load heel: the first angle where GZ meets the crew moment lever
        /// (scaled by cos φ), or NaN when the inputs are insufficient.
        /// </summary>
        public static double ComputeOffsetLoadHeel(List<double> anglesDeg, List<double> gz_m, double displacementTonnes)
        {
            // The same crew moment as in EvaluateIso12217_1 is recomputed here, so this public
            // method can be called on its own.
            double cmNm = Iso12217Rules.OffsetLoadMoment0_Nm(NhsCriteriaSettings.CrewLimit,
                                                             NhsCriteriaSettings.CrewAreaBreadth_m,
                                                             NhsCriteriaSettings.CrewNarrowSideDecks);
            // A NaN or non-positive moment, no displacement, or a curve with fewer than two points
            // gives NaN. Callers treat that as "use the manual heel".
            if (double.IsNaN(cmNm) || cmNm <= 0 || displacementTonnes <= 0 || anglesDeg == null || anglesDeg.Count < 2)
                return double.NaN;
            // Example: 4000 N·m over 5 t × 9.81 = 49,050 N gives a lever of about 0.082 m.
            double lever0 = cmNm / (displacementTonnes * 1000.0 * 9.81); // crew moment as a lever (m)
            // The lever shrinks with cos φ, so the equilibrium is the first angle where GZ reaches
            // lever0·cos φ.
            return FindLeverCrossing(anglesDeg, gz_m, phiDeg => lever0 * Math.Cos(phiDeg * Deg2Rad));
        }

        /// <summary>
        /// 6.3.2 Rolling in waves and wind — ratio (in %) of the residual area A2 from θ0 to the
        /// least of 50°, the downflooding angle and the second lever crossing, to the heeling
        /// area A1 from θ0 − φR to θ0.
        /// </summary>
        private static void EvaluateIsoWindRolling(List<CriterionResult> results, string sec,
                                                   List<double> anglesDeg, List<double> gz_m,
                                                   double displacementTonnes, int cat, IsoEvalContext iso)
        {
            // The requirement is fixed at 100 %: the residual area must be at least as large as
            // the heeling area.
            var row = new CriterionResult(sec, "6.3.2 Rolling in waves & wind (A2/A1)")
            {
                Required = 100.0, Comparison = ">=", Unit = "%"
            };
            double wArea = IsoWindageArea();
            double wLever = IsoWindageLever();
            double vw = Iso12217Rules.WindSpeed_ms(cat);
            double mKg = displacementTonnes * 1000.0;
            // Zero or negative windage inputs or mass give a pending row, and the method returns
            // without computing anything.
            if (wArea <= 0 || wLever <= 0 || mKg <= 0)
            {
                row.Pass = null;
                row.Note = "Enter windage area & lever (ISO wind or IMO weather inputs) in Criteria settings";
                results.Add(row);
                return;
            }

            double lh = iso != null ? iso.HullLength_m : double.NaN;
            double bh = iso != null ? iso.HullBeam_m : double.NaN;
            double dfAngle = iso != null ? iso.MinDownfloodAngleDeg : double.NaN;

            // Windage area is at least 0,55·LH·BH
            string alvNote = "";
            // With both hull dimensions known, the windage area is raised to at least 0.55·LH·BH.
            // Example: LH 10 m, BH 3 m → at least 16.5 m²; a 12 m² input is replaced and the note
            // records it.
            if (!double.IsNaN(lh) && !double.IsNaN(bh))
            {
                double minAlv = 0.55 * lh * bh;
                if (wArea < minAlv)
                {
                    wArea = minAlv;
                    alvNote = $"; A′LV raised to 0,55·LH·BH = {minAlv:0.#} m²";
                }
            }
            // The displaced volume from the context is preferred. Otherwise it is estimated as
            // mass divided by 1025 kg/m³.
            double v = iso != null && !double.IsNaN(iso.DispVolume_m3) ? iso.DispVolume_m3 : mKg / 1025.0;
            double rollDeg = Iso12217Rules.RollAngleDeg(cat, v);
            double mw_Nm = Iso12217Rules.WindMoment1_Nm(wArea, wLever, vw);
            // The wind moment divided by the weight gives a constant lever in metres, the same at
            // every heel angle.
            double lever0 = mw_Nm / (9.81 * mKg);                        // steady heel lever (m)
            string notes = $"MW = 0,53·A′LV·h·vw², vw = {vw:0} m/s, φR = {rollDeg:0.#}°{alvNote}";

            // θ0: wind-heel equilibrium (first crossing of GZ(φ) = MW/Δg)
            double theta0 = FindLeverCrossing(anglesDeg, gz_m, phiDeg => lever0);
            // With no crossing there is no θ0 to integrate from, so the row stays pending.
            if (double.IsNaN(theta0))
            {
                row.Pass = null;
                row.Note = "No steady wind equilibrium within the swept range. " + notes;
                results.Add(row);
                return;
            }

            // Rolling back by φR can go below 0°, which is why gzOdd below mirrors GZ for negative
            // angles. Example: θ0 = 8°, φR = 20° → lo = −12°.
            double lo = theta0 - rollDeg;      // roll to windward
            // The residual area stops at the least of 50°, the sweep end, the downflooding angle
            // and the second lever crossing.
            double hi = Math.Min(50.0, anglesDeg[anglesDeg.Count - 1]);
            if (!double.IsNaN(dfAngle)) hi = Math.Min(hi, dfAngle);
            // Beyond the second crossing GZ is below the lever again, so that part would lower A2
            // if it were included.
            double secondCross = FindSecondLeverCrossing(anglesDeg, gz_m, lever0, theta0);
            if (!double.IsNaN(secondCross)) hi = Math.Min(hi, secondCross);

            // odd (antisymmetric) extension for windward heel
            Func<double, double> gzOdd = phi => phi >= 0 ? GZAt(anglesDeg, gz_m, phi)
                                                         : -GZAt(anglesDeg, gz_m, -phi);

            // A1: heeling area between the rolled angle and θ0
            double a1 = -IntegrateFunc(phi => gzOdd(phi) - lever0, lo, theta0);
            // A2: residual area from θ0 to the upper limit
            double a2 = IntegrateFunc(phi => gzOdd(phi) - lever0, theta0, hi);

            // A1 is negated because GZ lies below the lever before θ0. A tiny or negative value
            // would make the ratio meaningless, so the row is left pending.
            if (a1 <= 1e-9)
            {
                row.Pass = null;
                row.Note = $"Heeling area ≈ 0 (θ0 = {theta0:0.#}°). " + notes;
                results.Add(row);
                return;
            }

            // Example: A2 = 0.12 and A1 = 0.08 (m·rad) → 150 %, which passes.
            double ratio = a2 / a1 * 100.0;
            row.Actual = ratio;
            row.Pass = ratio >= 100.0;
            row.Note = $"θ0 = {theta0:0.#}°, window {lo:0.#}°…{theta0:0.#}° vs {theta0:0.#}°…{hi:0.#}°; " +
                       notes + (double.IsNaN(dfAngle) ? "; no computed downflooding angle — upper limit not capped by φDA" : "");
            results.Add(row);
        }

        /// <summary>First angle beyond afterDeg where GZ falls back to the lever, NaN if none.</summary>
        private static double FindSecondLeverCrossing(List<double> anglesDeg, List<double> gz_m,
                                                      double lever0, double afterDeg)
        {
            // Starts at afterDeg, normally θ0, where the difference is about 0. A difference of 0
            // is not counted as positive, so the crossing at θ0 itself is not reported again.
            double prevAng = afterDeg;
            double prevDiff = GZAt(anglesDeg, gz_m, afterDeg) - lever0;
            // Steps of 0.5° up to the sweep end. Only a fall from positive to zero-or-below
            // counts, not a rise.
            for (double ang = afterDeg + 0.5; ang <= anglesDeg[anglesDeg.Count - 1] + 1e-9; ang += 0.5)
            {
                double diff = GZAt(anglesDeg, gz_m, ang) - lever0;
                if (prevDiff > 0 && diff <= 0)
                {
                    // Linear interpolation between the two samples. Example: +0.02 then −0.02 →
                    // halfway between them.
                    double frac = prevDiff / (prevDiff - diff);
                    return prevAng + frac * (ang - prevAng);
                }
                prevDiff = diff;
                prevAng = ang;
            }
            return double.NaN;
        }

        /// <summary>Trapezoidal integration (deg → rad internally) of an arbitrary function.</summary>
        private static double IntegrateFunc(Func<double, double> f, double fromDeg, double toDeg)
        {
            // An empty or reversed range gives 0, so callers may pass limits in either order
            // without an exception.
            if (toDeg <= fromDeg) return 0.0;
            // A fixed step, independent of the curve's sample spacing. f is evaluated at each
            // step, so a lambda built on GZAt interpolates the curve there.
            double step = 0.25;
            double area = 0.0;
            double prevAng = fromDeg;
            double prevVal = f(fromDeg);
            for (double ang = fromDeg + step; ang <= toDeg + 1e-9; ang += step)
            {
                // Clamps rounding drift so the last sample does not overshoot toDeg.
                double curAng = Math.Min(ang, toDeg);
                double curVal = f(curAng);
                area += 0.5 * (prevVal + curVal) * (curAng - prevAng) * Deg2Rad;
                prevAng = curAng;
                prevVal = curVal;
            }
            return area;
        }

        /// <summary>Adds a GZ-area criterion row over [fromDeg, toDeg].</summary>
        private static void AddAreaCriterion(List<CriterionResult> results, string section,
                                             string name, List<double> anglesDeg, List<double> gz_m,
                                             double fromDeg, double toDeg, double requiredMRad,
                                             double maxAngle)
        {
            // Adds one row per call, either computed or pending.
            var row = new CriterionResult(section, name)
            {
                Required   = requiredMRad,
                Comparison = ">=",
                Unit       = "m·rad"
            };

            // If the sweep ends before the upper limit, the area would use the clamped last GZ
            // value, so the row is left pending. Example: sweep to 35° → both rows ending at 40°
            // are pending.
            if (toDeg > maxAngle + 1e-9)
            {
                // Curve does not extend to upper limit
                row.Pass = null;
                row.Note = $"GZ curve only reaches {maxAngle:0}°";
                results.Add(row);
                return;
            }

            // Integrated with the curve's own sample points (IntegrateGZ), not a fixed step.
            double area = IntegrateGZ(anglesDeg, gz_m, fromDeg, toDeg);
            row.Actual = area;
            row.Pass   = area >= requiredMRad;
            results.Add(row);
        }

        /// <summary>
        /// Integrates GZ d(angle) from fromDeg to toDeg using the trapezoidal rule.
        /// Linearly interpolates boundary GZ values.
        /// </summary>
        public static double IntegrateGZ(List<double> anglesDeg, List<double> gz_m,
                                         double fromDeg, double toDeg)
        {
            // An empty or reversed range gives zero area.
            if (toDeg <= fromDeg) return 0.0;

            double area = 0.0;
            int n = anglesDeg.Count;

            // Each sample segment is clipped to the requested range, and its end values are
            // interpolated. Partial segments at both ends therefore count exactly under linear GZ.
            for (int i = 0; i < n - 1; i++)
            {
                double a0 = anglesDeg[i];
                double a1 = anglesDeg[i + 1];

                // Clip segment to [fromDeg, toDeg]
                double lo = Math.Max(a0, fromDeg);
                // Example: segment 25–35° and range 30–40° → only 30–35° is used.
                double hi = Math.Min(a1, toDeg);

                // Segments outside the range, or of zero width, add nothing.
                if (hi <= lo) continue;

                // Interpolate GZ at lo and hi if necessary
                double gzAtLo = LinInterp(a0, gz_m[i], a1, gz_m[i + 1], lo);
                double gzAtHi = LinInterp(a0, gz_m[i], a1, gz_m[i + 1], hi);

                // Degrees are converted to radians, so the result is in m·rad. Example: GZ 0.5 m
                // held from 0° to 30° → 0.5 × 0.5236 ≈ 0.262 m·rad.
                double dAng = (hi - lo) * Deg2Rad;
                area += 0.5 * (gzAtLo + gzAtHi) * dAng;
            }

            return area;
        }

        /// <summary>
        /// Straight-line interpolation through (x0, y0) and (x1, y1). AngleOfVanishingStability
        /// calls it with GZ as x and angle as y to solve for the angle where GZ is zero.
        /// </summary>
        private static double LinInterp(double x0, double y0, double x1, double y1, double x)
        {
            // Repeated x values would divide by zero, so y0 is returned for them.
            if (Math.Abs(x1 - x0) < 1e-12) return y0;
            double t = (x - x0) / (x1 - x0);
            return y0 + t * (y1 - y0);
        }

        /// <summary>Linearly interpolates GZ at a specified angle.</summary>
        public static double GZAt(List<double> anglesDeg, List<double> gz_m, double angleDeg)
        {
            // Precondition: at least one point, with angles ascending.
            int n = anglesDeg.Count;
            // Outside the sampled range the end values are held constant, not extrapolated.
            // Callers that need real data beyond the sweep check for this themselves.
            if (angleDeg <= anglesDeg[0]) return gz_m[0];
            if (angleDeg >= anglesDeg[n - 1]) return gz_m[n - 1];

            // A linear search: the first segment containing the angle is used, so a shared
            // endpoint takes the earlier segment's value (the same value either way).
            for (int i = 0; i < n - 1; i++)
            {
                if (angleDeg >= anglesDeg[i] && angleDeg <= anglesDeg[i + 1])
                    return LinInterp(anglesDeg[i], gz_m[i], anglesDeg[i + 1], gz_m[i + 1], angleDeg);
            }
            return gz_m[n - 1];
        }

        /// <summary>Finds the maximum GZ within a range by scanning every 0.5°.</summary>
        public static double FindMaxGZ(List<double> anglesDeg, List<double> gz_m,
                                       double loDeg, double hiDeg, out double atAngle)
        {
            // Starting from negative infinity lets a curve that is negative everywhere still
            // report its largest value.
            double maxGZ  = double.NegativeInfinity;
            atAngle       = loDeg;

            // Sampled every 0.5° from loDeg, so the peak angle is accurate only to that step.
            // Example: peaks at 37.2° are reported at 37° or 37.5°.
            for (double ang = loDeg; ang <= hiDeg + 1e-9; ang += 0.5)
            {
                double gz = GZAt(anglesDeg, gz_m, ang);
                // The comparison is strict, so on a flat top the first, lowest angle is kept.
                if (gz > maxGZ)
                {
                    maxGZ   = gz;
                    atAngle = ang;
                }
            }

            // Empty range
            if (double.IsNegativeInfinity(maxGZ)) maxGZ = 0.0;
            // If hiDeg is below loDeg the loop never runs: the result is 0 and atAngle stays at
            // loDeg.
            return maxGZ;
        }

        /// <summary>Angle of vanishing stability: first angle above 0° where GZ returns to zero (≤ 0 m).</summary>
        public static double AngleOfVanishingStability(List<double> anglesDeg, List<double> gz_m)
        {
            // Scans the raw samples, not an interpolated grid.
            int n = anglesDeg.Count;

            // Must start positive
            bool foundPositive = false;
            // A crossing is accepted only after some GZ above 0.01 m has been seen. An upright
            // value of 0 or a slightly negative start is therefore not taken as vanishing
            // stability.
            for (int i = 0; i < n - 1; i++)
            {
                // The flag stays set once raised, so later dips still count as crossings.
                if (gz_m[i] > 0.01) foundPositive = true;
                // Needs a change from at least zero to below zero. A curve that only touches zero
                // without going negative gives no AVS.
                if (foundPositive && gz_m[i] >= 0.0 && gz_m[i + 1] < 0.0)
                {
                    // Zero crossing between i and i+1 → interpolate
                    return LinInterp(gz_m[i], anglesDeg[i], gz_m[i + 1], anglesDeg[i + 1], 0.0);
                }
            }
            // NaN here makes callers mark AVS-based rows pending or use the sweep end.
            return double.NaN;
        }

        // =====================================================================
        // IMO A.749(18) Chapter 3.2: Severe Wind and Rolling criterion
        // =====================================================================

        private static void EvaluateWeatherCriterion(List<CriterionResult> results,
                                                     List<double> anglesDeg, List<double> gz_m,
                                                     double displacementTonnes)
        {
            // Inputs from NhsCriteriaSettings
            double areaA          = NhsCriteriaSettings.LateralArea_m2;
            double heightH        = NhsCriteriaSettings.AreaCentroidHeight_m;
            double pressureP      = NhsCriteriaSettings.WindPressure_Pa;
            double constA         = NhsCriteriaSettings.WindConstant_a;
            double powerN         = NhsCriteriaSettings.CosinePower_n;
            double gustRatio      = NhsCriteriaSettings.GustRatio;
            double rollBackAngle  = NhsCriteriaSettings.RollBackAngle_deg;

            // Displacement in kg, because the lever divides by mass × 9.81.
            double mKg = displacementTonnes * 1000.0;
            // Lateral area, lever height and mass must be positive. Otherwise the levers are 0 and
            // both rows become pending.
            bool   inputsOk = areaA > 0 && heightH > 0 && mKg > 0;

            // Wind levers (metres)
            double lw1_0 = inputsOk ? constA * pressureP * areaA * heightH / (9.81 * mKg) : 0.0;
            // The gust lever is the steady lever scaled by the gust ratio. Both are reduced with
            // heel by cos^n below.
            double lw2_0 = lw1_0 * gustRatio;

            // Lever functions as f(heel angle)
            Func<double, double> leverW1 = phiDeg =>
                lw1_0 * Math.Pow(Math.Cos(phiDeg * Deg2Rad), powerN);

            // Only the gust lever is used in the area balance. The steady lever sets the steady
            // heel and the point of roll-back.
            Func<double, double> leverW2 = phiDeg =>
                lw2_0 * Math.Pow(Math.Cos(phiDeg * Deg2Rad), powerN);

            // --- Angle of steady heel ---
            double heelAtWind = inputsOk
                ? FindLeverCrossing(anglesDeg, gz_m, leverW1)
                : double.NaN;

            // The steady-heel row is added before the area ratio, and both share the same pending
            // conditions.
            var eqRow = new CriterionResult("3.2 Severe wind & rolling", "Angle of steady heel")
            {
                Required   = NhsCriteriaSettings.SteadyHeelMax_deg,
                Comparison = "<=",
                Unit       = "deg"
            };
            // A missing crossing gives the same pending note as missing inputs.
            if (!inputsOk || double.IsNaN(heelAtWind))
            {
                eqRow.Pass = null;
                eqRow.Note = "Enter wind area & lever height in Criteria settings";
            }
            else
            {
                eqRow.Actual = heelAtWind;
                eqRow.Pass   = heelAtWind <= NhsCriteriaSettings.SteadyHeelMax_deg;
            }
            results.Add(eqRow);

            // --- Area1/Area2 ratio ---
            var areaRow = new CriterionResult("3.2 Severe wind & rolling", "Area1 / Area2 ratio")
            {
                Required   = NhsCriteriaSettings.AreaRatioMin_pct,
                Comparison = ">=",
                Unit       = "%"
            };

            // Without a steady heel there is no start for the roll-back, so the ratio row is left
            // pending and the method returns.
            if (!inputsOk || double.IsNaN(heelAtWind))
            {
                areaRow.Pass = null;
                areaRow.Note = "Enter wind area & lever height in Criteria settings";
                results.Add(areaRow);
                return;
            }

            // Equilibrium under the gust lever
            double phi1Gust = FindLeverCrossing(anglesDeg, gz_m, leverW2);
            // When the gust lever never meets GZ, the steady heel is used as the gust equilibrium.
            if (double.IsNaN(phi1Gust)) phi1Gust = heelAtWind;

            // Roll back to windward from the steady heel angle
            double rollBackPhi = heelAtWind - rollBackAngle;

            // GZ zero-crossing for "maximum angle" integration limit
            double gzZero = AngleOfVanishingStability(anglesDeg, gz_m);
            // If GZ never vanishes within the sweep, the sweep end is used as the upper limit.
            if (double.IsNaN(gzZero)) gzZero = anglesDeg[anglesDeg.Count - 1];

            double dfAngle = NhsCriteriaSettings.DownfloodingAngle_deg;
            // The upper limit is the smaller of the downflooding angle from settings and the GZ
            // zero crossing. Example: 40° and 70° → 40°.
            double phi2Limit = Math.Min(dfAngle, gzZero);

            // Area1: ∫(GZ − Lw2) from φ1 to φ2Limit
            double area1 = IntegrateDiff(anglesDeg, gz_m, leverW2, phi1Gust, phi2Limit,
                                         positiveOnly: false);

            // Area2: ∫(Lw2 − GZ) from rollBack to φ1
            double area2 = IntegrateDiff(anglesDeg, gz_m, leverW2, rollBackPhi, phi1Gust,
                                         positiveOnly: false) * -1.0;

            // area1 is the residual area above the gust lever after the gust equilibrium. area2 is
            // the heeling area below it, rolling back from the steady heel, with its sign flipped.
            double ratio;
            // A near-zero heeling area would make the ratio blow up, so NaN is used and the row is
            // pending.
            if (Math.Abs(area2) > 1e-9)
                ratio = area1 / area2 * 100.0;
            else
                ratio = double.NaN;

            if (double.IsNaN(ratio))
            {
                areaRow.Pass = null;
                areaRow.Note = "Heeling area ~ 0";
            }
            else
            {
                areaRow.Actual = ratio;
                areaRow.Pass   = ratio >= NhsCriteriaSettings.AreaRatioMin_pct;
            }
            results.Add(areaRow);
        }

        // =====================================================================
        // IMO A.749(18) Chapter 3.1.2.5: Passenger Crowding
        // =====================================================================

        private static void EvaluatePassengerCrowding(List<CriterionResult> results,
                                                      List<double> anglesDeg, List<double> gz_m,
                                                      double displacementTonnes)
        {
            // The passenger moment is count × mass (t) × distance (m), and the displacement is
            // also in tonnes.
            double passCount    = NhsCriteriaSettings.PassengerCount;
            double passMass     = NhsCriteriaSettings.PassengerMass_t;
            double passDist     = NhsCriteriaSettings.PassengerDistance_m;
            double power        = NhsCriteriaSettings.PassengerCosinePower_n;
            double dispT        = displacementTonnes;

            var row = new CriterionResult("3.1.2.5 Passenger crowding", "Angle of equilibrium")
            {
                Required   = NhsCriteriaSettings.PassengerHeelMax_deg,
                Comparison = "<=",
                Unit       = "deg"
            };

            // Any of the four inputs at 0 or below gives a pending row.
            if (passCount <= 0 || passMass <= 0 || passDist <= 0 || dispT <= 0)
            {
                row.Pass = null;
                row.Note = "Enter passenger count, mass & distance in Criteria settings";
                results.Add(row);
                return;
            }

            // Lever of passenger heeling arm
            double lp0 = passCount * passMass * passDist / dispT;

            // The passenger lever lp0 is in metres, since tonnes cancel. Example: 100 × 0.075 t ×
            // 2 m / 500 t = 0.03 m. It shrinks with cos^power.
            Func<double, double> leverPass = phiDeg =>
                lp0 * Math.Pow(Math.Cos(phiDeg * Deg2Rad), power);

            // The first crossing is the equilibrium angle. A lever that never meets GZ in the
            // sweep leaves the row pending.
            double heelAngle = FindLeverCrossing(anglesDeg, gz_m, leverPass);
            if (double.IsNaN(heelAngle))
            {
                row.Pass = null;
                row.Note = "No equilibrium found";
            }
            else
            {
                row.Actual = heelAngle;
                row.Pass   = heelAngle <= NhsCriteriaSettings.PassengerHeelMax_deg;
            }
            results.Add(row);
        }

        /// <summary>
        /// Finds the first angle where GZ(φ) − lever(φ) crosses zero, starting at anglesDeg[0].
        /// Linear interpolation between sample points.
        /// </summary>
        private static double FindLeverCrossing(List<double> anglesDeg, List<double> gz_m,
                                                Func<double, double> lever)
        {
            // The search starts at the first sample. With a positive lever and GZ 0 upright, the
            // difference starts negative, and the first rise through zero is the equilibrium.
            double prevDiff = GZAt(anglesDeg, gz_m, anglesDeg[0]) - lever(anglesDeg[0]);
            double prevAng  = anglesDeg[0];

            // Steps of 0.5° from the first angle to the sweep end. Both a rise and a fall of the
            // difference count as a crossing.
            for (double angle = anglesDeg[0] + 0.5; angle <= anglesDeg[anglesDeg.Count - 1] + 1e-9; angle += 0.5)
            {
                double diff = GZAt(anglesDeg, gz_m, angle) - lever(angle);
                // Sign change → linear interpolate between prevAng and angle
                if ((prevDiff <= 0 && diff > 0) || (prevDiff >= 0 && diff < 0))
                {
                    // Linear interpolation between the samples. Example: lever 0.1 m, GZ 0.08 at
                    // 5° and 0.12 at 5.5° → differences −0.02 and +0.02 → 5.25°.
                    double frac = prevDiff / (prevDiff - diff);
                    return prevAng + frac * (angle - prevAng);
                }
                prevDiff = diff;
                prevAng  = angle;
            }
            return double.NaN;
        }

        /// <summary>
        /// Integrates (GZ(φ) − lever(φ)) over [fromDeg, toDeg] using the trapezoidal rule.
        /// If positiveOnly is true, negative contributions are clipped to zero.
        /// </summary>
        private static double IntegrateDiff(List<double> anglesDeg, List<double> gz_m,
                                            Func<double, double> lever,
                                            double fromDeg, double toDeg, bool positiveOnly)
        {
            // An empty or reversed range gives zero area.
            if (toDeg <= fromDeg) return 0.0;

            double area   = 0.0;
            // A fixed 0.25° step. GZ and the lever are sampled together, so angle-dependent levers
            // are followed between curve points.
            double step   = 0.25;
            double prevAng = fromDeg;
            // Tracks the raw differences. Clipping applies only to the copies used for each
            // trapezoid, so a negative sample does not distort the next step's starting value.
            double prevGZ  = GZAt(anglesDeg, gz_m, fromDeg) - lever(fromDeg);

            for (double angle = fromDeg + step; angle <= toDeg + 1e-9; angle += step)
            {
                double clippedAng = Math.Min(angle, toDeg);
                double curGZ      = GZAt(anglesDeg, gz_m, clippedAng) - lever(clippedAng);

                double gz0 = prevGZ;
                double gz1 = curGZ;

                // Both callers in this class pass false, so there positive and negative parts
                // cancel in the area.
                if (positiveOnly)
                {
                    gz0 = Math.Max(0.0, gz0);
                    gz1 = Math.Max(0.0, gz1);
                }

                double dAng = (clippedAng - prevAng) * Deg2Rad;
                area += 0.5 * (gz0 + gz1) * dAng;

                prevAng = clippedAng;
                prevGZ  = curGZ;
            }
            return area;
        }
    }
}
