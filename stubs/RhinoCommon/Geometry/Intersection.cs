// A stand-in for RhinoCommon's Rhino.Geometry.Intersect.Intersection, written for this project: only
// the members the project calls (plane sections of meshes and Breps, Brep-Brep intersection curves).
using System;
using System.Collections.Generic;

namespace Rhino.Geometry.Intersect
{
    /// <summary>
    /// Intersections between geometry.
    /// </summary>
    public static class Intersection
    {
        /// <summary>
        /// The section of a mesh by a plane: closed polylines where the mesh is closed, open ones where it is
        /// not. Null when the plane misses the mesh.
        /// </summary>
        public static Polyline[] MeshPlane(Mesh mesh, Plane plane)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));
            var loops = TriMesh.FromMesh(mesh).Section(plane);
            return loops.Count > 0 ? loops.ToArray() : null;
        }

        /// <summary>
        /// The section of a Brep by a plane, as joined curves. True when the calculation ran (even if nothing
        /// was found).
        /// </summary>
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionPoints = new Point3d[0];
            intersectionCurves = new Curve[0];
            if (brep == null || !brep.IsValid || !plane.IsValid)
                return false;
            intersectionCurves = TriMesh.FromBrep(brep).SectionCurves(plane);
            return true;
        }

        /// <summary>
        /// The curves where the surfaces of two Breps cross. True when the calculation ran (even if nothing was found).
        /// </summary>
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionPoints = new Point3d[0];
            intersectionCurves = new Curve[0];
            if (brepA == null || brepB == null || !brepA.IsValid || !brepB.IsValid)
                return false;
            intersectionCurves = SolidOps.SurfaceIntersectionCurves(TriMesh.FromBrep(brepA), TriMesh.FromBrep(brepB), tolerance);
            return true;
        }
    }
}
