namespace BrareLin.View.UserControls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;

    using Rhino.Commands;
    using Rhino.Display;
    using Rhino.FileIO;
    using Rhino;
    using Rhino.Geometry;
    using Rhino.Geometry.Intersect;
    using Rhino.DocObjects;
    using Rhino.UI;
    using BrareLin.Model;
    using BrareLin.Logic;
    using BrareLin.Logic.Handlers;

    public partial class ucAutoFloat : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Finds the draft and trim at which the submerged volume matches the displacement and the
        /// centre of buoyancy lines up with LCG along X. It draws the waterline and the LCG/LCB/LCF
        /// dots, then returns ten station areas with the submerged mesh's bounding box. Every
        /// failure returns an empty array with BoundingBox.Empty. LCG and KG are in metres;
        /// geometry is in millimetres.
        /// </summary>
        public (double[], BoundingBox) 
        DisplacementMode
        (
            double displacementTons,
            double density,
            double KG,
            double LCG,
            Guid hullId,
            out double resultZ,
            out double resultTrimDeg,
            bool uprightFlag = false)
        {
            resultZ = 0.0;
            resultTrimDeg = 0.0;

            var doc = RhinoDoc.ActiveDoc;

            Brep combinedHull = csHullProvider.GetCombinedHull(doc);
            if (combinedHull == null || !combinedHull.IsValid)
            {
                csLogger.log("❌ Invalid hull geometry.");
                return (Array.Empty<double>(), BoundingBox.Empty);
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            try
            {
                // Converts metres to model units (1000 for a millimetre model). The fixed factors
                // used elsewhere (1.0e-9, 1000) assume millimetres.
                double unitScale =
                    RhinoMath.UnitScale(
                        UnitSystem.Meters,
                        doc.ModelUnitSystem);

                // Never below 0.01 model units, whatever the document tolerance.
                double areaTolerance =
                    Math.Max(doc.ModelAbsoluteTolerance, 0.01);

                // Converts tonnes to mm³: 10 t at 1025 kg/m³ is 10000 / 1025 = 9.756 m³, or
                // 9.756e9 mm³. Density must be non-zero.
                double targetVolumeCubicMm =
                    displacementTons * 1000.0 / density * 1.0e9;

                double meshVolumeTolerance =
                    NhsCalculationSettings.MeshVolumeTolerance_m3;

                double lcgLcbTolerance =
                    NhsCalculationSettings.LcbLcgTolerance_mm;

                var bbox = combinedHull.GetBoundingBox(true);
                Point3d centerOfBBox = bbox.Center;

                double heightMargin =
                    (bbox.Max.Z - bbox.Min.Z) * 0.2;

                double trimAngleMinRad =
                    RhinoMath.ToRadians(-10.0);

                double trimAngleMaxRad =
                    RhinoMath.ToRadians(10.0);

                double lowerLimit = bbox.Min.Z;
                double upperLimit = centerOfBBox.Z + heightMargin;

                double z = 0.0;
                double trimRad = 0.0;
                double lcbX = 0.0;

                Point3d prevCentroid3D = Point3d.Unset;

                csLogger.debug(
                    "Calculating trim angle (mesh mode)..");

                var originalHullMesh =
                    CreateClosedHullMesh(combinedHull, doc);

                if (originalHullMesh == null ||
                    !originalHullMesh.IsValid ||
                    originalHullMesh.Faces.Count == 0)
                {
                    csLogger.log("❌ Hull mesh oluşturulamadı.");
                    return (Array.Empty<double>(), BoundingBox.Empty);
                }

                originalHullMesh.Normals.ComputeNormals();
                originalHullMesh.Compact();

                Mesh bestFinalMesh = null;
                Plane bestFinalPlane = Plane.Unset;
                List<Curve> bestFinalWaterCurves =
                    new List<Curve>();

                Mesh finalMesh = null;
                Plane finalPlane = Plane.Unset;
                List<Curve> finalWaterCurves =
                    new List<Curve>();

                double bestFinalZ = 0.0;
                double bestFinalTrimRad = 0.0;
                double bestFinalXCB = 0.0;
                double bestFinalVolumeDiff =
                    double.MaxValue;

                // Upright runs a single pass at zero trim and skips the LCG balance.
                int effectiveTrimIterations = uprightFlag
                    ? 1
                    : NhsCalculationSettings.TrimIterations;

                int effectiveDraftIterations =
                    NhsCalculationSettings.DraftIterations;

                double trimPrevAngle = double.NaN;
                double trimPrevError = double.NaN;
                double trimCurrentAngle = double.NaN;
                double trimCurrentError = double.NaN;

                var staticMeshBuffers =
                    HydrostaticSolver.CreateStaticMeshBuffers(
                        originalHullMesh);

                // This is the signed sum of (mesh volume − target) over analytic steps. It is
                // subtracted from the next analytic target so the analytic solve makes up for its
                // offset from the clipped mesh. For example, a mesh 0.2e9 mm³ over target lowers
                // the next analytic target by 0.2e9.
                double runningVolumeError = 0.0;
                int staleSecantIterations = 0;

                for (int trimIter = 0;
                     trimIter < effectiveTrimIterations;
                     ++trimIter)
                {
                    double trimAngle =
                        uprightFlag
                            ? 0.0
                            : HydrostaticSolver.SecantOrMidpoint(
                                trimAngleMinRad,
                                trimAngleMaxRad,
                                trimPrevAngle,
                                trimPrevError,
                                trimCurrentAngle,
                                trimCurrentError);

                    // The first pass brackets the draft over the whole hull height. Later passes
                    // search ±20% around the best draft so far, so z = 1500 gives [1200, 1800].
                    // Min/Max keep the order when z is negative.
                    if (trimIter == 0)
                    {
                        lowerLimit = bbox.Min.Z;
                        upperLimit = bbox.Max.Z;
                    }
                    else
                    {
                        lowerLimit = Math.Min(z * 0.8, z * 1.2);
                        upperLimit = Math.Max(z * 0.8, z * 1.2);

                        // A draft near zero collapses the ±20% window, so the window is widened to
                        // 100 m either side in model units (100000 in a millimetre model).
                        if (Math.Abs(
                                upperLimit - lowerLimit) <
                            doc.ModelAbsoluteTolerance)
                        {
                            lowerLimit = z - 100.0 * unitScale;
                            upperLimit = z + 100.0 * unitScale;
                        }
                    }

                    Mesh bestMeshInThisLoop = null;
                    Plane bestPlaneInThisLoop = Plane.Unset;

                    double tempMinDiffThisLoop =
                        double.MaxValue;

                    double tempBestXCB = 0.0;

                    double heaveCenterDraft = double.NaN;
                    double heaveCenterError = double.NaN;
                    double heavePrevDraft = double.NaN;
                    double heavePrevError = double.NaN;

                    for (int draftIter = 0;
                         draftIter < effectiveDraftIterations;
                         ++draftIter)
                    {
                        // Once a waterline exists, trim pivots about its centroid from the
                        // previous pass; before that, it pivots about the hull's bounding-box
                        // centre.
                        Point3d rotationPoint =
                            prevCentroid3D.IsValid
                                ? prevCentroid3D
                                : combinedHull.GetBoundingBox(true).Center;

                        double currentDraft;
                        bool usedInversionThisIter = false;

                        // The analytic solve is tried until three analytic steps in a row miss the
                        // volume tolerance. The counter changes only on analytic steps, so after
                        // that the secant/midpoint path is used for the rest of the call, across
                        // all trim passes.
                        if (staticMeshBuffers != null &&
                            staleSecantIterations < 3 &&
                            HydrostaticSolver
                                .TrySolveDraftAnalyticForPlane(
                                    staticMeshBuffers,
                                    combinedHull.GetBoundingBox(true),
                                    zz => CreateWaterplane(
                                        zz,
                                        trimAngle,
                                        rotationPoint),
                                    targetVolumeCubicMm -
                                        runningVolumeError,
                                    lowerLimit,
                                    upperLimit,
                                    areaTolerance,
                                    out double analyticDraft))
                        {
                            currentDraft = analyticDraft;
                            usedInversionThisIter = true;
                        }
                        else
                        {
                            currentDraft =
                                HydrostaticSolver.SecantOrMidpoint(
                                    lowerLimit,
                                    upperLimit,
                                    heavePrevDraft,
                                    heavePrevError,
                                    heaveCenterDraft,
                                    heaveCenterError);
                        }

                        Plane waterPlane = CreateWaterplane(
                            currentDraft,
                            trimAngle,
                            rotationPoint);

                        Mesh loopMesh =
                            CreateSubmergedMeshFromPlaneFast(
                                originalHullMesh,
                                waterPlane,
                                combinedHull.GetBoundingBox(true),
                                areaTolerance);

                        // A failed slice leaves the bracket, the secant history and the stale
                        // counter untouched.
                        if (loopMesh == null ||
                            !loopMesh.IsValid ||
                            loopMesh.Faces.Count == 0)
                            continue;

                        VolumeMassProperties currentVPM =
                            VolumeMassProperties.Compute(
                                loopMesh);

                        if (currentVPM == null)
                            continue;

                        double currentVolume =
                            Math.Abs(currentVPM.Volume);

                        lcbX =
                            currentVPM.Centroid.X;

                        double volumeDifference =
                            Math.Abs(
                                currentVolume -
                                targetVolumeCubicMm);

                        // Despite the name, this is the absolute volume error in m³ (mm³ × 1e-9),
                        // in the units of MeshVolumeTolerance_m3.
                        double relativeVolumeError =
                            volumeDifference * 1.0e-9;

                        // The closest draft of the pass is kept, since the last iterate is not
                        // necessarily the best.
                        if (volumeDifference <
                            tempMinDiffThisLoop)
                        {
                            tempMinDiffThisLoop =
                                volumeDifference;

                            z = currentDraft;

                            bestMeshInThisLoop = loopMesh;
                            bestPlaneInThisLoop = waterPlane;
                            tempBestXCB = lcbX;
                        }

                        if (usedInversionThisIter)
                        {
                            runningVolumeError +=
                                currentVolume - targetVolumeCubicMm;

                            if (relativeVolumeError <= meshVolumeTolerance)
                                staleSecantIterations = 0;
                            else
                                staleSecantIterations += 1;
                        }

                        // Secant iteration: optimize draft (heave) until volume matches target
                        if (relativeVolumeError <= meshVolumeTolerance)
                        {
                            break;
                        }

                        // Shrinking the bracket assumes volume grows with draft, so the midpoint
                        // fallback stays between a too-shallow and a too-deep draft.
                        if (currentVolume > targetVolumeCubicMm)
                            upperLimit = currentDraft; // too deep → reduce upper limit
                        else
                            lowerLimit = currentDraft; // too shallow → raise lower limit

                        heavePrevDraft = heaveCenterDraft;
                        heavePrevError = heaveCenterError;
                        heaveCenterDraft = currentDraft;
                        heaveCenterError =
                            currentVolume - targetVolumeCubicMm;
                    }

                    if (bestMeshInThisLoop != null)
                    {
                        bool waterplaneOk = false;

                        // Only a pass that beats every earlier pass replaces the best result;
                        // waterplaneOk lets its waterline curves replace the stored ones as well.
                        if (tempMinDiffThisLoop < bestFinalVolumeDiff)
                        {
                            bestFinalVolumeDiff =
                                tempMinDiffThisLoop;

                            bestFinalMesh =
                                bestMeshInThisLoop;

                            bestFinalPlane =
                                bestPlaneInThisLoop;

                            bestFinalZ = z;
                            bestFinalTrimRad = trimAngle;
                            bestFinalXCB = tempBestXCB;

                            // Remember the candidate associated with
                            // the best-so-far submerged solver
                            // mesh/waterplane pair.
                            finalMesh =
                                bestMeshInThisLoop;

                            finalPlane =
                                bestPlaneInThisLoop;

                            trimRad =
                                trimAngle;

                            waterplaneOk = true;
                        }

                        // The waterline is taken from the full hull mesh first, and from the
                        // submerged mesh only when that yields no curves.
                        List<Curve> computedWaterCurves =
                            GetWaterlineCurves(
                                originalHullMesh,
                                bestPlaneInThisLoop,
                                doc);

                        if (computedWaterCurves == null ||
                            computedWaterCurves.Count == 0)
                        {
                            if (bestMeshInThisLoop != null)
                            {
                                computedWaterCurves =
                                    GetWaterlineCurves(
                                        bestMeshInThisLoop,
                                        bestPlaneInThisLoop,
                                        doc);
                            }
                        }

                        if (computedWaterCurves != null &&
                            computedWaterCurves.Count > 0)
                        {
                            // The waterplane centroid becomes the trim pivot for the next pass.
                            prevCentroid3D =
                                ComputeCentroidFromClosedCurves(
                                    computedWaterCurves);

                            if (waterplaneOk)
                            {
                                bestFinalWaterCurves =
                                    computedWaterCurves;

                                finalWaterCurves =
                                    computedWaterCurves;
                            }

                            if (trimIter == 0 &&
                                !uprightFlag)
                            {
                                CalculateSecondMomentOfArea(
                                    computedWaterCurves,
                                    out double Ib_mm4,
                                    out double _,
                                    out double _);

                                // 1 mm⁴ = 1e-12 m⁴; tempBestXCB is passed in metres by dividing by
                                // 1000.
                                double Ib_m4 =
                                    Ib_mm4 * 1.0e-12;

                                double IbInitialTrim =
                                    HydrostaticSolver
                                        .CalculateInitialTrimAngle(
                                            LCG,
                                            displacementTons,
                                            density,
                                            tempBestXCB / 1000.0,
                                            Ib_m4);

                                // Narrowed only when this pass's trim lies inside the new
                                // window, so the bound update below keeps the bracket.
                                if (Math.Abs(
                                        IbInitialTrim) >
                                    2.3283064365386963e-10 &&
                                    Math.Abs(trimAngle - IbInitialTrim) <
                                    RhinoMath.ToRadians(1.0))
                                {
                                    double trimPerturbation =
                                        2.0 *
                                        RhinoMath.ToRadians(1.0);

                                    trimAngleMinRad =
                                        IbInitialTrim - trimPerturbation * 0.5;

                                    trimAngleMaxRad =
                                        IbInitialTrim + trimPerturbation * 0.5;
                                }
                            }
                        }

                        // LCG is in metres and XCB in millimetres, so an LCG of 12.5 is compared
                        // as 12500 against a tolerance in millimetres.
                        if (uprightFlag ||
                            Math.Abs(
                                tempBestXCB -
                                LCG * 1000.0) <
                                lcgLcbTolerance)
                        {
                            break;
                        }

                        // This assumes XCB − LCG changes sign only once over the trim window; the
                        // tested angle replaces whichever bound keeps the sign change bracketed. A
                        // pass with no submerged mesh never gets here, so its bracket and history
                        // stay unchanged.
                        if (tempBestXCB >
                            LCG * 1000.0)
                            trimAngleMinRad = trimAngle;
                        else
                            trimAngleMaxRad = trimAngle;

                        trimPrevAngle = trimCurrentAngle;
                        trimPrevError = trimCurrentError;
                        trimCurrentAngle = trimAngle;
                        trimCurrentError =
                            tempBestXCB - LCG * 1000.0;
                    }
                }

                // The best pass over all trim iterations is reported, not the last one.
                if (bestFinalMesh != null)
                {
                    finalMesh = bestFinalMesh;

                    finalPlane = bestFinalPlane;
                    finalWaterCurves =
                        bestFinalWaterCurves ??
                        new List<Curve>();

                    z = bestFinalZ;
                    trimRad = bestFinalTrimRad;
                    lcbX = bestFinalXCB;
                }

                // Curves are recomputed from the final plane only when no pass produced any.
                if (
                    finalWaterCurves == null ||
                    finalWaterCurves.Count == 0)
                {
                    if (
                        finalMesh != null &&
                        finalMesh.IsValid &&
                        finalPlane.IsValid)
                    {
                        finalWaterCurves =
                            GetWaterlineCurves(
                                originalHullMesh,
                                finalPlane,
                                doc);

                        if (finalWaterCurves == null || finalWaterCurves.Count == 0)
                        {
                            finalWaterCurves =
                                GetWaterlineCurves(
                                    finalMesh,
                                    finalPlane,
                                    doc);
                        }
                    }
                }

                if (finalMesh == null ||
                    !finalMesh.IsValid)
                {
                    csLogger.log("❌ Submerged mesh hesaplanamadı.");
                    return (Array.Empty<double>(), BoundingBox.Empty);
                }

                VolumeMassProperties finalVolumeProps =
                    VolumeMassProperties.Compute(finalMesh);

                if (finalVolumeProps == null)
                {
                    csLogger.log("❌ Final VolumeMassProperties hesaplanamadı.");
                    return (Array.Empty<double>(), BoundingBox.Empty);
                }

                // ---------- Clean up ----------
                foreach (var obj in doc.Objects.FindByUserString("nstb", "wl", true))
                    doc.Objects.Delete(obj);

                // The nstb/wl user string set below is the pair searched for above, so each run
                // replaces the previous waterline.
                var objAttr = new Rhino.DocObjects.ObjectAttributes
                {
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = System.Drawing.Color.Red,
                    Name = "wl"
                };
                objAttr.SetUserString("nstb", "wl");

                Curve[] joinedCurves = Array.Empty<Curve>();

                if (finalWaterCurves != null && finalWaterCurves.Count > 0)
                {
                    joinedCurves =
                        Curve.JoinCurves(finalWaterCurves, 0.1);

                    foreach (var crv in joinedCurves)
                        doc.Objects.AddCurve(crv, objAttr);
                }

                doc.Views.Redraw();

                // ---------- Output display info ----------
                resultZ = z;  // in model units (mm)
                resultTrimDeg = RhinoMath.ToDegrees(trimRad);
                double volume_m3 = Math.Abs(finalVolumeProps.Volume) * 1.0e-9;

                double kb_m = finalVolumeProps.Centroid.Z / unitScale;
                double lcb_m = finalVolumeProps.Centroid.X / unitScale;

                CalculateSecondMomentOfArea(joinedCurves.ToList(), out double Ix, out double Iy, out double Ip);

                double Ix_m4 = Ix * 1.0e-12;
                double Iy_m4 = Iy * 1.0e-12;

                double BMt = (volume_m3 > 2.3283064365386963e-10) ? (Iy_m4 / volume_m3) : 0.0;
                double BML = (volume_m3 > 2.3283064365386963e-10) ? (Ix_m4 / volume_m3) : 0.0;

                double lcfX = 0.0;
                double lcfZ = 0.0;

                if (joinedCurves.Length > 0)
                {
                    var waterplaneCentroid = ComputeCentroidFromClosedCurves(joinedCurves.ToList());
                    lcfX = waterplaneCentroid.X;
                    lcfZ = waterplaneCentroid.Z;
                }

                ComputeDraftFpAp(finalPlane, joinedCurves, out double draftFp_mm, out double draftAp_mm);

                var LCG_Pt_mm = new Point3d(lcbX, 0.0, KG * 1000.0);
                var LCB_Pt_mm = new Point3d(finalVolumeProps.Centroid.X, 0.0, finalVolumeProps.Centroid.Z);
                var LCF_Pt_mm = new Point3d(lcfX, 0.0, lcfZ);

                DeleteOldDots(doc);

                doc.Objects.AddTextDot(new Rhino.Geometry.TextDot("LCG", LCG_Pt_mm));
                doc.Objects.AddTextDot(new Rhino.Geometry.TextDot("LCB", LCB_Pt_mm));
                doc.Objects.AddTextDot(new Rhino.Geometry.TextDot("LCF", LCF_Pt_mm));

                doc.Views.Redraw();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

                // =============================================================
                // CSA — Cross-sectional area distribution (10 stations)
                // =============================================================
                var csaResults = new List<double>();
                // Stations span the submerged mesh's X extent, not the whole hull's.
                var hullBBox = finalMesh.GetBoundingBox(true);

                double xMin = hullBBox.Min.X;
                double xMax = hullBBox.Max.X;
                double xStep = (xMax - xMin) / 10.0;

                // There are ten stations at xMin + i·step for i = 0..9. A 10000 mm submerged
                // length gives stations at 0, 1000, … 9000 from xMin, so xMax itself is never
                // sampled.
                for (int i = 0; i < 10; i++)
                {
                    double xPos = xMin + i * xStep;
                    var cutPlane = new Plane(new Point3d(xPos, 0, 0), Vector3d.XAxis);

                    Polyline[] sections = Intersection.MeshPlane(finalMesh, cutPlane);
                    if (sections == null || sections.Length == 0)
                    {
                        // A station without a section records 0, so the array always has ten
                        // entries.
                        csaResults.Add(0.0);
                        continue;
                    }

                    double sum = 0.0;
                    bool any = false;

                    // Handle disjoint contours properly
                    foreach (var poly in sections)
                    {
                        // A closed polyline needs at least four points (three corners plus the
                        // repeated start) to enclose area.
                        if (poly == null || poly.Count < 4)
                            continue;

                        var pts = poly.ToList();

                        // Force closure if polyline ends aren't sealed
                        if (pts[0].DistanceTo(pts[pts.Count - 1]) > areaTolerance)
                            pts.Add(pts[0]);

                        var closedPoly = new Polyline(pts);

                        if (!closedPoly.IsClosed || closedPoly.Count < 4)
                            continue;

                        // Convert to curve
                        Curve closedCurve = closedPoly.ToPolylineCurve();
                        if (closedCurve == null || !closedCurve.IsClosed)
                            continue;

                        // Compute area
                        var amp = AreaMassProperties.Compute(closedCurve);
                        if (amp != null)
                        {
                            // Areas of disjoint contours at one station are summed, in model units
                            // squared.
                            sum += amp.Area;
                            any = true;
                        }
                    }

                    csaResults.Add(any ? sum : 0);
                }

                return (csaResults.ToArray(), hullBBox);
            }
            catch (Exception ex)
            {
                csLogger.log("❌ DisplacementMode error: " + ex);
                return (Array.Empty<double>(), BoundingBox.Empty);
            }
            finally
            {
                // Restores the cursor on every exit from the try block; the returns before it
                // happen before the wait cursor is set.
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }

        }


        /// <summary>
        /// Repairs the mesh in place and returns true only when it ends valid, closed and free of
        /// naked edges. The report carries those flags and the naked-edge counts, or the exception
        /// message. A null mesh returns false.
        /// </summary>
        private bool TryRepairAndValidateHullMesh(
            Mesh mesh,
            double tol,
            out string report)
        {
            report = "";

            if (mesh == null)
            {
                report = "Mesh is null.";
                return false;
            }

            try
            {
                // Basic repair
                mesh.Vertices.CombineIdentical(true, true);
                mesh.Vertices.CullUnused();
                mesh.Faces.CullDegenerateFaces();
                mesh.Compact();

                int nakedBefore = mesh.GetNakedEdges()?.Length ?? 0;

                // Closure pass: weld increasingly broader angle thresholds
                if (nakedBefore > 0)
                {
                    // Weld angles widen from 10° to 30° to 180°, stopping at the first angle that
                    // closes the mesh. 180° welds every shared edge, so no creases survive in the
                    // normals.
                    double[] angleSteps =
                    {
                        Rhino.RhinoMath.ToRadians(10.0),
                        Rhino.RhinoMath.ToRadians(30.0),
                        Rhino.RhinoMath.ToRadians(180.0)
                    };

                    foreach (double minAngle in angleSteps)
                    {
                        mesh.Weld(minAngle);
                        mesh.Vertices.CombineIdentical(true, true);
                        mesh.Vertices.CullUnused();
                        mesh.Faces.CullDegenerateFaces();
                        mesh.Compact();

                        int naked =
                            mesh.GetNakedEdges()?.Length ?? 0;

                        if (naked == 0)
                            break;
                    }
                }

                // Last-resort fill for remaining naked edges.
                var remainingNaked =
                    mesh.GetNakedEdges();

                if (remainingNaked != null &&
                    remainingNaked.Length > 0)
                {
                    // Hole filling runs whenever naked edges remain, including after weld passes
                    // that did not close the mesh.
                    mesh.FillHoles();

                    mesh.Vertices.CombineIdentical(true, true);
                    mesh.Vertices.CullUnused();
                    mesh.Faces.CullDegenerateFaces();
                    mesh.Compact();
                }

                mesh.UnifyNormals();
                mesh.Normals.ComputeNormals();

                // Orientation
                var vpm = VolumeMassProperties.Compute(mesh);
                // Negative volume means inward-facing normals; flipping faces and normals makes
                // the volume positive for later volume and centroid work.
                if (vpm != null && vpm.Volume < 0.0)
                {
                    mesh.Flip(true, true, true);
                    mesh.Normals.ComputeNormals();
                }

                int nakedAfter =
                    mesh.GetNakedEdges()?.Length ?? 0;

                bool isClosed = mesh.IsClosed;
                bool isValid = mesh.IsValid;

                report =
                    $"Valid={isValid}, " +
                    $"Closed={isClosed}, " +
                    $"NakedEdges(before={nakedBefore}, after={nakedAfter})";

                return isValid && isClosed && nakedAfter == 0;
            }
            catch (Exception ex)
            {
                report = ex.Message;
                return false;
            }
        }
    }
}
