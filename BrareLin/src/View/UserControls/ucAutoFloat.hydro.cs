/*
 * Computes hydrostatic geometry for a hull Brep: it builds a closed hull mesh, places a trimmed
 * waterplane and cuts the hull at that plane to get the submerged volume, its centroid and a
 * display mesh. ComputeSubmergedAt first clips the hull mesh triangle by triangle against the
 * waterplane, then closes the result with centroid fans, hole filling or a planar waterline cap.
 * If that gives no closed, non-zero volume, it falls back to a Brep cut through HydrostaticSolver,
 * which shares the _boolCache field. Waterline curves from a Brep–plane intersection give the
 * forward and aft drafts, read as the waterplane height at the curves' extreme X. Section areas
 * come from slicing the submerged mesh with planes normal to X.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic;
using BrareLin.Logic.Handlers;
using BrareLin.Model.Entities;
using BrareLin.Model.Repositories;
using BrareLin.View.Helper;
using BrareLin.View.Model;
using OxyPlot;
using OxyPlot.WindowsForms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Plane = Rhino.Geometry.Plane;
using Rhino.Runtime;
using Tables = BrareLin.Model.Entities.Tables;
namespace BrareLin.View.UserControls;

public partial class ucAutoFloat : UserControl
{
    /// <summary>
    /// Meshes the Brep with up to three settings: quality parameters from NhsCalculationSettings,
    /// then DefaultAnalysisMesh, then FastRenderMesh. A thrown exception counts the same as an
    /// empty result and moves on to the next setting. The valid parts are merged, cleaned, welded
    /// and healed into one mesh, or null is returned if nothing usable remains.
    /// </summary>
    private Mesh CreateClosedHullMesh(Brep brep, RhinoDoc doc)
    {
        Mesh[] meshParts = null;

        try
        {
            var mp = new MeshingParameters(0);
            mp.JaggedSeams = false;
            mp.SimplePlanes = true;
            mp.RefineGrid = true;
            mp.GridMinCount = NhsCalculationSettings.MeshGridMinCount;
            mp.RelativeTolerance = NhsCalculationSettings.MeshRelativeTolerance;
            // Using the model tolerance as the minimum edge length stops the mesher from making
            // edges shorter than the document can tell apart.
            mp.MinimumEdgeLength = doc.ModelAbsoluteTolerance;
            meshParts = Mesh.CreateFromBrep(brep, mp);
        }
        catch
        {
            meshParts = null;

        }

        if (meshParts == null || meshParts.Length == 0)
        {
            csLogger.debug("⚠️ Quality meshing failed, trying DefaultAnalysisMesh...");

            try
            {
                meshParts = Mesh.CreateFromBrep(brep, MeshingParameters.DefaultAnalysisMesh);
            }
            catch
            {
                meshParts = null;

            }
        }

        if (meshParts == null || meshParts.Length == 0)
        {
            csLogger.debug("⚠️ DefaultAnalysisMesh failed, falling back to FastRenderMesh...");

            try
            {
                var mp2 = MeshingParameters.FastRenderMesh;
                mp2.JaggedSeams = false;
                mp2.SimplePlanes = true;
                meshParts = Mesh.CreateFromBrep(brep, mp2);
            }
            catch
            {
                meshParts = null;

            }
        }

        if (meshParts == null || meshParts.Length == 0)
            return null;

        // The Brep can mesh into one part per face, so the parts are appended into a single mesh
        // before any cleanup.
        var fullMesh = new Mesh();

        foreach (Mesh m in meshParts)
        {
            if (m != null && m.IsValid)
                fullMesh.Append(m);
        }

        if (fullMesh.Faces.Count == 0)
            return null;

        // The order matters: merging coincident vertices first joins the face parts so that
        // culling, degenerate-face removal, the 10° weld and normal unification act on a connected
        // mesh.
        fullMesh.Vertices.CombineIdentical(true, true);
        fullMesh.Vertices.CullUnused();
        fullMesh.Faces.CullDegenerateFaces();
        fullMesh.Weld(RhinoMath.ToRadians(10));
        fullMesh.UnifyNormals();
        fullMesh.Normals.ComputeNormals();
        fullMesh.Compact();

        // بسته کردن mesh نقصان‌دار تا برای submerged boolean قابل استفاده باشد
        HydrostaticSolver.HealHullMeshToClosed(fullMesh, brep, doc.ModelAbsoluteTolerance);

        if (!fullMesh.IsValid || fullMesh.Faces.Count <= 0)
            return null;

        return fullMesh;
    }


    /// <summary>
    /// Builds a waterplane by moving WorldXY to height zMid at X = 0 and then rotating it about a
    /// line parallel to the Y axis through rotPt. trimAngle is in radians, as Plane.Rotate expects,
    /// and a zero angle leaves a horizontal plane at zMid.
    /// </summary>
    private Plane CreateWaterplane(double zMid, double trimAngle, Point3d rotPt)
    {
        Plane wp = Plane.WorldXY;

        wp.Origin = new Point3d(
            0,   // اینجا لانگی صفر است
            0.0,
            zMid
        );

        wp.Rotate(
            trimAngle,
            Vector3d.YAxis,
            rotPt
        );

        return wp;
    }

    /// <summary>
    /// Solves the plane equation n·(p − o) = 0 for Z at the given X and Y = 0. For example, with n
    /// = (0.1, 0, 0.995), o = (0, 0, 2) and x = 10, it gives z = 2 − 1/0.995 ≈ 0.995.
    /// </summary>
    private static double WaterlineZAtX(Plane waterplane, double x)
    {
        var n = waterplane.Normal;
        var o = waterplane.Origin;

        // A near-zero normal Z means the plane is almost vertical and has no single height at an
        // X, so the origin height is returned instead of dividing by zero.
        if (Math.Abs(n.Z) < RhinoMath.ZeroTolerance)
            return o.Z;

        return o.Z - (n.X * (x - o.X) + n.Y * (0 - o.Y)) / n.Z;
    }

    /// <summary>
    /// Reports the waterplane height at the forward (largest X) and aft (smallest X) ends of the
    /// waterline curves' combined bounding box. Both outputs stay 0 when the plane is invalid or no
    /// valid curve exists.
    /// </summary>
    private static void ComputeDraftFpAp(
        Plane waterplane,
        IEnumerable<Curve> waterlineCurves,
        out double draftFp,
        out double draftAp)
    {
        draftFp = 0;
        draftAp = 0;

        if (!waterplane.IsValid || waterlineCurves == null)
            return;

        BoundingBox bb = BoundingBox.Empty;

        foreach (var c in waterlineCurves)
        {
            if (c == null || !c.IsValid)
                continue;

            // Uses the tight bounding box, so the X extent follows the curve shape and not its
            // control points.
            bb.Union(c.GetBoundingBox(true));
        }

        if (!bb.IsValid)
            return;

        draftFp = WaterlineZAtX(waterplane, bb.Max.X);
        draftAp = WaterlineZAtX(waterplane, bb.Min.X);
    }




    /// <summary>
    /// Returns the largest transverse section area of the submerged mesh, sampled at interior
    /// stations only. For example, with xMin = 0, xMax = 100 and stations = 4, the cuts fall at x =
    /// 25, 50 and 75; the ends are skipped. Returns 0 for an invalid mesh, fewer than 2 stations or
    /// an empty X range.
    /// </summary>
    private static double ComputeMaxSectionArea(Mesh submerged, double xMin, double xMax, int stations, double joinTol)
    {
        if (submerged == null || !submerged.IsValid || stations < 2 || xMax <= xMin)
            return 0.0;

        double maxArea = 0.0;
        for (int i = 1; i < stations; i++)
        {
            double x = xMin + (xMax - xMin) * i / stations;
            var plane = new Plane(new Point3d(x, 0, 0), Vector3d.XAxis);

            Polyline[] mps = Rhino.Geometry.Intersect.Intersection.MeshPlane(submerged, plane);
            if (mps == null || mps.Length == 0) continue;

            var pieces = new List<Curve>();
            foreach (var mp in mps)
            {
                if (mp == null || mp.Count < 2) continue;
                var c = mp.ToNurbsCurve();
                if (c == null || !c.IsValid) continue;
                pieces.Add(c);
            }
            if (pieces.Count == 0) continue;

            var joined = Curve.JoinCurves(pieces, joinTol);
            if (joined == null)
                joined = pieces.ToArray();

            // All closed loops at one station are summed, so separate submerged pieces, such as
            // twin hulls, add their areas together. Loops that cannot be closed within joinTol add
            // nothing.
            double area = 0.0;
            foreach (var j in joined)
            {
                if (j == null) continue;
                if (!j.IsClosed)
                    j.MakeClosed(joinTol);
                if (!j.IsClosed)
                    continue;

                AreaMassProperties amp = AreaMassProperties.Compute(j);
                if (amp != null)
                    area += Math.Abs(amp.Area);
            }

            if (area > maxArea) maxArea = area;
        }

        return maxArea;
    }

    /// <summary>
    /// Cuts the hull with a Boolean intersection against a copy of the fixed cutter mesh, moved
    /// from WorldXY onto the waterplane. Which side counts as submerged therefore depends on how
    /// the cutter is placed relative to WorldXY. Returns null on an exception, an empty result or a
    /// result with no faces.
    /// </summary>
    private Mesh CreateSubmergedMeshFromPlane(
Mesh originalMesh,
Mesh baseCutterMesh,
Plane waterplane,
RhinoDoc doc)
    {
        if (originalMesh == null || !originalMesh.IsValid)
            return null;

        if (baseCutterMesh == null || !baseCutterMesh.IsValid)
            return null;

        // پایه Cutter ثابت است؛ هر بار فقط کپی می‌گیریم و transform می‌کنیم
        Mesh cutter = baseCutterMesh.DuplicateMesh();
        if (cutter == null || !cutter.IsValid)
            return null;

        // PlaneToPlane maps the cutter's WorldXY frame onto the trimmed waterplane, so the cutter
        // tilts and lifts together with the trim and draft.
        Transform xform = Transform.PlaneToPlane(Plane.WorldXY, waterplane);
        cutter.Transform(xform);

        Mesh[] interResult = null;

        try
        {
            interResult = Mesh.CreateBooleanIntersection(
                new[] { originalMesh },
                new[] { cutter }
            );
        }
        catch (Exception ex)
        {
            csLogger.debug("Mesh boolean intersection exception: " + ex.Message);
            return null;
        }

        if (interResult == null || interResult.Length == 0)
            return null;

        // fast path: فقط یک mesh
        if (interResult.Length == 1)
        {
            Mesh only = interResult[0];
            if (only == null || !only.IsValid || only.Faces.Count == 0)
                return null;

            only.Vertices.CombineIdentical(true, true);
            only.Compact();
            return only;
        }

        // append only اگر بیشتر از یک piece
        Mesh outMesh = new Mesh();
        foreach (var m in interResult)
        {
            if (m != null && m.IsValid)
                outMesh.Append(m);
        }

        if (!outMesh.IsValid || outMesh.Faces.Count == 0)
            return null;

        outMesh.Vertices.CombineIdentical(true, true);
        outMesh.Compact();

        return outMesh;
    }


    /// <summary>
    /// Clips one triangle to the kept side of the plane and fan-triangulates whatever remains. A
    /// triangle crossing the plane with one vertex outside becomes a quad and adds two triangles,
    /// while one with two vertices outside stays a triangle.
    /// </summary>
    private void AddClippedTriangle(
Mesh target,
Point3d p0,
Point3d p1,
Point3d p2,
Plane plane,
bool keepNegativeSide,
double tol)
    {
        var poly = new List<Point3d> { p0, p1, p2 };
        var clipped = ClipPolygonByPlaneSide(poly, plane, keepNegativeSide, tol);

        if (clipped == null || clipped.Count < 3)
            return;

        // polygon 3 نقطه
        if (clipped.Count == 3)
        {
            AddTriangle(target, clipped[0], clipped[1], clipped[2]);
            return;
        }

        // polygon 4 نقطه
        if (clipped.Count == 4)
        {
            AddTriangle(target, clipped[0], clipped[1], clipped[2]);
            AddTriangle(target, clipped[0], clipped[2], clipped[3]);
            return;
        }

        // polygon بیشتر از 4 نقطه
        for (int i = 1; i < clipped.Count - 1; i++)
        {
            AddTriangle(target, clipped[0], clipped[i], clipped[i + 1]);
        }
    }


    /// <summary>
    /// Keeps the part of a polygon on one side of the plane, walking each edge from the previous
    /// vertex to the current one. Points within tol of the plane count as inside, so vertices lying
    /// on the waterline are kept without adding extra intersection points.
    /// </summary>
    private List<Point3d> ClipPolygonByPlaneSide(
        List<Point3d> polygon,
        Plane plane,
        bool keepNegativeSide,
        double tol)
    {
        if (polygon == null || polygon.Count == 0)
            return null;

        var result = new List<Point3d>();

        // Starting from the last vertex makes the first edge the closing edge, so the wrap-around
        // segment is clipped as well.
        Point3d prev = polygon[polygon.Count - 1];
        double prevDist = plane.DistanceTo(prev);
        bool prevInside = keepNegativeSide ? (prevDist <= tol) : (prevDist >= -tol);

        foreach (Point3d cur in polygon)
        {
            double curDist = plane.DistanceTo(cur);
            bool curInside = keepNegativeSide ? (curDist <= tol) : (curDist >= -tol);

            // اگر حرکت از خارج به داخل یا داخل به خارج باشد، نقطه‌ی برخورد را اضافه می‌کنیم
            if (curInside)
            {
                if (!prevInside)
                {
                    if (TryIntersectSegmentPlane(prev, cur, plane, out Point3d ip))
                        result.Add(ip);
                }

                result.Add(cur);
            }
            else
            {
                if (prevInside)
                {
                    if (TryIntersectSegmentPlane(prev, cur, plane, out Point3d ip))
                        result.Add(ip);
                }
            }

            prev = cur;
            prevDist = curDist;
            prevInside = curInside;
        }

        // حذف نقاط تقریباً تکراری پشت سر هم
        RemoveNearDuplicatePoints(result, tol);

        // After removing duplicates, fewer than three points means the kept part is a sliver or a
        // single edge and adds no face.
        if (result.Count < 3)
            return null;

        return result;
    }

    /// <summary>
    /// Fast submerged-mesh path: clips every face of the hull mesh to the waterplane, then tries to
    /// close the open top. It uses centroid fans over the naked edges first, then FillHoles, then a
    /// planar cap built from the waterline. The last step flips the mesh if its computed volume is
    /// negative, so the volume comes out positive.
    /// </summary>
    private Mesh CreateSubmergedMeshFromPlaneFast(
        Mesh sourceMesh,
        Plane waterplane,
        BoundingBox bbox,
        double tol)
    {
        if (sourceMesh == null || !sourceMesh.IsValid || sourceMesh.Faces.Count == 0)
            return null;

        // The test point lies well below the hull; it is at least 1000 units, or a quarter of the
        // box diagonal, under the bottom of the box. Whichever side of the plane it falls on is
        // taken as the underwater side, whatever way the plane normal points after trimming.
        double margin = Math.Max(1000, bbox.Diagonal.Length * 0.25);
        Point3d below = new Point3d(bbox.Center.X, bbox.Center.Y, bbox.Min.Z - margin);
        bool keepNegativeSide = waterplane.DistanceTo(below) <= 0;

        Mesh clipped = new Mesh();

        for (int i = 0; i < sourceMesh.Faces.Count; i++)
        {
            MeshFace f = sourceMesh.Faces[i];

            Point3f pa = sourceMesh.Vertices[f.A];
            Point3f pb = sourceMesh.Vertices[f.B];
            Point3f pc = sourceMesh.Vertices[f.C];

            Point3d a = new Point3d(pa.X, pa.Y, pa.Z);
            Point3d b = new Point3d(pb.X, pb.Y, pb.Z);
            Point3d c = new Point3d(pc.X, pc.Y, pc.Z);

            if (f.IsTriangle)
            {
                AddClippedTriangle(clipped, a, b, c, waterplane, keepNegativeSide, tol);
            }
            else
            {
                Point3f pd = sourceMesh.Vertices[f.D];
                Point3d d = new Point3d(pd.X, pd.Y, pd.Z);

                AddClippedTriangle(clipped, a, b, c, waterplane, keepNegativeSide, tol);
                AddClippedTriangle(clipped, a, c, d, waterplane, keepNegativeSide, tol);
            }
        }

        if (clipped.Faces.Count == 0)
            return null;

        clipped.Vertices.CombineIdentical(true, true);
        clipped.Vertices.CullUnused();
        clipped.Faces.CullDegenerateFaces();
        // A weld angle of π welds at every edge, so each vertex gets one shared normal.
        clipped.Weld(Math.PI);
        clipped.UnifyNormals();
        clipped.Normals.ComputeNormals();
        clipped.Compact();

        Mesh closedMesh = clipped.DuplicateMesh();
        closedMesh = CloseMeshByNakedEdgeFans(closedMesh);

        if (!closedMesh.IsClosed)
        {
            // A FillHoles exception is ignored, so the mesh falls through to the waterline-cap
            // step.
            try { closedMesh.FillHoles(); } catch { }
            closedMesh.Compact();
        }

        if (!closedMesh.IsClosed)
        {
            Mesh cap = BuildCapMeshFromWaterline(sourceMesh, waterplane, tol);
            if (cap != null && cap.IsValid && cap.Faces.Count > 0)
            {
                closedMesh.Append(cap);
                closedMesh.Vertices.CombineIdentical(true, true);
                closedMesh.Weld(Math.PI);
                closedMesh.Compact();
            }
        }

        if (closedMesh.Faces.Count == 0)
            return null;

        closedMesh.UnifyNormals();
        closedMesh.Normals.ComputeNormals();

        var vmpCheck = VolumeMassProperties.Compute(closedMesh);
        if (vmpCheck != null && vmpCheck.Volume < 0)
        {
            closedMesh.Flip(true, true, true);
            closedMesh.Normals.ComputeNormals();
        }

        return closedMesh;
    }

    /// <summary>
    /// Delegates the Brep cut to HydrostaticSolver, passing the shared _boolCache so repeated calls
    /// for the same plane can reuse its results.
    /// </summary>
    private Rhino.Geometry.Brep[] ComputeSubmergedBrep(
    Rhino.Geometry.Brep hull,
    Rhino.Geometry.Plane waterplane,
    Rhino.Geometry.BoundingBox bbox,
    double tol)
    {
        return HydrostaticSolver.GetSubmergedBrep(hull, waterplane, bbox, tol, _boolCache);
    }

    private bool TrySubmergedVolume(
        Rhino.Geometry.Brep hull,
        Rhino.Geometry.Mesh hullMesh,
        Rhino.Geometry.Plane waterplane,
        Rhino.Geometry.BoundingBox bbox,
        double tol,
        out double vol,
        out Rhino.Geometry.Point3d centroid,
        out Rhino.Geometry.Brep[] submerged)
    {
        return HydrostaticSolver.TryGetSubmergedVolume(hull, waterplane, bbox, tol, out vol, out centroid, out submerged, _boolCache);
    }

    /// <summary>
    /// Computes the volume and centroid only from the Brep cut. Each valid piece is then meshed
    /// with FastRenderMesh for display. It returns true when the total absolute volume is above
    /// zero tolerance, even if no display mesh could be built.
    /// </summary>
    private bool TrySubmergedVolumeFull(
        Rhino.Geometry.Brep hull,
        Rhino.Geometry.Mesh hullMesh,
        Rhino.Geometry.Plane waterplane,
        Rhino.Geometry.BoundingBox bbox,
        double tol,
        out double vol,
        out Rhino.Geometry.Point3d centroid,
        out Rhino.Geometry.Mesh displayMesh)
    {
        displayMesh = null;
        vol = 0.0;
        centroid = Rhino.Geometry.Point3d.Unset;

        var submergedBreps = ComputeSubmergedBrep(hull, waterplane, bbox, tol);
        if (submergedBreps == null)
            return false;

        var validBreps = submergedBreps
            .Where(b => b != null && b.IsValid)
            .ToList();

        if (validBreps.Count == 0)
            return false;

        var vmp = Rhino.Geometry.VolumeMassProperties.Compute(
            (IEnumerable<Rhino.Geometry.GeometryBase>)validBreps,
            true, true, false, false);

        if (vmp == null || Math.Abs(vmp.Volume) <= RhinoMath.ZeroTolerance)
            return false;

        vol = Math.Abs(vmp.Volume);
        centroid = vmp.Centroid;

        var dispMesh = new Rhino.Geometry.Mesh();
        foreach (var brep in validBreps)
        {
            var meshes = Rhino.Geometry.Mesh.CreateFromBrep(
                brep,
                Rhino.Geometry.MeshingParameters.FastRenderMesh);

            if (meshes != null)
            {
                foreach (var m in meshes)
                {
                    if (m != null && m.IsValid)
                        dispMesh.Append(m);
                }
            }
        }

        displayMesh = dispMesh.Faces.Count > 0 ? dispMesh : null;

        return true;
    }

    /// <summary>
    /// Returns volume properties of the submerged part, and its mesh through the out parameter. The
    /// fast mesh is used only when it is closed and has non-zero volume; otherwise the Brep cut is
    /// used, with a DefaultAnalysisMesh display mesh. Returns null when neither path gives a
    /// volume.
    /// </summary>
    private Rhino.Geometry.VolumeMassProperties ComputeSubmergedAt(
    Rhino.Geometry.Brep hull,
    Rhino.Geometry.Mesh hullMesh,
    Rhino.Geometry.Plane waterplane,
    Rhino.Geometry.BoundingBox bbox,
    double tol,
    out Rhino.Geometry.Mesh submergedMesh)
    {
        submergedMesh = null;

        // 1) FAST
        Rhino.Geometry.Mesh fast = CreateSubmergedMeshFromPlaneFast(
            hullMesh,
            waterplane,
            bbox,
            tol);

        if (fast != null && fast.IsValid && fast.Faces.Count > 0 && fast.IsClosed)
        {
            var vmpFast = Rhino.Geometry.VolumeMassProperties.Compute(fast);
            if (vmpFast != null && Math.Abs(vmpFast.Volume) > RhinoMath.ZeroTolerance)
            {
                submergedMesh = fast;
                return vmpFast;
            }
        }

        // 2) Brep fallback
        var submergedBreps = ComputeSubmergedBrep(hull, waterplane, bbox, tol);
        if (submergedBreps != null)
        {
            var validBreps = submergedBreps
                .Where(b => b != null && b.IsValid)
                .ToList();

            if (validBreps.Count > 0)
            {
                var vmp = Rhino.Geometry.VolumeMassProperties.Compute(
                    (IEnumerable<Rhino.Geometry.GeometryBase>)validBreps,
                    true,
                    true,
                    false,
                    false);

                if (vmp != null && Math.Abs(vmp.Volume) > RhinoMath.ZeroTolerance)
                {
                    Rhino.Geometry.Mesh display = new Rhino.Geometry.Mesh();
                    foreach (var brep in validBreps)
                    {
                        var meshes = Rhino.Geometry.Mesh.CreateFromBrep(
                            brep,
                            Rhino.Geometry.MeshingParameters.DefaultAnalysisMesh);

                        if (meshes != null)
                        {
                            foreach (var m in meshes)
                            {
                                if (m != null && m.IsValid)
                                    display.Append(m);
                            }
                        }
                    }

                    submergedMesh = display.Faces.Count > 0 ? display : null;
                    return vmp;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Closes each naked-edge loop with a fan of triangles from the loop's vertex centroid. A fan
    /// only gives a proper cap when the loop is roughly star-shaped around that centroid. The input
    /// mesh is returned unchanged if it is already closed or no cap face could be made.
    /// </summary>
    private Mesh CloseMeshByNakedEdgeFans(Mesh m)
    {
        if (m == null || !m.IsValid)
            return m;

        if (m.IsClosed)
            return m;

        var nakedEdges = m.GetNakedEdges();
        if (nakedEdges == null || nakedEdges.Length == 0)
            return m;

        Mesh capMesh = new Mesh();

        foreach (Polyline edgeLoop in nakedEdges)
        {
            if (edgeLoop == null)
                continue;

            int n = edgeLoop.Count;
            // Naked-edge polylines repeat their first point at the end. Dropping that point keeps
            // the fan from adding a zero-area triangle and stops the duplicate from pulling the
            // centroid toward it.
            if (n > 1 && edgeLoop[0].DistanceTo(edgeLoop[n - 1]) <= RhinoMath.ZeroTolerance)
                n--;

            if (n < 3)
                continue;

            Point3d center = Point3d.Origin;
            for (int i = 0; i < n; i++)
                center += edgeLoop[i];

            center /= n;

            for (int i = 0; i < n; i++)
            {
                Point3d p0 = edgeLoop[i];
                Point3d p1 = edgeLoop[(i + 1) % n];
                AddTriangle(capMesh, center, p0, p1);
            }
        }

        if (capMesh.Faces.Count == 0)
            return m;

        Mesh result = m.DuplicateMesh();
        result.Append(capMesh);
        result.Vertices.CombineIdentical(true, true);
        result.Vertices.CullUnused();
        result.Faces.CullDegenerateFaces();
        result.Weld(Math.PI);
        result.Normals.ComputeNormals();
        result.Compact();

        return result;
    }

    /// <summary>
    /// Builds a cap for the waterline opening: it intersects the full hull mesh with the
    /// waterplane, joins the pieces into closed loops, makes planar Breps from them and meshes
    /// those Breps.
    /// </summary>
    private Mesh BuildCapMeshFromWaterline(Mesh sourceMesh, Plane waterplane, double tol)
    {
        if (sourceMesh == null || !sourceMesh.IsValid)
            return null;

        Polyline[] waterlinePolylines = Rhino.Geometry.Intersect.Intersection.MeshPlane(sourceMesh, waterplane);
        if (waterlinePolylines == null || waterlinePolylines.Length == 0)
            return null;

        // The join tolerance is at least 1.0 model unit. For example, tol = 0.01 gives 1.0 and tol
        // = 0.5 gives 5.0, which bridges small gaps left by mesh–plane intersection.
        double joinTol = Math.Max(tol * 10, 1.0);

        List<Curve> pieces = new List<Curve>();
        foreach (Polyline pl in waterlinePolylines)
        {
            if (pl == null || pl.Count < 2)
                continue;

            Curve c = pl.ToNurbsCurve();
            if (c != null && c.IsValid)
                pieces.Add(c);
        }

        if (pieces.Count == 0)
            return null;

        Curve[] joined = Curve.JoinCurves(pieces, joinTol);
        if (joined == null || joined.Length == 0)
            joined = pieces.ToArray();

        Mesh capMesh = new Mesh();

        foreach (Curve wl in joined)
        {
            if (wl == null || !wl.IsValid)
                continue;

            if (wl.GetLength() < tol)
                continue;

            Curve closedWl = ForceCloseWaterlineCurve(wl, joinTol);
            if (closedWl == null || !closedWl.IsClosed)
                continue;

            // The planar tolerance is twice tol, so slightly non-planar loops from the mesh cut
            // are still accepted.
            Brep[] capBreps = Brep.CreatePlanarBreps(closedWl, tol * 2.0);
            if (capBreps == null || capBreps.Length == 0)
                continue;

            foreach (Brep b in capBreps)
            {
                if (b == null || !b.IsValid)
                    continue;

                Mesh[] meshes = Mesh.CreateFromBrep(b, MeshingParameters.DefaultAnalysisMesh);
                if (meshes == null || meshes.Length == 0)
                    meshes = Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh);

                if (meshes == null || meshes.Length == 0)
                    continue;

                foreach (Mesh m in meshes)
                {
                    if (m != null && m.IsValid && m.Faces.Count > 0)
                        capMesh.Append(m);
                }
            }
        }

        if (capMesh.Faces.Count == 0)
            return null;

        capMesh.Vertices.CombineIdentical(true, true);
        capMesh.Weld(Math.PI);
        capMesh.UnifyNormals();
        capMesh.Normals.ComputeNormals();
        capMesh.Compact();

        return capMesh;
    }

    /// <summary>
    /// Returns a closed copy of the curve, or null. It first lets MakeClosed move the ends
    /// together; if that fails, it joins a straight segment from the end point back to the start
    /// point. The input curve is never changed.
    /// </summary>
    private Curve ForceCloseWaterlineCurve(Curve c, double tol)
    {
        if (c == null)
            return null;

        if (c.IsClosed)
            return c;

        Curve dup = c.DuplicateCurve();
        if (dup.MakeClosed(tol))
            return dup;

        Point3d a = dup.PointAtStart;
        Point3d b = dup.PointAtEnd;
        double gap = a.DistanceTo(b);

        // When the ends already coincide but MakeClosed failed, no closing segment can be made, so
        // the curve is rejected.
        if (gap <= RhinoMath.ZeroTolerance)
        {
            if (dup.IsClosed)
                return dup;
            return null;
        }

        LineCurve closeLine = new LineCurve(b, a);

        // The join tolerance is the gap plus tol, so the closing line is accepted even for gaps
        // larger than the model tolerance.
        Curve[] joined = Curve.JoinCurves(
            new Curve[] { dup, closeLine },
            gap + tol);

        if (joined != null && joined.Length > 0 && joined[0] != null)
        {
            if (!joined[0].IsClosed)
                joined[0].MakeClosed(gap + tol);

            if (!joined[0].IsClosed)
                return null;

            return joined[0];
        }

        return null;
    }

    /// <summary>
    /// Intersects the segment a–b with the plane using the parameter t = n·(o − a) / n·(b − a). For
    /// example, with a at z = −1, b at z = 1 and the plane at z = 0, t = 0.5 gives the midpoint.
    /// Intersections outside the segment, and segments almost parallel to the plane, return false.
    /// </summary>
    private bool TryIntersectSegmentPlane(Point3d a, Point3d b, Plane plane, out Point3d intersection)
    {
        intersection = Point3d.Unset;

        Vector3d ab = b - a;
        double denom = plane.Normal * ab;

        if (Math.Abs(denom) < 1e-14)
            return false;

        double t = plane.Normal * (plane.Origin - a) / denom;

        if (t < 0.0 || t > 1.0)
            return false;

        intersection = a + t * ab;
        return intersection.IsValid;
    }

    /// <summary>
    /// Skips triangles with a zero-length edge or a tiny normal. Each triangle gets its own three
    /// vertices, so callers must merge identical vertices afterwards to connect the faces.
    /// </summary>
    private void AddTriangle(Mesh mesh, Point3d a, Point3d b, Point3d c)
    {
        if (a.DistanceTo(b) <= RhinoMath.ZeroTolerance ||
            b.DistanceTo(c) <= RhinoMath.ZeroTolerance ||
            c.DistanceTo(a) <= RhinoMath.ZeroTolerance)
            return;

        Vector3d v1 = b - a;
        Vector3d v2 = c - a;
        Vector3d normal = Vector3d.CrossProduct(v1, v2);

        if (normal.IsTiny())
            return;

        int ia = mesh.Vertices.Add(a);
        int ib = mesh.Vertices.Add(b);
        int ic = mesh.Vertices.Add(c);

        mesh.Faces.AddFace(ia, ib, ic);
    }

    /// <summary>
    /// Walks backward so each removal does not shift entries that have not been checked yet, then
    /// compares the last point with the first to cover the closing edge.
    /// </summary>
    private void RemoveNearDuplicatePoints(List<Point3d> pts, double tol)
    {
        if (pts == null || pts.Count < 2)
            return;

        for (int i = pts.Count - 1; i > 0; i--)
        {
            if (pts[i].DistanceTo(pts[i - 1]) <= tol)
                pts.RemoveAt(i);
        }

        if (pts.Count > 2)
        {
            if (pts[0].DistanceTo(pts[pts.Count - 1]) <= tol)
                pts.RemoveAt(pts.Count - 1);
        }
    }


    /// <summary>
    /// Intersects the Brep with the plane at the model tolerance and joins the curves at five times
    /// that tolerance. It returns an empty list on invalid input or no intersection, and the
    /// unjoined curves if joining produces nothing.
    /// </summary>
    private List<Curve> GetWaterlineCurves(Brep brep, Plane plane, RhinoDoc doc)
    {
        var output = new List<Curve>();

        if (brep == null || !brep.IsValid || doc == null)
            return output;

        if (!Intersection.BrepPlane(brep, plane, doc.ModelAbsoluteTolerance, out var curves, out var points))
            return output;

        if (curves == null || curves.Length == 0)
            return output;

        foreach (var c in curves)
        {
            if (c == null || !c.IsValid)
                continue;

            output.Add(c);
        }

        var joined = Curve.JoinCurves(output, doc.ModelAbsoluteTolerance * 5);

        if (joined != null && joined.Length > 0)
            return joined.ToList();

        return output;
    }



}
