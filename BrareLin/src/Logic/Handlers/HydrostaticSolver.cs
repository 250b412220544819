/*
 * Floats a hull modelled in millimetres at a target displacement and derives upright hydrostatics,
 * GZ righting-arm curves, ISO freeboard inputs, VPP extras and downflooding angles. The upright
 * solve cuts the Rhino brep at trial drafts and takes exact brep volumes, using an analytic mesh
 * draft solve only as a predictor. The heel sweeps keep one GZMeshBuffers per mesh, refill its
 * transformed vertices with ApplyTransform for every heel and trim, and reach
 * TryGetSubmergedVolumeAnalyticCore through a Newton draft solver nested inside a secant trim
 * search. The buffer's LastDraftZ carries a warm start from one float to the next, so the results
 * of calls on a shared buffer depend on their order. Slower mesh clipping and Boolean brep paths
 * supply closed submerged meshes, wetted area and fallbacks, and one static stopwatch throttles UI
 * pumping for all long loops.
 */
using BrareLin.Logic.Extensions;
using BrareLin.View.Forms;
using TorriTra;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.WindowsForms;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// All members of the class itself are static; the nested types carry per-mesh buffers and
    /// result records. Internally lengths are model millimetres and volumes mm³, while inputs and
    /// reports use metres, tonnes and kg/m³.
    /// </summary>
    class HydrostaticSolver

    {
        /// <summary>
        /// Multiplies atan2(trim, LWL) when a fixed trim in metres is turned into a rotation about
        /// the Y axis; at 1.0 a positive trim value gives a positive angle, which the log messages
        /// call "by stern positive".
        /// </summary>
        private const double TrimBySternSign = 1.0;

        // A converged float is accepted up to this relative volume error.
        private const double FloatVolumeRelErrorLimit = 1e-3;

        public static double displacement { get; private set; }
        public static double vcg { get; private set; }
        public static double lcg { get; private set; }
        public static double density { get; private set; }

        // Draft of the last upright hydrostatics solve.
        public static double draft_GZ { get; private set; }

        /// <summary>
        /// When true, EvaluateTrimState also floats a transformed copy of the real mesh with
        /// CreateSubmergedCutVolumeMesh and prints the centroid difference against the analytic
        /// result, which costs a full clipped-mesh solve for every evaluation.
        /// </summary>
        public static bool DebugCompareSubmergedMethods = false;

        /// <summary>
        /// Started when the type loads; PumpUiMessagesThrottled measures time since its last pump
        /// on this one shared watch, so every caller shares a single throttle rather than each loop
        /// having its own.
        /// </summary>
        private static readonly Stopwatch _uiPumpSw = Stopwatch.StartNew();


        /// <summary>
        /// Passed into GetSubmergedBrep so repeated cuts of one hull remember which of the eight
        /// Boolean recipes last produced a solid; the next call rotates its search to start at that
        /// recipe.
        /// </summary>
        public sealed class SubmergedBooleanCache
        {
            /// <summary>
            /// Recipe index 0–7 written after a success; 0, or any value outside 1–7, makes the
            /// search start at recipe 0.
            /// </summary>
            internal int FirstRecipe;
        }

        #region GZ-fast buffers

        /// <summary>
        /// Vertex and face-index buffers of one hull mesh, reused across
        /// heel/trim evaluations so the transformed vertices are refilled in place.
        /// </summary>
        internal sealed class GZMeshBuffers
        {
            /// <summary>
            /// The mesh the buffers were built from; used where a transformed copy of the real mesh
            /// is needed, such as the debug comparison in EvaluateTrimState.
            /// </summary>
            public readonly Mesh BaseMesh;
            /// <summary>
            /// Untransformed vertex positions; ApplyTransform always maps from these, so successive
            /// heel and trim transforms never accumulate.
            /// </summary>
            public readonly Point3d[] BaseVerts;

            // Transformed-vertex scratch, refilled per GZ point.
            public readonly Point3d[] Verts;
            /// <summary>
            /// Signed plane distance per vertex, rewritten at the start of every
            /// TryGetSubmergedVolumeAnalyticCore call before any face is clipped, so it never
            /// carries data between calls.
            /// </summary>
            public readonly double[] Dist;

            /// <summary>
            /// Face indices flattened into plain arrays so the per-face loop avoids MeshFace
            /// lookups; a quad is later treated as triangles (A,B,C) and (A,C,D).
            /// </summary>
            public readonly int[] FA, FB, FC, FD;        // face corners (D == C for triangles)
            /// <summary>
            /// Draft of the last successful SolveDraftForVolumeAnalyticCore, used as that solver's
            /// warm start; NaN forces a cold start at the bracket midpoint.
            /// </summary>
            public double LastDraftZ = double.NaN;
            /// <summary>
            /// Best absolute volume error divided by the target from that solve, or NaN after a
            /// failed solve; IsFloatStateUsable compares it with FloatVolumeRelErrorLimit.
            /// </summary>
            public double LastVolumeRelError = double.NaN;

            public GZMeshBuffers(Mesh mesh)
            {
                BaseMesh = mesh;
                // ToPoint3dArray returns a new array of positions, so the buffers keep the vertex
                // positions they had at construction.
                BaseVerts = mesh.Vertices.ToPoint3dArray();
                // Verts starts as default points; callers must Array.Copy BaseVerts into it or
                // call ApplyTransform before any volume evaluation, otherwise every vertex sits at
                // the origin.
                Verts = new Point3d[BaseVerts.Length];
                Dist = new double[BaseVerts.Length];

                int n = mesh.Faces.Count;
                FA = new int[n]; FB = new int[n]; FC = new int[n]; FD = new int[n];
                for (int i = 0; i < n; i++)
                {
                    MeshFace f = mesh.Faces[i];
                    FA[i] = f.A; FB[i] = f.B; FC[i] = f.C;
                    // Triangles repeat C in D; the face loop of TryGetSubmergedVolumeAnalyticCore
                    // tests d != c to skip the second triangle.
                    FD[i] = f.IsQuad ? f.D : f.C;
                }
            }

            /// <summary>
            /// Applies a rigid heel/trim transform to the cached vertices and
            /// returns the transformed bounding box in one pass.
            /// </summary>
            public BoundingBox ApplyTransform(Transform xf)
            {
                // Bounds start at the extreme doubles so the first vertex sets both minimum and
                // maximum; an empty vertex list would return an inverted box.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                // Only the top three rows of the 4×4 matrix are read and the projective row is
                // ignored, which is exact for the rotations and translations used for heel and
                // trim.
                double m00 = xf.M00, m01 = xf.M01, m02 = xf.M02, m03 = xf.M03;
                double m10 = xf.M10, m11 = xf.M11, m12 = xf.M12, m13 = xf.M13;
                double m20 = xf.M20, m21 = xf.M21, m22 = xf.M22, m23 = xf.M23;

                for (int i = 0; i < BaseVerts.Length; i++)
                {
                    Point3d p = BaseVerts[i];
                    double x = m00 * p.X + m01 * p.Y + m02 * p.Z + m03;
                    double y = m10 * p.X + m11 * p.Y + m12 * p.Z + m13;
                    double z = m20 * p.X + m21 * p.Y + m22 * p.Z + m23;
                    // Writes into the reusable array instead of allocating, so a sweep over many
                    // heel and trim trials transforms the same storage each time.
                    Verts[i] = new Point3d(x, y, z);
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                    if (z < minZ) minZ = z;
                    if (z > maxZ) maxZ = z;
                }

                return new BoundingBox(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ));
            }
        }
        #endregion

        /// <summary>
        /// Formats the small-trim estimate next to its inputs; no geometry is touched, so the
        /// result is only as good as the LCB and waterplane inertia the caller passes.
        /// </summary>
        public static string[] CalculateTrimAngleOnly(
    double LCG_m,
    double LCB_m,
    double displacementTons,
    double density,
    double Ix_m4)
        {
            double trimAngleRad = CalculateInitialTrimAngle(LCG_m, displacementTons, density, LCB_m, Ix_m4);
            double trimAngleDeg = RhinoMath.ToDegrees(trimAngleRad);

            return new string[]
            {
        $"Estimated Trim Angle (initial approximation): {trimAngleDeg.ToStr(3)}°",
        $"LCG: {LCG_m.ToStr(3)} m",
        $"LCB: {LCB_m.ToStr(3)} m",
        $"Waterplane Ix: {Ix_m4.ToStr(3)} m^4"
            };
        }

        /// <summary>
        /// Small-trim approximation:
        ///
        ///     θ ≈ (LCB - LCG) · ∇ / Ix
        ///
        /// with ∇ = Δ / ρ. Inputs are SI (metres, tonnes, kg/m^3, m^4); the result is in radians.
        ///
        /// Returns <c>0</c> if waterplane inertia is non-positive.
        /// </summary>
        public static double CalculateInitialTrimAngle(
            double LCG_m,
            double displacementTons,
            double density,
            double LCB_m,
            double Ix_m4)
        {
            // A zero or negative inertia would divide by zero or flip the sign of the estimate, so
            // it is reported as level trim instead.
            if (Ix_m4 <= 0.0)
            {
                return 0.0;
            }

            double displacementKg = displacementTons * 1000.0;

            // Equivalent volume-form: Δ / ρ gives submerged volume in m^3.
            var submergedVolumeM3 = displacementKg / density;
            // Sign follows LCB−LCG: LCB 10.2 m, LCG 10.0 m and Δ 50 t at ρ 1025 give ∇ ≈ 48.78 m³,
            // and with Ix 500 m⁴ the estimate is 0.2·48.78/500 ≈ 0.0195 rad, about 1.12°.
            return (-LCG_m + LCB_m) * submergedVolumeM3 / Ix_m4;
        }


        /// <summary>
        /// Overload for callers that do not need GMt; the discard receives it.
        /// </summary>
        public static string[] CalculateUprightHydrostatics(double displacement, double density, double kg, double lcg, Guid hullId, out double draft, out Plane plane, out double trimDeg, out Point3d LCF) =>
            CalculateUprightHydrostatics(displacement, density, kg, lcg, hullId, out draft, out plane, out trimDeg, out LCF, out _);

        /// <summary>
        /// Same as <see cref="CalculateUprightHydrostatics(double,double,double,double,Guid,out double,out Plane,out double,out Point3d)"/>
        /// but also returns the transverse metacentric height <c>GMt</c> via
        /// <paramref name="gmtOut"/> (NaN when unavailable) so callers do not
        /// have to parse the formatted summary lines.
        /// </summary>
        public static string[] CalculateUprightHydrostatics(double displacement, double density, double kg, double lcg, Guid hullId, out double draft, out Plane plane, out double trimDeg, out Point3d LCF, out double gmtOut)
        {
            // Stays NaN until the whole solve succeeds, so every early return below leaves GMt
            // marked as unavailable.
            gmtOut = double.NaN;
            // Initialize outputs
            draft = 0;
            trimDeg = 0;
            plane = new Plane(new Point3d(0, 0, 0), Vector3d.ZAxis);
            LCF = new Point3d(0, 0, 0);

            // The hull is whatever combined hull csHullProvider returns for the active document; a
            // null or invalid hull ends the solve with a message line.
            var doc = RhinoDoc.ActiveDoc;
            var hull = csHullProvider.GetCombinedHull(doc);
            if (hull == null || !hull.IsValid)
            {
                return new[] { "Invalid hull geometry." };
            }

            // Progress feedback while the draft is solved.
            using var calc = new csCalcProgress("Upright hydrostatics");

            var bbox = hull.GetBoundingBox(true);
            // DUZ and YUZ start at the hull's lowest and highest Z and form the draft bracket;
            // each iteration moves one of them to the trial draft according to the brep volume.
            double DUZ = bbox.Min.Z;
            double YUZ = bbox.Max.Z;

            // Target volume in mm^3 (tonnes -> m^3, *1e9 -> mm^3)
            double targetVolume = displacement * 1000.0 / density * 1e9;

            Brep[] submerged = null;

            // Convergence is an absolute band in mm³, so the same setting is relatively tighter on
            // a large hull than on a small one.
            double tolerance = NhsCalculationSettings.VolumeTolerance_mm3;
            int maxIter = NhsCalculationSettings.MaxIterationsLarge;
            int iter = 0;

            // Cutter extent (mm) for the waterplane cutter.
            var diag = bbox.Max - bbox.Min;
            // Twice the bounding-box diagonal, so the cutter slab overhangs the hull in every
            // direction at any draft inside the box.
            var cutterLen = diag.Length * 2.0;

            // Secant prediction of the next draft; bisection halves remain as
            // the always-terminating fallback.
            double predX1 = double.NaN, predY1 = double.NaN;
            double predX0 = double.NaN, predY0 = double.NaN;

            HydrostaticSolver.GZMeshBuffers draftBuf = null;

            // The closed mesh serves both the analytic draft predictor and the waterplane outline
            // later, so the hull is meshed once here.
            Mesh closedHullMesh = CreateClosedHullMesh(hull, doc);
            // Null when meshing failed; the loop then runs on secant and bisection steps alone,
            // since the predictor needs the buffers.
            draftBuf = CreateStaticMeshBuffers(closedHullMesh);

            // Accumulated brep-minus-target volume error at predicted drafts; subtracting it from
            // the target makes the mesh predictor aim where the brep volume will be right.
            // Example: target 10.00e9 mm³ and brep 10.05e9 at the predicted draft give a
            // correction of 0.05e9, so the next analytic solve aims at 9.95e9.
            double meshVolumeCorrection = 0.0;
            // Counts consecutive predictions whose brep volume missed the tolerance; after three
            // misses the mesh is no longer asked and only the bracketed secant steps remain.
            int uprightAnalyticStreak = 0;

            // Seconds spent meshing, subtracted later to report the draft-solve time on its own.
            double tMesh = calc.Elapsed.TotalSeconds;
            calc.Set(15);

            for (; iter < maxIter; iter++)
            {
                bool analyticHit = false;
                if (draftBuf != null && uprightAnalyticStreak < 3)
                {
                    // Each trial plane has a downward normal at the trial Z, and the search runs
                    // between the current DUZ and YUZ, so every prediction stays inside the
                    // bracket already narrowed by earlier brep volumes.
                    if (TrySolveDraftAnalyticForPlane(draftBuf, bbox, zz => new Plane(new Point3d(0, 0, zz), -Vector3d.ZAxis), targetVolume - meshVolumeCorrection, DUZ, YUZ, doc.ModelAbsoluteTolerance, out double zStart))
                    {
                        draft = zStart;
                        analyticHit = true;
                    }
                }
                // Without a prediction the next draft is a secant step on the last two brep
                // residuals, or the bracket midpoint until two residuals exist or when the step
                // leaves the bracket.
                if (!analyticHit)
                    draft = SecantOrMidpoint(DUZ, YUZ, predX0, predY0, predX1, predY1);
                // Normal −Z matches the planes the analytic predictor used, so both describe the
                // same waterplane.
                plane = new Plane(new Point3d(0, 0, draft), -Vector3d.ZAxis);

                // Plane cutter for Rhino Brep.Split below.
                Brep bbPlane = GetCutterBrep(plane, cutterLen, cutterLen);
                // GetSections splits the hull with a cutter slab at this plane and keeps the
                // capped lowest piece, which is the part below the waterline.
                submerged = GetSections(hull, bbPlane);

                // A failed cut ends the whole solve; no other cut method is tried here.
                if (submerged == null || submerged.Length == 0)
                {
                    return new[] { "Failed to compute intersection." };
                }

                // Brep volumes of each piece summed in model units (mm³); a piece whose mass
                // properties come back null adds nothing to the sum.
                double v = submerged
                    .Select(b => VolumeMassProperties.Compute(b, true, false, false, false))
                    .Where(v => v != null)
                    .Sum(v => v.Volume);

                if (analyticHit)
                {
                    // Only predicted drafts update the correction, so drafts chosen from the
                    // bracket never skew it.
                    meshVolumeCorrection += v - targetVolume;
                    uprightAnalyticStreak = Math.Abs(v - targetVolume) < tolerance
                        ? 0 : uprightAnalyticStreak + 1;
                }

                // Progress and UI pump (section booleans are expensive per iteration).
                calc.Phase(15, 70, iter + 1, 3);
                // Lets Rhino repaint and handle input between expensive brep cuts, at most once
                // per throttle interval.
                HydrostaticSolver.PumpUiMessagesThrottled();

                if (Math.Abs(v - targetVolume) < tolerance)
                    break;

                // More volume than wanted means the plane is too high, so the upper bound drops;
                // otherwise the lower bound rises. Both predicted and secant drafts keep the root
                // between DUZ and YUZ this way.
                if (v > targetVolume)
                    YUZ = draft;
                else
                    DUZ = draft;

                // Roll the secant history forward and form the next guess.
                predX0 = predX1; predY0 = predY1;
                // Residuals keep their sign so the secant can step in either direction.
                predX1 = draft; predY1 = v - targetVolume;
            }

            // Reaching maxIter means no iteration broke out within the volume tolerance.
            if (iter == maxIter)
            {
                return new[] { "Did not converge to target displacement." };
            }
            var elapsed = calc.Elapsed;
            double tConverge = elapsed.TotalSeconds;
            // Count of exact brep volume evaluations including the converged one, reported in the
            // timing log.
            int draftEvals = iter + 1;

            // The submerged cut of the last iteration is used for the hydrostatics.
            calc.Set(72);
            // These brep-plane section curves are only used by the last outline fallback below.
            Intersection.BrepPlane(hull, plane, doc.ModelAbsoluteTolerance, out Curve[] curves, out Point3d[] points);
            var submergedBrep = submerged;
            if (submergedBrep == null || submergedBrep.Length == 0)
            {
                return new[] { "Final intersection failed." };
            }

            // Prefer a clean outer waterplane outline from a dense hull mesh ∩ waterplane.
            var waterplaneOutline = ComputeWaterplaneOutlineFromMesh(hull, draft, doc, closedHullMesh);
            // Empty when meshing or the mesh contours failed; the planar cap faces of the
            // submerged brep at this draft are tried next.
            if (waterplaneOutline.Count == 0)
                waterplaneOutline = ExtractWaterplaneLoops(submergedBrep!, draft, doc.ModelAbsoluteTolerance);

            // Last resort: join all section curves.
            if (waterplaneOutline.Count == 0 && curves != null)
            {
                // Section curves are joined at 0.1 and each chain is force-closed with a 1.0 gap
                // tolerance; ForceCloseCurve returns the open copy when it cannot close, and that
                // open chain is still added.
                foreach (var joined in Curve.JoinCurves(curves, 0.1) ?? new Curve[0])
                {
                    var closed = ForceCloseCurve(joined, 1.0);
                    if (closed != null) waterplaneOutline.Add(closed);
                }
            }

            if (waterplaneOutline.Count == 0)
            {
                return new[] { "Could not build a closed waterplane outline. The selected hull surfaces are likely open at the bow/stern — check that the whole hull is selected and the surfaces are joined (watertight)." };
            }

            elapsed = calc.Elapsed;
            double tOutline = elapsed.TotalSeconds;
            calc.Set(85);

            // Clear older waterlines so only the latest one stays visible.
            var oldWaterlines = doc.Objects.FindByUserString("nstb", "wl", true);
            // Objects are found by the user-string key/value pair set below, so only curves
            // written by a previous solve are removed, whatever their names.
            foreach (var item in oldWaterlines) doc.Objects.Delete(item);

            // Add the waterline to the document.
            var attr = new ObjectAttributes
            {
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = System.Drawing.Color.Red,
                Name = "wl",
            };
            // The same key/value pair the deletion above searches for, which lets the next solve
            // remove these curves.
            attr.SetUserString("nstb", "wl");
            foreach (var c in waterplaneOutline)
            {
                if (c != null)
                    doc.Objects.AddCurve(c, attr);
            }

            // LCF is the area centroid of the outline curves in model units; the summary divides
            // its X by 1000 to report metres.
            LCF = ComputeCentroidFromClosedCurves(waterplaneOutline);

            // Buoyancy properties of the submerged cut.
            var massProps = VolumeMassProperties.Compute(submergedBrep, true, true, false, false);

            // The mass properties come from the capped pieces of the last iteration; a null result
            // means Rhino could not integrate them.
            if (massProps == null)
            {
                return new[] { "Failed to compute hydrostatic properties." };
            }

            // Conversion factors
            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            // Volume uses a fixed 1e-9, which treats model units as millimetres, while the
            // centroid is divided by unitScale, the model units per metre (1000 for a millimetre
            // model).
            double volumeM3 = massProps.Volume * 1e-9;
            double vcb = massProps.Centroid.Z / unitScale;

            double gmt = vcb - kg;

            double lcb = massProps.Centroid.X / unitScale;
            // Second moments are taken about the outline's own area centroid: the transverse one
            // gives BMt, the longitudinal one gives BMl and feeds the trim estimate.
            CalculateSecondMomentOfArea(waterplaneOutline, out double iLongitudinal, out double iTransverse, out double wparea);
            double iLongitudinalM4 = iLongitudinal * 1e-12;  // mm^4 -> m^4
            // BMt = IT/∇ in metres: IT 120 m⁴ over ∇ 48.8 m³ gives BM ≈ 2.46 m.
            double bm = (iTransverse * 1e-12) / volumeM3;
            double bml = (iLongitudinalM4) / volumeM3;

            // GMt = BMt + KB - KG, with KB = VCB (pure hydrostatic).
            gmt = bm + vcb - kg;
            gmtOut = gmt;

            // draft_GZ holds the draft in model units, not metres.
            draft_GZ = draft;

            // The estimate uses SI inputs: lcg as passed in metres, lcb converted above and the
            // longitudinal inertia in m⁴.
            trimDeg = RhinoMath.ToDegrees(CalculateInitialTrimAngle(lcg, displacement, density, lcb, iLongitudinalM4));

            doc.Views.Redraw();

            calc.Set(96);
            elapsed = calc.Elapsed;
            double tProps = elapsed.TotalSeconds;
            // Times are cumulative from the progress object's start, so each phase is logged as
            // the difference of two checkpoints.
            csLogger.debug(
                $"[Perf][Upright] mesh {tMesh:0.00}s | draft solve {tConverge - tMesh:0.00}s ({draftEvals} exact evals) | " +
                $"outline {tOutline - tConverge:0.00}s | props {tProps - tOutline:0.00}s | total {tProps:0.00}s");

            // Draft is divided by 1000 on the assumption of a millimetre model; Tcp = A·ρ·1e-11
            // turns mm² and kg/m³ into tonnes per centimetre, since A m² × 0.01 m × ρ/1000 t/m³
            // equals mm²·1e-6·ρ·1e-5.
            return new[]
            {
            $"Draft Amidships: {(draft / 1000).ToStr(3)} m",
            $"Displacement: {displacement.ToStr(2)} t",
            $"Volume (displaced): {volumeM3.ToStr(3)} m^3",
            $"Heel: 0.00 deg",
            $"LCB: {lcb.ToStr(3)} m",
            $"LCF: {(LCF.X/1000).ToStr(3)} m",
            $"VCB (KB): {vcb.ToStr(3)} m",
            $"KG: {kg.ToStr(3)} m",
            $"BM: {bm.ToStr(3)} m",
            $"BML: {bml.ToStr(3)} m",
            $"GMt: {gmt.ToStr(3)} m",
            $"Waterplane Area: {(wparea / 1e6).ToStr(3)} m^2",
            $"Immersion Tcp: {(wparea * density * 1e-11).ToStr(3)} ton/cm"
            };
        }



        /// <summary>
        /// Splits the hull with the cutter and returns the lowest piece, capped.
        /// If the split fails, falls back to a Boolean intersection of hull and cutter.
        /// </summary>
        internal static Brep[] GetSections(Brep hull, Brep cutter)
        {
            // The split uses a fixed 0.1 tolerance, while the Boolean fallback uses the document's
            // absolute tolerance.
            try
            {
                // Ordering by bounding-box centre Z picks the piece with the lowest centre, which
                // for a horizontal cut is the part under the plane. An empty split makes First
                // throw, which sends control to the Boolean fallback.
                var split = hull.Split(cutter, 0.1).OrderBy(r => r.GetBoundingBox(true).Center.Z)
                                .First();       // lowest section

                // Capping the cut opening closes the piece so VolumeMassProperties can integrate
                // it as a solid.
                return new[] { split.CapPlanarHoles(0.1) };
            }
            catch
            {
                // Split failed outright: fall back to a Boolean intersection.
                return Brep.CreateBooleanIntersection(hull, cutter, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            }
        }

        /// <summary>
        /// Collects the outer and inner loops of the horizontal planar faces of the
        /// submerged breps that lie at the waterplane height.
        /// </summary>
        private static List<Curve> ExtractWaterplaneLoops(
    Brep[] submerged,
    double draftZ,
    double tol)
        {
            var loops = new List<Curve>();
            if (submerged == null)
                return loops;

            // Height band around the draft, ten times max(tol, 0.1): tol 0.01 gives 1.0, tol 0.5
            // gives 5.0.
            double startTol = Math.Max(tol, 0.1) * 10.0;

            foreach (var brep in submerged)
            {
                if (brep == null || !brep.IsValid)
                    continue;

                foreach (var face in brep.Faces)
                {
                    // A face must be planar within tol and, below, have a normal within about 8°
                    // of vertical (|Nz| ≥ 0.99) to count as a waterplane face.
                    if (!face.TryGetPlane(out Plane plane, tol))
                        continue;

                    // Horizontal planes only.
                    if (Math.Abs(plane.Normal.Z) < 0.99)
                        continue;

                    // The face is matched by its bounding-box centre height, so the cut cap at the
                    // draft passes while horizontal faces far from the draft, such as a flat
                    // bottom, are rejected.
                    var faceBB = face.GetBoundingBox(true);
                    if (Math.Abs(faceBB.Center.Z - draftZ) > startTol)
                        continue;

                    foreach (var loop in face.Loops)
                    {
                        // Only outer/inner loops, not Slit loops.
                        if (loop.LoopType != BrepLoopType.Outer &&
                            loop.LoopType != BrepLoopType.Inner)
                            continue;

                        var crv = loop.To3dCurve();
                        if (crv == null)
                            continue;

                        // An open loop is closed in place within tol; a loop that MakeClosed
                        // cannot close is still added open.
                        if (!crv.IsClosed)
                            crv.MakeClosed(tol);

                        loops.Add(crv);
                    }
                }
            }

            return loops;
        }

        /// <summary>
        /// Waterplane outline from hull ∩ horizontal plane using a closed mesh.
        /// The mesh intersection yields many short polylines; joining them
        /// reconstructs the outer boundary (plus any inner loops).
        ///
        /// Pipeline: <see cref="CreateClosedHullMesh"/> → <see cref="Intersection.MeshPlane"/>
        /// → <see cref="Curve.JoinCurves"/> → <see cref="ForceCloseCurve"/>.
        /// </summary>
        private static List<Curve> ComputeWaterplaneOutlineFromMesh(
            Brep hull,
            double draftZ,
            RhinoDoc doc,
            Mesh precomputedClosedMesh = null)
        {
            var loops = new List<Curve>();
            if (hull == null)
                return loops;

            // A valid, non-empty precomputed mesh avoids remeshing; otherwise the hull is meshed
            // again here.
            Mesh closed = precomputedClosedMesh is { IsValid: true, Faces.Count: > 0 }
                ? precomputedClosedMesh
                : CreateClosedHullMesh(hull, doc);
            if (closed == null || !closed.IsValid || closed.Faces.Count == 0)
                return loops;

            // Plane with upward normal at the draft; only its height matters to MeshPlane.
            var plane = new Plane(new Point3d(0, 0, draftZ), Vector3d.ZAxis);
            var contours = Intersection.MeshPlane(closed, plane);
            if (contours == null || contours.Length == 0)
                return loops;

            // Join tolerance never drops below 1 model unit: tol 0.001 gives max(0.1, 1) = 1, tol
            // 0.5 gives 5.
            double joinTol = Math.Max(Math.Max(doc.ModelAbsoluteTolerance, 0.01) * 10.0, 1.0);
            var nurbs = new List<Curve>();
            foreach (var pl in contours)
            {
                // A polyline with fewer than two points cannot form a segment.
                if (pl == null || pl.Count < 2)
                    continue;

                var nc = pl.ToNurbsCurve();
                if (nc != null && nc.IsValid)
                    nurbs.Add(nc);
            }

            if (nurbs.Count == 0)
                return loops;

            // Joining reassembles the many short per-face polylines into loops; a null result is
            // treated like nothing joined.
            var joined = Curve.JoinCurves(nurbs, joinTol) ?? Array.Empty<Curve>();
            if (joined.Length == 0)
                return loops;

            foreach (var jc in joined)
            {
                if (jc == null)
                    continue;

                var closedCurve = ForceCloseCurve(jc, joinTol);

                // Unlike the brep fallbacks, chains that stay open are dropped, so an empty list
                // means no loop could be closed.
                if (closedCurve != null && closedCurve.IsClosed)
                    loops.Add(closedCurve);
            }

            return loops;
        }

        /// <summary>
        /// Make <paramref name="c"/> a closed curve where possible: tries
        /// <c>MakeClosed(tol)</c>, then joins a straight seal line across the
        /// seam, and otherwise returns the open duplicate.
        /// </summary>
        private static Curve ForceCloseCurve(Curve c, double tol)
        {
            if (c is null) return null;

            // 1) Already closed — return as-is.
            if (c.IsClosed) return c;

            // Works on a copy so MakeClosed and joining never alter the caller's curve.
            var dup = c.DuplicateCurve();

            // 2) Snap-to-closed for small gaps.
            if (dup.MakeClosed(tol)) return dup;

            // 3) Seal the seam with a straight segment from end → start,
            //    joining at gap + tol.
            var s = dup.PointAtStart;
            var e = dup.PointAtEnd;
            double gap = s.DistanceTo(e);
            // A gap below ZeroTolerance cannot take a seal line, so the open copy is returned as
            // it is.
            if (gap <= RhinoMath.ZeroTolerance) return dup;

            var seal = new Rhino.Geometry.LineCurve(e, s);
            // Joining at gap + tol lets the seal meet both ends: a 3 mm gap with tol 1 mm joins at
            // 4 mm.
            var joined = Curve.JoinCurves(new Curve[] { dup, seal }, gap + tol);

            if (joined != null && joined.Length > 0 && joined[0] != null)
            {
                // Joining can leave the ends slightly apart, so one more MakeClosed at the same
                // tolerance is tried; the joined curve is returned even if it stays open.
                if (!joined[0].IsClosed)
                    joined[0].MakeClosed(gap + tol);
                return joined[0];
            }

            // 4) Join failed: return the open duplicate.
            return dup;
        }

        private static void FixZero(ref Point3d pt)
        {
            pt.X = pt.X < 0.00001 ? 0 : pt.X;
            pt.Y = pt.Y < 0.00001 ? 0 : pt.Y;
            pt.Z = pt.Z < 0.00001 ? 0 : pt.Z;
        }


        /// <summary>
        /// Reverses the sign of the angle when, on the first curve, the point nearest far +X lies
        /// lower than the point nearest far −X, so the sign follows which end of that curve is
        /// down. The array must hold at least one curve.
        /// </summary>
        private static void SetAngleSign(ref double angle, Curve[] a)
        {
            Point3d farPlusX = new Point3d( 999999, 0, 0);
            Point3d farMinusX = new Point3d(-999999, 0, 0);
            a[0].ClosestPoint(farPlusX, out double param);
            a[0].ClosestPoint(farMinusX, out double param1);
            var nearPlusX = a[0].PointAt(param);
            var nearMinusX = a[0].PointAt(param1);
            if (nearPlusX.Z < nearMinusX.Z)
            {
                angle = -angle;
            }
        }

        /// <summary>
        /// Build a slab cutter for hull splitting: a square planar brep of half-size
        /// <paramref name="cutterLen"/> in the XY plane is offset by
        /// ±<paramref name="offset"/> into a solid, the lower of the two slabs is
        /// kept, and it is then transformed to <paramref name="plane"/>.
        /// </summary>
        internal static Brep GetCutterBrep(Plane plane, double cutterLen, double offset)
        {
            // Closed square of side 2·cutterLen centred on the origin in world XY; the last point
            // repeats the first to close the polyline.
            var borderPts = new[]
            {
                new Point3d(-cutterLen, -cutterLen, 0),
                new Point3d(-cutterLen,  cutterLen, 0),
                new Point3d( cutterLen,  cutterLen, 0),
                new Point3d( cutterLen, -cutterLen, 0),
                new Point3d(-cutterLen, -cutterLen, 0),
            };
            var thePolyline = new Polyline(borderPts);
            var theNurbsCurve = thePolyline.ToNurbsCurve();
            // The planar brep of the square becomes the sheet that is thickened into a slab.
            var bBrep = Brep.CreatePlanarBreps(theNurbsCurve, 0.1);
            var cutterBrep = bBrep[0];
            // Thickening with +offset and −offset gives one solid slab on each side of the sheet;
            // which one lies below is decided by comparing their centres rather than assumed from
            // the sign.
            var InsetCB = Brep.CreateOffsetBrep(cutterBrep, offset, true, true, 0.1, out Brep[] createOffsetBrepOutlines_start_outlines, out Brep[] createOffsetBrepOutlines_end_outlines);
            var OutCB = Brep.CreateOffsetBrep(cutterBrep, -offset, true, true, 0.1, out Brep[] createOffsetBrepOutlines_start_outlines1, out Brep[] createOffsetBrepOutlines_end_outlines1);
            if (OutCB[0].GetBoundingBox(true).Center.Z < InsetCB[0].GetBoundingBox(true).Center.Z)
                cutterBrep = OutCB[0];
            else
                cutterBrep = InsetCB[0];
            // PlaneToPlane maps world XY onto the target plane, so the kept slab ends up on the
            // side opposite the plane's normal with one face in the plane.
            cutterBrep.Transform(Transform.PlaneToPlane(Plane.WorldXY, plane));

            return cutterBrep;
        }

        /// <summary>
        /// Submerged brep below the waterplane, without a recipe cache.
        /// </summary>
        public static Brep[] GetSubmergedBrep(Brep hull, Plane waterplane, BoundingBox bbox, double tol)
        {
            return GetSubmergedBrep(hull, waterplane, bbox, tol, null);
        }

        /// <summary>
        /// Submerged brep at the given waterplane, optionally with a Boolean recipe
        /// cache that remembers which intersection/difference configuration succeeded
        /// for this hull so subsequent calls try it first.
        /// </summary>
        public static Brep[] GetSubmergedBrep(Brep hull, Plane waterplane, BoundingBox bbox, double tol, SubmergedBooleanCache cache)
        {
            if (hull == null || !hull.IsValid)
                return null;

            // Cutter sized from the hull bounding box diagonal.
            double diag = bbox.Diagonal.Length;
            // A degenerate box gives no usable cutter size, so there is nothing to cut.
            if (diag <= RhinoMath.ZeroTolerance)
                return null;

            // Both extents are twice the diagonal so the boxes overhang the hull wherever the
            // plane crosses it.
            double cutterLen = diag * 2.0;
            double offset = diag * 2.0;

            // Box in waterplane coordinates: local Z from −offset to 0 is the half-space on the
            // negative-normal side of the plane.
            var belowCutter = new Box(waterplane,
                new Interval(-cutterLen, cutterLen),
                new Interval(-cutterLen, cutterLen),
                new Interval(-offset, 0.0));
            // The mirror box on the normal side, used by the difference recipes.
            var aboveCutter = new Box(waterplane,
                new Interval(-cutterLen, cutterLen),
                new Interval(-cutterLen, cutterLen),
                new Interval(0.0, offset));

            Brep belowBrep = belowCutter.IsValid ? belowCutter.ToBrep() : null;
            Brep aboveBrep = aboveCutter.IsValid ? aboveCutter.ToBrep() : null;

            // Boolean tolerance ladder: user tolerance first, then looser fallbacks.
            double[] tols = new[]
            {
        tol,
        tol * 5.0,
        tol * 20.0,
        Math.Max(tol, 1e-3) * 100.0,
            };

            // Even recipes intersect the hull with the box below the waterplane;
            // odd recipes subtract the box above it.
            Brep[] belowAttempt(int r)
            {
                // Recipes pair up per tolerance: r 0 and 1 use tol, 2 and 3 use 5·tol, 4 and 5 use
                // 20·tol, 6 and 7 use max(tol, 0.001)·100; so r = 5 is a difference at 20·tol.
                double t = tols[r / 2];
                if ((r & 1) == 0)
                {
                    if (belowBrep == null || !belowBrep.IsValid)
                        return null;
                    // Exceptions from the Boolean become null through TryBoolean, so a failing
                    // recipe just lets the loop move on.
                    var bases = TryBoolean(() => Brep.CreateBooleanIntersection(hull, belowBrep, t));
                    // A result counts only when at least one returned piece is a valid closed
                    // solid.
                    return HasSolid(bases) ? bases : null;
                }
                else
                {
                    if (aboveBrep == null || !aboveBrep.IsValid)
                        return null;
                    var alt = TryBoolean(() => Brep.CreateBooleanDifference(hull, aboveBrep, t));
                    return HasSolid(alt) ? alt : null;
                }
            }

            const int R = 8;
            // A cached recipe rotates the order: FirstRecipe 3 tries 3, 4, 5, 6, 7, 0, 1, 2.
            int rot = (cache != null && cache.FirstRecipe > 0 && cache.FirstRecipe < R)
                ? cache.FirstRecipe : 0;
            for (int k = 0; k < R; k++)
            {
                int r = (rot + k) % R;
                var b1 = belowAttempt(r);
                if (b1 != null)
                {
                    // Remembers the winning recipe for the next call that shares this cache.
                    if (cache != null) cache.FirstRecipe = r;
                    return b1;
                }
            }

            // Fallback: split the hull with the slab cutter, cap each section below
            // the waterplane and return them.
            try
            {
                // Reached only after all eight recipes failed.
                Brep cutter = GetCutterBrep(waterplane, cutterLen, cutterLen);
                var split = hull.Split(cutter, Math.Max(tol, 0.01));
                if (split is { Length: > 0 })
                {
                    // Submerged piece sits on the NEGATIVE normal side.
                    var sections = new List<Brep>();
                    foreach (var s in split)
                    {
                        if (s is null || !s.IsValid)
                            continue;
                        // Section is submerged when its (uncapped) bbox center
                        // is on the negative plane side.
                        double sd = waterplane.DistanceTo(s.GetBoundingBox(true).Center);
                        // A non-negative distance puts the piece's centre on the normal side or on
                        // the plane, so it is not treated as submerged.
                        if (sd >= 0) continue;
                        var cap = s.CapPlanarHoles(Math.Max(tol, 0.01));
                        if (cap != null && cap.IsValid)
                            sections.Add(cap);
                    }
                    // Returned only when some capped piece is a true solid; otherwise control
                    // falls through to null.
                    if (HasSolid(sections.ToArray()))
                        return sections.ToArray();
                }
            }
            catch
            {
                // ignore and let caller isolate the hull
            }

            // Hard stop: do NOT return all hull pieces — VolumeMassProperties
            // would silently sum them.
            return null;
        }

        /// <summary>
        /// Submerged volume and centroid from <see cref="GetSubmergedBrep(Brep, Plane, BoundingBox, double, SubmergedBooleanCache)"/>
        /// and <see cref="VolumeMassProperties.Compute(IEnumerable{GeometryBase}, bool, bool, bool, bool)"/>.
        /// </summary>
        public static bool TryGetSubmergedVolume(
            Brep hull,
            Plane waterplane,
            BoundingBox bbox,
            double tol,
            out double volume,
            out Point3d centroid,
            out Brep[] submerged,
            SubmergedBooleanCache cache = null)
        {
            volume = 0.0;
            centroid = Point3d.Unset;

            submerged = GetSubmergedBrep(hull, waterplane, bbox, tol, cache);
            if (submerged == null)
                return false;

            // Invalid pieces are dropped before integration rather than failing the whole set.
            var valid = submerged.Where(b => b is { IsValid: true }).ToList();
            if (valid.Count == 0)
                return false;

            var vmp = VolumeMassProperties.Compute(valid, true, true, false, false);
            if (vmp == null || Math.Abs(vmp.Volume) <= RhinoMath.ZeroTolerance)
                return false;

            // The absolute value keeps inward-oriented pieces from giving a negative volume; the
            // centroid does not depend on that sign.
            volume = Math.Abs(vmp.Volume);
            centroid = vmp.Centroid;
            return true;
        }

        /// <summary>
        /// Mesh fast path: clip the hull mesh at the waterplane, close the cut
        /// and return the submerged volume and centroid. Fails if the result is
        /// not a closed mesh.
        /// </summary>
        public static bool TryGetSubmergedFast(
            Mesh hullMesh,
            Plane waterplane,
            BoundingBox bbox,
            double tol,
            out double volume,
            out Point3d centroid,
            out Mesh submerged)
        {
            volume = 0.0;
            centroid = Point3d.Unset;
            submerged = null;

            if (hullMesh == null || !hullMesh.IsValid || hullMesh.Faces.Count == 0)
                return false;

            // The clipped mesh must also report IsClosed, because the enclosed volume of an open
            // mesh has no meaning.
            var fast = CreateSubmergedMeshFromPlaneFast(hullMesh, waterplane, bbox, tol);
            if (fast == null || !fast.IsValid || fast.Faces.Count == 0 || !fast.IsClosed)
                return false;

            var vmp = VolumeMassProperties.Compute(fast);
            if (vmp == null || Math.Abs(vmp.Volume) <= RhinoMath.ZeroTolerance)
                return false;

            volume = Math.Abs(vmp.Volume);
            centroid = vmp.Centroid;
            submerged = fast;
            return true;
        }

        /// <summary>
        /// Overload that discards the waterplane area.
        /// </summary>
        public static bool TryGetSubmergedVolumeAnalytic(
            Mesh hullMesh,
            Plane waterplane,
            BoundingBox bbox,
            double tol,
            out double volume,
            out Point3d centroid)
        {
            double _;
            return TryGetSubmergedVolumeAnalytic(hullMesh, waterplane, bbox, tol, out volume, out centroid, out _);
        }

        /// <summary>
        /// Enclosed volume + buoyancy centroid accumulated directly from the
        /// immersed hull faces — no welding or cap construction. One pass over
        /// the shell:
        ///
        ///  * below faces: 6·V = Σ v0·(v1×v2), M += Vol_tet·(v0+v1+v2)
        ///  * faces CUT by the plane: only the clipped polygon is accumulated;
        ///    its boundary runs along the plane, so no cap geometry is needed.
        /// </summary>
        public static bool TryGetSubmergedVolumeAnalytic(
            Mesh hullMesh,
            Plane waterplane,
            BoundingBox bbox,
            double tol,
            out double volume,
            out Point3d centroid,
            out double waterplaneArea)
        {
            volume = 0.0;
            centroid = Point3d.Unset;
            waterplaneArea = 0.0;

            if (hullMesh == null || !hullMesh.IsValid || hullMesh.Faces.Count == 0)
                return false;

            // Per-face buffers keep single evaluations on the exact same math as the GZ sweep.
            var buf = new GZMeshBuffers(hullMesh);
            // Verts mirror the untransformed mesh, since no heel or trim is applied here.
            Array.Copy(buf.BaseVerts, buf.Verts, buf.BaseVerts.Length);
            return TryGetSubmergedVolumeAnalyticCore(buf, waterplane, bbox, tol, out volume, out centroid, out waterplaneArea);
        }

        /// <summary>
        /// Buffer version of <see cref="TryGetSubmergedVolumeAnalytic(Mesh, Plane, BoundingBox, double, out double, out Point3d, out double)"/>:
        /// accumulates from <see cref="GZMeshBuffers"/> whose <c>Verts</c> the
        /// caller keeps in sync with the hull mesh's vertices, triangle by
        /// triangle over the immersed faces.
        /// </summary>
        internal static bool TryGetSubmergedVolumeAnalyticCore(
            GZMeshBuffers buf,
            Plane waterplane,
            BoundingBox bbox,
            double tol,
            out double volume,
            out Point3d centroid,
            out double waterplaneArea)
        {
            volume = 0.0;
            centroid = Point3d.Unset;
            waterplaneArea = 0.0;

            Point3d[] V = buf.Verts;
            double[] dist = buf.Dist;
            int nf = buf.FA.Length;
            if (V.Length == 0 || nf == 0)
                return false;

            // Kept side: the side of the plane holding a point far below the hull.
            double ddown = Math.Max(1000.0, bbox.Diagonal.Length * 0.25);
            // Probe point at least 1000 units, or a quarter of the diagonal, below the box bottom,
            // so it lies below any plane that cuts the hull.
            var qFar = new Point3d(bbox.Center.X, bbox.Center.Y, bbox.Min.Z - ddown);
            // Whichever way the plane normal points, side makes "inside" mean below: with normal
            // +Z the probe has negative distance and side = 1; with normal −Z the probe is
            // positive and side = −1.
            bool keepNegative = waterplane.DistanceTo(qFar) <= 0.0;
            double side = keepNegative ? 1.0 : -1.0;

            // Normalized waterplane normal + origin, for exact per-face plane tests.
            Vector3d nrm = waterplane.Normal;
            nrm.Unitize();
            // Pivot for the tetrahedra: a point on the plane.
            Point3d O = waterplane.ClosestPoint(bbox.Center);
            Point3d po = waterplane.Origin;
            // Vertices within this band of the plane count as lying on it when cut-boundary edges
            // are collected for the area.
            double onPlaneTol = Math.Max(tol, 1e-6);
            double nx = nrm.X, ny = nrm.Y, nz = nrm.Z;

            // Cache signed plane distances of the transformed vertices.
            for (int i = 0; i < V.Length; i++)
            {
                Point3d v = V[i];
                // Dot product with the unit normal gives the true signed distance in model units.
                dist[i] = nx * (v.X - po.X) + ny * (v.Y - po.Y) + nz * (v.Z - po.Z);
            }

            // vol6 sums six times the signed tetra volumes; Mx, My and Mz sum det times the sum of
            // the four tetra corners, which is 24 × signed volume × tetra centroid; capCross2
            // becomes twice the signed cap area.
            double vol6 = 0.0;
            double Mx = 0.0, My = 0.0, Mz = 0.0, capCross2 = 0.0;

            // Scratch buffers for one clipped polygon (at most 8 vertices).
            Point3d[] poly = new Point3d[8];
            double[] polyD = new double[8];

            void AccumulatePoly(int n)
            {
                // Fan from poly[0]: an n-gon gives n−2 triangles, each closed into a tetrahedron
                // with O.
                for (int k = 1; k < n - 1; k++)
                {
                    Point3d p0 = poly[0];
                    Point3d p1 = poly[k];
                    Point3d pk1 = poly[k + 1];

                    double ax = p0.X - O.X, ay = p0.Y - O.Y, az = p0.Z - O.Z;
                    double bx = p1.X - O.X, by = p1.Y - O.Y, bz = p1.Z - O.Z;
                    double cx = pk1.X - O.X, cy = pk1.Y - O.Y, cz = pk1.Z - O.Z;

                    // Scalar triple product of the three corners taken relative to O, equal to six
                    // times the signed tetra volume.
                    double det = ax * (by * cz - bz * cy) - ay * (bx * cz - bz * cx) + az * (bx * cy - by * cx);
                    vol6 += det;
                    // Corner sum times det; dividing by 4·vol6 at the end gives the
                    // volume-weighted centroid of the submerged solid.
                    Mx += det * (O.X + p0.X + p1.X + pk1.X);
                    My += det * (O.Y + p0.Y + p1.Y + pk1.Y);
                    Mz += det * (O.Z + p0.Z + p1.Z + pk1.Z);
                }

                // On-plane boundary edges contribute (p0×p1)·n̂ to twice the cap area.
                for (int k = 0; k < n; k++)
                {
                    int k1 = k + 1 == n ? 0 : k + 1;
                    // Only edges with both ends on the plane belong to the cut boundary; summing
                    // (p×q)·n̂ around the closed boundary gives twice its area whatever origin the
                    // coordinates use.
                    if (Math.Abs(polyD[k]) <= onPlaneTol && Math.Abs(polyD[k1]) <= onPlaneTol)
                    {
                        Point3d p = poly[k];
                        Point3d q = poly[k1];
                        double cxx = p.Y * q.Z - p.Z * q.Y;
                        double cyy = p.Z * q.X - p.X * q.Z;
                        double czz = p.X * q.Y - p.Y * q.X;
                        capCross2 += cxx * nx + cyy * ny + czz * nz;
                    }
                }
            }

            void AccumulateTri(int i0, int i1, int i2)
            {
                // Distances are multiplied by side so that a value at or below tol always means
                // below the water.
                double a = side * dist[i0];
                double b = side * dist[i1];
                double c = side * dist[i2];
                // The tol band counts vertices just above the plane as inside, so faces that only
                // touch the plane are kept whole instead of being cut into slivers.
                bool inA = a <= tol;
                bool inB = b <= tol;
                bool inC = c <= tol;
                // Wholly above the water: nothing to accumulate.
                if (!inA && !inB && !inC)
                    return;

                int n;
                if (inA && inB && inC)
                {
                    // Wholly inside: the triangle is used unchanged.
                    poly[0] = V[i0]; polyD[0] = dist[i0];
                    poly[1] = V[i1]; polyD[1] = dist[i1];
                    poly[2] = V[i2]; polyD[2] = dist[i2];
                    n = 3;
                }
                else
                {
                    // Sutherland–Hodgman clip of one triangle: insert the plane
                    // hits on in/out edges, keep the inside vertices.
                    n = 0;
                    // The walk visits edges C→A, A→B and B→C, so prev starts at the last corner.
                    int prev = i2;
                    bool prevIn = inC;
                    for (int i = 0; i < 3; i++)
                    {
                        int cur = i == 0 ? i0 : (i == 1 ? i1 : i2);
                        bool curIn = i == 0 ? inA : (i == 1 ? inB : inC);
                        // An inside/outside change along the edge calls for the zero-distance
                        // crossing point.
                        if (curIn != prevIn)
                        {
                            double dp = dist[prev];
                            double dc = dist[cur] - dp;
                            // A near-zero distance difference means an edge parallel to the plane;
                            // no crossing is inserted.
                            if (Math.Abs(dc) >= 1e-14)
                            {
                                // Edge parameter where the distance is zero: dist[prev] −4 and
                                // dist[cur] 6 give t = 0.4. When the change came only from the tol
                                // band, t falls outside [0, 1] and no point is inserted.
                                double t = -dp / dc;
                                if (t >= 0.0 && t <= 1.0)
                                {
                                    Point3d pp = V[prev];
                                    Point3d pcv = V[cur];
                                    poly[n] = new Point3d(pp.X + t * (pcv.X - pp.X),
                                                          pp.Y + t * (pcv.Y - pp.Y),
                                                          pp.Z + t * (pcv.Z - pp.Z));
                                    // Crossing points lie exactly on the plane, so they mark cut
                                    // edges for the cap-area sum.
                                    polyD[n] = 0.0;
                                    n++;
                                }
                            }
                        }
                        if (curIn)
                        {
                            poly[n] = V[cur]; polyD[n] = dist[cur]; n++;
                        }
                        prev = cur; prevIn = curIn;
                    }

                    // Collapse near-duplicate vertices (cut through a vertex).
                    for (int k = n - 1; k > 0; k--)
                    {
                        // Consecutive points within tol, as when the cut passes through or near a
                        // vertex, are merged by shifting the tail down; walking backwards keeps
                        // the indices still to visit valid.
                        if (poly[k].DistanceTo(poly[k - 1]) <= tol)
                        {
                            for (int t = k; t < n - 1; t++) { poly[t] = poly[t + 1]; polyD[t] = polyD[t + 1]; }
                            n--;
                        }
                    }
                    // Also drops a last point that repeats the first.
                    if (n > 2 && poly[0].DistanceTo(poly[n - 1]) <= tol)
                        n--;
                    // Fewer than three points is a sliver with no area.
                    if (n < 3) return;
                }

                AccumulatePoly(n);
            }

            var faceA = buf.FA;
            var faceB = buf.FB;
            var faceC = buf.FC;
            var faceD = buf.FD;
            for (int fi = 0; fi < nf; fi++)
            {
                // For triangles d equals c, so the second triangle is skipped.
                int a = faceA[fi], b = faceB[fi], c = faceC[fi], d = faceD[fi];
                AccumulateTri(a, b, c);
                if (d != c)
                    AccumulateTri(a, c, d);
            }

            // No enclosed volume, as when the plane lies below the hull, is reported as failure,
            // and the draft solvers treat such a failure as too little volume.
            if (Math.Abs(vol6) <= RhinoMath.ZeroTolerance)
                return false;

            // The orientation of the mesh decides the sign of vol6; the centroid divides by the
            // signed vol6, so it comes out right either way.
            volume = Math.Abs(vol6) / 6.0;
            centroid = new Point3d(Mx / (4.0 * vol6), My / (4.0 * vol6), Mz / (4.0 * vol6));
            // Half the summed cross terms is the cap area in mm², which the Newton draft solver
            // uses as dV/dz.
            waterplaneArea = Math.Abs(0.5 * capCross2);
            return true;
        }

        /// <summary>
        /// Draft solve for a target volume on the analytic mesh volume, with a
        /// horizontal waterplane. Returns the buoyancy centre at the best draft found.
        /// </summary>
        public static bool SolveDraftForVolumeAnalytic(
            Mesh mesh,
            BoundingBox bbox,
            double targetVolumeModel,
            double tol,
            out Point3d cb)
        {
            cb = Point3d.Unset;
            if (mesh is null || !mesh.IsValid || targetVolumeModel <= 0.0)
                return false;
            // Per-face buffers keep single evaluations on the same math as the in-sweep path.
            var buf = new GZMeshBuffers(mesh);
            Array.Copy(buf.BaseVerts, buf.Verts, buf.BaseVerts.Length);
            return SolveDraftForVolumeAnalyticCore(buf, bbox, targetVolumeModel, tol, out cb);
        }

        /// <summary>
        /// Buffer version of <see cref="SolveDraftForVolumeAnalytic"/>: the
        /// caller keeps <see cref="GZMeshBuffers.Verts"/> synced to the mesh's
        /// vertices, and the previous draft in the buffer is used as a warm start.
        /// Newton steps on the waterplane area with bisection fallback.
        /// </summary>
        private static bool SolveDraftForVolumeAnalyticCore(
            GZMeshBuffers buf,
            BoundingBox bbox,
            double targetVolumeModel,
            double tol,
            out Point3d cb)
        {
            cb = Point3d.Unset;
            if (targetVolumeModel <= 0.0) return false;

            double zMin = bbox.Min.Z;
            double zMax = bbox.Max.Z;
            double span = zMax - zMin;
            if (span <= 0.0) return false;

            // Bracket pulled in from the hull top and bottom: tol 0.01 and span 3000 give edge
            // max(0.1, 0.3) = 0.3, so z runs over [zMin + 0.3, zMax − 0.3].
            double edge = Math.Max(tol * 10.0, span * 1e-4);
            double lo = zMin + edge;
            double hi = zMax - edge;

            var bestCb = Point3d.Unset;
            double bestErr = double.MaxValue;
            bool found = false;

            // The loop stops once the bracket, or a step, is narrower than this.
            double converged = Math.Max(tol, 1e-3);

            // Warm start from the previous solve's draft when it is inside the bracket.
            double z;
            // Warm start only when the remembered draft lies strictly inside this bracket, which
            // can fail after a large change of heel or trim moves the hull.
            if (!double.IsNaN(buf.LastDraftZ) && buf.LastDraftZ > lo && buf.LastDraftZ < hi)
                z = buf.LastDraftZ;
            else
                z = 0.5 * (lo + hi);   // cold start

            double trackedDraft = z;
            for (int iter = 0; iter < 60; iter++)
            {
                var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
                // The plane normal is +Z, so "inside" in the core means below the plane at height
                // z.
                if (!TryGetSubmergedVolumeAnalyticCore(buf, plane, bbox, tol,
                        out double volM, out Point3d cbLocal, out double area))
                {
                    // No volume means the plane is under the hull, so the lower bound rises to it.
                    lo = z;
                    z = 0.5 * (lo + hi);
                    continue;
                }

                double resid = volM - targetVolumeModel;
                double a = Math.Abs(resid);
                // The best sample is kept apart because the loop may end on a worse one.
                if (a < bestErr) { bestErr = a; bestCb = cbLocal; trackedDraft = z; found = true; }

                // Relative stop 1e-5: a 10e9 mm³ target stops within 1e5 mm³, which is 0.0001 m³.
                if (a <= targetVolumeModel * 1e-5 || (hi - lo) <= converged) break;

                if (resid > 0.0) hi = z; else lo = z;
                // Newton on V(z), whose slope is the waterplane area: resid 2e9 mm³ over area 1e7
                // mm² steps 200 mm down.
                double next = area > 1e-9 ? z - resid / area : 0.5 * (lo + hi);
                // A step that leaves the bracket, is not finite or comes from a near-zero area
                // falls back to bisection.
                if (double.IsNaN(next) || double.IsInfinity(next) || next <= lo || next >= hi)
                    next = 0.5 * (lo + hi);
                if (Math.Abs(next - z) <= converged) { z = next; break; }
                z = next;
            }

            if (found)
            {
                cb = bestCb;
                // The best draft, not the last one tried, becomes the next warm start and is the
                // waterline callers read from LastDraftZ.
                buf.LastDraftZ = trackedDraft;
                buf.LastVolumeRelError = bestErr / targetVolumeModel;
                return true;
            }
            // LastDraftZ is left untouched, so a later call can still warm-start from the previous
            // good draft.
            buf.LastVolumeRelError = double.NaN;
            return false;
        }

        /// <summary>
        /// Buffers whose Verts equal the untransformed mesh, for callers that evaluate planes on
        /// the mesh as it stands; null for a missing, invalid or empty mesh.
        /// </summary>
        public static GZMeshBuffers CreateStaticMeshBuffers(Mesh mesh)
        {
            if (mesh == null || !mesh.IsValid || mesh.Faces.Count == 0)
                return null;

            var buf = new GZMeshBuffers(mesh);
            Array.Copy(buf.BaseVerts, buf.Verts, buf.BaseVerts.Length);
            return buf;
        }

        /// <summary>
        /// Overload that discards the buoyancy centre.
        /// </summary>
        public static bool TrySolveDraftAnalyticForPlane(GZMeshBuffers buf, BoundingBox bbox, Func<double, Plane> planeAt, double targetVolume, double lo, double hi, double tol, out double z)
        {
            return TrySolveDraftAnalyticForPlane(buf, bbox, planeAt, targetVolume, lo, hi, tol, out z, out _);
        }

        /// <summary>
        /// Solves the waterplane position <paramref name="z"/> (as passed to
        /// <paramref name="planeAt"/>) at which the analytic submerged volume
        /// matches <paramref name="targetVolume"/>. Secant steps with a bisection bracket.
        /// </summary>
        public static bool TrySolveDraftAnalyticForPlane(GZMeshBuffers buf, BoundingBox bbox, Func<double, Plane> planeAt, double targetVolume, double lo, double hi, double tol, out double z, out Point3d cb)
        {
            z = 0.0;
            cb = Point3d.Unset;
            if (buf == null || planeAt == null || targetVolume <= 0.0)
                return false;

            // The order of lo and hi does not matter.
            double a = Math.Min(lo, hi);
            double b = Math.Max(lo, hi);
            // Also rejects NaN bounds, since every comparison with NaN is false.
            if (!(b > a))
                return false;

            double xPrev = double.NaN, fPrev = double.NaN;
            double xLast = double.NaN, fLast = double.NaN;
            double bestZ = double.NaN;
            double bestErr = double.MaxValue;
            Point3d bestCb = Point3d.Unset;
            // Relative volume stop of 1e-6; zTol stops once the bracket is a billionth of its
            // starting width, never below 1e-9.
            double volTol = Math.Abs(targetVolume) * 1e-6;
            double zTol = Math.Max((b - a) * 1e-9, 1e-9);

            for (int iter = 0; iter < 60; iter++)
            {
                // The first two iterations bisect because no secant history exists yet.
                double zz = SecantOrMidpoint(a, b, xPrev, fPrev, xLast, fLast);
                Plane plane = planeAt(zz);
                if (!TryGetSubmergedVolumeAnalyticCore(buf, plane, bbox, tol, out double vol, out Point3d cbLocal, out _))
                {
                    // A failed evaluation is treated as too little volume, so the lower bound
                    // rises.
                    a = zz;
                    continue;
                }

                double resid = vol - targetVolume;
                double err = Math.Abs(resid);
                if (err < bestErr)
                {
                    bestErr = err;
                    bestZ = zz;
                    bestCb = cbLocal;
                }

                if (err <= volTol || b - a <= zTol)
                    break;

                // This assumes volume grows with the value passed to planeAt, as it does for the
                // downward-normal planes the upright solve builds.
                if (resid > 0.0)
                    b = zz;
                else
                    a = zz;

                xPrev = xLast; fPrev = fLast;
                xLast = zz; fLast = resid;
            }

            // NaN only when every evaluation failed.
            if (double.IsNaN(bestZ))
                return false;

            z = bestZ;
            cb = bestCb;
            return true;
        }

        /// <summary>
        /// Solves the trim angle at which the analytic buoyancy centre lies
        /// above <paramref name="lcgX"/>, floating the hull at the target volume
        /// for each trial trim.
        /// </summary>
        public static bool TrySolveEquilibriumTrimAnalytic(GZMeshBuffers buf, BoundingBox bbox, Func<double, double, Plane> planeAt, double targetVolume, double lcgX, double lcbTolModel, double trimLo, double trimHi, double zLo, double zHi, double tol, out double trimRad, out double zAtTrim)
        {
            trimRad = 0.0;
            zAtTrim = 0.0;
            if (buf == null || planeAt == null)
                return false;

            double a = Math.Min(trimLo, trimHi);
            double b = Math.Max(trimLo, trimHi);
            if (!(b > a))
                return false;

            double xPrev = double.NaN, fPrev = double.NaN;
            double xLast = double.NaN, fLast = double.NaN;
            double bestTrim = double.NaN;
            double bestZ = 0.0;
            double bestErr = double.MaxValue;
            // A quarter of the given tolerance, at least 1e-6 model units.
            double lcbTol = Math.Max(lcbTolModel * 0.25, 1e-6);

            for (int iter = 0; iter < 25; iter++)
            {
                double trim = SecantOrMidpoint(a, b, xPrev, fPrev, xLast, fLast);
                // Each trial trim floats the hull again at the target volume; a failed float ends
                // the search and the best trim so far is returned.
                if (!TrySolveDraftAnalyticForPlane(buf, bbox, zz => planeAt(zz, trim), targetVolume, zLo, zHi, tol, out double zTrim, out Point3d cb))
                    break;

                double resid = cb.X - lcgX;
                if (Math.Abs(resid) < bestErr)
                {
                    bestErr = Math.Abs(resid);
                    bestTrim = trim;
                    bestZ = zTrim;
                }

                if (Math.Abs(resid) <= lcbTol)
                    break;

                // CB ahead of lcgX (larger X) raises the lower trim bound, which presumes that
                // increasing trim moves CB toward smaller X.
                if (resid > 0.0)
                    a = trim;
                else
                    b = trim;

                xPrev = xLast; fPrev = fLast;
                xLast = trim; fLast = resid;
            }

            if (double.IsNaN(bestTrim))
                return false;

            trimRad = bestTrim;
            zAtTrim = bestZ;
            return true;
        }

        /// <summary>
        /// Secant step from the last two samples when it falls strictly inside
        /// the bracket, otherwise the bracket midpoint.
        /// </summary>
        public static double SecantOrMidpoint(double lo, double hi, double xPrev, double fPrev, double xLast, double fLast)
        {
            double mid = (lo + hi) / 2.0;
            if (double.IsNaN(xPrev) || double.IsNaN(xLast))
                return mid;

            double df = fLast - fPrev;
            if (Math.Abs(df) < 1e-30)
                return mid;

            // Root of the line through the two samples: (2, −4) and (4, 2) in [0, 10] give x = 4 −
            // 2·2/6 ≈ 3.33, which lies inside and is returned.
            double x = xLast - fLast * (xLast - xPrev) / df;
            if (double.IsNaN(x) || double.IsInfinity(x))
                return mid;

            double min = Math.Min(lo, hi);
            double max = Math.Max(lo, hi);
            // A step on or outside the bracket is replaced by the midpoint, which keeps the
            // bracket shrinking.
            if (x <= min || x >= max)
                return mid;

            return x;
        }

        /// <summary>
        /// Turns any exception from the Boolean call into null.
        /// </summary>
        private static Brep[] TryBoolean(Func<Brep[]> op)
        {
            try { return op(); }
            catch { return null; }
        }

        /// <summary>
        /// True when at least one piece is non-null, valid and a closed solid; other pieces in the
        /// array may be broken.
        /// </summary>
        private static bool HasSolid(Brep[] breps)
            => breps != null && breps.Length > 0 && breps.Any(b => b != null && b.IsValid && b.IsSolid);

        /// <summary>
        /// Bisection-only upright solve on a brep passed in; the brep-plane sections of the last
        /// trial become both the drawn waterline and the outline for LCF, area and inertia, and CB
        /// is returned in model units.
        /// </summary>
        public static string[] CalculateGZHullNOTTTT(double displacement, double density, double kg, double lcg, Brep hull, Plane plaki, out double draft, out Plane plane, out double trimDeg, out Point3d LCF, out Point3d CB)
        {
            draft = 0;
            trimDeg = 0;
            plane = new Plane(new Point3d(0, 0, 0), Vector3d.ZAxis);
            LCF = new Point3d(0, 0, 0);
            CB = new Point3d(0, 0, 0);

            var doc = RhinoDoc.ActiveDoc;
            var bbox = hull.GetBoundingBox(true);
            double DUZ = bbox.Min.Z;
            double YUZ = bbox.Max.Z;

            double targetVolume = displacement * 1000.0 / density * 1e9;

            Curve[] intersectionCurves = null;
            Brep[] submerged = null;

            double tolerance = NhsCalculationSettings.VolumeTolerance_mm3;
            int maxIter = NhsCalculationSettings.MaxIterations;
            int iter = 0;

            var diag = bbox.Max - bbox.Min;
            var cutterLen = diag.Length * 2.0;

            for (; iter < maxIter; iter++)
            {
                // Pure bisection: every iteration halves [DUZ, YUZ].
                draft = (DUZ + YUZ) / 2.0;
                plane.Origin = new Point3d(LCF.X, LCF.Y, draft);

                Brep bbPlane = GetCutterBrep(plane, cutterLen, cutterLen);
                submerged = GetSections(hull, bbPlane);
                // Section curves of each trial plane; the last iteration's curves are kept for
                // drawing and the waterplane integrals.
                Intersection.BrepPlane(hull, plane, doc.ModelAbsoluteTolerance, out intersectionCurves, out Point3d[] points);

                if (submerged == null || submerged.Length == 0)
                {
                    return new[] { "Failed to compute intersection." };
                }

                double v = submerged
                    .Select(b => VolumeMassProperties.Compute(b, true, false, false, false))
                    .Where(v => v != null)
                    .Sum(v => v.Volume);

                if (Math.Abs(v - targetVolume) < tolerance)
                    break;

                if (v > targetVolume)
                    YUZ = draft;
                else
                    DUZ = draft;
            }

            // Waterline curves are replaced before the convergence check below, so a run that did
            // not converge still leaves its last section drawn.
            var oldWaterlines = doc.Objects.FindByUserString("nstb", "wl", true);
            foreach (var item in oldWaterlines) doc.Objects.Delete(item);

            var attr = new ObjectAttributes
            {
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = System.Drawing.Color.Red,
                Name = "wl",
            };
            attr.SetUserString("nstb", "wl");
            foreach (var c in intersectionCurves)
                doc.Objects.AddCurve(c, attr);

            LCF = ComputeCentroidFromClosedCurves(intersectionCurves.ToList());

            if (iter == maxIter)
            {
                return new[] { "Did not converge to target displacement." };
            }

            // The final properties come from a fresh cut with an upward-normal plane at the last
            // draft.
            Brep finalCutter = GetCutterBrep(new Plane(new Point3d(0, 0, draft), Vector3d.ZAxis), cutterLen, cutterLen);
            var finalSections = GetSections(hull, finalCutter);
            if (finalSections == null || finalSections.Length == 0)
            {
                return new[] { "Final intersection failed." };
            }

            var massProps = VolumeMassProperties.Compute(finalSections, true, true, false, false);
            if (massProps == null)
            {
                return new[] { "Failed to compute hydrostatic properties." };
            }

            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            double volumeM3 = massProps.Volume * 1e-9;
            double vcb = massProps.Centroid.Z / unitScale;
            CB = massProps.Centroid;
            double gmt = vcb - kg;
            double lcb = massProps.Centroid.X / unitScale;

            CalculateSecondMomentOfArea(intersectionCurves.ToList(), out double iLongitudinal, out double iTransverse, out double wparea);
            double iLongitudinalM4 = iLongitudinal * 1e-12;
            double bm = (iTransverse * 1e-12) / volumeM3;
            double bml = iLongitudinalM4 / volumeM3;
            gmt = bm + vcb - kg;

            // Trim estimate in degrees from lcg in metres and the longitudinal inertia in m⁴.
            trimDeg = RhinoMath.ToDegrees(CalculateInitialTrimAngle(lcg, displacement, density, lcb, iLongitudinalM4));

            doc.Views.Redraw();

            return new[]
            {
            $"Draft Amidships: {(draft / 1000).ToStr(3)} m",
            $"Displacement: {displacement.ToStr(2)} t",
            $"Volume (displaced): {volumeM3.ToStr(3)} m^3",
            $"Heel: 0.00 deg",
            $"LCB: {lcb.ToStr(3)} m",
            $"LCF: {(LCF.X / 1000).ToStr(3)} m",
            $"VCB (KB): {vcb.ToStr(3)} m",
            $"KG: {kg.ToStr(3)} m",
            $"BM: {bm.ToStr(3)} m",
            $"BML: {bml.ToStr(3)} m",
            $"GMt: {gmt.ToStr(3)} m",
            $"Waterplane Area: {(wparea / 1e6).ToStr(3)} m^2",
            $"Waterplane Ix: {iLongitudinalM4.ToStr(3)} m^4",
            $"Immersion Tcp: {(wparea / 1e5 / density).ToStr(3)} ton/cm",
            $"Estimated Trim Angle: {trimDeg.ToStr(3)}°"
            };
        }

        /// <summary>
        /// Waterplane area and second moments (about the combined area centroid)
        /// of a set of waterplane curves. Returns { iLongitudinal, iTransverse, wparea }.
        /// </summary>
        public static double[] CalculateSecondMomentOfArea(List<Curve> curves, out double iLongitudinal, out double iTransverse, out double wparea)
        {
            iLongitudinal = 0.0;
            iTransverse = 0.0;
            wparea = 0.0;

            // Curves are joined first at the default tolerance and open results closed within 0.1,
            // so AreaMassProperties sees closed loops.
            var joined = (Curve.JoinCurves(curves) ?? new Curve[0]).ToList();
            foreach (var crv in joined)
            {
                if (crv != null && !crv.IsClosed)
                    crv.MakeClosed(0.1);
            }

            var parts = new List<(double Area, Point3d Centroid, double Ixx, double Iyy)>();
            double totalArea = 0.0;
            double sumAx = 0.0;
            double sumAy = 0.0;

            foreach (var crv in joined)
            {
                if (crv == null)
                    continue;

                // Loops whose area cannot be computed, or is not positive, are skipped.
                var amp = AreaMassProperties.Compute(crv);
                if (amp == null || amp.Area <= 0.0)
                    continue;

                // CentroidCoordinatesMomentsOfInertia holds moments about axes through the loop's
                // own centroid: X is ∫y²dA (about the longitudinal axis), Y is ∫x²dA.
                Vector3d inertia = amp.CentroidCoordinatesMomentsOfInertia;
                parts.Add((amp.Area, amp.Centroid, inertia.X, inertia.Y));
                totalArea += amp.Area;
                sumAx += amp.Area * amp.Centroid.X;
                sumAy += amp.Area * amp.Centroid.Y;
            }

            if (totalArea <= 0.0)
                return new[] { iLongitudinal, iTransverse, wparea };

            wparea = totalArea;
            // Area-weighted centroid of all loops, the axis for the combined inertias.
            double cx = sumAx / totalArea;
            double cy = sumAy / totalArea;

            foreach (var part in parts)
            {
                double dx = part.Centroid.X - cx;
                double dy = part.Centroid.Y - cy;
                // Parallel-axis shift to the combined centroid: two loops of 2 m² with 1 m⁴ own
                // inertia at y = ±3 m give IT = 2·(1 + 2·9) = 38 m⁴.
                iTransverse += part.Ixx + part.Area * dy * dy;
                iLongitudinal += part.Iyy + part.Area * dx * dx;
            }

            // Returns the same three values as the out parameters, in the order listed in the
            // summary.
            return new[] { iLongitudinal, iTransverse, wparea };
        }

        /// <summary>
        /// Area centroid of a set of planar closed curves.
        /// </summary>
        public static Point3d ComputeCentroidFromClosedCurves(List<Curve> closedCurves)
        {
            if (closedCurves == null || closedCurves.Count == 0)
                return Point3d.Unset;

            double totalArea = 0.0;
            var weighted = Point3d.Origin;

            foreach (var curve in closedCurves)
            {
                if (curve == null) continue;

                // The caller's curve is closed in place when possible.
                if (!curve.IsClosed)
                    curve.MakeClosed(0.1);

                // Curves that stay open or are not planar within 0.1 are skipped.
                if (!curve.IsClosed || !curve.IsPlanar(0.1))
                    continue;

                var cpm = AreaMassProperties.Compute(curve, 0.1);
                if (cpm == null || cpm.Area == 0.0) continue;

                totalArea += cpm.Area;
                weighted += cpm.Centroid * cpm.Area;
            }

            // Unset when no curve contributed area, which callers store as LCF.
            if (totalArea == 0.0) return Point3d.Unset;

            return new Point3d(
                weighted.X / totalArea,
                weighted.Y / totalArea,
                weighted.Z / totalArea);
        }


        /// <summary>
        /// OxyPlot curve-of-areas window.
        /// </summary>
        public static void ShowSliceAreasWithOxyPlot(double[] sliceAreas, double xMin, double xMax)
        {
            int count = sliceAreas.Length;
            // Spacing is range/count and points start at xMin, so the last point sits one spacing
            // short of xMax: 10 areas over 0–10000 mm plot at 0 to 9 m.
            double spacing = (xMax - xMin) / count;

            double xStart = xMin / 1000.0;
            double xEnd = xMax / 1000.0;
            double sliceSpacingM = spacing / 1000.0;

            var plotModel = new PlotModel { Title = "Curve of Areas" };
            var areaSeries = new LineSeries { Title = "Section Area", MarkerType = MarkerType.Circle };
            for (int i = 0; i < count; i++)
            {
                double xPosM = xStart + i * sliceSpacingM;
                // Area is converted from mm² to m².
                areaSeries.Points.Add(new DataPoint(xPosM, sliceAreas[i] / 1e6));
            }
            plotModel.Series.Add(areaSeries);

            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "X (m)",
                Minimum = xStart,
                Maximum = xEnd,
                MajorStep = 1.0,
                MinorStep = 0.5,
                StringFormat = "0",
            });
            plotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = "Area (m²)" });

            var plotView = new PlotView { Model = plotModel, Dock = DockStyle.Fill };
            var form = new Form { Text = "Curve of Areas", Width = 800, Height = 500, Icon = global::BrareLin.Properties.Resources.Logo5_icon };
            csFormPlacement.CenterOnActiveScreen(form);
            form.Controls.Add(plotView);
            form.TopMost = true;
            form.BringToFront();
            // Modal: the call blocks until the user closes the window.
            form.ShowDialog(csRhinoUi.RhinoOwner);
        }


        public static void ShowGZCurveWithOxyPlot(List<double> degrees, List<double> gzValues)
        {
            var plotModel = new PlotModel { Title = "GZ Curve -Valvivel Stability p" };

            var gzSeries = new LineSeries { Title = "GZ", MarkerType = MarkerType.Circle };
            // gzValues needs at least as many entries as degrees, since it is indexed by the same
            // counter.
            for (int i = 0; i < degrees.Count; i++)
                gzSeries.Points.Add(new DataPoint(degrees[i], gzValues[i]));

            plotModel.Series.Add(gzSeries);

            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Heel (°)"
            });

            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "GZ (m)"
            });

            var plotView = new PlotView { Model = plotModel, Dock = DockStyle.Fill };
            var form = new Form { Text = "GZ Curve - OxyPlot", Width = 600, Height = 400 };
            csFormPlacement.CenterOnActiveScreen(form);
            form.Controls.Add(plotView);
            form.TopMost = true;
            form.BringToFront();
            form.ShowDialog(csRhinoUi.RhinoOwner);

        }


        /// <summary>
        /// Heels a copy of the brep, bisects the draft at which the Boolean cut displaces the
        /// target volume, then returns the joined submerged solid at the last trial draft, or null
        /// when a cut fails.
        /// </summary>
        public static Brep CreateSubmergedCutVolume(Brep hull_DUZ, double waterlineZ, double angleDeg, double displacement, double density, Point3d CG)
        {
            var objAttr = new ObjectAttributes();
            objAttr.ColorSource = ObjectColorSource.ColorFromObject;
            objAttr.ObjectColor = System.Drawing.Color.Red;
            objAttr.Name = angleDeg.ToString();
            double MZ = 0;
            var doc = RhinoDoc.ActiveDoc;
            Curve[] intersectionCurves = null;
            Point3d[] points;
            Brep[] sections = null;
            double targetVolume = displacement * 1000.0 / density * 1e9;

            // Heel about the X axis through a point 50 model units above waterlineZ.
            Transform rotXform = Transform.Rotation(RhinoMath.ToRadians(angleDeg), Vector3d.XAxis, new Point3d(0, 0, waterlineZ + 50));

            // The rotation is applied to a copy, so the caller's brep is not moved.
            Brep rotated = hull_DUZ.DuplicateBrep().DuplicateBrep();
            rotated.Transform(rotXform);
            var bb = rotated.GetBoundingBox(true);
            var cen = rotated.GetBoundingBox(true).Min.Z;
            var bbMaxZ = rotated.GetBoundingBox(true).Max.Z;
            double tolerance = NhsCalculationSettings.GZVolumeTolerance_mm3; // mm^3
            int maxIter = NhsCalculationSettings.MaxIterations;
            int iter = 0; var diag = bb.Max - bb.Min;
            var cutterLen = diag.Length * 2.0;
            Brep[] submerged = null;
            while (iter < maxIter)
            {
                // DUZ here is the midpoint of the bracket [cen, bbMaxZ], not a bound.
                double DUZ = (cen + bbMaxZ) / 2.0;
                MZ = DUZ;
                Plane planka = new Plane(new Point3d(0, 0, DUZ), -Vector3d.ZAxis);
                Brep bbPlane = GetCutterBrep(planka, cutterLen, cutterLen);
                sections = GetSections(rotated, bbPlane);
                if (sections == null) return null;
                // Shows the heeled hull in the display conduit on each iteration.
                csHullConduitHandler.UpdateConduit(rotated);
                var intersection = Intersection.BrepPlane(rotated, planka, doc.ModelAbsoluteTolerance, out intersectionCurves, out points);
                var volume = sections.
                            Select(b => VolumeMassProperties.Compute(b, true, false, false, false)).
                            Where(v => v != null).
                            Sum(v => v.Volume);

                if (Math.Abs(volume - targetVolume) < tolerance)
                {
                    break;
                }

                // Too much volume lowers the upper bound; too little raises the lower one.
                if (volume > targetVolume)
                {
                    bbMaxZ = DUZ;
                }
                else
                {
                    cen = DUZ;
                }

                iter++;
            }

            // The returned solid comes from a Boolean intersection with a cutter at the last
            // midpoint MZ, separate from the splits used during the search.
            submerged = Brep.CreateBooleanIntersection(rotated, GetCutterBrep(new Plane(new Point3d(0, 0, MZ), -Vector3d.ZAxis), cutterLen, cutterLen), RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            if (submerged == null || sections.Length == 0) return null;

            // Joins the intersection pieces and returns the first joined brep, or null if there
            // are none.
            var finalChosen = Brep.JoinBreps(submerged, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance).FirstOrDefault();
            return finalChosen;

        }




        // ===================== Mesh-based submerged solver (FAST path) =====================

        /// <summary>
        /// Meshes the hull brep (quality settings first, then analysis and render
        /// mesh fallbacks), joins and welds the parts and heals the result.
        /// </summary>
        public static Mesh CreateClosedHullMesh(Brep brep, RhinoDoc doc)
        {
            Mesh[] parts = null;
            try
            {
                // Quality settings come from NhsCalculationSettings; edges shorter than the model
                // tolerance are not generated.
                var mp = new MeshingParameters(0.0)
                {
                    JaggedSeams = false,
                    SimplePlanes = true,
                    RefineGrid = true,
                    GridMinCount = NhsCalculationSettings.MeshGridMinCount,
                    RelativeTolerance = NhsCalculationSettings.MeshRelativeTolerance,
                    MinimumEdgeLength = doc.ModelAbsoluteTolerance,
                };
                parts = Mesh.CreateFromBrep(brep, mp);
            }
            catch
            {
                parts = null;
            }

            // Each meshing tier runs only if the previous one returned nothing or threw.
            if (parts == null || parts.Length == 0)
            {
                csLogger.debug("⚠️ Quality meshing failed, trying DefaultAnalysisMesh...");
                try
                {
                    parts = Mesh.CreateFromBrep(brep, MeshingParameters.DefaultAnalysisMesh);
                }
                catch
                {
                    parts = null;
                }
            }

            if (parts == null || parts.Length == 0)
            {
                csLogger.debug("⚠️ DefaultAnalysisMesh failed, falling back to FastRenderMesh...");
                try
                {
                    // Fallback with the coarser render preset; jagged seams stay off so meshes of
                    // neighbouring faces match along shared edges.
                    var fast = MeshingParameters.FastRenderMesh;
                    fast.JaggedSeams = false;
                    fast.SimplePlanes = true;
                    parts = Mesh.CreateFromBrep(brep, fast);
                }
                catch
                {
                    parts = null;
                }
            }

            if (parts == null || parts.Length == 0)
                return null;

            var mesh = new Mesh();
            foreach (var part in parts)
            {
                // Invalid parts are left out of the combined mesh.
                if (part != null && part.IsValid)
                    mesh.Append(part);
            }

            if (mesh.Faces.Count == 0)
                return null;

            // Combining identical vertices joins the per-face meshes along their shared edges,
            // which is what lets the result become closed.
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Vertices.CullUnused();
            mesh.Faces.CullDegenerateFaces();
            // Welding and UnifyNormals give the faces one consistent orientation, which the
            // signed-volume check in HealHullMeshToClosed relies on.
            mesh.Weld(RhinoMath.ToRadians(10.0));
            mesh.UnifyNormals();
            mesh.Normals.ComputeNormals();
            mesh.Compact();

            HealHullMeshToClosed(mesh, brep, RhinoMath.ZeroTolerance);

            if (!mesh.IsValid || mesh.Faces.Count <= 0)
                return null;

            return mesh;
        }

        /// <summary>
        /// Welds the mesh, unifies normals and flips it if its volume is negative.
        /// </summary>
        public static void HealHullMeshToClosed(Mesh mesh, Brep brep, double modelTol)
        {
            if (mesh == null || !mesh.IsValid)
                return;

            // Each step is guarded on its own so one throwing call does not stop the rest.
            try { mesh.Vertices.CombineIdentical(true, true); } catch { }
            // Weld with π merges coincident vertices across every crease angle.
            try { mesh.Weld(Math.PI); } catch { }

            mesh.UnifyNormals();
            mesh.Normals.ComputeNormals();
            mesh.Compact();

            try
            {
                var vmp = VolumeMassProperties.Compute(mesh);
                // A negative volume means the normals face inward; flipping makes the volume
                // positive, which the clipped-mesh and analytic solvers expect.
                if (vmp != null && vmp.Volume < 0.0)
                {
                    mesh.Flip(true, true, true);
                    mesh.Normals.ComputeNormals();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Older GZ sweep on a fresh closed mesh of the brep, at fixed zero trim, re-floating the
        /// heeled mesh from scratch at each angle with the clipped-mesh draft solver.
        /// </summary>
        public static void CalculateGZCurve(Brep hull1, Point3d CG, double density, double volume, out List<double> anglesDeg, out List<double> gzValues)
        {
            anglesDeg = new List<double>();
            gzValues = new List<double>();

            try
            {
                var doc = RhinoDoc.ActiveDoc;
                var bbox = hull1.GetBoundingBox(true);
                // The heel pivot is at half the hull height, not at a solved waterline.
                double waterlineZ = bbox.Min.Z + (bbox.Max.Z - bbox.Min.Z) * 0.5;

                Mesh baseMesh = CreateClosedHullMesh(hull1, doc);
                if (baseMesh == null || !baseMesh.IsValid || baseMesh.Faces.Count == 0)
                {
                    csLogger.log("❌ GZ için hull mesh oluşturulamadı.");
                    return;
                }

                baseMesh.Normals.ComputeNormals();
                baseMesh.Compact();

                double angleStep = NhsCalculationSettings.GZAngleStep;
                // Angles run from 0° to 90° in GZAngleStep steps.
                for (double angle = 0.0; angle <= 90.0; angle += angleStep)
                {
                    // Each angle rotates a fresh copy of the upright mesh, so rotations do not
                    // accumulate.
                    Mesh rotated = baseMesh.DuplicateMesh();
                    Transform rotXform = Transform.Rotation(RhinoMath.ToRadians(angle), Vector3d.XAxis, new Point3d(0, 0, waterlineZ));
                    rotated.Transform(rotXform);
                    rotated.Normals.ComputeNormals();
                    rotated.Compact();

                    var rotatedBBox = rotated.GetBoundingBox(true);
                    // The volume argument travels on as the displacement in tonnes of the draft
                    // solver.
                    Mesh submerged = CreateSubmergedCutVolumeMesh(rotated, rotatedBBox, density, volume, waterlineZ, angle);
                    if (submerged == null || !submerged.IsValid || submerged.Faces.Count == 0)
                        continue;

                    var vmp = VolumeMassProperties.Compute(submerged);
                    if (vmp == null)
                        continue;

                    Point3d cg = CG;
                    // CG is rotated with the hull so both arms are measured in the heeled frame.
                    cg.Transform(rotXform);
                    Point3d cb = vmp.Centroid;
                    // Righting arm as the athwartships (Y) offset between heeled CG and CB, in
                    // metres; the heel is about X, so Y is the horizontal lever.
                    double gz = cg.Y / 1000.0 - cb.Y / 1000.0;

                    anglesDeg.Add(angle);
                    gzValues.Add(gz);
                }
            }
            finally
            {
                // Hides the preview even when the sweep throws.
                csHullConduitHandler.DisableConduit();
            }
        }

        /// <summary>
        /// Clips every face of <paramref name="sourceMesh"/> against the
        /// waterplane, keeps the submerged side and closes the cut with fans,
        /// hole filling or a planar cap mesh.
        /// </summary>
        public static Mesh CreateSubmergedMeshFromPlaneFast(Mesh sourceMesh, Plane waterplane, BoundingBox bbox, double tol)
        {
            if (sourceMesh == null || !sourceMesh.IsValid || sourceMesh.Faces.Count == 0)
                return null;

            // Keep the side of the plane holding a point far below the hull.
            double ddown = Math.Max(1000.0, bbox.Diagonal.Length * 0.25);
            // Probe point far below the hull, used as for the analytic core to decide which side
            // of the plane is kept.
            var qFar = new Point3d(bbox.Center.X, bbox.Center.Y, bbox.Min.Z - ddown);
            bool keepNegative = waterplane.DistanceTo(qFar) <= 0.0;

            var clipped = new Mesh();
            for (int i = 0; i < sourceMesh.Faces.Count; i++)
            {
                MeshFace face = sourceMesh.Faces[i];
                Point3d a = sourceMesh.Vertices[face.A];
                Point3d b = sourceMesh.Vertices[face.B];
                Point3d c = sourceMesh.Vertices[face.C];

                if (face.IsTriangle)
                {
                    // Each triangle is clipped on its own; shared cut points are duplicated here
                    // and merged later by CombineIdentical.
                    AddClippedTriangle(clipped, a, b, c, waterplane, keepNegative, tol);
                }
                else
                {
                    Point3d d = sourceMesh.Vertices[face.D];
                    AddClippedTriangle(clipped, a, b, c, waterplane, keepNegative, tol);
                    // A quad is split along A–C into two triangles.
                    AddClippedTriangle(clipped, a, c, d, waterplane, keepNegative, tol);
                }
            }

            if (clipped.Faces.Count == 0)
                return null;

            clipped.Vertices.CombineIdentical(true, true);
            clipped.Vertices.CullUnused();
            clipped.Faces.CullDegenerateFaces();
            clipped.Weld(Math.PI);
            clipped.UnifyNormals();
            clipped.Normals.ComputeNormals();
            clipped.Compact();

            // Fan closing is tried first; when the result is still open, hole filling and then a
            // separate planar cap follow.
            Mesh closed = CloseMeshByNakedEdgeFans(clipped.DuplicateMesh());

            if (!closed.IsClosed)
            {
                try { closed.FillHoles(); } catch { }
                closed.Compact();
            }

            if (!closed.IsClosed)
            {
                // The cap is built from the waterplane contours of the whole source mesh, appended
                // and welded to the clipped shell.
                Mesh cap = BuildCapMeshFromWaterline(sourceMesh, waterplane, tol);
                if (cap != null && cap.IsValid && cap.Faces.Count > 0)
                {
                    closed.Append(cap);
                    closed.Vertices.CombineIdentical(true, true);
                    closed.Weld(Math.PI);
                    closed.Compact();
                }
            }

            if (closed.Faces.Count == 0)
                return null;

            closed.UnifyNormals();
            closed.Normals.ComputeNormals();

            var vmp = VolumeMassProperties.Compute(closed);
            // Flipped so the closed mesh reports a positive volume.
            if (vmp != null && vmp.Volume < 0.0)
            {
                closed.Flip(true, true, true);
                closed.Normals.ComputeNormals();
            }

            return closed;
        }

        /// <summary>
        /// Closes each naked-edge loop with a triangle fan around the loop's vertex average.
        /// </summary>
        public static Mesh CloseMeshByNakedEdgeFans(Mesh m)
        {
            if (m == null || !m.IsValid)
                return m;

            if (m.IsClosed)
                return m;

            // Each naked-edge polyline is one hole boundary.
            var nakedLoops = m.GetNakedEdges();
            if (nakedLoops == null || nakedLoops.Length == 0)
                return m;

            var fans = new Mesh();
            foreach (var loop in nakedLoops)
            {
                if (loop == null)
                    continue;

                int n = loop.Count;
                // Closed polylines repeat the first point at the end; dropping it avoids a
                // zero-length fan edge.
                if (n > 1 && loop[0].DistanceTo(loop[n - 1]) <= RhinoMath.ZeroTolerance)
                    n--;

                if (n < 3)
                    continue;

                Point3d center = Point3d.Origin;
                for (int i = 0; i < n; i++)
                    center += loop[i];
                // Fan centre is the vertex average of the loop, which covers convex or nearly
                // convex holes such as a waterplane cut.
                center /= n;

                for (int k = 0; k < n; k++)
                    AddTriangle(fans, center, loop[k], loop[(k + 1) % n]);
            }

            if (fans.Faces.Count == 0)
                return m;

            // Works on a duplicate; the input mesh itself is returned whenever nothing could be
            // added.
            Mesh result = m.DuplicateMesh();
            result.Append(fans);
            result.Vertices.CombineIdentical(true, true);
            result.Vertices.CullUnused();
            result.Faces.CullDegenerateFaces();
            result.Weld(Math.PI);
            result.Normals.ComputeNormals();
            result.Compact();
            return result;
        }

        /// <summary>
        /// Planar cap mesh from the mesh ∩ waterplane contours.
        /// </summary>
        public static Mesh BuildCapMeshFromWaterline(Mesh sourceMesh, Plane waterplane, double tol)
        {
            if (sourceMesh == null || !sourceMesh.IsValid)
                return null;

            var contours = Intersection.MeshPlane(sourceMesh, waterplane);
            if (contours == null || contours.Length == 0)
                return null;

            // Join tolerance of at least 1 model unit.
            double joinTol = Math.Max(tol * 10.0, 1.0);
            var curves = new List<Curve>();
            foreach (var pl in contours)
            {
                if (pl == null || pl.Count < 2)
                    continue;

                var nc = pl.ToNurbsCurve();
                if (nc != null && nc.IsValid)
                    curves.Add(nc);
            }

            if (curves.Count == 0)
                return null;

            var joined = Curve.JoinCurves(curves, joinTol);
            // When nothing joins, each contour is tried on its own.
            if (joined == null || joined.Length == 0)
                joined = curves.ToArray();

            var cap = new Mesh();
            foreach (var crv in joined)
            {
                // Curves shorter than tol are dropped.
                if (crv == null || !crv.IsValid || crv.GetLength() < tol)
                    continue;

                var closed = ForceCloseCurve(crv, joinTol);
                if (closed == null || !closed.IsClosed)
                    continue;

                // Each closed loop becomes a planar brep, meshed with analysis settings and,
                // failing those, render settings.
                var planar = Brep.CreatePlanarBreps(closed, tol * 2.0);
                if (planar == null || planar.Length == 0)
                    continue;

                foreach (var pb in planar)
                {
                    if (pb == null || !pb.IsValid)
                        continue;

                    var meshes = Mesh.CreateFromBrep(pb, MeshingParameters.DefaultAnalysisMesh);
                    if (meshes == null || meshes.Length == 0)
                        meshes = Mesh.CreateFromBrep(pb, MeshingParameters.FastRenderMesh);

                    if (meshes == null || meshes.Length == 0)
                        continue;

                    foreach (var pm in meshes)
                    {
                        if (pm != null && pm.IsValid && pm.Faces.Count > 0)
                            cap.Append(pm);
                    }
                }
            }

            if (cap.Faces.Count == 0)
                return null;

            cap.Vertices.CombineIdentical(true, true);
            cap.Weld(Math.PI);
            cap.UnifyNormals();
            cap.Normals.ComputeNormals();
            cap.Compact();
            return cap;
        }

        public static bool TryIntersectSegmentPlane(Point3d a, Point3d b, Plane plane, out Point3d intersection)
        {
            intersection = Point3d.Unset;

            Vector3d dir = b - a;
            // A near-zero denominator means the segment is parallel to the plane.
            double denom = plane.Normal * dir;
            if (Math.Abs(denom) < 1e-14)
                return false;

            // Parameter along a→b: a at z 0, b at z 10 and a plane at z 4 with normal Z give t =
            // 0.4.
            double t = plane.Normal * (plane.Origin - a) / denom;
            // Hits outside the segment are rejected.
            if (t < 0.0 || t > 1.0)
                return false;

            intersection = a + t * dir;
            return intersection.IsValid;
        }

        public static void AddTriangle(Mesh mesh, Point3d a, Point3d b, Point3d c)
        {
            // Rejects coincident corners first, then collinear ones through a tiny cross product.
            if (a.DistanceTo(b) <= RhinoMath.ZeroTolerance ||
                b.DistanceTo(c) <= RhinoMath.ZeroTolerance ||
                c.DistanceTo(a) <= RhinoMath.ZeroTolerance)
                return;

            Vector3d normal = Vector3d.CrossProduct(b - a, c - a);
            if (normal.IsTiny())
                return;

            // Vertices are added unshared; callers merge them afterwards with CombineIdentical.
            int ia = mesh.Vertices.Add(a);
            int ib = mesh.Vertices.Add(b);
            int ic = mesh.Vertices.Add(c);
            mesh.Faces.AddFace(ia, ib, ic);
        }

        public static void AddClippedTriangle(Mesh target, Point3d p0, Point3d p1, Point3d p2, Plane plane, bool keepNegativeSide, double tol)
        {
            // Clipping returns null when fewer than three points remain, and nothing is added.
            var poly = ClipPolygonByPlaneSide(new List<Point3d> { p0, p1, p2 }, plane, keepNegativeSide, tol);
            if (poly == null || poly.Count < 3)
                return;

            // Fan triangulation of the clipped (convex) polygon.
            for (int k = 1; k < poly.Count - 1; k++)
                AddTriangle(target, poly[0], poly[k], poly[k + 1]);
        }

        /// <summary>
        /// Sutherland–Hodgman clip of a polygon against one side of a plane.
        /// </summary>
        public static List<Point3d> ClipPolygonByPlaneSide(List<Point3d> polygon, Plane plane, bool keepNegativeSide, double tol)
        {
            if (polygon == null || polygon.Count == 0)
                return null;

            var result = new List<Point3d>();
            // Starts with the last vertex as prev so the closing edge is handled on the first
            // pass.
            Point3d prev = polygon[polygon.Count - 1];
            double prevDist = plane.DistanceTo(prev);
            // The inside test includes a tol band on the far side, while the crossing is computed
            // on the exact plane, so a change caused only by the band can find no crossing and add
            // nothing.
            bool prevIn = keepNegativeSide ? prevDist <= tol : prevDist >= -tol;

            foreach (var cur in polygon)
            {
                double curDist = plane.DistanceTo(cur);
                bool curIn = keepNegativeSide ? curDist <= tol : curDist >= -tol;

                if (curIn)
                {
                    if (!prevIn && TryIntersectSegmentPlane(prev, cur, plane, out Point3d entry))
                        result.Add(entry);
                    result.Add(cur);
                }
                else if (prevIn && TryIntersectSegmentPlane(prev, cur, plane, out Point3d exit))
                {
                    result.Add(exit);
                }

                prev = cur;
                prevIn = curIn;
            }

            // Cut points that coincide with kept vertices are merged before the count check.
            RemoveNearDuplicatePoints(result, tol);
            if (result.Count < 3)
                return null;

            return result;
        }

        public static void RemoveNearDuplicatePoints(List<Point3d> pts, double tol)
        {
            if (pts == null || pts.Count < 2)
                return;

            // Backward walk so removals do not shift points still to be visited; each point is
            // compared with its current predecessor.
            for (int i = pts.Count - 1; i > 0; i--)
            {
                if (pts[i].DistanceTo(pts[i - 1]) <= tol)
                    pts.RemoveAt(i);
            }

            // A last point that repeats the first is dropped too.
            if (pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) <= tol)
                pts.RemoveAt(pts.Count - 1);
        }

        /// <summary>
        /// Finds the horizontal waterplane at which the clipped hull mesh displaces
        /// the target volume (regula falsi when bracketed, otherwise bisection) and
        /// returns the best submerged mesh found.
        /// </summary>
        public static Mesh CreateSubmergedCutVolumeMesh(Mesh rotatedHullMesh, BoundingBox rotatedBBox, double density, double displacement, double waterlineZ, double angleDeg)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (rotatedHullMesh == null || !rotatedHullMesh.IsValid || rotatedHullMesh.Faces.Count == 0)
                return null;

            // Displacement t → m³ → mm³: 10 t at 1025 kg/m³ is 9.756e9 mm³.
            double targetVolume = displacement * 1000.0 / density * 1e9;
            double zMin = rotatedBBox.Min.Z;
            double zMax = rotatedBBox.Max.Z;
            // Volume tolerance from settings in m³, converted to mm³.
            double volTol = NhsCalculationSettings.MeshVolumeTolerance_m3 * 1e9;
            int maxIter = NhsCalculationSettings.MaxIterationsMesh;
            // Clip tolerance of at least 0.01 model units.
            double clipTol = Math.Max(doc.ModelAbsoluteTolerance, 0.01);
            double zTol = 1e-3;

            Mesh bestMesh = null;
            double bestErr = double.MaxValue;

            // Signed residual at a draft, NaN when clipping or integration fails; as a side effect
            // it keeps the closest mesh so far across both search branches.
            double EvalResidual(double draft)
            {
                var plane = new Plane(new Point3d(0, 0, draft), Vector3d.ZAxis);
                Mesh sub = CreateSubmergedMeshFromPlaneFast(rotatedHullMesh, plane, rotatedBBox, clipTol);
                if (sub == null || !sub.IsValid || sub.Faces.Count == 0)
                    return double.NaN;

                var vmp = VolumeMassProperties.Compute(sub);
                if (vmp == null)
                    return double.NaN;

                double vol = Math.Abs(vmp.Volume);
                double err = Math.Abs(vol - targetVolume);
                if (err < bestErr)
                {
                    bestErr = err;
                    bestMesh = sub;
                }
                return vol - targetVolume;
            }

            double span = zMax - zMin;
            // Probes just inside the box's vertical extent so the end planes still cut the mesh.
            double edge = Math.Max(clipTol * 10.0, span * 1e-4);
            double lo = zMin + edge;
            double hi = zMax - edge;
            double fLo = EvalResidual(lo);
            double fHi = EvalResidual(hi);
            // Bracketed only when the low plane gives too little volume and the high one too much.
            bool bracketed = !double.IsNaN(fLo) && !double.IsNaN(fHi) && fLo < 0.0 && fHi > 0.0;

            // Either end probe may already be within tolerance.
            if (bracketed && bestErr <= volTol)
                return bestMesh;

            if (bracketed)
            {
                // Illinois regula falsi.
                double lastZ = double.NaN;
                for (int iter = 0; iter < maxIter; iter++)
                {
                    double df = fHi - fLo;
                    // False-position root: lo 0, hi 10, fLo −4 and fHi 6 give z = 4.
                    double z = Math.Abs(df) > 1e-12 ? (lo * fHi - hi * fLo) / df : 0.5 * (lo + hi);
                    if (double.IsNaN(z) || z <= lo || z >= hi)
                        z = 0.5 * (lo + hi);

                    double f = EvalResidual(z);
                    if (double.IsNaN(f))
                    {
                        z = 0.5 * (lo + hi);
                        f = EvalResidual(z);
                        if (double.IsNaN(f))
                            break;
                    }

                    // Stops on volume tolerance or once successive z values differ by at most
                    // zTol.
                    if (Math.Abs(f) <= volTol || (!double.IsNaN(lastZ) && Math.Abs(z - lastZ) <= zTol))
                        break;

                    if (f < 0.0)
                    {
                        lo = z;
                        fLo = f;
                        // Illinois step: halving the residual at the end that did not move keeps
                        // the next false-position estimate from creeping along one side.
                        fHi *= 0.5;
                    }
                    else
                    {
                        hi = z;
                        fHi = f;
                        fLo *= 0.5;
                    }
                    lastZ = z;
                }
            }
            else
            {
                // Without a bracket the full box range is bisected; a NaN residual is treated as
                // too much volume and lowers the upper bound.
                double a = zMin;
                double b = zMax;
                for (int iter = 0; iter < maxIter; iter++)
                {
                    double z = (a + b) / 2.0;
                    double f = EvalResidual(z);
                    if (double.IsNaN(f))
                    {
                        b = z;
                        continue;
                    }

                    if (Math.Abs(f) <= volTol)
                        break;

                    if (f > 0.0)
                        b = z;
                    else
                        a = z;
                }
            }

            // The best mesh over all evaluations, or null if none succeeded.
            return bestMesh;
        }

        public static void PumpUiMessagesThrottled(int intervalMs = 150)
        {
            // Calls within intervalMs of the last pump return at once: at 20 ms per call and the
            // default 150 ms, about every eighth call pumps.
            if (_uiPumpSw.ElapsedMilliseconds < intervalMs)
                return;

            _uiPumpSw.Restart();
            // DoEvents runs queued window messages on this thread, including Esc handlers and
            // repaints, before the caller continues.
            System.Windows.Forms.Application.DoEvents();
        }

        public static void CalculateGZCurveFromMesh(Mesh hullMesh, Point3d CG, double density, double volume, double fromDeg, double toDeg, double stepDeg, double directionSign, out List<double> anglesDeg, out List<double> gzValues)
        {
            // Fixed zero trim with the preview shown.
            CalculateGZCurveFromMesh(hullMesh, CG, density, volume, fromDeg, toDeg, stepDeg, directionSign, GZTrimMode.FixedTrim, 0.0, out anglesDeg, out gzValues, null, null, true);
        }

        /// <summary>
        /// GZ sweep over heel angles on the hull mesh, either at a fixed trim or
        /// with the equilibrium trim solved at every heel angle. Esc cancels.
        /// </summary>
        public static void CalculateGZCurveFromMesh(Mesh hullMesh, Point3d CG, double density, double volume, double fromDeg, double toDeg, double stepDeg, double directionSign, GZTrimMode trimMode, double fixedTrim_m, out List<double> anglesDeg, out List<double> gzValues, Brep previewHullBrep = null, Action<double, double> onPoint = null, bool showPreview = true)
        {
            anglesDeg = new List<double>();
            gzValues = new List<double>();

            // A zero or negative step would never end the heel loop, so 10° is used.
            if (stepDeg <= 0.0)
                stepDeg = 10.0;
            if (directionSign == 0.0)
                directionSign = 1.0;

            if (hullMesh == null || !hullMesh.IsValid || hullMesh.Faces.Count == 0)
                return;

            bool escPressed = false;
            // The handler writes the captured local; the sweep checks it after each DoEvents.
            EventHandler onEsc = (s, e) => escPressed = true;
            RhinoApp.EscapeKeyPressed += onEsc;
            RhinoApp.WriteLine("[GZ] Press Esc to cancel the calculation.");

            try
            {
                var bbox = hullMesh.GetBoundingBox(true);
                // Pivot at mid-height of the box on the centreline; heel and trim both rotate
                // about it.
                double waterlineZ = bbox.Min.Z + (bbox.Max.Z - bbox.Min.Z) * 0.5;
                var pivot = new Point3d(0, 0, waterlineZ);

                // Works on a welded, unified copy; the caller's mesh is left as passed.
                Mesh baseMesh = hullMesh.DuplicateMesh();
                baseMesh.Vertices.CombineIdentical(true, true);
                baseMesh.Weld(Math.PI);
                baseMesh.UnifyNormals();
                baseMesh.Normals.ComputeNormals();
                baseMesh.Compact();

                // One buffer for the whole sweep, so each heel's draft solve warm-starts from the
                // previous heel's waterline.
                var buf = new GZMeshBuffers(baseMesh);

                double fixedTrimRad = 0.0;
                if (trimMode == GZTrimMode.FixedTrim && Math.Abs(fixedTrim_m) > 1e-9)
                {
                    // LWL comes from an upright clipped-mesh float and is in metres, so trim/LWL
                    // is a dimensionless slope.
                    double lwl = ComputeWaterlineLength(baseMesh, density, volume, waterlineZ);
                    if (lwl > 1e-6)
                    {
                        // Trim as an angle: 0.5 m over an LWL of 10 m gives atan2(0.5, 10) ≈
                        // 2.86°.
                        fixedTrimRad = TrimBySternSign * Math.Atan2(fixedTrim_m, lwl);
                        csLogger.debug($"[GZ] Fixed trim {fixedTrim_m:0.###} m over LWL {lwl:0.###} m " +
                                       $"=> {RhinoMath.ToDegrees(fixedTrimRad):0.###}° (by stern positive).");
                    }
                }
                else if (trimMode == GZTrimMode.FreeToTrim)
                {
                    csLogger.debug("[GZ] Free trim to loadcase: equilibrium trim solved at each heel angle.");
                }

                double seedTrim = 0.0;
                // The 1e-9 slack keeps toDeg itself in the sweep despite rounding from repeatedly
                // adding stepDeg.
                for (double heel = fromDeg; heel <= toDeg + 1e-9; heel += stepDeg)
                {
                    // An unthrottled pump once per heel so Esc is seen between points.
                    System.Windows.Forms.Application.DoEvents();
                    if (escPressed)
                    {
                        RhinoApp.WriteLine("[GZ] Calculation cancelled by user (Esc). No GZ curve was produced.");
                        // Cancelling discards every point, so a partial curve is never returned.
                        anglesDeg.Clear();
                        gzValues.Clear();
                        return;
                    }

                    // directionSign chooses the heel side; the recorded heel stays positive.
                    double signedHeel = directionSign * heel;
                    csLogger.debug($"[GZ] Heeling hull to {heel:0.##}° " + "(" + (directionSign < 0.0 ? "port" : "starboard") + ")...");

                    Transform rotHeel = Transform.Rotation(RhinoMath.ToRadians(signedHeel), Vector3d.XAxis, pivot);

                    TrimState state;
                    if (trimMode == GZTrimMode.FreeToTrim)
                    {
                        // Free trim: a secant search on trim angle starting from the previous
                        // heel's trim.
                        state = SolveEquilibriumTrim(buf, CG, rotHeel, pivot, density, volume, waterlineZ, out double trimRad, ref escPressed, seedTrim);
                        if (state.Valid)
                        {
                            csLogger.debug($"[GZ]   Equilibrium trim = {RhinoMath.ToDegrees(trimRad):0.###}° " +
                                           $"(LCB-LCG residual {state.ResidualX / 1000.0:0.####} m).");
                        }
                    }
                    else
                    {
                        state = EvaluateTrimState(buf, CG, rotHeel, fixedTrimRad, pivot, density, volume, waterlineZ);
                    }

                    // Heels that cannot be floated are left out of the curve instead of ending the
                    // sweep.
                    if (!state.Valid)
                        continue;

                    seedTrim = state.TrimAngleRad;

                    if (showPreview)
                    {
                        if (previewHullBrep != null)
                        {
                            Brep moved = previewHullBrep.DuplicateBrep();
                            // ComposedXform is heel then trim, so the preview shows the attitude
                            // the GZ value came from.
                            moved.Transform(state.ComposedXform);
                            csHullConduitHandler.UpdateConduit(moved);
                        }
                        else
                        {
                            Mesh movedMesh = baseMesh.DuplicateMesh();
                            movedMesh.Transform(state.ComposedXform);
                            csHullConduitHandler.UpdateConduit(movedMesh);
                        }
                    }

                    // Multiplying by directionSign makes righting arms positive on either side;
                    // positions are mm and GZ is reported in metres.
                    double gz = directionSign * (state.CGFull.Y / 1000.0 - state.CB.Y / 1000.0);
                    anglesDeg.Add(heel);
                    gzValues.Add(gz);
                    onPoint?.Invoke(heel, gz);

                    csLogger.debug($"[GZ]   Heel {heel:0.##}°  ->  GZ = {gz:0.####} m");
                }
            }
            finally
            {
                // Unsubscribing in finally keeps the Esc handler from outliving the sweep.
                RhinoApp.EscapeKeyPressed -= onEsc;
                if (showPreview)
                    csHullConduitHandler.DisableConduit();
            }
        }

        /// <summary>
        /// Waterline length (m) of the upright float; the hull length when the float fails.
        /// </summary>
        private static double ComputeWaterlineLength(Mesh baseMesh, double density, double volume, double waterlineZ)
        {
            var bbox = baseMesh.GetBoundingBox(true);
            double hullLength = bbox.Max.X - bbox.Min.X;

            // Upright float by regula falsi on the clipped mesh, with the mesh's own box as
            // bracket.
            Mesh submerged = CreateSubmergedCutVolumeMesh(baseMesh, bbox, density, volume, waterlineZ, 0.0);
            if (submerged == null || !submerged.IsValid || submerged.Faces.Count == 0)
                return hullLength / 1000.0;

            var subBox = submerged.GetBoundingBox(true);
            // LWL is the X extent of the submerged mesh; the hull length stands in when that
            // extent is zero.
            double lwl = subBox.Max.X - subBox.Min.X;
            if (lwl <= 1e-6)
                lwl = hullLength;

            return lwl / 1000.0;
        }

        /// <summary>
        /// Floats the hull at the given heel and trim and returns buoyancy centre,
        /// transformed CG and the LCB−LCG residual.
        /// </summary>
        private static TrimState EvaluateTrimState(GZMeshBuffers buf, Point3d baseCG, Transform rotHeel, double trimAngleRad, Point3d pivot, double density, double volume, double waterlineZ)
        {
            // Invalid until the float succeeds; CGFull holds the untransformed CG in the meantime.
            var state = new TrimState { Valid = false, CGFull = baseCG };

            // Right-to-left product: heel about X first, then trim about Y through the same pivot.
            Transform xf = Transform.Rotation(trimAngleRad, Vector3d.YAxis, pivot) * rotHeel;
            // Refills buf.Verts for this attitude; the returned box bounds the draft search.
            BoundingBox bb = buf.ApplyTransform(xf);

            // Same tonnes → mm³ conversion as the other solvers, with volume holding the
            // displacement in tonnes.
            double targetVolume = volume * 1000.0 / density * 1e9;
            double tol = Math.Max(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, 0.01);

            // Warm-starts from the buffer's last draft and stores the new one there.
            if (!SolveDraftForVolumeAnalyticCore(buf, bb, targetVolume, tol, out Point3d cb))
                return state;

            // Waterline height in world Z for the transformed hull.
            double wlZ = buf.LastDraftZ;

            if (DebugCompareSubmergedMethods)
            {
                Mesh moved = buf.BaseMesh.DuplicateMesh();
                moved.Transform(xf);
                Mesh meshSub = CreateSubmergedCutVolumeMesh(moved, bb, density, volume, waterlineZ, 0.0);
                var vmp = meshSub != null ? VolumeMassProperties.Compute(meshSub) : null;
                if (vmp != null)
                {
                    Point3d mc = vmp.Centroid;
                    double dx = cb.X - mc.X;
                    double dy = cb.Y - mc.Y;
                    double dz = cb.Z - mc.Z;
                    RhinoApp.WriteLine($"[GZ][verify] trim {RhinoMath.ToDegrees(trimAngleRad):0.##} deg  " +
                                       $"dCB (analytic-mesh) = ({dx:0.###}, {dy:0.###}, {dz:0.###}) mm  " +
                                       $"=> dGZ ~ {dy / 1000.0:0.######} m");
                }
            }

            Point3d cg = baseCG;
            cg.Transform(xf);

            state.ComposedXform = xf;
            state.CB = cb;
            state.CGFull = cg;
            // Positive when CB lies at larger X than CG.
            state.ResidualX = cb.X - cg.X;
            state.TrimAngleRad = trimAngleRad;
            state.WaterlineZ = wlZ;
            state.VolumeRelError = buf.LastVolumeRelError;
            state.Valid = true;
            return state;
        }

        /// <summary>
        /// Secant search on the trim angle until LCB lies above LCG, limited to ±45°.
        /// Returns the best state found; <c>TrimConverged</c> tells whether the
        /// residual is within tolerance.
        /// </summary>
        private static TrimState SolveEquilibriumTrim(GZMeshBuffers buf, Point3d baseCG, Transform rotHeel, Point3d pivot, double density, double volume, double waterlineZ, out double thetaRad, ref bool escPressed, double seedTrimRad = 0.0)
        {
            thetaRad = 0.0;

            double x0 = seedTrimRad;
            // First sample at the seed, which sweeps set to the previous heel's trim.
            TrimState s0 = EvaluateTrimState(buf, baseCG, rotHeel, x0, pivot, density, volume, waterlineZ);
            // A seed that cannot be floated is retried at zero trim.
            if (!s0.Valid && Math.Abs(seedTrimRad) > 1e-12)
            {
                x0 = 0.0;
                s0 = EvaluateTrimState(buf, baseCG, rotHeel, x0, pivot, density, volume, waterlineZ);
            }

            if (!s0.Valid)
                return s0;

            thetaRad = x0;
            TrimState best = s0;
            double bestAbs = Math.Abs(s0.ResidualX);
            double f0 = s0.ResidualX;
            // Tolerance of at least 0.5 mm whatever the setting says.
            double lcbTol = Math.Max(NhsCalculationSettings.LcbLcgTolerance_mm, 0.5);

            if (bestAbs <= lcbTol)
            {
                best.TrimConverged = true;
                return best;
            }

            // Second sample 2° further, which starts the secant.
            double x1 = x0 + RhinoMath.ToRadians(2.0);
            double maxTrim = RhinoMath.ToRadians(45.0);
            // At least ten secant steps.
            int maxIter = Math.Max(10, NhsCalculationSettings.MaxIterationsMesh);

            for (int iter = 0; iter < maxIter; iter++)
            {
                // Pumps messages so an Esc raised during DoEvents is seen through the ref flag;
                // passed by ref, it refers to the caller's captured variable.
                PumpUiMessagesThrottled();
                if (escPressed)
                    break;

                TrimState s1 = EvaluateTrimState(buf, baseCG, rotHeel, x1, pivot, density, volume, waterlineZ);
                if (!s1.Valid)
                    break;

                double f1 = s1.ResidualX;
                if (Math.Abs(f1) < bestAbs)
                {
                    bestAbs = Math.Abs(f1);
                    best = s1;
                    thetaRad = x1;
                }

                if (Math.Abs(f1) <= lcbTol)
                {
                    thetaRad = x1;
                    s1.TrimConverged = true;
                    return s1;
                }

                double df = f1 - f0;
                if (Math.Abs(df) < 1e-9)
                    break;

                // Secant on residual against trim: x0 0 with f0 100 mm and x1 0.035 rad with f1 40
                // mm give x2 = 0.035 + 40·0.035/60 ≈ 0.058 rad.
                double x2 = x1 - f1 * (x1 - x0) / df;
                if (double.IsNaN(x2) || double.IsInfinity(x2))
                    break;

                // Steps are clamped to ±45°.
                if (x2 > maxTrim) x2 = maxTrim;
                if (x2 < -maxTrim) x2 = -maxTrim;

                x0 = x1;
                f0 = f1;
                x1 = x2;
            }

            // The best state is returned, marked unconverged if its residual still exceeds the
            // tolerance.
            best.TrimConverged = bestAbs <= lcbTol;
            return best;
        }

        public static void ShowGZFromSelectedHull(Point3d CG, double density, double volume, Guid hullId)
        {
            // Default sweep from 0° to 130° in 10° steps to the positive side.
            ShowGZFromSelectedHull(CG, density, volume, hullId, 0.0, 130.0, 10.0, 1.0, out _, out _);
        }

        public static void ShowGZFromSelectedHull(Point3d CG, double density, double volume, Guid hullId, double fromDeg, double toDeg, double stepDeg, double directionSign, out List<double> resultAngles, out List<double> resultGz)
        {
            bool ok = ComputeGZFromSelectedHull(CG, density, volume, hullId, fromDeg, toDeg, stepDeg, directionSign,
                out resultAngles, out resultGz, out List<CriterionResult> criteria, out double initialGMt, out GZReportInputs inputs);

            // No points at all, after a failure or Esc, shows nothing.
            if (resultAngles.Count == 0)
                return;

            // Too few points, or a false result after points were produced, shows only the plain
            // curve with a message.
            if (!ok || resultAngles.Count < 2)
            {
                MessageBox.Show("Not enough GZ points were computed to evaluate stability criteria.");
                ShowGZCurveWithOxyPlot(resultAngles, resultGz);
                return;
            }

            using (var form = new FormGZResults(resultAngles, resultGz, criteria, initialGMt, inputs))
            {
                form.ShowDialog(csRhinoUi.RhinoOwner);
            }
        }

        public static bool ComputeGZFromSelectedHull(Point3d CG, double density, double volume, Guid hullId, double fromDeg, double toDeg, double stepDeg, double directionSign, out List<double> resultAngles, out List<double> resultGz, out List<CriterionResult> criteria, out double initialGMt, out GZReportInputs inputs)
        {
            // Fixed zero trim with the preview shown.
            return ComputeGZFromSelectedHull(CG, density, volume, hullId, fromDeg, toDeg, stepDeg, directionSign, GZTrimMode.FixedTrim, 0.0,
                out resultAngles, out resultGz, out criteria, out initialGMt, out inputs, null, true);
        }

        public static bool ComputeGZFromSelectedHull(Point3d CG, double density, double volume, Guid hullId, double fromDeg, double toDeg, double stepDeg, double directionSign, GZTrimMode trimMode, double fixedTrim_m, out List<double> resultAngles, out List<double> resultGz, out List<CriterionResult> criteria, out double initialGMt, out GZReportInputs inputs, Action<double, double> onPoint = null, bool showPreview = true)
        {
            // Meshes the active document's combined hull, showing message boxes on failure, and
            // keeps a brep copy for the preview.
            Mesh hullMesh = BuildWeldedHullMesh(out Brep previewHullBrep, true);
            return ComputeGZWithMesh(hullMesh, previewHullBrep, CG, density, volume, hullId, fromDeg, toDeg, stepDeg, directionSign, trimMode, fixedTrim_m,
                out resultAngles, out resultGz, out criteria, out initialGMt, out inputs, onPoint, showPreview);
        }

        /// <summary>
        /// Meshes and welds the combined hull of the active document.
        /// </summary>
        public static Mesh BuildWeldedHullMesh(out Brep previewHullBrep, bool showErrors = false)
        {
            previewHullBrep = null;

            var doc = RhinoDoc.ActiveDoc;
            Brep hull = csHullProvider.GetCombinedHull(doc);
            if (hull == null || !hull.IsValid)
            {
                if (showErrors)
                    MessageBox.Show("Hull object not found.");
                return null;
            }

            // Brep copy kept for the conduit preview.
            previewHullBrep = hull.DuplicateBrep();

            Mesh mesh = CreateClosedHullMesh(hull, doc);
            if (mesh == null || !mesh.IsValid || mesh.Faces.Count == 0)
            {
                if (showErrors)
                    MessageBox.Show("Hull mesh could not be created.");
                return null;
            }

            // Extra welding and unifying on top of CreateClosedHullMesh, followed by a second
            // healing pass.
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Weld(Math.PI);
            mesh.UnifyNormals();
            mesh.Normals.ComputeNormals();
            mesh.Compact();

            HealHullMeshToClosed(mesh, hull, doc.ModelAbsoluteTolerance);

            // An open mesh is still returned; only a log line warns.
            if (!mesh.IsClosed)
                csLogger.log("⚠️ GZ: hull mesh is not fully watertight after healing — GZ volumes may be approximate.");

            return mesh;
        }

        public static bool ComputeGZWithMesh(Mesh hullMesh, Brep previewHullBrep, Point3d CG, double density, double volume, Guid hullId, double fromDeg, double toDeg, double stepDeg, double directionSign, GZTrimMode trimMode, double fixedTrim_m, out List<double> resultAngles, out List<double> resultGz, out List<CriterionResult> criteria, out double initialGMt, out GZReportInputs inputs, Action<double, double> onPoint = null, bool showPreview = true)
        {
            resultAngles = new List<double>();
            resultGz = new List<double>();
            criteria = new List<CriterionResult>();
            initialGMt = double.NaN;

            // Report inputs are filled first so they exist even when the method returns false; KG
            // and LCG are the CG coordinates in metres.
            inputs = new GZReportInputs
            {
                Displacement = volume,
                KG = CG.Z / 1000.0,
                LCG = CG.X / 1000.0,
                Density = density,
                HeelFrom = fromDeg,
                HeelTo = toDeg,
                HeelStep = stepDeg,
                DirectionSign = directionSign,
                TrimMode = trimMode,
                FixedTrim = fixedTrim_m,
                TrimSetup = trimMode == GZTrimMode.FreeToTrim
                    ? "Free trim to loadcase"
                    : "Fixed trim " + fixedTrim_m.ToString("0.###", CultureInfo.InvariantCulture) + " m (+ve by stern)",
            };

            if (hullMesh == null || !hullMesh.IsValid || hullMesh.Faces.Count == 0)
                return false;

            CalculateGZCurveFromMesh(hullMesh, CG, density, volume, fromDeg, toDeg, stepDeg, directionSign, trimMode, fixedTrim_m,
                out List<double> angles, out List<double> gz, previewHullBrep, onPoint, showPreview);

            resultAngles = angles;
            resultGz = gz;

            // GMt and the criteria need at least two points.
            if (angles.Count < 2)
                return false;

            double uprightGMt = double.NaN;
            try
            {
                // Runs the full brep upright solve again for GMt and the summary lines; it also
                // replaces the waterline curves in the document. Any exception just leaves GMt
                // NaN.
                string[] lines = CalculateUprightHydrostatics(volume, density, CG.Z / 1000.0, CG.X / 1000.0, hullId, out _, out _, out _, out _, out uprightGMt);
                if (lines != null && lines.Length > 1)
                    inputs.HydrostaticLines = new List<string>(lines);
            }
            catch
            {
            }

            // The GZ slope near zero heel stands in when the upright solve gave no GMt.
            initialGMt = !double.IsNaN(uprightGMt) ? uprightGMt : EstimateInitialGMt(angles, gz);

            double hullLength = double.NaN;
            double hullBeam = double.NaN;
            try
            {
                var bb = hullMesh.GetBoundingBox(true);
                if (bb.IsValid)
                {
                    hullLength = (bb.Max.X - bb.Min.X) / 1000.0;
                    hullBeam = (bb.Max.Y - bb.Min.Y) / 1000.0;
                }
            }
            catch
            {
            }

            var ctx = IsoEvalContext.Capture(hullLength);
            ctx.HullBeam_m = hullBeam;
            // Displaced volume in m³ is displacement in tonnes ×1000 / ρ.
            if (density > 0.0 && volume > 0.0)
                ctx.DispVolume_m3 = volume * 1000.0 / density;

            if (NhsCriteriaSettings.EnableIso12217_1 || NhsCriteriaSettings.EnableIso12217_2)
            {
                try
                {
                    FillIsoSolverExtras(hullMesh, CG, density, volume, directionSign, angles, gz, ctx);
                }
                catch (Exception ex)
                {
                    csLogger.debug("[ISO] Solver extras skipped: " + ex.Message);
                }
            }

            // Criteria always receive the initial GMt, whether from hydrostatics or the slope
            // estimate.
            criteria = StabilityCriteriaEvaluator.Evaluate(angles, gz, initialGMt, volume, ctx);
            return true;
        }

        /// <summary>
        /// Fills the ISO 12217 evaluation context with downflooding heights,
        /// offset-load freeboard and margin-line freeboard from solved floats.
        /// </summary>
        private static void FillIsoSolverExtras(Mesh hullMesh, Point3d CG, double density, double displacementTonnes, double directionSign, List<double> anglesDeg, List<double> gz_m, IsoEvalContext ctx)
        {
            // Points for the configured yacht; a null list becomes empty.
            List<DownfloodingPoint> dfPoints = TorriTra.DataAccessLayer.repoDownfloodingPoint.GetByYachtId(csAppConfig.yachtId) ?? new List<DownfloodingPoint>();
            ctx.DownfloodPointCount = dfPoints.Count;

            var pts = new List<Point3d>(dfPoints.Count);
            var names = new List<string>(dfPoints.Count);
            foreach (var dp in dfPoints)
            {
                // Stored in metres, converted to model millimetres.
                pts.Add(new Point3d(dp.LCG * 1000.0, dp.TCG * 1000.0, dp.VCG * 1000.0));
                names.Add(dp.Name);
            }

            var bb = hullMesh.GetBoundingBox(true);
            double hullLength = ctx.HullLength_m;
            double hullBeam = ctx.HullBeam_m;
            int category = NhsCriteriaSettings.IsoDesignCategory;
            int option = NhsCriteriaSettings.IsoOption;

            // Upright freeboards with equilibrium trim; when that float fails none of the
            // downflooding heights are set.
            if (dfPoints.Count > 0 && TryComputePointFreeboards(hullMesh, CG, density, displacementTonnes, 0.0, directionSign, pts, out double[] uprightFreeboards))
            {
                for (int i = 0; i < uprightFreeboards.Length; i++)
                {
                    // The lowest upright freeboard sets the equilibrium downflooding height.
                    if (double.IsNaN(ctx.EquilibriumDownfloodHeight_m) || uprightFreeboards[i] < ctx.EquilibriumDownfloodHeight_m)
                    {
                        ctx.EquilibriumDownfloodHeight_m = uprightFreeboards[i];
                        ctx.EquilibriumDownfloodPoint = names[i];
                    }
                }

                double freeboardMid = NhsCriteriaSettings.IsoFreeboardMid_m;
                double worstMargin = double.PositiveInfinity;

                for (int i = 0; i < pts.Count; i++)
                {
                    // Distance to the nearer hull end from the mesh box, in metres.
                    double distFromEnd = Math.Max(0.0, Math.Min(pts[i].X - bb.Min.X, bb.Max.X - pts[i].X)) / 1000.0;
                    double distFromSide = double.IsNaN(hullBeam) ? 0.0 : Math.Max(0.0, hullBeam / 2.0 - Math.Abs(pts[i].Y) / 1000.0);

                    double openingArea = 0.0;
                    for (int j = 0; j < dfPoints.Count; j++)
                    {
                        // Openings at or below this point's height (within 1 mm) add up; cm² × 100
                        // gives mm².
                        if (dfPoints[j].OpeningArea_cm2 > 0.0 && pts[j].Z <= pts[i].Z + 1.0)
                            openingArea += dfPoints[j].OpeningArea_cm2 * 100.0;
                    }

                    double distToForwardEnd = Math.Max(0.0, bb.Max.X - pts[i].X) / 1000.0;
                    double f2 = Iso12217Rules.AnnexAF2(openingArea, distToForwardEnd, hullLength);
                    double f3 = Iso12217Rules.AnnexAF3(dfPoints[i].RecessVolume_m3, dfPoints[i].QuickDrainingRecess, hullLength, hullBeam, freeboardMid);
                    double required = Iso12217Rules.AnnexARequiredHeight_m(category, option, hullLength, hullBeam, ctx.DispVolume_m3, distFromEnd, distFromSide, f2, f3);
                    if (double.IsNaN(required))
                        continue;

                    // The smallest actual-minus-required height picks the reported point.
                    double margin = uprightFreeboards[i] - required;
                    if (margin < worstMargin)
                    {
                        worstMargin = margin;
                        ctx.DownfloodHeightActual_m = uprightFreeboards[i];
                        ctx.DownfloodHeightRequired_m = required;
                        ctx.DownfloodHeightPoint = names[i];
                    }
                }
            }

            // Heel under the offset load, taken from the GZ curve; NaN or zero skips the heeled
            // check.
            double offsetHeel = StabilityCriteriaEvaluator.ComputeOffsetLoadHeel(anglesDeg, gz_m, displacementTonnes);
            if (dfPoints.Count > 0 && !double.IsNaN(offsetHeel) && offsetHeel > 0.0 &&
                TryComputePointFreeboards(hullMesh, CG, density, displacementTonnes, offsetHeel, directionSign, pts, out double[] heeledFreeboards))
            {
                int worstIndex = -1;
                double minFreeboard = double.PositiveInfinity;
                for (int i = 0; i < heeledFreeboards.Length; i++)
                {
                    if (heeledFreeboards[i] < minFreeboard)
                    {
                        minFreeboard = heeledFreeboards[i];
                        worstIndex = i;
                    }
                }

                if (worstIndex >= 0)
                {
                    ctx.OffsetFreeboard_m = minFreeboard;
                    ctx.OffsetFreeboardPoint = names[worstIndex];
                }
            }

            try
            {
                List<Point3d> marginPts = csMarginLine.SamplePoints(csAppConfig.yachtId);
                ctx.MarginLineDefined = marginPts.Count > 0;
                if (marginPts.Count > 0)
                {
                    // The margin line is checked at the offset-load heel when one exists,
                    // otherwise upright.
                    double marginHeel = !double.IsNaN(offsetHeel) && offsetHeel > 0.0 ? offsetHeel : 0.0;
                    if (TryComputePointFreeboards(hullMesh, CG, density, displacementTonnes, marginHeel, directionSign, marginPts, out double[] marginFreeboards))
                    {
                        double minMargin = double.PositiveInfinity;
                        foreach (double fb in marginFreeboards)
                        {
                            if (fb < minMargin)
                                minMargin = fb;
                        }

                        if (!double.IsPositiveInfinity(minMargin))
                        {
                            ctx.MarginFreeboard_m = minMargin;
                            ctx.MarginFreeboardHeel_deg = marginHeel;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                csLogger.debug("[ISO] Margin line freeboard skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Floats the hull at the given heel with equilibrium trim and returns the
        /// height (m) of each point above the waterline.
        /// </summary>
        public static bool TryComputePointFreeboards(Mesh hullMesh, Point3d CG, double density, double displacementTonnes, double heelDeg, double directionSign, IList<Point3d> pointsModel, out double[] freeboards_m)
        {
            freeboards_m = null;
            if (hullMesh == null || !hullMesh.IsValid || pointsModel == null || pointsModel.Count == 0)
                return false;

            // Seawater density stands in for a non-positive value.
            if (density <= 0.0)
                density = 1025.0;
            if (directionSign == 0.0)
                directionSign = 1.0;

            try
            {
                var bbox = hullMesh.GetBoundingBox(true);
                double waterlineZ = bbox.Min.Z + (bbox.Max.Z - bbox.Min.Z) * 0.5;
                var pivot = new Point3d(0, 0, waterlineZ);

                Mesh baseMesh = hullMesh.DuplicateMesh();
                baseMesh.Vertices.CombineIdentical(true, true);
                baseMesh.Weld(Math.PI);
                baseMesh.UnifyNormals();
                baseMesh.Normals.ComputeNormals();
                baseMesh.Compact();

                var buf = new GZMeshBuffers(baseMesh);
                bool escPressed = false;
                Transform rotHeel = Transform.Rotation(RhinoMath.ToRadians(directionSign * heelDeg), Vector3d.XAxis, pivot);

                TrimState state = SolveEquilibriumTrim(buf, CG, rotHeel, pivot, density, displacementTonnes, waterlineZ, out _, ref escPressed, 0.0);
                // Requires a converged trim and a volume error within FloatVolumeRelErrorLimit.
                if (!state.Valid || !IsFloatStateUsable(state) || !state.TrimConverged)
                    return false;

                freeboards_m = new double[pointsModel.Count];
                for (int i = 0; i < pointsModel.Count; i++)
                {
                    Point3d p = pointsModel[i];
                    p.Transform(state.ComposedXform);
                    // Positive above the waterline, in metres.
                    freeboards_m[i] = (p.Z - state.WaterlineZ) / 1000.0;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wetted surface per heel angle and, for multihulls, demihull data,
        /// windward-hull volume and the heel at which the windward hull flies.
        /// </summary>
        public static VppGZExtras TryComputeVppExtras(Mesh hullMesh, Point3d CG, double density, double displacementTonnes, double directionSign, IList<double> anglesDeg, GZTrimMode trimMode = GZTrimMode.FreeToTrim, double fixedTrim_m = 0.0)
        {
            if (hullMesh == null || !hullMesh.IsValid || anglesDeg == null || anglesDeg.Count == 0 || displacementTonnes <= 0.0)
                return null;

            if (density <= 0.0)
                density = 1025.0;
            if (directionSign == 0.0)
                directionSign = 1.0;

            try
            {
                var angles = new List<double>(anglesDeg);
                // Zero heel is added when missing, since the upright float sets the multihull data
                // and baseline volume.
                if (angles[0] > 1e-9)
                    angles.Insert(0, 0.0);

                var bbox = hullMesh.GetBoundingBox(true);
                double waterlineZ = bbox.Min.Z + (bbox.Max.Z - bbox.Min.Z) * 0.5;
                var pivot = new Point3d(0, 0, waterlineZ);
                // Tolerance from the document, at least 1e-3; without an active document 1e-3 is
                // used.
                double tol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-3, 1e-3);

                Mesh baseMesh = hullMesh.DuplicateMesh();
                baseMesh.Vertices.CombineIdentical(true, true);
                baseMesh.Weld(Math.PI);
                baseMesh.UnifyNormals();
                baseMesh.Normals.ComputeNormals();
                baseMesh.Compact();

                var buf = new GZMeshBuffers(baseMesh);
                bool escPressed = false;
                var extras = new VppGZExtras();

                double fixedTrimRad = 0.0;
                if (trimMode == GZTrimMode.FixedTrim && Math.Abs(fixedTrim_m) > 1e-9)
                {
                    double lwl = ComputeWaterlineLength(baseMesh, density, displacementTonnes, waterlineZ);
                    if (lwl > 1e-6)
                        fixedTrimRad = TrimBySternSign * Math.Atan2(fixedTrim_m, lwl);
                }

                // Pieces whose centroid Y has this sign count as windward.
                double windwardSign = directionSign > 0.0 ? 1.0 : -1.0;
                double prevAngle = double.NaN;
                double prevWindwardVol = double.NaN;
                double uprightVol = double.NaN;
                double seedTrim = 0.0;

                foreach (double heel in angles)
                {
                    Transform rotHeel = Transform.Rotation(RhinoMath.ToRadians(directionSign * heel), Vector3d.XAxis, pivot);

                    TrimState state;
                    if (trimMode == GZTrimMode.FixedTrim)
                        state = EvaluateTrimState(buf, CG, rotHeel, fixedTrimRad, pivot, density, displacementTonnes, waterlineZ);
                    else
                        state = SolveEquilibriumTrim(buf, CG, rotHeel, pivot, density, displacementTonnes, waterlineZ, out _, ref escPressed, seedTrim);

                    // Unusable floats are skipped; an unconverged trim is kept with a log line.
                    if (!state.Valid || !IsFloatStateUsable(state))
                        continue;

                    if (!state.TrimConverged)
                        csLogger.debug($"[VPP] extras at {heel:0.##}°: trim not fully converged, value kept.");

                    seedTrim = state.TrimAngleRad;

                    Mesh moved = baseMesh.DuplicateMesh();
                    moved.Transform(state.ComposedXform);
                    var movedBox = moved.GetBoundingBox(true);
                    var waterplane = new Plane(new Point3d(0, 0, state.WaterlineZ), Vector3d.ZAxis);

                    Mesh submerged = CreateSubmergedMeshFromPlaneFast(moved, waterplane, movedBox, tol);
                    if (submerged == null || !submerged.IsValid || submerged.Faces.Count == 0)
                        continue;

                    // Shell area only; faces lying in the waterplane cap are excluded.
                    double wetted = SumShellArea(submerged, state.WaterlineZ, Math.Max(tol, 0.1));
                    extras.Angles.Add(heel);
                    extras.WettedSurface_m2.Add(wetted / 1e6);

                    Mesh[] pieces = null;
                    // Disjoint pieces separate the demihulls; if splitting fails the mesh is taken
                    // as one piece.
                    try { pieces = submerged.SplitDisjointPieces(); } catch { }
                    if (pieces == null || pieces.Length == 0)
                        pieces = new[] { submerged };

                    double windwardVol = 0.0;
                    double totalVol = 0.0;
                    var pieceProps = new List<(double Volume, double CentroidY, BoundingBox Box)>();
                    foreach (var piece in pieces)
                    {
                        var vmp = VolumeMassProperties.Compute(piece);
                        if (vmp == null)
                            continue;

                        double pieceVol = Math.Abs(vmp.Volume);
                        totalVol += pieceVol;
                        pieceProps.Add((pieceVol, vmp.Centroid.Y, piece.GetBoundingBox(true)));
                        // A centroid at exactly Y = 0 matches neither sign and never counts as
                        // windward.
                        if (Math.Sign(vmp.Centroid.Y) == (int)windwardSign)
                            windwardVol += pieceVol;
                    }

                    if (heel <= 1e-9)
                    {
                        uprightVol = totalVol;
                        extras.VcgAboveWL_m = (CG.Z - state.WaterlineZ) / 1000.0;

                        if (pieceProps.Count >= 2)
                        {
                            // The two largest pieces by volume; centroids on opposite sides mark a
                            // multihull.
                            pieceProps.Sort((p, q) => q.Volume.CompareTo(p.Volume));
                            var first = pieceProps[0];
                            var second = pieceProps[1];
                            if (Math.Sign(first.CentroidY) != Math.Sign(second.CentroidY))
                            {
                                extras.IsMultihull = true;
                                extras.HullSeparation_m = Math.Abs(first.CentroidY - second.CentroidY) / 1000.0;
                                // Averages over the two demihulls.
                                extras.DemihullBeam_m = 0.5 * ((first.Box.Max.Y - first.Box.Min.Y) + (second.Box.Max.Y - second.Box.Min.Y)) / 1000.0;
                                extras.DemihullVolume_m3 = 0.5 * (first.Volume + second.Volume) / 1e9;
                                extras.DemihullWettedSurface_m2 = wetted / 1e6 / 2.0;
                            }
                        }
                    }

                    if (extras.IsMultihull)
                    {
                        double windwardM3 = windwardVol / 1e9;
                        extras.WindwardVolume_m3.Add(windwardM3);

                        // Flying threshold is 0.2% of the upright volume in m³, at least 0.001:
                        // upright 10 m³ gives 0.02 m³.
                        double flyThreshold = Math.Max(1e-3, double.IsNaN(uprightVol) ? 0.0 : uprightVol / 1e9 * 0.002);
                        if (double.IsNaN(extras.HullFlyingAngleDeg) && !double.IsNaN(prevWindwardVol) &&
                            prevWindwardVol > flyThreshold && windwardM3 <= flyThreshold)
                        {
                            // Linear interpolation of the crossing: 0.5 m³ at 10° and 0 at 15°
                            // with threshold 0.02 give frac 0.96, so 14.8°.
                            double frac = (prevWindwardVol - flyThreshold) / Math.Max(1e-12, prevWindwardVol - windwardM3);
                            extras.HullFlyingAngleDeg = prevAngle + frac * (heel - prevAngle);
                        }

                        prevAngle = heel;
                        prevWindwardVol = windwardM3;
                    }
                }

                // Windward volumes are only reported for multihulls.
                if (!extras.IsMultihull)
                    extras.WindwardVolume_m3.Clear();

                // Null when no heel produced a usable float.
                return extras.Angles.Count >= 1 ? extras : null;
            }
            catch (Exception ex)
            {
                csLogger.debug("[VPP] extras failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Shell area of the submerged mesh, excluding faces lying in the waterplane cap.
        /// </summary>
        private static double SumShellArea(Mesh m, double waterlineZ, double capEps)
        {
            double area = 0.0;
            MeshVertexList verts = m.Vertices;
            foreach (MeshFace face in m.Faces)
            {
                Point3d a = verts[face.A];
                Point3d b = verts[face.B];
                Point3d c = verts[face.C];
                // A face counts as cap when all its corners lie within capEps of the waterline.
                bool abcOnCap = Math.Abs(a.Z - waterlineZ) <= capEps &&
                                Math.Abs(b.Z - waterlineZ) <= capEps &&
                                Math.Abs(c.Z - waterlineZ) <= capEps;

                if (face.IsTriangle)
                {
                    if (!abcOnCap)
                        area += TriArea(a, b, c);
                }
                else
                {
                    Point3d d = verts[face.D];
                    // A quad is excluded only when all four corners lie on the cap.
                    if (!abcOnCap || !(Math.Abs(d.Z - waterlineZ) <= capEps))
                        area += TriArea(a, b, c) + TriArea(a, c, d);
                }
            }
            return area;
        }

        private static double TriArea(Point3d a, Point3d b, Point3d c)
        {
            return 0.5 * Vector3d.CrossProduct(b - a, c - a).Length;
        }

        /// <summary>
        /// GMt estimated from the slope of the GZ curve at its first non-zero heel angle.
        /// </summary>
        private static double EstimateInitialGMt(List<double> anglesDeg, List<double> gz_m)
        {
            int i = 0;
            // Skips leading zero angles.
            while (i < anglesDeg.Count && Math.Abs(anglesDeg[i]) < 1e-6)
                i++;

            if (i >= anglesDeg.Count)
                return double.NaN;

            double a0 = i > 0 ? anglesDeg[i - 1] : 0.0;
            double g0 = i > 0 ? gz_m[i - 1] : 0.0;
            double dTheta = (anglesDeg[i] - a0) * Math.PI / 180.0;
            if (Math.Abs(dTheta) < 1e-9)
                return double.NaN;

            // Slope dGZ/dθ in metres per radian: 0° and 10° with GZ 0 and 0.17 m give 0.17/0.1745
            // ≈ 0.97 m.
            return (gz_m[i] - g0) / dTheta;
        }

        /// <summary>
        /// Overload that discards the run information.
        /// </summary>
        public static List<DownfloodingPointResult> CalculateDownfloodingAngles(Mesh hullMesh, Point3d CG, double density, double volume, IList<Point3d> pointsModel, double maxHeelDeg, double stepDeg)
        {
            return CalculateDownfloodingAngles(hullMesh, CG, density, volume, pointsModel, maxHeelDeg, stepDeg, out _);
        }

        /// <summary>
        /// Heel angle (to starboard and to port) at which each point first goes
        /// below the waterline, with equilibrium trim solved at every heel step.
        /// </summary>
        public static List<DownfloodingPointResult> CalculateDownfloodingAngles(Mesh hullMesh, Point3d CG, double density, double volume, IList<Point3d> pointsModel, double maxHeelDeg, double stepDeg, out DownfloodingRunInfo info)
        {
            // Status Ok and NaN metrics until set; each failure below returns early with its own
            // status.
            info = new DownfloodingRunInfo
            {
                Status = DownfloodingStatus.Ok,
                Message = null,
                HullVolume_m3 = double.NaN,
                RequiredVolume_m3 = double.NaN,
                UprightDraft_m = double.NaN,
                UprightTrimDeg = double.NaN,
                UprightResidual_mm = double.NaN,
                MaxHeelReached = 0.0,
            };

            var results = new List<DownfloodingPointResult>();
            if (pointsModel == null || pointsModel.Count == 0)
            {
                info.Status = DownfloodingStatus.NoPoints;
                info.Message = "There are no downflooding points to compute.";
                return results;
            }

            for (int i = 0; i < pointsModel.Count; i++)
            {
                // Every point gets a result slot first, so the list length matches the point count
                // even on early returns.
                results.Add(new DownfloodingPointResult { PointIndex = i, Immersed = false, AngleDeg = double.NaN, Side = null });
            }

            if (hullMesh == null || !hullMesh.IsValid || hullMesh.Faces.Count == 0)
            {
                info.Status = DownfloodingStatus.NoHull;
                info.Message = "The hull mesh is missing or invalid.";
                return results;
            }

            // Defaults: 5° steps, 90° maximum, 1025 kg/m³.
            if (stepDeg <= 0.0)
                stepDeg = 5.0;
            if (maxHeelDeg <= 0.0)
                maxHeelDeg = 90.0;
            if (density <= 0.0)
                density = 1025.0;

            bool escPressed = false;
            EventHandler onEsc = (s, e) => escPressed = true;
            RhinoApp.EscapeKeyPressed += onEsc;
            RhinoApp.WriteLine("[Downflooding] Press Esc to cancel the calculation.");

            var progress = new csCalcProgress("Downflooding angles");
            try
            {
                var bb = hullMesh.GetBoundingBox(true);
                double waterlineZ = bb.Min.Z + (bb.Max.Z - bb.Min.Z) * 0.5;
                var pivot = new Point3d(0, 0, waterlineZ);

                Mesh baseMesh = hullMesh.DuplicateMesh();
                baseMesh.Vertices.CombineIdentical(true, true);
                baseMesh.Weld(Math.PI);
                baseMesh.UnifyNormals();
                baseMesh.Normals.ComputeNormals();
                baseMesh.Compact();

                var buf = new GZMeshBuffers(baseMesh);

                double requiredVolume = volume * 1000.0 / density * 1e9;
                // Total enclosed hull volume from the analytic core with a plane above the deck;
                // the helper resets the buffer's warm start afterwards.
                double hullVolume = ComputeEnclosedVolume(buf, bb);
                info.RequiredVolume_m3 = requiredVolume / 1e9;
                info.HullVolume_m3 = hullVolume / 1e9;

                RhinoApp.WriteLine($"[Downflooding] Δ = {volume:0.###} t at ρ = {density:0.#} kg/m³ " +
                                   $"→ required volume {info.RequiredVolume_m3:0.###} m³; " +
                                   $"analysed hull encloses ≈ {info.HullVolume_m3:0.###} m³.");
                RhinoApp.WriteLine($"[Downflooding] CG = ({CG.X / 1000.0:0.###}, {CG.Y / 1000.0:0.###}, " +
                                   $"{CG.Z / 1000.0:0.###}) m; hull X {bb.Min.X / 1000.0:0.###} … {bb.Max.X / 1000.0:0.###} m, " +
                                   $"Z {bb.Min.Z / 1000.0:0.###} … {bb.Max.Z / 1000.0:0.###} m.");

                // A load case needing more buoyancy than the whole hull holds cannot float, so
                // nothing more is computed.
                if (hullVolume > 0.0 && requiredVolume > hullVolume)
                {
                    info.Status = DownfloodingStatus.DisplacementExceedsHullVolume;
                    info.Message = $"The load case displacement ({volume:0.###} t) needs " +
                                   $"{info.RequiredVolume_m3:0.###} m³ of buoyancy, but the analysed hull only " +
                                   $"encloses about {info.HullVolume_m3:0.###} m³ in total. The vessel cannot be floated " +
                                   "at this condition, so no downflooding angle can be computed.\n\nCheck the load case displacement, the fluid density " +
                                   $"({density:0.#} kg/m³ — it must be in kg/m³, not t/m³) and that the whole " +
                                   "hull is selected on the Hydrostatics tab.";
                    csLogger.log("[Downflooding] " + info.Message.Replace("\n", " "));
                    return results;
                }

                // Zero rotation: the upright float still solves its equilibrium trim.
                Transform upright = Transform.Rotation(0.0, Vector3d.XAxis, pivot);
                TrimState uprightState = SolveEquilibriumTrim(buf, CG, upright, pivot, density, volume, waterlineZ, out double uprightTrimRad, ref escPressed, 0.0);
                if (!uprightState.Valid || !IsFloatStateUsable(uprightState))
                {
                    info.Status = DownfloodingStatus.UprightFloatFailed;
                    info.Message = "The hull could not be floated upright at the selected load case (the sinkage solve did not match the requested displacement). No downflooding angles were computed.";
                    RhinoApp.WriteLine($"[Downflooding] Upright float failed. Valid={uprightState.Valid}, " +
                                       $"volume error={uprightState.VolumeRelError:0.0e+00}, " +
                                       $"waterline Z={uprightState.WaterlineZ / 1000.0:0.###} m.");
                    csLogger.log("[Downflooding] " + info.Message);
                    return results;
                }

                // Draft measured from the hull's lowest point in the untransformed box.
                info.UprightDraft_m = (uprightState.WaterlineZ - bb.Min.Z) / 1000.0;
                info.UprightTrimDeg = RhinoMath.ToDegrees(uprightState.TrimAngleRad);
                info.UprightResidual_mm = uprightState.ResidualX;

                RhinoApp.WriteLine($"[Downflooding] Upright float: waterline Z = {uprightState.WaterlineZ / 1000.0:0.###} m " +
                                   $"(draft above hull low point {info.UprightDraft_m:0.###} m), " +
                                   $"trim = {info.UprightTrimDeg:0.###}° (+ve by stern), " +
                                   $"LCB−LCG residual = {uprightState.ResidualX:0.#} mm, " +
                                   $"volume error = {uprightState.VolumeRelError:0.0e+00}, " +
                                   $"trim converged = {uprightState.TrimConverged}.");

                // An unconverged upright trim stops the run, since every heel step starts from it.
                if (!uprightState.TrimConverged)
                {
                    info.Status = DownfloodingStatus.UprightTrimNotConverged;
                    info.Message = "The upright equilibrium trim did not converge: LCB is still " +
                                   $"{Math.Abs(uprightState.ResidualX) / 1000.0:0.###} m from the load case LCG " +
                                   $"({CG.X / 1000.0:0.###} m) at a trim of {info.UprightTrimDeg:0.##}°.\n\n" +
                                   "The load case LCG is probably measured from a different datum than the Rhino model origin, or it lies outside the range the hull can balance. No downflooding angles were computed.";
                    csLogger.log("[Downflooding] " + info.Message.Replace("\n", " "));
                    return results;
                }

                var uprightMargins = new double[pointsModel.Count];
                for (int i = 0; i < pointsModel.Count; i++)
                {
                    Point3d p = pointsModel[i];
                    p.Transform(uprightState.ComposedXform);
                    // Freeboard in mm of the point carried with the floated hull.
                    double freeboard = p.Z - uprightState.WaterlineZ;
                    uprightMargins[i] = freeboard;

                    string line = $"[Downflooding] point {i}: model Z = {pointsModel[i].Z / 1000.0:0.###} m, " +
                                  $"floated Z = {p.Z / 1000.0:0.###} m, freeboard above waterline = {freeboard / 1000.0:0.###} m";
                    // The first 20 points print to the command line and the rest go to the debug
                    // log.
                    if (i < 20)
                        RhinoApp.WriteLine(line);
                    else
                        csLogger.debug(line);

                    // Points at or below the waterline upright are recorded at 0° as "Upright"; a
                    // later crossing cannot replace them, since no refined angle is below 0.
                    if (freeboard <= 0.0)
                    {
                        DownfloodingPointResult res = results[i];
                        res.Immersed = true;
                        res.AngleDeg = 0.0;
                        res.Side = "Upright";
                        results[i] = res;
                    }
                }

                var heels = new List<double>();
                // Heels from stepDeg up to maxHeelDeg, always ending at maxHeelDeg: step 25 and
                // maximum 90 give 25, 50, 75, 90.
                for (double a = stepDeg; a < maxHeelDeg - 1e-9; a += stepDeg)
                    heels.Add(a);
                heels.Add(maxHeelDeg);

                // Progress counts the steps of both sides.
                int totalSteps = 2 * heels.Count;
                int doneSteps = 0;
                double[] sideSigns = { 1.0, -1.0 };
                string[] sideNames = { "Stb", "Port" };

                for (int sideIndex = 0; sideIndex < sideSigns.Length; sideIndex++)
                {
                    double sideSign = sideSigns[sideIndex];
                    string sideName = sideNames[sideIndex];
                    // Each side starts from the upright margins and the upright trim.
                    double[] prevMargins = (double[])uprightMargins.Clone();
                    double prevHeel = 0.0;
                    double seedTrim = uprightTrimRad;
                    int failures = 0;

                    foreach (double heel in heels)
                    {
                        PumpUiMessagesThrottled();
                        if (escPressed)
                        {
                            RhinoApp.WriteLine("[Downflooding] Cancelled by user (Esc); returning partial results.");
                            info.Status = DownfloodingStatus.Cancelled;
                            info.Message = "Cancelled — the angles shown are partial.";
                            return results;
                        }

                        // The heel sign picks starboard (+) or port (−).
                        TrimState state = SolveHeelState(buf, CG, sideSign * heel, pivot, density, volume, waterlineZ, ref escPressed, seedTrim);
                        doneSteps++;
                        progress.Phase(0, 100, doneSteps, totalSteps);

                        if (!state.Valid || !IsFloatStateUsable(state) || !state.TrimConverged)
                        {
                            failures++;
                            csLogger.debug($"[Downflooding] {sideName} {heel:0.#}°: float not usable " +
                                           $"(valid={state.Valid}, volErr={state.VolumeRelError:0.0e+00}, " +
                                           $"trimConverged={state.TrimConverged}) — skipped.");
                            // Up to two consecutive failed floats are skipped; the third ends this
                            // side.
                            if (failures < 3)
                                continue;

                            RhinoApp.WriteLine("[Downflooding] " + sideName + ": the hull can no longer be floated beyond " +
                                               $"{prevHeel:0.#}° — that side of the sweep stops there.");
                            break;
                        }

                        // A usable float resets the failure count and seeds the next trim.
                        failures = 0;
                        seedTrim = state.TrimAngleRad;
                        double wlZ = state.WaterlineZ;
                        if (heel > info.MaxHeelReached)
                            info.MaxHeelReached = heel;

                        for (int i = 0; i < pointsModel.Count; i++)
                        {
                            Point3d p = pointsModel[i];
                            p.Transform(state.ComposedXform);
                            double margin = p.Z - wlZ;

                            // A change from positive to non-positive freeboard between the
                            // previous and current heel triggers refinement.
                            if (prevMargins[i] > 0.0 && margin <= 0.0)
                            {
                                double angle = RefineImmersionAngle(buf, CG, pointsModel[i], sideSign, pivot, density, volume, waterlineZ,
                                    prevHeel, prevMargins[i], heel, margin, seedTrim, ref escPressed);
                                DownfloodingPointResult res = results[i];
                                // When a point immerses on both sides, the smaller angle is kept.
                                if (!res.Immersed || angle < res.AngleDeg)
                                {
                                    res.Immersed = true;
                                    res.AngleDeg = angle;
                                    res.Side = sideName;
                                    results[i] = res;
                                }
                            }
                            // The margin is stored even without a crossing, so the next step
                            // compares against this heel.
                            prevMargins[i] = margin;
                        }

                        // prevHeel moves only after a usable float, so refinement brackets the
                        // last good heel and spans any skipped ones.
                        prevHeel = heel;
                    }
                }

                int immersedCount = 0;
                for (int i = 0; i < results.Count; i++)
                {
                    if (results[i].Immersed)
                        immersedCount++;
                }

                RhinoApp.WriteLine($"[Downflooding] Done: {immersedCount} of {results.Count} point(s) immerse within " +
                                   $"{maxHeelDeg:0.#}° (max heel actually floated: {info.MaxHeelReached:0.#}°).");
                return results;
            }
            finally
            {
                RhinoApp.EscapeKeyPressed -= onEsc;
                progress.Dispose();
            }
        }

        private static bool IsFloatStateUsable(TrimState st)
        {
            if (!st.Valid)
                return false;
            if (double.IsNaN(st.WaterlineZ))
                return false;
            // An unknown volume error is accepted.
            if (double.IsNaN(st.VolumeRelError))
                return true;
            return st.VolumeRelError <= FloatVolumeRelErrorLimit;
        }

        /// <summary>
        /// Total enclosed volume of the untransformed hull: analytic volume below
        /// a plane just above the hull top.
        /// </summary>
        private static double ComputeEnclosedVolume(GZMeshBuffers buf, BoundingBox bb)
        {
            try
            {
                // Identity transform: Verts become the untransformed hull.
                buf.ApplyTransform(Transform.Identity);
                // A plane 1% of the diagonal (at least 1 unit) above the top, so the whole hull
                // counts as submerged.
                double lift = Math.Max(bb.Diagonal.Length * 0.01, 1.0);
                var plane = new Plane(new Point3d(0, 0, bb.Max.Z + lift), Vector3d.ZAxis);
                double tol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01, 0.01);
                if (TryGetSubmergedVolumeAnalyticCore(buf, plane, bb, tol, out double enclosed, out _, out _))
                    return enclosed;
                return 0.0;
            }
            catch (Exception ex)
            {
                csLogger.debug("[Downflooding] ComputeEnclosedVolume: " + ex.Message);
                return 0.0;
            }
            finally
            {
                // Clears the warm start and error so the first real float does not start from a
                // plane above the hull.
                buf.LastDraftZ = double.NaN;
                buf.LastVolumeRelError = double.NaN;
            }
        }

        private static TrimState SolveHeelState(GZMeshBuffers buf, Point3d CG, double signedHeelDeg, Point3d pivot, double density, double volume, double waterlineZ, ref bool escPressed, double seedTrimRad)
        {
            // Heel about X through the pivot, then an equilibrium trim search.
            Transform rotHeel = Transform.Rotation(RhinoMath.ToRadians(signedHeelDeg), Vector3d.XAxis, pivot);
            return SolveEquilibriumTrim(buf, CG, rotHeel, pivot, density, volume, waterlineZ, out _, ref escPressed, seedTrimRad);
        }

        /// <summary>
        /// Narrows the immersion angle of a point between two heel angles by
        /// bisection, then interpolates linearly on the freeboard.
        /// </summary>
        private static double RefineImmersionAngle(GZMeshBuffers buf, Point3d CG, Point3d pointModel, double sideSign, Point3d pivot, double density, double volume, double waterlineZ, double loAngle, double loMargin, double hiAngle, double hiMargin, double seedTrimRad, ref bool escPressed)
        {
            double lo = loAngle;
            double hi = hiAngle;
            double loM = loMargin;
            double hiM = hiMargin;

            // At most six halvings, ending early once the bracket is within 0.05°; a 5° bracket
            // runs all six (5/64 ≈ 0.078°).
            for (int iter = 0; iter < 6 && hi - lo > 0.05; iter++)
            {
                if (escPressed)
                    break;

                double mid = 0.5 * (lo + hi);
                TrimState state = SolveHeelState(buf, CG, sideSign * mid, pivot, density, volume, waterlineZ, ref escPressed, seedTrimRad);
                // A failed float stops refinement with the bracket found so far.
                if (!state.Valid || !IsFloatStateUsable(state) || !state.TrimConverged)
                    break;

                Point3d p = pointModel;
                p.Transform(state.ComposedXform);
                double margin = p.Z - state.WaterlineZ;
                // The point is still above water, so the crossing lies beyond mid.
                if (margin > 0.0)
                {
                    lo = mid;
                    loM = margin;
                }
                else
                {
                    hi = mid;
                    hiM = margin;
                }
            }

            double span = loM - hiM;
            // Linear interpolation on freeboard: lo 10° at +30 mm and hi 15° at −20 mm give frac
            // 0.6, so 13°.
            double frac = span > 1e-12 ? loM / span : 0.0;
            return lo + (hi - lo) * frac;
        }

        /// <summary>
        /// Results of TryComputeVppExtras; NaN marks values not computed, and WettedSurface_m2 has
        /// one entry per Angles entry.
        /// </summary>
        public sealed class VppGZExtras
        {
            public bool IsMultihull;
            public List<double> Angles = new List<double>();
            public List<double> WettedSurface_m2 = new List<double>();
            public List<double> WindwardVolume_m3 = new List<double>();
            /// <summary>
            /// Interpolated heel at which the windward demihull volume first drops to the flying
            /// threshold.
            /// </summary>
            public double HullFlyingAngleDeg = double.NaN;
            public double VcgAboveWL_m = double.NaN;
            public double HullSeparation_m = double.NaN;
            public double DemihullBeam_m = double.NaN;
            public double DemihullVolume_m3 = double.NaN;
            public double DemihullWettedSurface_m2 = double.NaN;
        }

        public struct DownfloodingPointResult
        {
            /// <summary>
            /// Index into the caller's point list.
            /// </summary>
            public int PointIndex;
            public bool Immersed;
            /// <summary>
            /// NaN when the point never immerses within the sweep; 0 when it is already immersed
            /// upright.
            /// </summary>
            public double AngleDeg;
            /// <summary>
            /// "Upright", "Stb" or "Port", or null when the point never immerses.
            /// </summary>
            public string Side;
        }

        public struct DownfloodingRunInfo
        {
            public DownfloodingStatus Status;
            public string Message;
            /// <summary>
            /// Volumes in m³.
            /// </summary>
            public double HullVolume_m3;
            public double RequiredVolume_m3;
            public double UprightDraft_m;
            public double UprightTrimDeg;
            /// <summary>
            /// LCB−LCG residual in mm at the upright float.
            /// </summary>
            public double UprightResidual_mm;
            /// <summary>
            /// Largest heel in degrees at which a usable float was obtained on either side.
            /// </summary>
            public double MaxHeelReached;
        }

        /// <summary>
        /// Outcome of CalculateDownfloodingAngles; each value other than Ok comes with a message in
        /// DownfloodingRunInfo.
        /// </summary>
        public enum DownfloodingStatus
        {
            Ok = 0,
            NoPoints = 1,
            NoHull = 2,
            DisplacementExceedsHullVolume = 3,
            UprightFloatFailed = 4,
            UprightTrimNotConverged = 5,
            Cancelled = 6,
        }

        /// <summary>
        /// One floated attitude; Valid and TrimConverged are kept apart because a best-effort state
        /// can be valid yet outside the LCB tolerance.
        /// </summary>
        private struct TrimState
        {
            public bool Valid;
            /// <summary>
            /// Heel then trim; applying it to model points places them in the frame where
            /// WaterlineZ applies.
            /// </summary>
            public Transform ComposedXform;
            public Point3d CB;
            public Point3d CGFull;
            /// <summary>
            /// CB.X − CGFull.X in model units.
            /// </summary>
            public double ResidualX;
            public double TrimAngleRad;
            public double WaterlineZ;
            public double VolumeRelError;
            public bool TrimConverged;
        }
    }
}
