// A stand-in for RhinoCommon's Rhino.Geometry.Brep, BrepFace, BrepLoop and their enums and lists,
// written for this project: only the members the project calls. A Brep is held as a triangle mesh
// (exact for flat faces) whose triangles are labelled with the face they belong to; a face made from
// a NURBS surface keeps that surface.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// How a closed Brep's faces point.
    /// </summary>
    public enum BrepSolidOrientation
    {
        /// <summary>The Brep is not closed.</summary>
        None = 0,
        /// <summary>The face normals point out of the solid.</summary>
        Outward = 1,
        /// <summary>The face normals point into the solid.</summary>
        Inward = -1,
    }

    /// <summary>
    /// The kind of a face boundary loop.
    /// </summary>
    public enum BrepLoopType
    {
        /// <summary>The outer boundary of a face.</summary>
        Outer = 1,
        /// <summary>A hole in a face.</summary>
        Inner = 2,
    }

    /// <summary>
    /// A boundary representation: faces that share edges, held here as labelled triangles.
    /// </summary>
    [Serializable]
    public class Brep : GeometryBase
    {
        /// <summary>Vertex positions.</summary>
        internal List<Point3d> m_v = new List<Point3d>();

        /// <summary>Triangles, three vertex indices each, counter-clockwise seen from the face normal side.</summary>
        internal List<int> m_t = new List<int>();

        /// <summary>The face index of each triangle.</summary>
        internal List<int> m_tf = new List<int>();

        /// <summary>The surface of each face; null for a face that is only its triangles (flat faces).</summary>
        internal List<NurbsSurface> m_srf = new List<NurbsSurface>();

        [NonSerialized]
        private BrepFaceList m_faces;

        [NonSerialized]
        private List<int>[] m_faceTris;

        /// <summary>Surfaces added by <see cref="AddSurface"/> for <see cref="BrepFace.ChangeSurface"/>.</summary>
        [NonSerialized]
        internal List<NurbsSurface> m_added;

        internal Brep()
        {
        }

        internal int FaceCount
        {
            get { return m_srf.Count; }
        }

        internal int TriangleCount
        {
            get { return m_t.Count / 3; }
        }

        /// <summary>Drops cached face objects after the data changed.</summary>
        internal void Changed()
        {
            m_faces = null;
            m_faceTris = null;
        }

        /// <summary>The triangle indices of each face (cached until the Brep changes).</summary>
        internal List<int> FaceTriangles(int face)
        {
            if (m_faceTris == null || m_faceTris.Length != m_srf.Count)
            {
                var lists = new List<int>[m_srf.Count];
                for (int i = 0; i < lists.Length; i++)
                    lists[i] = new List<int>();
                for (int t = 0; t < m_tf.Count; t++)
                    if (m_tf[t] >= 0 && m_tf[t] < lists.Length)
                        lists[m_tf[t]].Add(t);
                m_faceTris = lists;
            }
            return face >= 0 && face < m_faceTris.Length ? m_faceTris[face] : new List<int>();
        }

        /// <summary>The faces.</summary>
        public BrepFaceList Faces
        {
            get
            {
                if (m_faces == null)
                    m_faces = new BrepFaceList(this);
                return m_faces;
            }
        }

        /// <summary>True when there is at least one triangle, all indices are in range and all points valid.</summary>
        public override bool IsValid
        {
            get { return ValidityLog().Length == 0; }
        }

        internal override string ValidityLog()
        {
            if (m_t.Count == 0 || m_t.Count % 3 != 0)
                return "Brep has no faces.";
            if (m_tf.Count * 3 != m_t.Count)
                return "Brep face labels do not match its triangles.";
            foreach (var i in m_t)
                if (i < 0 || i >= m_v.Count)
                    return "Brep triangle refers to a missing vertex.";
            foreach (var f in m_tf)
                if (f < 0 || f >= m_srf.Count)
                    return "Brep triangle refers to a missing face.";
            foreach (var p in m_v)
                if (!p.IsValid)
                    return "Brep has an invalid vertex.";
            return string.Empty;
        }

        /// <summary>
        /// True when the Brep is closed: every edge is shared by exactly two faces, run in opposite directions.
        /// </summary>
        public bool IsSolid
        {
            get { return IsValid && TriMesh.FromBrep(this).IsClosedOriented(); }
        }

        /// <summary>
        /// For a closed Brep, whether its faces point out (positive volume) or in; None when it is open.
        /// </summary>
        public BrepSolidOrientation SolidOrientation
        {
            get
            {
                if (!IsSolid)
                    return BrepSolidOrientation.None;
                Point3d c;
                return TriMesh.FromBrep(this).SignedVolume(out c) >= 0 ? BrepSolidOrientation.Outward : BrepSolidOrientation.Inward;
            }
        }

        /// <summary>
        /// A deep copy.
        /// </summary>
        public Brep DuplicateBrep()
        {
            var b = new Brep();
            b.m_v = new List<Point3d>(m_v);
            b.m_t = new List<int>(m_t);
            b.m_tf = new List<int>(m_tf);
            b.m_srf = m_srf.Select(s => s != null ? (NurbsSurface)s.Duplicate() : null).ToList();
            return b;
        }

        /// <summary>
        /// A deep copy.
        /// </summary>
        public override GeometryBase Duplicate()
        {
            return DuplicateBrep();
        }

        /// <summary>
        /// The box around the vertices.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var b = BoundingBox.Empty;
            var used = new bool[m_v.Count];
            foreach (var i in m_t)
                used[i] = true;
            for (int i = 0; i < m_v.Count; i++)
                if (used[i])
                    b.Include(m_v[i]);
            return b;
        }

        /// <summary>
        /// Transforms the vertices and face surfaces. Triangle order is kept, so a reflection turns a closed
        /// Brep inside out (its <see cref="SolidOrientation"/> becomes Inward).
        /// </summary>
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < m_v.Count; i++)
                m_v[i] = xform.ApplyToPoint(m_v[i]);
            foreach (var s in m_srf)
                if (s != null)
                    s.Transform(xform);
            Changed();
            return true;
        }

        /// <summary>
        /// Reverses every face.
        /// </summary>
        public void Flip()
        {
            for (int i = 0; i + 2 < m_t.Count; i += 3)
            {
                int tmp = m_t[i + 1];
                m_t[i + 1] = m_t[i + 2];
                m_t[i + 2] = tmp;
            }
            Changed();
        }

        /// <summary>
        /// Drops vertices no triangle uses and faces no triangle belongs to.
        /// </summary>
        public void Compact()
        {
            var tm = TriMesh.FromBrep(this);
            tm.CompactVertices();
            tm.CompactFaces(m_srf, out var srf);
            tm.ToBrep(this, srf);
        }

        /// <summary>
        /// Merges vertices closer than <paramref name="tolerance"/>, splits edges that run past a neighbour's
        /// vertices and drops triangles that collapse.
        /// </summary>
        public bool Repair(double tolerance)
        {
            if (!IsValid)
                return false;
            var tm = TriMesh.FromBrep(this);
            tm.Weld(Math.Max(tolerance, 0.0));
            tm.FixTJunctions(tolerance);
            tm.RemoveDegenerate();
            tm.CompactVertices();
            tm.ToBrep(this, m_srf);
            return IsValid;
        }

        /// <summary>
        /// Nothing in this model needs changing to be readable by older versions: true for a valid Brep.
        /// </summary>
        public bool MakeValidForV2()
        {
            return IsValid;
        }

        /// <summary>
        /// Adds the faces of another Brep to this one (as separate pieces, not joined).
        /// </summary>
        public void Append(Brep other)
        {
            if (other == null)
                return;
            int vo = m_v.Count, fo = m_srf.Count;
            m_v.AddRange(other.m_v);
            foreach (var i in other.m_t)
                m_t.Add(i + vo);
            foreach (var f in other.m_tf)
                m_tf.Add(f + fo);
            foreach (var s in other.m_srf)
                m_srf.Add(s != null ? (NurbsSurface)s.Duplicate() : null);
            Changed();
        }

        /// <summary>
        /// Keeps a copy of a surface for a face to take (<see cref="BrepFace.ChangeSurface"/>): its index, or -1
        /// when the surface has no NURBS form.
        /// </summary>
        public int AddSurface(Surface surface)
        {
            var ns = surface != null ? surface.ToNurbsSurface() : null;
            if (ns == null)
                return -1;
            if (m_added == null)
                m_added = new List<NurbsSurface>();
            m_added.Add(ns);
            return m_added.Count - 1;
        }

        /// <summary>
        /// True when the point lies inside this closed Brep. Within <paramref name="tolerance"/> of the
        /// surface the point counts as inside unless <paramref name="strictlyIn"/> is true.
        /// </summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (!IsSolid)
                return false;
            return TriMesh.FromBrep(this).IsPointInside(point, tolerance, strictlyIn);
        }

        /// <summary>
        /// Closes every planar opening (a loop of naked edges within <paramref name="tolerance"/> of a plane)
        /// with a flat face; coplanar loops inside one another make faces with holes. Null when no opening
        /// could be capped.
        /// </summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            if (!IsValid)
                return null;
            return SolidOps.CapPlanarHoles(this, tolerance);
        }

        /// <summary>
        /// Splits the Brep by a closed convex cutter into the pieces inside and outside the cutter (open pieces,
        /// not capped). Empty when the cutter does not cross the Brep or cannot be used.
        /// </summary>
        public Brep[] Split(Brep cutter, double intersectionTolerance)
        {
            if (!IsValid || cutter == null || !cutter.IsValid)
                return new Brep[0];
            return SolidOps.Split(this, cutter, intersectionTolerance);
        }

        /// <summary>
        /// Flat faces bounded by a closed planar curve, or null when the curve is not closed and planar.
        /// </summary>
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
        {
            if (inputLoop == null)
                return null;
            return SolidOps.CreatePlanarBreps(inputLoop, tolerance);
        }

        /// <summary>
        /// The solid of a box given by its eight corners (bottom four, then top four), or null when the
        /// corners do not make a box with volume.
        /// </summary>
        public static Brep CreateFromBox(IEnumerable<Point3d> corners)
        {
            if (corners == null)
                return null;
            return SolidOps.CreateFromBox(corners.ToArray());
        }

        /// <summary>
        /// Offsets a flat face by <paramref name="distance"/> along its normal; with <paramref name="solid"/> the
        /// original, the offset and the side walls make a closed prism. Only flat Breps are handled; others
        /// give null. No blends or walls are returned separately.
        /// </summary>
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        {
            outBlends = new Brep[0];
            outWalls = new Brep[0];
            if (brep == null || !brep.IsValid)
                return null;
            return SolidOps.CreateOffsetBrep(brep, distance, solid, tolerance);
        }

        /// <summary>
        /// Joins Breps whose edges meet within <paramref name="tolerance"/>; pieces that do not touch stay apart.
        /// </summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            if (brepsToJoin == null)
                throw new ArgumentNullException(nameof(brepsToJoin));
            return SolidOps.JoinBreps(brepsToJoin.Where(b => b != null && b.IsValid).ToList(), tolerance);
        }

        /// <summary>
        /// A Brep from a Brep (a copy), an extrusion, a surface or a mesh; null for other geometry.
        /// </summary>
        public static Brep TryConvertBrep(GeometryBase geometry)
        {
            if (geometry is Brep b)
                return b.DuplicateBrep();
            if (geometry is Extrusion e)
                return e.ToBrep(true);
            if (geometry is Surface s)
                return s.ToBrep();
            if (geometry is Mesh m)
                return SolidOps.FromMesh(m);
            return null;
        }

        /// <summary>
        /// Plane sections of the Brep as curves.
        /// </summary>
        public static Curve[] CreateContourCurves(Brep brepToContour, Plane sectionPlane)
        {
            if (brepToContour == null)
                throw new ArgumentNullException(nameof(brepToContour));
            return TriMesh.FromBrep(brepToContour).SectionCurves(sectionPlane);
        }

        /// <summary>
        /// The common part of two closed Breps. Works when one of them is convex (the other is clipped by its
        /// face planes); otherwise null, as on a failed Boolean. Empty when they do not overlap.
        /// </summary>
        public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            if (firstBrep == null || secondBrep == null)
                throw new ArgumentNullException(firstBrep == null ? nameof(firstBrep) : nameof(secondBrep));
            return SolidOps.BooleanIntersection(firstBrep, secondBrep, tolerance);
        }

        /// <summary>
        /// The first closed Brep less the second. Works when the second is convex; otherwise null.
        /// </summary>
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            if (firstBrep == null || secondBrep == null)
                throw new ArgumentNullException(firstBrep == null ? nameof(firstBrep) : nameof(secondBrep));
            return SolidOps.BooleanDifference(firstBrep, secondBrep, tolerance);
        }

        /// <summary>
        /// The first closed Brep cut by the second into closed pieces inside and outside it. Works when the
        /// second is convex; otherwise null.
        /// </summary>
        public static Brep[] CreateBooleanSplit(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            if (firstBrep == null || secondBrep == null)
                throw new ArgumentNullException(firstBrep == null ? nameof(firstBrep) : nameof(secondBrep));
            return SolidOps.BooleanSplit(firstBrep, secondBrep, tolerance);
        }

        /// <summary>
        /// The union of closed Breps, merged one by one. Each pair that overlaps or touches must have a convex
        /// member (its face planes clip the other); otherwise null, as on a failed Boolean. Breps apart from
        /// the rest come back as separate pieces.
        /// </summary>
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            if (breps == null)
                throw new ArgumentNullException(nameof(breps));
            return SolidOps.BooleanUnion(breps.Where(b => b != null).ToList(), tolerance);
        }

        /// <summary>
        /// A profile swept along a rail: the profile is placed in the rail's perpendicular frame at the start and
        /// carried along without twisting, with mitred joints at the rail's corners. With <paramref name="closed"/>
        /// the sweep joins up at the end of a closed rail.
        /// </summary>
        public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance)
        {
            if (rail == null || shape == null)
                return null;
            return SolidOps.Sweep(rail, shape, closed, tolerance);
        }

        /// <summary>
        /// A one-face Brep from a NURBS surface (sampled on its knot spans).
        /// </summary>
        internal static Brep FromSurface(NurbsSurface srf)
        {
            return SolidOps.FromSurface(srf);
        }
    }

    /// <summary>
    /// A face of a Brep.
    /// </summary>
    [Serializable]
    public class BrepFace : SurfaceProxy
    {
        internal readonly Brep m_brep;
        internal readonly int m_index;

        internal BrepFace(Brep brep, int index)
        {
            m_brep = brep;
            m_index = index;
        }

        /// <summary>The surface given to the face, or null for a flat face made of triangles only.</summary>
        internal NurbsSurface Surface
        {
            get { return m_brep.m_srf[m_index]; }
        }

        /// <summary>The triangles of this face as a working mesh (vertex indices of the Brep).</summary>
        internal TriMesh FaceMesh()
        {
            return TriMesh.FromBrepFace(m_brep, m_index);
        }

        /// <summary>True when the face has triangles.</summary>
        public override bool IsValid
        {
            get { return m_brep.FaceTriangles(m_index).Count > 0; }
        }

        /// <summary>
        /// The boundary loops of the face: the outer one and any holes.
        /// </summary>
        public BrepLoopList Loops
        {
            get { return new BrepLoopList(SolidOps.FaceLoops(this)); }
        }

        /// <summary>
        /// A one-face Brep copy of this face.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes)
        {
            return SolidOps.ExtractFace(m_brep, m_index);
        }

        /// <summary>
        /// The surface under the face: the NURBS surface it was made from, or for a flat face the plane
        /// rectangle around it as a degree-1 surface.
        /// </summary>
        public Surface UnderlyingSurface()
        {
            return Surface ?? SolidOps.PlanarFaceSurface(this);
        }

        /// <summary>
        /// Puts a surface kept by <see cref="Brep.AddSurface"/> under the face. The face is its triangles here, so
        /// each of its vertices moves to the new surface at the parameters it had on the old one (the two share a
        /// parameter space, as Rhino expects). False for an unknown index.
        /// </summary>
        public bool ChangeSurface(int surfaceIndex)
        {
            var added = m_brep.m_added;
            if (added == null || surfaceIndex < 0 || surfaceIndex >= added.Count)
                return false;
            var old = UnderlyingSurface();
            var moved = new HashSet<int>();
            foreach (int t in m_brep.FaceTriangles(m_index))
                for (int k = 0; k < 3; k++)
                {
                    int i = m_brep.m_t[3 * t + k];
                    if (moved.Add(i) && old.ClosestPoint(m_brep.m_v[i], out double u, out double v))
                        m_brep.m_v[i] = added[surfaceIndex].PointAt(u, v);
                }
            m_brep.m_srf[m_index] = added[surfaceIndex];
            m_brep.Changed();
            return true;
        }

        /// <summary>
        /// The face edges are the boundary of its triangles and always match them: nothing to rebuild.
        /// </summary>
        public bool RebuildEdges(double tolerance, bool rebuildSharedEdges, bool rebuildVertices)
        {
            return IsValid;
        }

        /// <summary>
        /// A copy of the face's NURBS surface (see <see cref="UnderlyingSurface"/>).
        /// </summary>
        public override NurbsSurface ToNurbsSurface()
        {
            var s = UnderlyingSurface() as NurbsSurface;
            return s != null ? (NurbsSurface)s.Duplicate() : null;
        }

        /// <summary>
        /// The face as a one-face Brep.
        /// </summary>
        public override Brep ToBrep()
        {
            return DuplicateFace(false);
        }

        /// <summary>
        /// The plane of a flat face (its triangles within <paramref name="tolerance"/> of one plane), its normal
        /// along the face normal.
        /// </summary>
        public override bool TryGetPlane(out Plane plane, double tolerance)
        {
            return FaceMesh().TryGetPlane(out plane, tolerance);
        }

        /// <summary>
        /// The box around the face's triangles.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            return FaceMesh().GetBoundingBox();
        }

        /// <summary>
        /// A face cannot be moved apart from its Brep: false.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            return false;
        }

        /// <summary>
        /// A one-face Brep copy of this face.
        /// </summary>
        public override GeometryBase Duplicate()
        {
            return DuplicateFace(false);
        }
    }

    /// <summary>
    /// A closed boundary loop of a Brep face.
    /// </summary>
    [Serializable]
    public class BrepLoop : GeometryBase
    {
        internal List<Point3d> m_points;
        internal BrepLoopType m_type;

        internal BrepLoop(List<Point3d> closedPoints, BrepLoopType type)
        {
            m_points = closedPoints;
            m_type = type;
        }

        /// <summary>Outer boundary or hole.</summary>
        public BrepLoopType LoopType
        {
            get { return m_type; }
        }

        /// <summary>
        /// The loop as a closed curve in space.
        /// </summary>
        public Curve To3dCurve()
        {
            return NurbsCurve.FromPolyline(m_points);
        }

        /// <summary>
        /// The box around the loop.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            return BoundingBox.FromPoints(m_points);
        }

        /// <summary>
        /// Transforms the loop points.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < m_points.Count; i++)
                m_points[i] = xform.ApplyToPoint(m_points[i]);
            return true;
        }

        /// <summary>
        /// A copy.
        /// </summary>
        public override GeometryBase Duplicate()
        {
            return new BrepLoop(new List<Point3d>(m_points), m_type);
        }
    }
}

namespace Rhino.Geometry.Collections
{
    /// <summary>
    /// The faces of a Brep.
    /// </summary>
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly Brep m_brep;
        private readonly List<BrepFace> m_faces = new List<BrepFace>();

        internal BrepFaceList(Brep brep)
        {
            m_brep = brep;
            for (int i = 0; i < brep.FaceCount; i++)
                m_faces.Add(new BrepFace(brep, i));
        }

        /// <summary>The number of faces.</summary>
        public int Count { get { return m_faces.Count; } }

        /// <summary>The face at an index.</summary>
        public BrepFace this[int index] { get { return m_faces[index]; } }

        /// <summary>
        /// Faces here are exactly their triangles, with no untrimmed surface margin to shrink: true for a valid Brep.
        /// </summary>
        public bool ShrinkFaces()
        {
            return m_brep.IsValid;
        }

        /// <summary>Enumerates the faces.</summary>
        public IEnumerator<BrepFace> GetEnumerator() { return m_faces.GetEnumerator(); }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return m_faces.GetEnumerator(); }
    }

    /// <summary>
    /// The loops of a Brep face.
    /// </summary>
    public class BrepLoopList : IEnumerable<BrepLoop>
    {
        private readonly List<BrepLoop> m_loops;

        internal BrepLoopList(List<BrepLoop> loops)
        {
            m_loops = loops;
        }

        /// <summary>Enumerates the loops, the outer one first.</summary>
        public IEnumerator<BrepLoop> GetEnumerator() { return m_loops.GetEnumerator(); }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return m_loops.GetEnumerator(); }
    }
}
