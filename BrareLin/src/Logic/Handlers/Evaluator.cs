using System;
using System.Linq;
using BrareLin;
using Rhino.Geometry;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// ISO 12217 Annex rules that live in code rather than as user-editable
    /// criteria rows. Separated from StabilityCriteriaEvaluator so the formulas
    /// can be unit-tested without a Rhino host.
    /// </summary>
    internal static class Iso12217Rules
    {
        /// <summary>Wind speed per category: 28 / 21 / 17 / 13 m/s.</summary>
        public static double WindSpeed_ms(int cat) => cat switch { 0 => 28.0, 1 => 21.0, 2 => 17.0, _ => 13.0 };

        /// <summary>
        /// Offset-freeboard heel limit φ_L
        /// = 11.5 + (24 − L_H)³ / 520 degrees, with L_H the hull length (m).
        /// NaN when the hull length is unknown.
        /// </summary>
        public static double OffsetHeelLimitDeg(double lh_m)
        {
            // A hull length of zero or below is treated like an unknown length, so no limit is
            // given.
            if (double.IsNaN(lh_m) || lh_m <= 0) return double.NaN;
            // Constant above 24 m: past L_H = 24 the (24 − L_H)³ term goes negative
            // and the expression drops below 11.5°, giving a *tighter* limit for
            // larger boats.
            if (lh_m >= 24) return 11.5;
            // Worked example: L_H = 10 m gives d = 14, d³ = 2744, and 2744 / 520 ≈ 5.28, so the
            // limit is about 16.8°.
            double d = 24.0 - lh_m;
            return 11.5 + d * d * d / 520.0;
        }

        /// <summary>
        /// Required downflood angle of the governing (minimum) downflood point.
        /// Category 0: φ_D ≥ φ_F + 25°, not less than 30°. Category 1:
        /// φ_D ≥ φ_F + 15°, not less than 25°. Other categories: NaN.
        /// </summary>
        public static double DownfloodAngleRequiredDeg(int cat, double measuredOffsetHeelDeg)
        {
            if (cat != 0 && cat != 1) return double.NaN;
            // An unknown or negative measured offset heel counts as 0°, so the result falls back
            // to the fixed minimum. Category 0 with φ_F = 10° needs max(35, 30) = 35°.
            double phiF = double.IsNaN(measuredOffsetHeelDeg) ? 0.0 : Math.Max(0.0, measuredOffsetHeelDeg);
            return cat == 0 ? Math.Max(phiF + 25.0, 30.0) : Math.Max(phiF + 15.0, 25.0);
        }

        /// <summary>
        /// Margin freeboard, the vertical distance below the margin line at the offset heel.
        /// Options 1 and 3, and categories 0/1: not applicable (NaN).
        /// Category 2: with engine (options 2/4) max(0.014 × L_H, 0.1 m), otherwise 0.11 × √L_H.
        /// Other categories: with engine 0.01 m, otherwise 0.07 × √L_H.
        /// NaN when the needed terms are unknown.
        /// </summary>
        public static double FreeboardMarginRequired_m(int cat, int option, double lh_m)
        {
            // Options 1 and 3 are checked first, so they give NaN whatever the category is.
            if (option == 1 || option == 3) return double.NaN;
            if (cat == 0 || cat == 1) return double.NaN;
            bool engine = option == 2 || option == 4;
            bool lhOk = !double.IsNaN(lh_m) && lh_m > 0;
            if (cat == 2)
            {
                if (engine) return lhOk ? Math.Max(0.014 * lh_m, 0.1) : double.NaN;
                return lhOk ? 0.11 * Math.Sqrt(lh_m) : double.NaN;
            }
            // In categories above 2 the engine case is a fixed 0.01 m and needs no hull length, so
            // it stays defined when L_H is unknown.
            if (engine) return 0.01;
            return lhOk ? 0.07 * Math.Sqrt(lh_m) : double.NaN;
        }

        /// <summary>
        /// The admissible range of the required downflood height per category:
        /// category 0: ≥ 0.50 m, ≤ 1.41 m
        /// category 1: ≥ 0.40 m, ≤ 1.41 m
        /// category 2: ≥ 0.30 m (≥ 0.50 m for option 6), ≤ 0.75 m
        /// others:     ≥ 0.20 m (≥ 0.40 m for option 6), ≤ 0.40 m (no cap for option 6).
        /// </summary>
        public static void DownfloodHeightBounds_m(int cat, int option, out double floor, out double cap)
        {
            switch (cat)
            {
                case 0: floor = 0.50; cap = 1.41; break;
                case 1: floor = 0.40; cap = 1.41; break;
                case 2: floor = option == 6 ? 0.50 : 0.30; cap = 0.75; break;
                // For option 6 above category 2 the cap is NaN, which callers read as "no upper
                // limit".
                default: floor = option == 6 ? 0.40 : 0.20; cap = option == 6 ? double.NaN : 0.40; break;
            }
        }

        /// <summary>
        /// Minimum required righting moment at zero heel: 25 kN·m for category 0,
        /// 7 kN·m for category 1. Other categories: not applicable (NaN).
        /// </summary>
        public static double Res633RM30Min_kNm(int cat) =>
            cat switch { 0 => 25.0, 1 => 7.0, _ => double.NaN };

        /// <summary>
        /// Minimum righting moment RMmax at φrmax — category 0: RMmax = 750 / φrmax kN·m;
        /// category 1: RMmax = 210 / φrmax. NaN when φrmax ≤ 0 (no GZ points) or another category.
        /// </summary>
        public static double Res633RMmaxMin_kNm(int cat, double phiGZmaxDeg)
        {
            // The check on φrmax comes before the category switch, so a zero angle gives NaN and
            // never a division by zero.
            if (double.IsNaN(phiGZmaxDeg) || phiGZmaxDeg <= 0) return double.NaN;
            return cat switch { 1 => 210.0 / phiGZmaxDeg, 0 => 750.0 / phiGZmaxDeg, _ => double.NaN };
        }

        /// <summary>
        /// GZmax(min) = 6 / φrmax, in metres.
        /// NaN when φrmax ≤ 0 (no GZ points).
        /// </summary>
        public static double Res633GZmaxMin_m(double phiGZmaxDeg) =>
            (double.IsNaN(phiGZmaxDeg) || phiGZmaxDeg <= 0) ? double.NaN : 6.0 / phiGZmaxDeg;

        /// <summary>
        /// Crew offset-load moment: M0 = 961 × N × (BC/2 − 0.2) N·m.
        /// </summary>
        /// <param name="crewLimit">N = number of persons.</param>
        /// <param name="bc_m">BC = boat beam at the crew position.</param>
        /// <param name="narrowSideDecks">Side decks too narrow for the crew positions
        /// → M0 = 480 × N × BC N·m.</param>
        /// <returns>M0 (N·m); NaN when N or BC is not positive.</returns>
        public static double OffsetLoadMoment0_Nm(double crewLimit, double bc_m, bool narrowSideDecks)
        {
            // On the wide-deck branch, a beam of 0.4 m or less makes BC/2 − 0.2 zero or negative.
            // Only BC ≤ 0 is rejected, so that value is returned as it is.
            if (crewLimit <= 0 || bc_m <= 0) return double.NaN;
            return narrowSideDecks ? 480.0 * crewLimit * bc_m
                                   : 961.0 * crewLimit * (bc_m / 2.0 - 0.2);
        }

        /// <summary>
        /// Required downflood height,
        /// h = (L_H / 15) · clamp(max(1 − X_D / L_H, 1 − Y_D / B_H), 0.5, 1)
        ///     · f2 · f3 · ((10 · V) / (L_H · B_H²))^(1/3) · f4,
        /// with f4 = 0.8 for options 3/4 and 1 otherwise, kept within
        /// <see cref="DownfloodHeightBounds_m"/>.
        /// NaN when the dimensions cannot support it.
        /// </summary>
        public static double AnnexARequiredHeight_m(int cat, int option, double lh_m, double bh_m,
            double dispVolume_m3, double xD_m, double yD_m, double f2 = 1.0, double f3 = 1.0)
        {
            if (double.IsNaN(lh_m) || lh_m <= 0 || double.IsNaN(bh_m) || bh_m <= 0 ||
                double.IsNaN(dispVolume_m3) || dispVolume_m3 <= 0) return double.NaN;
            double lengthFactor = lh_m / 15.0;
            // A downflood point far aft or far inboard can push a term below zero. The clamp on
            // the next line keeps the factor between 0.5 and 1.
            double positionFactor = Math.Max(1.0 - xD_m / lh_m, 1.0 - yD_m / bh_m);
            positionFactor = Math.Max(0.5, Math.Min(1.0, positionFactor));
            // A missing or non-positive f2 or f3 falls back to 1, so a bad coefficient leaves h
            // unchanged.
            if (double.IsNaN(f2) || f2 <= 0) f2 = 1.0;
            if (double.IsNaN(f3) || f3 <= 0) f3 = 1.0;
            // Worked example: V = 2 m³, L_H = 8 m, B_H = 2.5 m gives 20 / 50 = 0.4, and the cube
            // root is about 0.737.
            double volumeFactor = Math.Pow(10.0 * dispVolume_m3 / (lh_m * bh_m * bh_m), 1.0 / 3.0);
            double f4 = option == 3 || option == 4 ? 0.8 : 1.0;
            double h = lengthFactor * positionFactor * f2 * f3 * volumeFactor * f4;
            DownfloodHeightBounds_m(cat, option, out double floor, out double cap);
            // The floor is applied before the cap. For every category the floor is below the cap,
            // so the order changes nothing while both exist.
            if (!double.IsNaN(floor)) h = Math.Max(h, floor);
            if (!double.IsNaN(cap)) h = Math.Min(h, cap);
            return h;
        }

        /// <summary>
        /// Required-height coefficient f2: 1.0 with no recess area or a recess area of at
        /// least 900 · L_H² mm², otherwise 1 + (X'_D / L_H) · (√a / (75 · L_H) − 0.4)
        /// clamped to [0.6 , 1.0].
        /// </summary>
        public static double AnnexAF2(double a_mm2, double xPrimeD_m, double lh_m)
        {
            if (a_mm2 <= 0 || lh_m <= 0) return 1.0;                          // no recessing (recess area ≤ 0)
            double refArea = 900.0 * lh_m * lh_m;                             // a_ref(L_H) in mm²
            // Worked example: L_H = 6 m gives a_ref = 32 400 mm². Any recess area at or above that
            // needs no reduction.
            if (a_mm2 >= refArea) return 1.0;
            double f2 = 1.0 + (xPrimeD_m / lh_m) * (Math.Sqrt(a_mm2) / (75.0 * lh_m) - 0.4);
            return Math.Max(0.6, Math.Min(1.0, f2));
        }

        /// <summary>
        /// Required-height coefficient f3: 1.0 with no recessing, 0.7 when quick-draining,
        /// 1.2 when the dimensions are unknown, otherwise 0.7 + sqrt(recess volume /
        /// (L_H · B_H · f_m)) clamped to [0.7 , 1.2].
        /// </summary>
        public static double AnnexAF3(double recessVolume_m3, bool quickDraining, double lh_m, double bh_m, double fm_m)
        {
            if (recessVolume_m3 <= 0 && !quickDraining) return 1.0;            // no recessing
            // When the recess is quick-draining, 0.7 is returned even if the recess volume is zero
            // or negative.
            if (quickDraining) return 0.7;
            if (lh_m <= 0 || bh_m <= 0 || fm_m <= 0) return 1.2;               // can't refine → upper bound
            double ratio = recessVolume_m3 / (lh_m * bh_m * fm_m);
            double f3 = 0.7 + Math.Sqrt(ratio);
            return Math.Max(0.7, Math.Min(1.2, f3));
        }

        /// <summary>Wind moment: M₁ = 0.53·A_V·h·Vw²  (N·m).</summary>
        public static double WindMoment1_Nm(double alv_m2, double h_m, double vw_ms)
        {
            if (alv_m2 <= 0 || h_m <= 0 || vw_ms <= 0) return double.NaN;
            return 0.53 * alv_m2 * h_m * vw_ms * vw_ms;
        }

        /// <summary>Roll angle: cat A φ0 = 25 + 20/V, cat B 20 + 20/V.</summary>
        public static double RollAngleDeg(int cat, double dispVolume_m3)
        {
            if (dispVolume_m3 <= 0) return double.NaN;
            return cat == 0 ? 25.0 + 20.0 / dispVolume_m3
                 : cat == 1 ? 20.0 + 20.0 / dispVolume_m3 : double.NaN;
        }

        /// <summary>ISO 12217-2 downflood height from d = L_H/17: cat A max(d, 0.5),
        /// B max(d, 0.4), C min(d, 0.75), D min(d, 0.4).</summary>
        public static double Iso2DownfloodHeightRequired_m(int cat, double lh_m)
        {
            if (lh_m <= 0) return double.NaN;
            double d = lh_m / 17.0;
            return cat switch { 0 => Math.Max(d, 0.5), 1 => Math.Max(d, 0.4), 2 => Math.Min(d, 0.75), _ => Math.Min(d, 0.4) };
        }

        /// <summary>ISO 12217-2 downflood angle: categories 0 and 1 40°, category 2 35°,
        /// others 30°.</summary>
        public static double Iso2DownfloodAngleRequired_deg(int cat) =>
            cat == 0 || cat == 1 ? 40.0 : cat == 2 ? 35.0 : 30.0;

        /// <summary>
        /// ISO 12217-2 required AVS: max{130 − 0.002m, 100} for category A,
        /// max{130 − 0.005m, 95} for category B, with m in kg; 90° for C, 75° for D.
        /// </summary>
        public static double Iso2AvsRequired_deg(int cat, double m_kg) => cat switch
        {
            0 => Math.Max(130.0 - 0.002 * m_kg, 100.0),
            1 => Math.Max(130.0 - 0.005 * m_kg, 95.0),
            2 => 90.0,
            _ => 75.0,
        };

        /// <summary>ISO 12217-2 positive righting energy
        /// 172000 kg·m·deg (cat A) / 57000 (cat B); not given for C/D.</summary>
        public static double Iso2RightingEnergyRequired_kgmdeg(int cat) =>
            cat == 0 ? 172000.0 : cat == 1 ? 57000.0 : double.NaN;

        /// <summary>ISO 12217-2 required stability index S_TIX: A 32, B 23, C 14, D 5.</summary>
        public static double Iso2StixRequired(int cat) => cat switch { 0 => 32.0, 1 => 23.0, 2 => 14.0, _ => 5.0 };

        /// <summary>ISO 12217-2 hull motion factor bpf from the boat top speed
        /// v<sub>bp</sub> (knots): bpf = (v<sub>bp</sub>/70)<sup>0.4</sup> for v<sub>bp</sub> &lt; 70 kn,
        /// else 1. (Sail-only craft with v<sub>bp</sub> = 0 → 1.)</summary>
        public static double Bpf(double vbp_knots) =>
            (vbp_knots <= 0 || vbp_knots >= 70.0) ? 1.0 : Math.Pow(vbp_knots / 70.0, 0.4);

        /// <summary>ISO 12217-2 rolling requirement GZmax (m) = a / bpf where
        /// a is the hull-type constant (trimaran / other) (A: 2.9 / 1.85, B: 2.2 / 1.3,
        /// C: 1.5 / 0.7). NaN for cat D (no such constant).</summary>
        public static double Iso2RollingGZRequired_m(int cat, bool trimaran, double bpf)
        {
            // A bpf of zero or below is read as 1, so the division below cannot fail.
            if (bpf <= 0) bpf = 1.0;
            double a = cat switch
            {
                0 => trimaran ? 2.9 : 1.85,
                1 => trimaran ? 2.2 : 1.30,
                2 => trimaran ? 1.5 : 0.70,
                _ => double.NaN,
            };
            return a / bpf;
        }

        /// <summary>ISO 12217-2 pitchpoling area requirement (kN·m·rad) =
        /// a / bpf with a = 20 (A), 7 (B), 2 (C); NaN for D.</summary>
        public static double Iso2PitchpoleAreaRequired_kNmrad(int cat, double bpf)
        {
            if (bpf <= 0) bpf = 1.0;
            return cat switch { 0 => 20.0 / bpf, 1 => 7.0 / bpf, 2 => 2.0 / bpf, _ => double.NaN };
        }

        /// <summary>ISO 12217-2 residual righting moment on a diagonal heel.
        /// Category A = max(5000 N.m, 1.1 × M_Mo), B = 1500 N.m, C/D = N/A.</summary>
        public static double Iso2DiagonalRmRequired_Nm(int cat, double mMo_kg) =>
            cat == 0 ? Math.Max(5000.0, 1.1 * mMo_kg) : cat == 1 ? 1500.0 : double.NaN;

        /// <summary>
        /// Stability index S_TIX = (7 + 2.25·LBS)·√(FDS·FIR·FKR·FDL·FBD·FWM·FDF),
        /// with LBS = (2·LWL + LH) / 3. Every factor is clamped to its range; the
        /// factors are listed in <paramref name="breakdown"/>.
        /// </summary>
        public static double Stix(
            double lh_m, double lwl_m, double bh_m, double bwl_m, double m_kg,
            double avs_deg, double agz_mdeg, double gz90_m, bool gz90Known,
            double sailAs_m2, double hce_m,
            double hlp_m, double phiD_deg, double gzAtPhiD_m,
            bool reserveBuoyancyBonus,
            out string breakdown)
        {
            breakdown = "";
            if (lh_m <= 0 || lwl_m <= 0 || bh_m <= 0 || m_kg <= 0 ||
                avs_deg <= 0 || agz_mdeg <= 0 || sailAs_m2 <= 0 || hce_m <= 0)
            { breakdown = "invalid inputs"; return double.NaN; }

            // When BWL is unknown the beam B_H is used instead, so BWL / BH comes out as 1 in the
            // FBD term.
            if (bwl_m <= 0) bwl_m = bh_m;

            // LBS = (2LWL + LH) / 3
            double lbs = (2.0 * lwl_m + lh_m) / 3.0;

            // FDS = (AGZ/(15.81·√L_H))^0.5, clamped to [0.5, 1.5]
            double fds = Clamp(Math.Pow(agz_mdeg / (15.81 * Math.Sqrt(lh_m)), 0.5), 0.50, 1.50);

            // FIR = avs_deg / (125 − m_kg/1600) for m < 40 000 kg, else avs/100,
            // clamped to [0.4, 1.5]
            double fir = m_kg < 40000.0 ? avs_deg / (125.0 - m_kg / 1600.0) : avs_deg / 100.0;
            // Beyond 40 000 kg the denominator is fixed at 100. With the mass formula, 125 −
            // 40000/1600 = 100, so the two branches meet at that mass.
            fir = Clamp(fir, 0.4, 1.5);

            // FKR: 0.5 if avs < 90° or GZ at 90° unknown or not positive; else from
            // r = gz_90·m_kg / (2·A_s·h_ce), clamped to [0.5, 1.5].
            double fkr;
            if (avs_deg < 90.0 || !gz90Known || gz90_m <= 0.0) fkr = 0.5;
            else
            {
                double r = gz90_m * m_kg / (2.0 * sailAs_m2 * hce_m);
                // The two branches join close to r = 1.5, where 0.5 + 0.333·1.5 ≈ 1.0 and 0.875 +
                // 0.0833·1.5 ≈ 1.0.
                fkr = r >= 1.5 ? 0.875 + 0.0833 * r : 0.5 + 0.333 * r;
                fkr = Clamp(fkr, 0.5, 1.5);
            }

            // FDL = (0.60 + 15·m_kg·(LBS/11)^0.2 / (LBS³·(333 − 8·LBS)))^0.5, clamped to [0.75, 1.25]
            double d_lbs = Math.Pow(lbs / 11.0, 0.20);
            double den = Math.Pow(lbs, 3.0) * (333.0 - 8.0 * lbs);
            // 333 − 8·LBS reaches zero at LBS = 41.625 m. Past that point the factor would be
            // undefined, so the index is not computed.
            if (den <= 0) { breakdown = "FDL denominator ≤ 0 (LBS out of the formula's range)"; return double.NaN; }   // LBS > 41.6 m
            double fdl = Math.Sqrt(0.60 + 15.0 * m_kg * d_lbs / den);
            fdl = Clamp(fdl, 0.75, 1.25);

            // FBD from x = 3.3·BH / (0.03·m_kg)^(1/3):
            // x > 2.20 → sqrt(13.31·BWL / (BH·x³))
            // x < 1.45 → sqrt(BWL·x² / (1.682·BH))
            // else     → 1.118·sqrt(BWL / BH)
            double x = 3.3 * bh_m / Math.Pow(0.03 * m_kg, 1.0 / 3.0);
            double fbd;
            if (x > 2.20)      fbd = Math.Sqrt(13.31 * bwl_m / (bh_m * x * x * x));
            else if (x < 1.45) fbd = Math.Sqrt(bwl_m * x * x / (1.682 * bh_m));
            else               fbd = 1.118 * Math.Sqrt(bwl_m / bh_m);
            fbd = Clamp(fbd, 0.75, 1.25);

            // FWM: 1.0 unless 0 < φ_D < 90°, then
            // √(13·m·gz(φ_D)/(A_s·(h_ce+h_LP)·|cos φ_D|¹·³)) / 17, clamped to [0.5, 1.0].
            double fwm = 1.0;
            string fwmNote = "";
            // A NaN φ_D counts as unknown. In that case FWM stays at 1 and FDF uses the AVS alone.
            bool phiDKnown = phiD_deg > 0 && !double.IsNaN(phiD_deg);
            if (phiDKnown && phiD_deg < 90.0)
            {
                // A missing hLP only adds a note to the breakdown. The calculation still goes on,
                // using hLP = 0.
                if (hlp_m <= 0) fwmNote = " (hLP = 0 — enter it for an exact FWM)";
                double gz = Math.Max(0.0, gzAtPhiD_m);
                double cosPow = Math.Pow(Math.Abs(Math.Cos(phiD_deg * Math.PI / 180.0)), 1.3);
                double den2 = sailAs_m2 * (hce_m + Math.Max(0.0, hlp_m)) * cosPow;
                // When the denominator or GZ is not positive, the factor falls to its 0.5 floor
                // rather than dividing by zero.
                double k = den2 > 0 && gz > 0 ? Math.Sqrt(13.0 * m_kg * gz / den2) / 17.0 : 0.5;
                fwm = Clamp(k, 0.5, 1.0);
            }

            // FDF = min(φ_D, avs)/90° (avs/90° when φ_D is unknown), clamped to [0.5, 1.25];
            // ×1.2 with the reserve-buoyancy bonus, capped at 1.25.
            double fdf = Clamp((phiDKnown ? Math.Min(phiD_deg, avs_deg) : avs_deg) / 90.0, 0.5, 1.25);
            // The bonus can only raise FDF, and never above the 1.25 cap of the clamp.
            if (reserveBuoyancyBonus) fdf = Math.Min(1.25, fdf * 1.2);

            double stix = (7.0 + 2.25 * lbs) * Math.Sqrt(
                fds * fir * fkr * fdl * fbd * fwm * fdf);

            breakdown = $"LBS = {lbs:0.##} m, FDS = {fds:0.###}, FIR = {fir:0.###}, " +
                        $"FKR = {fkr:0.###}, FDL = {fdl:0.###}, FBD = {fbd:0.###}, " +
                        $"FWM = {fwm:0.###}{fwmNote}, FDF = {fdf:0.###}";
            return stix;
        }

        static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
    }

    /// <summary>
    /// Boat data the criteria evaluation reads besides the GZ curve: hull
    /// dimensions, downflooding points and freeboard values.
    /// </summary>
    public sealed class IsoEvalContext
    {
        public string MinDownfloodPointName;
        public string OffsetFreeboardPoint;
        public string DownfloodHeightPoint;
        public int DownfloodPointCount;
        public string EquilibriumDownfloodPoint;
        public bool MarginLineDefined;

        public double HullLength_m = double.NaN;
        public double MinDownfloodAngleDeg = double.NaN;
        public double HullBeam_m = double.NaN;
        public double DispVolume_m3 = double.NaN;
        public double OffsetFreeboard_m = double.NaN;
        public double DownfloodHeightActual_m = double.NaN;
        public double DownfloodHeightRequired_m = double.NaN;
        public double EquilibriumDownfloodHeight_m = double.NaN;
        public double MarginFreeboard_m = double.NaN;
        public double MarginFreeboardHeel_deg = double.NaN;

        /// <summary>
        /// Reads the context for the current yacht. The configured hull length wins over
        /// the one measured from the geometry; the governing downflooding point is the one
        /// with the smallest downflooding angle.
        /// </summary>
        public static IsoEvalContext Capture(double hullLengthFromGeometry_m = double.NaN)
        {
            var ctx = new IsoEvalContext();
            double configuredLength = NhsCriteriaSettings.IsoHullLength_m;
            // A configured hull length of 0 or below counts as not set, and then the length
            // measured from the geometry is used.
            ctx.HullLength_m = configuredLength > 0 ? configuredLength : hullLengthFromGeometry_m;

            // If loading the points fails, the exception is swallowed and the context keeps its
            // NaN and zero defaults. The evaluation then runs with unknown downflood data instead
            // of stopping.
            try
            {
                var points = TorriTra.DataAccessLayer.repoDownfloodingPoint.GetByYachtId(csAppConfig.yachtId);
                if (points != null)
                {
                    // The count includes points that have no downflooding angle, although those
                    // are skipped when the minimum is chosen.
                    ctx.DownfloodPointCount = points.Count;
                    foreach (var point in points)
                    {
                        if (point == null || !point.DownfloodingAngle.HasValue) continue;
                        double angle = point.DownfloodingAngle.Value;
                        // NaN compares false with everything, so the first angle must be taken
                        // explicitly before the less-than test can work.
                        if (double.IsNaN(ctx.MinDownfloodAngleDeg) || angle < ctx.MinDownfloodAngleDeg)
                        {
                            ctx.MinDownfloodAngleDeg = angle;
                            ctx.MinDownfloodPointName = point.Name;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                ctx.MarginLineDefined = csMarginLine.IsDefined(csAppConfig.yachtId);
            }
            catch
            {
            }

            return ctx;
        }
    }
}
