/*
 * Finds the free-floating equilibrium of the combined hull for a given displacement, density, KG
 * and LCG, draws the resulting waterline in the Rhino document and returns a text report of
 * hydrostatic values. An outer loop varies the trim angle until the X of the submerged centroid
 * (LCB) matches the LCG. For each trim, an inner loop moves the waterplane height until the exact
 * submerged volume matches the displaced volume, using analytic mesh solves while they keep
 * hitting the tolerance and secant or bisection steps otherwise. A volume bias, the Boolean cache
 * and the accepted float state are stored in fields of the partial class between calls. Two
 * helpers turn the hull Brep into one display mesh and reduce a mesh to its dominant pieces for
 * volume work.
 */
using BrareLin.Logic;
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrareLin.View.Views;
using BrareLin.Logic.Interfaces;
using static Eto.Forms.DynamicLayout;
using Rhino.FileIO;
using Rhino.UI;
using BrareLin.Model.hydrostab;
using BrareLin.Model.hydrostab.HullSlices;
using Rhino.DocObjects;
using static BrareLin.Logic.Handlers.csDocUserText;

namespace BrareLin.View.UserControls
{
    public partial class ucAutoFloat : UserControl
    {
        /// <summary>
        /// Returns null on any failure. Otherwise it returns the report lines and sets resultZ to
        /// the waterplane height in model units and resultTrimDeg to the trim in degrees; both stay
        /// zero until the report stage. With uprightFlag the trim is fixed at zero and only draft
        /// is solved. LCG and KG are taken in metres, and density per cubic metre.
        /// </summary>
        public string[] CalculateTrimmedFloat(double displacementTons, double density, double KG, double LCG, Guid hullId, out double resultZ, out double resultTrimDeg, bool uprightFlag = false)
        {
            // Clearing the outputs and LastDocValues first means a failed run leaves no values
            // from an earlier call behind.
            resultZ = 0; resultTrimDeg = 0;
            LastDocValues = null;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            Brep combinedHull = csHullProvider.GetCombinedHull(doc);
            if (combinedHull == null || !combinedHull.IsValid)
            {
                csLogger.log("❌ Invalid hull geometry."); return null;
            }
            // The wait cursor is set only after the hull check, so the early return above needs no
            // cleanup; the finally block restores it for every later exit.
            Cursor.Current = Cursors.WaitCursor;
            var sw = new csCalcProgress(uprightFlag ? "Upright hydrostatics" : "Trim float hydrostatics");
            int solveChecked = 0;
            double tMesh = 0, tSolve = 0, tFinal = 0, tSection = 0;
            try
            {
                // sc converts metres to model units, e.g. 1000 in a millimetre model, so LCG * sc
                // is a model coordinate and a model length / sc is metres.
                double sc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

                double unitScale = sc;

                // Target displaced volume: 10 t at density 1025 gives 10 × 1000 / 1025 ≈ 9.756 m³.
                // The next line turns this into 9.756e9 mm³, the unit every mesh volume below is
                // compared in.
                double dispThresholdCubicM3 = displacementTons * 1000.0 / density;
                double dispThresholdCubic = dispThresholdCubicM3 * 1e9;
                double dispTolM3 = NhsCalculationSettings.MeshVolumeTolerance_m3;
                // Converts the millimetre tolerance to model units, e.g. 5 mm × 1000 / 1000 = 5 in
                // a millimetre model.
                double lcbLcgTolerance = NhsCalculationSettings.LcbLcgTolerance_mm * sc / 1000.0;
                // Serves as the tolerance for every volume solve and, multiplied by ten, as the
                // tolerance for joining waterline curves.
                double volTolerance = Math.Max(doc.ModelAbsoluteTolerance, 0.01);

                var bbox = combinedHull.GetBoundingBox(true);
                // Trim is searched within ±10° in radians. The LCB comparison narrows this bracket
                // after each pass, and the first pass may replace it with a ±1° window.
                double tMin = RhinoMath.ToRadians(-10);
                double tMax = RhinoMath.ToRadians(10);
                double minGlobalZ = bbox.Min.Z;
                double zInit = 0;
                double acceptedTrimRad = 0;
                Point3d waterplaneCentroid = Point3d.Unset;
                csLogger.debug("Calculating trim angle (Brep volume)..");
                // The cache is created once and then kept on the control for later calls.
                if (_boolCache == null)
                {
                    _boolCache = new HydrostaticSolver.SubmergedBooleanCache();
                }

                Mesh hullMesh = CreateDisplayHullMesh(combinedHull);
                if (hullMesh == null || !hullMesh.IsValid)
                {
                    csLogger.log("❌ Hull mesh could not be created.");
                    return null;
                }

                // A mesh that fails the repair check is only logged, and the solve continues with
                // it.
                if (!TryRepairAndValidateHullMesh(hullMesh, doc.ModelAbsoluteTolerance, out string hullMeshWarning))
                {
                    csLogger.debug("⚠️ Hull mesh is not watertight, continuing calculation: " + hullMeshWarning);

                }

                // Normals and compaction are refreshed after repair, so the buffers built from
                // this mesh below see the final vertex and face lists.
                hullMesh.Normals.ComputeNormals();
                hullMesh.Compact();

                tMesh = sw.Elapsed.TotalSeconds;
                sw.Set(12);
                Mesh submergedMesh = null;
                Plane lastWaterPlane = Plane.Unset;
                List<Curve> lastWaterlineCurves = new List<Curve>();

                Brep[] finalSubmerged = null;
                double finalDisp = 0.0;
                Point3d finalCentroid = Point3d.Unset;

                // An upright run does one pass at zero trim. Otherwise there are at most
                // TrimIterations trim passes, each with at most DraftIterations draft steps.
                int trimIters = uprightFlag ? 1 : NhsCalculationSettings.TrimIterations;
                int draftIters = NhsCalculationSettings.DraftIterations;
                // The last two (trim, LCB error) pairs for the secant trim step; they start as NaN
                // and are shifted after each completed pass.
                double trimPrev = double.NaN, trimLast = double.NaN;
                double lcbErrorPrev = double.NaN, lcbErrorLast = double.NaN;

                // Built once from the hull mesh and shared by every analytic trim and draft solve;
                // when null, both analytic paths are skipped.
                HydrostaticSolver.GZMeshBuffers staticMeshBuffers = HydrostaticSolver.CreateStaticMeshBuffers(hullMesh);

                // The bias starts from the value saved by the previous call. Analytic solves aim
                // at the target volume minus this bias, and each analytic draft step adds its gap
                // between exact volume and target.
                double outerVolBias = _persistedMeshVolBias;

                // Analytic trim estimate from equal submerged volume and LCB = LCG;
                // the draft+trim loop below verifies and refines the result.
                int analyticDisableStreak = 0;
                bool canUseAnalyticTrim =
                    !uprightFlag &&
                    staticMeshBuffers != null;
                double analyticTrimRad = double.NaN;
                if (canUseAnalyticTrim)
                {
                    Func<double, double, Plane> analyticPlane = (zz, tr) => CreateWaterplane(zz, tr, bbox.Center);
                    double analyticMeshTarget = dispThresholdCubic - outerVolBias;
                    double analyticLcbTarget = LCG * sc;
                    double analyticZInit = bbox.Min.Z;
                    double analyticZHi = bbox.Max.Z;
                    // On failure analyticTrimRad stays NaN, so the first pass uses the secant or
                    // midpoint trim instead.
                    if (HydrostaticSolver.TrySolveEquilibriumTrimAnalytic(staticMeshBuffers, bbox,
                            analyticPlane, analyticMeshTarget, analyticLcbTarget, lcbLcgTolerance,
                            tMin, tMax, analyticZInit, analyticZHi, volTolerance,
                            out double adopted, out double analyticErr))
                    {
                        analyticTrimRad = adopted;
                    }
                }


                for (int iter = 0; iter < trimIters; iter++)
                {
                    double trimAngle;
                    if (uprightFlag)
                    {
                        trimAngle = 0.0;
                    }
                    else if (iter == 0 && !double.IsNaN(analyticTrimRad))
                    {
                        // Clamps the analytic estimate into the bracket whichever order its bounds
                        // hold, e.g. 12° becomes 10°.
                        trimAngle = Math.Min(Math.Max(analyticTrimRad, Math.Min(tMin, tMax)), Math.Max(tMin, tMax));
                    }
                    else
                    {
                        trimAngle = HydrostaticSolver.SecantOrMidpoint(tMin, tMax, trimPrev, lcbErrorPrev, trimLast, lcbErrorLast);
                    }

                    double zMin, zMax;
                    // The first pass searches the full hull height. Later passes search ±20%
                    // around the best height so far, e.g. zInit = 1500 gives 1200..1800 and zInit
                    // = -500 gives -600..-400.
                    if (iter == 0)
                    {
                        zMin = minGlobalZ;
                        zMax = bbox.Max.Z;
                    }
                    else
                    {
                        zMin = Math.Min(zInit * 0.8, zInit * 1.2);
                        zMax = Math.Max(zInit * 0.8, zInit * 1.2);
                        // When zInit is near zero the ±20% window collapses, so a window of ±100 m
                        // in model units around it is used instead.
                        if (Math.Abs(zMax - zMin) < doc.ModelAbsoluteTolerance)
                        {
                            zMin = zInit - 100.0 * unitScale;
                            zMax = zInit + 100.0 * unitScale;
                        }
                    }

                    // Best values of this pass: the draft step with the smallest volume error
                    // fills them, and they become the accepted state if the pass finds a valid
                    // plane.
                    Plane iterWaterPlane = Plane.Unset;
                    double iterDraftError = double.MaxValue;
                    double iterLcbX = 0.0;
                    double iterMeshVol = 0.0;
                    Point3d iterCentroid = Point3d.Unset;
                    Brep[] iterSub = null;
                    // The two latest (height, signed volume error) samples for the draft secant
                    // step, shifted after each evaluated step.
                    double draftF_m1 = double.NaN, draftF_m2 = double.NaN;
                    double draftErrM1 = double.NaN, draftErrM2 = double.NaN;
                    for (int draftIter = 0; draftIter < draftIters; draftIter++)
                    {
                        // Trim rotates about the waterplane centroid from the previous pass, or
                        // about the bounding-box centre until one has been found.
                        Point3d rotPt = waterplaneCentroid.IsValid ? waterplaneCentroid : bbox.Center;
                        double zMid;
                        bool analyticOk = false;
                        // The analytic draft is tried only while buffers exist and fewer than
                        // three consecutive analytic results have missed the volume tolerance.
                        // Only analytic steps change the streak, so once it reaches three the rest
                        // of this call uses secant or midpoint steps.
                        if (staticMeshBuffers != null
                            && analyticDisableStreak < 3
                            && HydrostaticSolver.TrySolveDraftAnalyticForPlane(
                                staticMeshBuffers, bbox,
                                zz => CreateWaterplane(zz, trimAngle, rotPt),
                                dispThresholdCubic - outerVolBias,
                                zMin, zMax, volTolerance,
                                out zMid))
                        {
                            analyticOk = true;
                        }
                        else
                        {
                            zMid = HydrostaticSolver.SecantOrMidpoint(zMin, zMax, draftF_m2, draftErrM2, draftF_m1, draftErrM1);
                        }

                        Plane waterPlane = CreateWaterplane(zMid, trimAngle, rotPt);
                        double meshVol;
                        Point3d submergedCentroid;
                        Brep[] submergedSolid;
                        // The exact submerged volume and centroid decide the result; an analytic
                        // height is only a proposal. A failed evaluation skips the step without
                        // touching the bracket, the best values or the secant history.
                        if (!TrySubmergedVolume(
                                combinedHull, hullMesh, waterPlane, bbox, volTolerance,
                                out meshVol, out submergedCentroid, out submergedSolid))
                        {
                            continue;
                        }
                        // Counts exact evaluations for the progress bar and the performance log,
                        // and pumps UI messages so the window keeps responding during the loop.
                        solveChecked++;
                        sw.Phase(12, 78, solveChecked, 8);
                        HydrostaticSolver.PumpUiMessagesThrottled(150);

                        double lcbX = submergedCentroid.X;
                        // draftError is in mm³, and volumeErrorM3 converts it to m³ for comparison
                        // with the m³ tolerance.
                        double draftError = Math.Abs(meshVol - dispThresholdCubic);
                        double volumeErrorM3 = draftError * 1e-9;
                        // Keeps the step closest to the target volume, so later steps that drift
                        // do not replace it. zInit follows it, seeds the next pass's window and
                        // becomes resultZ.
                        if (draftError < iterDraftError)
                        {
                            iterDraftError = draftError;
                            zInit = zMid;
                            iterWaterPlane = waterPlane;
                            iterLcbX = lcbX;
                            iterMeshVol = meshVol;
                            iterCentroid = submergedCentroid;
                            iterSub = submergedSolid;
                        }

                        if ((draftIter == 0 || draftIter == draftIters - 1 || volumeErrorM3 < dispTolM3 * 5))
                        {
                            csLogger.debug(
                                $"zMid={zMid.ToStr(2)} trim={RhinoMath.ToDegrees(trimAngle).ToStr(2)} vol={(meshVol / 1e9).ToStr(2)} m3 target={(dispThresholdCubic / 1e9).ToStr(2)} m3 err={volumeErrorM3.ToStr(2)} m3");
                        }
                        // Persist bias only after an analytic draft — it is defined with reference to
                        // the analytic objective (mesh - target).
                        if (analyticOk)
                        {
                            // Example: an exact volume of 9.80e9 against a 9.756e9 target raises
                            // the bias by 0.044e9, so the next analytic target is 0.044e9 lower.
                            outerVolBias += meshVol - dispThresholdCubic;
                            // An analytic step within tolerance resets the streak; a miss adds
                            // one.
                            analyticDisableStreak = volumeErrorM3 <= dispTolM3 ? 0 : analyticDisableStreak + 1;
                        }

                        if (volumeErrorM3 <= dispTolM3) break;

                        // Bisection bracket: more volume than the target means the plane is too
                        // high, so the upper bound drops to this height; otherwise the lower bound
                        // rises to it.
                        if (meshVol > dispThresholdCubic)
                        {
                            zMax = zMid;
                        }
                        else
                        {
                            zMin = zMid;
                        }
                        draftF_m2 = draftF_m1;
                        draftErrM2 = draftErrM1;
                        draftF_m1 = zMid;
                        draftErrM1 = meshVol - dispThresholdCubic;
                    }

                    // A pass with no successful evaluation is skipped entirely: the trim bracket,
                    // the secant history and the accepted state stay as they were.
                    if (!iterWaterPlane.IsValid)
                    {
                        csLogger.debug("⚠️ No valid submerged solid found for this trim angle.");

                        continue;
                    }
                    // The accepted state follows the latest successful pass, not the pass with the
                    // smallest LCB error.
                    lastWaterPlane = iterWaterPlane;
                    acceptedTrimRad = trimAngle;
                    finalSubmerged = iterSub;
                    finalDisp = iterMeshVol;
                    finalCentroid = iterCentroid;

                    // Waterline curves: try the exact Brep intersection first; fall back to the
                    // mesh intersection only if that yields nothing.
                    var wcAttempt = GetWaterlineCurves(combinedHull, iterWaterPlane, doc);
                    if (wcAttempt == null || wcAttempt.Count == 0)
                    {
                        wcAttempt = GetWaterlineCurves(hullMesh, iterWaterPlane, doc);
                    }
                    if (wcAttempt != null && wcAttempt.Count > 0)
                    {
                        lastWaterlineCurves = wcAttempt;
                        // The centroid of the closed waterline curves becomes the rotation point
                        // for the next pass's planes.
                        waterplaneCentroid = ComputeCentroidFromClosedCurves(wcAttempt);
                        if (iter == 0 && !uprightFlag)
                        {
                            // Iyy is converted from mm⁴ to m⁴ (×1e-12) and the LCB to metres (/sc)
                            // before the initial trim estimate.
                            CalculateSecondMomentOfArea(wcAttempt, out double wlIyy, out double wlIxx, out double wlArea);
                            double wlIyyM4 = wlIyy * 1e-12;
                            double initialTrim = HydrostaticSolver.CalculateInitialTrimAngle(LCG, displacementTons, density, iterLcbX / sc, wlIyyM4);
                            // 2.3283064365386963E-10 is used throughout as a near-zero guard.
                            // Below it, or when this pass's trim lies outside ±1° of it, the
                            // ±10° window is kept, so the bound update below keeps the bracket.
                            if (Math.Abs(initialTrim) > 2.3283064365386963E-10
                                && Math.Abs(trimAngle - initialTrim) < RhinoMath.ToRadians(1.0))
                            {
                                tMin = initialTrim - RhinoMath.ToRadians(1.0);
                                tMax = initialTrim + RhinoMath.ToRadians(1.0);
                            }
                        }
                    }
                    // An upright run ends after its single pass.
                    if (uprightFlag) break;
                    double targetLcbX = LCG * sc;
                    // Converged once the LCB lies within the tolerance of the LCG, both in model
                    // units.
                    if (Math.Abs(iterLcbX - targetLcbX) < lcbLcgTolerance)
                    {
                        break;
                    }
                    // An LCB forward of the LCG (larger X) raises the lower trim bound to this
                    // angle; an LCB aft of it lowers the upper bound. Each pass therefore shrinks
                    // the bracket.
                    if (iterLcbX > targetLcbX)
                    {
                        tMin = trimAngle;
                    }
                    else
                    {
                        tMax = trimAngle;
                    }
                    trimPrev = trimLast;
                    lcbErrorPrev = lcbErrorLast;
                    trimLast = trimAngle;
                    lcbErrorLast = (iterLcbX - targetLcbX);
                }
                tSolve = sw.Elapsed.TotalSeconds;
                sw.Set(80);

                // Without any successful pass there is no plane to report, so the run fails.
                if (!lastWaterPlane.IsValid)
                {
                    csLogger.log("❌ Submerged solid hesaplanamadı.");
                    return null;
                }
                // If the loop never produced curves, one more mesh intersection at the final plane
                // is tried.
                if (lastWaterlineCurves == null || lastWaterlineCurves.Count == 0)
                {
                    lastWaterlineCurves = GetWaterlineCurves(hullMesh, lastWaterPlane, doc);

                }
                // Reuse the Boolean solid and centroid from the accepted solver evaluation.
                double finalVol = 0.0;
                Point3d finalCentroid2 = Point3d.Unset;
                bool reusedSolid = false;
                // Each Brep piece of the accepted solid is meshed and its valid parts appended
                // into one mesh. The volume and centroid already found by the solver are reused
                // rather than recomputed.
                if (finalSubmerged != null && finalCentroid.IsValid && finalDisp > 2.3283064365386963E-10)
                {
                    var combined = new Mesh();
                    foreach (Brep piece in finalSubmerged)
                    {
                        if (piece == null || !piece.IsValid) continue;
                        var pm = Mesh.CreateFromBrep(piece, MeshingParameters.FastRenderMesh);
                        if (pm == null) continue;
                        foreach (Mesh sub in pm)
                        {
                            if (sub != null && sub.IsValid)
                            {
                                combined.Append(sub);
                            }
                        }
                    }
                    // With no faces, reusedSolid stays false and the full method below recomputes
                    // volume, centroid and mesh.
                    if (combined.Faces.Count > 0)
                    {
                        submergedMesh = combined;
                        finalVol = finalDisp;
                        finalCentroid2 = finalCentroid;
                        reusedSolid = true;
                    }
                }
                // Fall back to the exact method only if the reusable solid was missing or degenerate.
                if (!reusedSolid && !TrySubmergedVolumeFull(
                             combinedHull, hullMesh, lastWaterPlane, bbox, volTolerance,
                             out finalVol, out finalCentroid2, out submergedMesh))
                {
                    csLogger.log("❌ Final volume could not be calculated.");
                    return null;
                }
                tFinal = sw.Elapsed.TotalSeconds;
                sw.Set(90);

                // Objects from earlier runs are found by their "nstb" user string and deleted. The
                // tag set on the new curves below lets the next run remove them the same way.
                foreach (var obj in doc.Objects.FindByUserString("nstb", "submerged_mesh", true))
                {
                    doc.Objects.Delete(obj, true);
                }


                foreach (var obj in doc.Objects.FindByUserString("nstb", "wl", true))
                {
                    doc.Objects.Delete(obj);
                }

                var finalWlAttr = new ObjectAttributes
                {
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = System.Drawing.Color.Red,
                    Name = "wl"
                };
                finalWlAttr.SetUserString("nstb", "wl");

                Curve[] wlCurves = new Curve[0];
                if (lastWaterlineCurves != null && lastWaterlineCurves.Count > 0)
                {
                    // Joins segments into loops. The joined loops feed the area moments, LCF,
                    // extents and demihull check below.
                    wlCurves = Curve.JoinCurves(lastWaterlineCurves, volTolerance * 10.0);
                    foreach (var wl in wlCurves)
                    {
                        doc.Objects.AddCurve(wl, finalWlAttr);
                    }
                }
                doc.Views.Redraw();
                // zInit is the height of the best draft step of the last successful pass, which is
                // the height of lastWaterPlane.
                resultZ = zInit;
                resultTrimDeg = RhinoMath.ToDegrees(acceptedTrimRad);
                double volumeM3 = finalVol * 1e-9;

                // KB and LCB in metres, measured from the model origin.
                double totalKB = finalCentroid2.Z / unitScale;
                double totalLCB = finalCentroid2.X / unitScale;

                double submergedIyy_mm4 = 0, submergedIxx_mm4 = 0, wlArea_mm2 = 0;
                if (wlCurves != null && wlCurves.Length > 0)
                {
                    // Moments and area come back in model units (mm⁴ and mm² here) and are
                    // converted below.
                    CalculateSecondMomentOfArea(wlCurves.ToList(), out submergedIyy_mm4, out submergedIxx_mm4, out wlArea_mm2);
                }
                var submergedMeshProp = submergedMesh != null
                    ? AreaMassProperties.Compute(submergedMesh) 
                    : null;
                // The submerged mesh area includes the cap on the waterplane, so subtracting the
                // waterplane area leaves the wetted surface.
                double submergedWetArea_mm2 = (submergedMeshProp?.Area ?? 0.0) - wlArea_mm2;
                double submergedIyy_m4 = submergedIyy_mm4 * 1e-12;

                // BMt = Ixx / V and BML = Iyy / V, with mm⁴ × 1e-12 = m⁴. For example, Ixx = 2e12
                // mm⁴ and V = 10 m³ give BMt = 0.2 m. A near-zero volume gives 0, and GMt = BMt +
                // KB − KG.
                double BMt = (volumeM3 > 2.3283064365386963E-10) ? (submergedIxx_mm4 * 1e-12 / volumeM3) : 0.0;
                double BML = (volumeM3 > 2.3283064365386963E-10) ? (submergedIyy_m4 / volumeM3) : 0.0;
                double GMt = BMt + totalKB - KG;

                // The LCF stays at 0 when there are no waterline curves.
                double lcfX = 0.0;
                double lcfZ = 0.0;

                if (wlCurves != null && wlCurves.Length > 0)
                {
                    var centroidWl = ComputeCentroidFromClosedCurves(wlCurves.ToList());
                    // The X and Z of the waterline area centroid: the LCF position.
                    lcfX = centroidWl.X;
                    lcfZ = centroidWl.Z;
                }

                ComputeDraftFpAp(lastWaterPlane, wlCurves, out double viewDraftFpZ, out double viewDraftApZ);

                double midY = bbox.Center.Y;

                double lcgX = LCG * sc;
                double kgZ = KG * sc;

                // Markers in model units on the hull's centre Y: LCG at KG height, LCB at the
                // submerged centroid, LCF at the waterplane centroid.
                var lcgPt = new Point3d(lcgX, midY, kgZ);
                var lcbPt = new Point3d(finalCentroid2.X, midY, finalCentroid2.Z);
                var lcfPt = new Point3d(lcfX, midY, lcfZ);

                // Earlier dots are removed first so that repeated runs do not stack markers.
                DeleteOldDots(doc);

                var textDotLcg = new TextDot("LCG", lcgPt);
                var textDotLcb = new TextDot("LCB", lcbPt);
                var textDotLcf = new TextDot("LCF", lcfPt);

                doc.Objects.AddTextDot(textDotLcg);
                doc.Objects.AddTextDot(textDotLcb);
                doc.Objects.AddTextDot(textDotLcf);
                doc.Views.Redraw();

                double viewLwl = 0.0;
                double viewBeam = 0.0;
                double viewXMin_mm = 0.0;
                double viewXMax_mm = 0.0;
                double viewMidship_mm = 0.0;
                if (wlCurves != null && wlCurves.Length > 0)
                {
                    // The extents are the union of the boxes of all valid loops, so with several
                    // hulls the beam spans all of them. LWL and beam are in metres, with midship
                    // halfway between the X ends.
                    var sepBbox = BoundingBox.Empty;
                    foreach (var curve in wlCurves)
                    {
                        if (curve != null && curve.IsValid)
                        {
                            sepBbox.Union(curve.GetBoundingBox(true));
                        }
                    }

                    if (sepBbox.IsValid)
                    {
                        viewXMin_mm = sepBbox.Min.X;
                        viewXMax_mm = sepBbox.Max.X;
                        viewMidship_mm = (viewXMin_mm + viewXMax_mm) / 2.0;
                        viewLwl = (viewXMax_mm - viewXMin_mm) / sc;
                        viewBeam = (sepBbox.Max.Y - sepBbox.Min.Y) / sc;
                    }
                }

                double viewDraftFp = viewDraftFpZ / sc;
                double viewDraftAp = viewDraftApZ / sc;
                double viewDraftLcf = WaterlineZAtX(lastWaterPlane, lcfX) / sc;
                // Trim in metres = AP draft − FP draft, positive when the stern sits deeper, as
                // the report label states.
                double viewTrim = viewDraftAp - viewDraftFp;

                // The midship draft is the waterline height at midship minus the lowest point of
                // the submerged mesh, or of the hull box without a mesh. A non-positive result
                // falls back to the mean of the FP and AP drafts.
                double surfaceMinZ = submergedMesh != null ? submergedMesh.GetBoundingBox(true).Min.Z : bbox.Min.Z;
                double viewDraftMid = (WaterlineZAtX(lastWaterPlane, viewMidship_mm) - surfaceMinZ) / sc;
                if (viewDraftMid <= 2.3283064365386963E-10)
                {
                    viewDraftMid = (viewDraftFp + viewDraftAp) / 2.0;
                }

                double waterplaneArea_m2 = wlArea_mm2 / 1e6;
                double A_m2 = submergedWetArea_mm2 / 1e6;

                // Station spacing is at least ten times the model tolerance and at least 1 mm in
                // model units (sc × 0.001).
                double stationStep = Math.Max(doc.ModelAbsoluteTolerance * 10, sc * 0.001);
                double sxTime = sw.Elapsed.TotalSeconds;
                double maxXSectionArea_mm2 = submergedMesh != null
                    ? ComputeMaxSectionArea(submergedMesh, viewXMin_mm, viewXMax_mm, 40, stationStep)
                    : 0.0;
                tSection = sw.Elapsed.TotalSeconds - sxTime;
                sw.Set(96);
                // The largest cross-section area in m²; the coefficient is worked out from it below.
                double maxSectionArea_m2 = maxXSectionArea_mm2 / 1e6;

                // A demihull Cb needs at least two waterline loops, and the widest single loop
                // gives the demihull beam. Example: 1.5 m loops in a 6 m overall beam keep the
                // demihull mode. A width near zero or at least 95% of the overall beam drops it.
                // In this mode the volume is halved.
                bool isDemihull = NhsCriteriaSettings.Iso2BoatType == 1;
                double demihullBeam = 0.0;
                if (isDemihull && wlCurves != null && wlCurves.Length > 1)
                {
                    double maxHullWidth = 0.0;
                    foreach (var curve in wlCurves)
                    {
                        if (curve == null || !curve.IsValid) continue;
                        var curveBbox = curve.GetBoundingBox(true);
                        if (curveBbox.IsValid)
                        {
                            maxHullWidth = Math.Max(maxHullWidth, curveBbox.Max.Y - curveBbox.Min.Y);
                        }
                    }
                    demihullBeam = maxHullWidth / sc;
                }
                if (demihullBeam <= 2.3283064365386963E-10 || demihullBeam >= viewBeam * 0.95)
                {
                    isDemihull = false;
                }
                double cbBeam = isDemihull ? demihullBeam : viewBeam;
                double cbVolume = isDemihull ? volumeM3 / 2.0 : volumeM3;
                // Cb = V/(L·B·T), Cwp = Awp/(L·B), Cm = Ax/(B·T), Cp = V/(Ax·L). Each is zero when
                // its denominator is near zero; Cm is also zero when no section area was found.
                double blockCoeff = (viewLwl * cbBeam * viewDraftMid > 2.3283064365386963E-10) ? cbVolume / (viewLwl * cbBeam * viewDraftMid) : 0.0;
                string blockCoeffLabel = isDemihull ? "Block coeff. (Cb, for demihull)" : "Block coeff. (Cb)";
                double waterplaneCoeff = (viewLwl * viewBeam > 2.3283064365386963E-10) ? waterplaneArea_m2 / (viewLwl * viewBeam) : 0.0;
                double midshipCoeff = (viewBeam * viewDraftMid > 2.3283064365386963E-10 && maxSectionArea_m2 > 0.0) ? maxSectionArea_m2 / (viewBeam * viewDraftMid) : 0.0;
                double prismaticCoeff = (maxSectionArea_m2 * viewLwl > 2.3283064365386963E-10) ? volumeM3 / (maxSectionArea_m2 * viewLwl) : 0.0;
                double kb = totalKB;
                double kmt = kb + BMt;
                double kml = kb + BML;
                double gml = BML + kb - KG;
                // TPC: mm² × 1e-6 gives m², × density gives kg per metre of immersion, × 0.01
                // gives one centimetre, ÷ 1000 gives tonnes. For example, 30 m² at 1025 gives
                // 0.3075 t/cm.
                double tpc = wlArea_mm2 * density * 1e-11;
                // MTC = Δ·GML / (100·L), with L the forward X end of the waterline in metres, or
                // LWL when that end is near zero or negative.
                double mtcLength = viewXMax_mm / sc;
                double mtcLengthUsed = mtcLength > 2.3283064365386963E-10 ? mtcLength : viewLwl;
                double mtcValue = mtcLengthUsed > 2.3283064365386963E-10 ? displacementTons * gml / (100.0 * mtcLengthUsed) : 0.0;
                // Righting moment at 1° heel in tonne·metres.
                double rmAt1Deg = GMt * displacementTons * Math.Sin(RhinoMath.ToRadians(1.0));
                double maxDeckInclinationDeg = Math.Abs(resultTrimDeg);
                // The bias is saved so the next call's analytic solves start from it.
                _persistedMeshVolBias = outerVolBias;

                // The float state is stored only when the solver kept a solid. The hull ids joined
                // by commas record which hulls this state belongs to.
                if (finalSubmerged != null)
                {
                    _lastFloatSubmerged = finalSubmerged;
                    _lastFloatWaterplane = lastWaterPlane;
                    _lastFloatDisp = displacementTons;
                    _lastFloatDensity = density;
                    _lastFloatLCG = LCG;
                    _lastFloatUpright = uprightFlag;
                    _lastFloatHullSig = string.Join(",", csAppConfig.HullIds ?? new List<Guid>());
                    _lastSliceKey = null; // new float state - any cached slice results are stale
                }

                // LCB and LCF are stored relative to midship, e.g. 4.8 m from zero with midship at
                // 5.0 m gives −0.2 m. The FromZero values keep the raw positions, and the report
                // lines below show those.
                double lcbFromZero = totalLCB;
                double lcfFromZero = lcfX / unitScale;
                double midshipFromZero = viewMidship_mm / unitScale;
                LastDocValues = new HydroValues
                {
                    WaterlineLength = viewLwl,
                    WaterlineBeam = viewBeam,
                    CanoeBodyDraft = viewDraftMid,
                    DisplacedVolume = volumeM3,
                    WettedSurface = A_m2,
                    PrismaticCoeff = prismaticCoeff,
                    LCB = lcbFromZero - midshipFromZero,
                    LCF = lcfFromZero - midshipFromZero,
                    WaterplaneArea = waterplaneArea_m2,
                    GMt = GMt,
                    LCBFromZero = lcbFromZero,
                    LCFFromZero = lcfFromZero,
                    MidshipFromZero = midshipFromZero
                };

                // The stopwatch readings are cumulative, so each phase time is the difference of
                // two readings. "rest" removes the final-volume end point and the section time.
                double totalTime = sw.Elapsed.TotalSeconds;
                csLogger.debug($"[Perf][{(uprightFlag ? "Upright" : "TrimFloat")}] mesh {tMesh:0.00}s | solve {tSolve - tMesh:0.00}s ({solveChecked} exact evals) | "
                    + $"final vol {tFinal - tSolve:0.00}s | max section {tSection:0.00}s | "
                    + $"rest {totalTime - tFinal - tSection:0.00}s | total {totalTime:0.00}s");
                // The report order is fixed. Heel is always 0 because only draft and trim are
                // solved.
                return new string[]
                {
                    "Displacement: " + displacementTons.ToStr(3) + " t",
                    "Volume (displaced): " + volumeM3.ToStr(3) + " m^3",
                    "Heel: 0.00 deg",
                    "Draft at FP: " + viewDraftFp.ToStr(3) + " m",
                    "Draft at AP: " + viewDraftAp.ToStr(3) + " m",
                    "Draft at LCF: " + viewDraftLcf.ToStr(3) + " m",
                    "Trim (+ve by stern): " + viewTrim.ToStr(3) + " m",
                    "WL Length: " + viewLwl.ToStr(3) + " m",
                    "Beam max extents on WL: " + viewBeam.ToStr(3) + " m",
                    "Wetted Area: " + A_m2.ToStr(3) + " m^2",
                    "Waterpl. Area: " + waterplaneArea_m2.ToStr(3) + " m^2",
                    "Prismatic coeff. (Cp): " + prismaticCoeff.ToStr(3),
                    blockCoeffLabel + ": " + blockCoeff.ToStr(3),
                    "Max Sect. area coeff. (Cm): " + midshipCoeff.ToStr(3),
                    "Waterpl. area coeff. (Cwp): " + waterplaneCoeff.ToStr(3),
                    "LCB from zero pt. (+ve fwd): " + totalLCB.ToStr(3) + " m",
                    "LCF from zero pt. (+ve fwd): " + (lcfX / unitScale).ToStr(3) + " m",
                    "KB: " + kb.ToStr(3) + " m",
                    "KG: " + KG.ToStr(3) + " m",
                    "BMt: " + BMt.ToStr(3) + " m",
                    "BML: " + BML.ToStr(3) + " m",
                    "GMt: " + GMt.ToStr(3) + " m",
                    "GML: " + gml.ToStr(3) + " m",
                    "KMt: " + kmt.ToStr(3) + " m",
                    "KML: " + kml.ToStr(3) + " m",
                    "Immersion (TPc): " + tpc.ToStr(3) + " tonne/cm",
                    "MTc: " + mtcValue.ToStr(3) + " tonne.m",
                    "RM at 1deg = GMt.Disp.sin(1): " + rmAt1Deg.ToStr(3) + " tonne.m",
                    "Max deck inclination: " + maxDeckInclinationDeg.ToStr(4) + " deg",
                    "Trim angle (+ve by stern): " + resultTrimDeg.ToStr(4) + " deg"
                };
            }
            catch (Exception ex)
            {
                // Any exception is logged with its details and gives null.
                csLogger.log("❌ CalculateTrimmedFloat error: " + ex);
                return null;
            }
            finally
            {
                // Runs on every exit from the try block, including its early returns, so the
                // progress display is disposed and the cursor restored.
                sw.Dispose();
                Cursor.Current = Cursors.Default;
            }
        }






        /// <summary>
        /// Returns a cleaned copy of the mesh that keeps only the pieces large enough to matter for
        /// volume, or null when nothing valid remains.
        /// </summary>
        private Mesh PrepareMeshForVolume(Mesh mesh, double tol)
        {
            if (mesh == null || !mesh.IsValid) return null;

            // Works on a duplicate, so the caller's mesh is unchanged. Welding at π merges
            // vertices across every edge angle before normals are recomputed.
            Mesh work = mesh.DuplicateMesh();
            work.Vertices.CombineIdentical(true, true);
            work.Vertices.CullUnused();
            work.Faces.CullDegenerateFaces();
            work.Weld(Math.PI);
            work.Normals.ComputeNormals();
            work.Compact();

            // Each disjoint piece is cleaned the same way and measured. A piece whose volume
            // cannot be computed is dropped.
            Mesh[] pieces = work.SplitDisjointPieces();
            if (pieces != null && pieces.Length > 1)
            {
                var valid = new List<(Mesh mesh, double volMag)>();
                double sumVol = 0.0;
                foreach (var piece in pieces)
                {
                    if (piece == null || !piece.IsValid || piece.Faces.Count == 0) continue;
                    piece.Vertices.CombineIdentical(true, true);
                    piece.Vertices.CullUnused();
                    piece.Faces.CullDegenerateFaces();
                    piece.Weld(Math.PI);
                    piece.Normals.ComputeNormals();
                    piece.Compact();

                    var vmp = VolumeMassProperties.Compute(piece);
                    if (vmp == null) continue;

                    double volMag = Math.Abs(vmp.Volume);
                    valid.Add((piece, volMag));
                    sumVol += volMag;
                }

                if (valid.Count > 0)
                {
                    // Pieces with at least 5% of the summed volume are kept, e.g. 9.5, 0.3 and 0.2
                    // give a threshold of 0.5, so only the first stays. Many similar small pieces,
                    // such as 30 pieces at 3.3% each, all fall below it; the whole cleaned mesh is
                    // then kept.
                    double threshold = sumVol * 0.05;
                    var major = valid.FindAll(p => p.volMag >= threshold);
                    if (major.Count == 1)
                    {
                        work = major[0].mesh;
                    }
                    else if (major.Count > 1)
                    {
                        var joined = new Mesh();
                        foreach (var p in major)
                        {
                            joined.Append(p.mesh);
                        }
                        work = joined;
                    }
                }
            }

            // Null when the result is invalid or has no faces.
            return work != null && work.IsValid && work.Faces.Count > 0 ? work : null;
        }
        /// <summary>
        /// Meshes the Brep with fast render settings and appends every valid part into one mesh;
        /// returns null when meshing fails or no faces remain, which makes the caller abort.
        /// </summary>
        private Mesh CreateDisplayHullMesh(Brep brep)
{
    var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
    if (meshes == null || meshes.Length == 0) return null;

    var result = new Mesh();
    foreach (var m in meshes)
    {
        if (m != null && m.IsValid) result.Append(m); // Merge disjoint pieces
    }
    result.Compact();
    return result.Faces.Count > 0 ? result : null;
}
    }
}
