// A stand-in for RhinoCommon's Rhino.Geometry.Mesh and MeshingParameters and the mesh lists of
// Rhino.Geometry.Collections, written for this project: only the members the project calls.
// Vertices are kept in double precision and handed out as Point3f like the host does; topology
// (closedness, naked edges, orientation) treats vertices at the same single-precision position as one.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// Settings for turning Breps into meshes. Breps here are already triangle meshes, so meshing returns
    /// their triangles and these settings are only kept.
    /// </summary>
    [Serializable]
    public class MeshingParameters
    {
        /// <summary>
        /// Settings of a given density (0 to 1).
        /// </summary>
        public MeshingParameters(double density)
        {
            Density = density;
        }

        internal double Density { get; set; }

        /// <summary>Settings for a quick display mesh.</summary>
        public static MeshingParameters FastRenderMesh { get { return new MeshingParameters(0.0); } }

        /// <summary>Settings for an analysis mesh.</summary>
        public static MeshingParameters DefaultAnalysisMesh { get { return new MeshingParameters(0.5); } }

        /// <summary>Settings for a good-looking display mesh.</summary>
        public static MeshingParameters QualityRenderMesh { get { return new MeshingParameters(0.7); } }

        /// <summary>Whether faces may be meshed independently of their neighbours.</summary>
        public bool JaggedSeams { get; set; }

        /// <summary>Whether flat faces get the fewest triangles.</summary>
        public bool SimplePlanes { get; set; }

        /// <summary>Whether the starting grid is refined.</summary>
        public bool RefineGrid { get; set; }

        /// <summary>The smallest number of grid quads per face.</summary>
        public int GridMinCount { get; set; }

        /// <summary>The relative tolerance.</summary>
        public double RelativeTolerance { get; set; }

        /// <summary>The shortest edge length.</summary>
        public double MinimumEdgeLength { get; set; }
    }

    /// <summary>
    /// A polygon mesh of triangles and quads.
    /// </summary>
    [Serializable]
    public class Mesh : GeometryBase
    {
        internal MeshVertexList m_vertices;
        internal MeshFaceList m_faces;
        internal MeshVertexNormalList m_normals;
        internal MeshFaceNormalList m_faceNormals;

        /// <summary>
        /// An empty mesh.
        /// </summary>
        public Mesh()
        {
            m_vertices = new MeshVertexList(this);
            m_faces = new MeshFaceList(this);
            m_normals = new MeshVertexNormalList(this);
            m_faceNormals = new MeshFaceNormalList(this);
        }

        /// <summary>The vertices.</summary>
        public MeshVertexList Vertices { get { return m_vertices; } }

        /// <summary>The faces.</summary>
        public MeshFaceList Faces { get { return m_faces; } }

        /// <summary>The vertex normals.</summary>
        public MeshVertexNormalList Normals { get { return m_normals; } }

        /// <summary>The face normals.</summary>
        public MeshFaceNormalList FaceNormals { get { return m_faceNormals; } }

        /// <summary>The topology vertices: groups of vertices at the same position.</summary>
        public MeshTopologyVertexList TopologyVertices
        {
            get { return new MeshTopologyVertexList(MeshTopology.Build(this)); }
        }

        /// <summary>The topology edges: edges between topology vertices.</summary>
        public MeshTopologyEdgeList TopologyEdges
        {
            get { return new MeshTopologyEdgeList(MeshTopology.Build(this)); }
        }

        internal List<Point3d> V { get { return m_vertices.m_points; } }

        internal List<MeshFace> F { get { return m_faces.m_faces; } }

        /// <summary>True when the mesh has faces, every index is in range and every vertex valid.</summary>
        public override bool IsValid
        {
            get { return ValidityLog().Length == 0; }
        }

        internal override string ValidityLog()
        {
            if (F.Count == 0)
                return "Mesh has no faces.";
            int n = V.Count;
            foreach (var f in F)
                if (f.A < 0 || f.B < 0 || f.C < 0 || f.D < 0 || f.A >= n || f.B >= n || f.C >= n || f.D >= n)
                    return "Mesh face refers to a missing vertex.";
            foreach (var p in V)
                if (!p.IsValid)
                    return "Mesh has an invalid vertex.";
            return string.Empty;
        }

        /// <summary>
        /// True when every edge is shared by exactly two faces (vertices at the same position count as one).
        /// </summary>
        public bool IsClosed
        {
            get { return F.Count > 0 && MeshTopology.Build(this).IsClosed; }
        }

        /// <summary>
        /// A deep copy.
        /// </summary>
        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.V.AddRange(V);
            m.F.AddRange(F);
            m.m_normals.m_normals.AddRange(m_normals.m_normals);
            m.m_faceNormals.m_normals.AddRange(m_faceNormals.m_normals);
            return m;
        }

        /// <summary>
        /// A deep copy.
        /// </summary>
        public override GeometryBase Duplicate()
        {
            return DuplicateMesh();
        }

        /// <summary>
        /// Adds another mesh's vertices and faces to this one.
        /// </summary>
        public void Append(Mesh other)
        {
            if (other == null)
                return;
            bool keepNormals = m_normals.Count == V.Count && other.m_normals.Count == other.V.Count;
            int vo = V.Count;
            V.AddRange(other.V);
            foreach (var f in other.F)
                F.Add(new MeshFace(f.A + vo, f.B + vo, f.C + vo, f.D + vo));
            if (keepNormals)
                m_normals.m_normals.AddRange(other.m_normals.m_normals);
            else
                m_normals.m_normals.Clear();
            m_faceNormals.m_normals.Clear();
        }

        /// <summary>
        /// The box around the vertices used by faces.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var b = BoundingBox.Empty;
            var used = new bool[V.Count];
            foreach (var f in F)
            {
                if (f.A >= 0 && f.A < used.Length) used[f.A] = true;
                if (f.B >= 0 && f.B < used.Length) used[f.B] = true;
                if (f.C >= 0 && f.C < used.Length) used[f.C] = true;
                if (f.D >= 0 && f.D < used.Length) used[f.D] = true;
            }
            for (int i = 0; i < V.Count; i++)
                if (used[i])
                    b.Include(V[i]);
            return b;
        }

        /// <summary>
        /// Transforms the vertices and normals. Face order is kept, so a reflection turns a closed mesh inside
        /// out (its volume becomes negative).
        /// </summary>
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < V.Count; i++)
                V[i] = xform.ApplyToPoint(V[i]);
            for (int i = 0; i < m_normals.m_normals.Count; i++)
            {
                var n = m_normals.m_normals[i];
                m_normals.m_normals[i] = Vector3f.From(xform.ApplyToNormal(new Vector3d(n.m_x, n.m_y, n.m_z)));
            }
            for (int i = 0; i < m_faceNormals.m_normals.Count; i++)
            {
                var n = m_faceNormals.m_normals[i];
                m_faceNormals.m_normals[i] = Vector3f.From(xform.ApplyToNormal(new Vector3d(n.m_x, n.m_y, n.m_z)));
            }
            return true;
        }

        /// <summary>
        /// Drops unused vertices and stale normals.
        /// </summary>
        public bool Compact()
        {
            m_vertices.CullUnused();
            if (m_faceNormals.Count != F.Count)
                m_faceNormals.m_normals.Clear();
            return true;
        }

        /// <summary>
        /// Reverses vertex normals, face normals and/or face orientation.
        /// </summary>
        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (vertexNormals)
                for (int i = 0; i < m_normals.m_normals.Count; i++)
                {
                    var n = m_normals.m_normals[i];
                    m_normals.m_normals[i] = new Vector3f(-n.m_x, -n.m_y, -n.m_z);
                }
            if (faceNormals)
                for (int i = 0; i < m_faceNormals.m_normals.Count; i++)
                {
                    var n = m_faceNormals.m_normals[i];
                    m_faceNormals.m_normals[i] = new Vector3f(-n.m_x, -n.m_y, -n.m_z);
                }
            if (faceOrientation)
                for (int i = 0; i < F.Count; i++)
                {
                    var f = F[i];
                    F[i] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);
                }
        }

        /// <summary>
        /// Merges vertices at the same position where the faces around them meet at an angle no larger than
        /// <paramref name="angleToleranceRadians"/>; sharper creases keep their vertices apart. The shape is unchanged.
        /// </summary>
        public void Weld(double angleToleranceRadians)
        {
            MeshOps.Weld(this, angleToleranceRadians);
        }

        /// <summary>
        /// Turns faces so that neighbours agree in orientation, piece by piece; each closed piece ends up pointing
        /// outward. Returns the number of faces turned.
        /// </summary>
        public int UnifyNormals()
        {
            return MeshOps.UnifyNormals(this);
        }

        /// <summary>
        /// Recomputes face and vertex normals from the faces.
        /// </summary>
        public void RebuildNormals()
        {
            m_faceNormals.ComputeFaceNormals();
            m_normals.ComputeNormals();
        }

        /// <summary>
        /// The boundaries of the mesh: chains of edges used by only one face, as polylines (closed where they
        /// close). Null when there are none.
        /// </summary>
        public Polyline[] GetNakedEdges()
        {
            var loops = MeshTopology.Build(this).NakedPolylines(this);
            return loops.Count > 0 ? loops.ToArray() : null;
        }

        /// <summary>
        /// Closes every hole (closed naked boundary) with triangles across it. True when none is left.
        /// </summary>
        public bool FillHoles()
        {
            return MeshOps.FillHoles(this);
        }

        /// <summary>
        /// The pieces that share no edge, each as its own mesh.
        /// </summary>
        public Mesh[] SplitDisjointPieces()
        {
            return MeshOps.SplitDisjointPieces(this);
        }

        /// <summary>
        /// The signed volume enclosed by the mesh: positive when the faces point outward.
        /// </summary>
        public double Volume()
        {
            Point3d c;
            return TriMesh.FromMesh(this).SignedVolume(out c);
        }

        /// <summary>
        /// True when the point lies inside this closed mesh. Within <paramref name="tolerance"/> of the surface the
        /// point counts as inside unless <paramref name="strictlyIn"/> is true.
        /// </summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (!IsClosed)
                return false;
            return TriMesh.FromMesh(this).IsPointInside(point, tolerance, strictlyIn);
        }

        /// <summary>
        /// One mesh per Brep face: the face's triangles with their own vertices, so appended and combined they
        /// give back the closed shell. The meshing settings are not needed, the Brep being triangles already.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null)
                throw new ArgumentNullException(nameof(brep));
            if (!brep.IsValid)
                return new Mesh[0];
            return MeshOps.FromBrep(brep);
        }

        /// <summary>
        /// The common part of two sets of closed meshes. Works where, of each pair, one mesh is convex (the other
        /// is clipped by its face planes); otherwise null, as on a failed Boolean. Empty when nothing overlaps.
        /// </summary>
        public static Mesh[] CreateBooleanIntersection(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet)
        {
            if (firstSet == null || secondSet == null)
                throw new ArgumentNullException(firstSet == null ? nameof(firstSet) : nameof(secondSet));
            return SolidOps.MeshBooleanIntersection(firstSet.Where(m => m != null).ToList(), secondSet.Where(m => m != null).ToList());
        }
    }
}

namespace Rhino.Geometry.Collections
{
    /// <summary>
    /// The vertices of a mesh.
    /// </summary>
    [Serializable]
    public class MeshVertexList
    {
        internal readonly Mesh m_mesh;
        internal readonly List<Point3d> m_points = new List<Point3d>();

        internal MeshVertexList(Mesh mesh)
        {
            m_mesh = mesh;
        }

        /// <summary>The number of vertices.</summary>
        internal int Count { get { return m_points.Count; } }

        /// <summary>The vertex at an index, in single precision.</summary>
        public Point3f this[int index]
        {
            get { return Point3f.From(m_points[index]); }
        }

        /// <summary>
        /// Adds a vertex and returns its index.
        /// </summary>
        public int Add(Point3d vertex)
        {
            m_points.Add(vertex);
            return m_points.Count - 1;
        }

        /// <summary>
        /// The vertices in double precision.
        /// </summary>
        public Point3d[] ToPoint3dArray()
        {
            return m_points.ToArray();
        }

        /// <summary>
        /// Merges vertices at the same single-precision position (and, unless ignored, the same normal) into one.
        /// True when the mesh is usable afterwards.
        /// </summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            MeshOps.CombineIdentical(m_mesh, ignoreNormals);
            return true;
        }

        /// <summary>
        /// Removes vertices no face uses. Returns how many were removed.
        /// </summary>
        public int CullUnused()
        {
            return MeshOps.CullUnused(m_mesh);
        }
    }

    /// <summary>
    /// The faces of a mesh.
    /// </summary>
    [Serializable]
    public class MeshFaceList : IEnumerable<MeshFace>
    {
        internal readonly Mesh m_mesh;
        internal readonly List<MeshFace> m_faces = new List<MeshFace>();

        internal MeshFaceList(Mesh mesh)
        {
            m_mesh = mesh;
        }

        /// <summary>The number of faces. Setting a smaller number drops the faces at the end.</summary>
        public int Count
        {
            get { return m_faces.Count; }
            set
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value));
                if (value < m_faces.Count)
                    m_faces.RemoveRange(value, m_faces.Count - value);
                else
                    while (m_faces.Count < value)
                        m_faces.Add(new MeshFace(0, 0, 0));
                m_mesh.m_faceNormals.m_normals.Clear();
            }
        }

        /// <summary>The face at an index.</summary>
        public MeshFace this[int index]
        {
            get { return m_faces[index]; }
        }

        /// <summary>
        /// Adds a triangle and returns its index.
        /// </summary>
        public int AddFace(int vertex1, int vertex2, int vertex3)
        {
            m_faces.Add(new MeshFace(vertex1, vertex2, vertex3));
            return m_faces.Count - 1;
        }

        /// <summary>
        /// Removes faces that have collapsed (fewer than three distinct corners, or no area); a quad with one
        /// collapsed side becomes a triangle. Returns how many faces were removed.
        /// </summary>
        public int CullDegenerateFaces()
        {
            return MeshOps.CullDegenerateFaces(m_mesh);
        }

        /// <summary>Enumerates the faces.</summary>
        public IEnumerator<MeshFace> GetEnumerator() { return m_faces.GetEnumerator(); }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return m_faces.GetEnumerator(); }
    }

    /// <summary>
    /// The vertex normals of a mesh.
    /// </summary>
    [Serializable]
    public class MeshVertexNormalList
    {
        internal readonly Mesh m_mesh;
        internal readonly List<Vector3f> m_normals = new List<Vector3f>();

        internal MeshVertexNormalList(Mesh mesh)
        {
            m_mesh = mesh;
        }

        internal int Count { get { return m_normals.Count; } }

        /// <summary>
        /// Sets each vertex normal to the area-weighted mean of the normals of the faces that use the vertex.
        /// </summary>
        public bool ComputeNormals()
        {
            return MeshOps.ComputeVertexNormals(m_mesh);
        }
    }

    /// <summary>
    /// The face normals of a mesh.
    /// </summary>
    [Serializable]
    public class MeshFaceNormalList
    {
        internal readonly Mesh m_mesh;
        internal readonly List<Vector3f> m_normals = new List<Vector3f>();

        internal MeshFaceNormalList(Mesh mesh)
        {
            m_mesh = mesh;
        }

        internal int Count { get { return m_normals.Count; } }

        /// <summary>The unit normal of a face.</summary>
        public Vector3f this[int index]
        {
            get { return m_normals[index]; }
        }

        /// <summary>
        /// Computes a unit normal for every face from its corners (counter-clockwise seen from the normal side).
        /// </summary>
        public bool ComputeFaceNormals()
        {
            return MeshOps.ComputeFaceNormals(m_mesh);
        }
    }

    /// <summary>
    /// The topology vertices of a mesh: one per distinct position.
    /// </summary>
    public class MeshTopologyVertexList
    {
        private readonly MeshTopology m_topo;

        internal MeshTopologyVertexList(MeshTopology topo)
        {
            m_topo = topo;
        }

        /// <summary>The position of a topology vertex.</summary>
        public Point3f this[int index]
        {
            get { return Point3f.From(m_topo.TopoPoint(index)); }
        }
    }

    /// <summary>
    /// The topology edges of a mesh: one per pair of topology vertices joined by a face side.
    /// </summary>
    public class MeshTopologyEdgeList
    {
        private readonly MeshTopology m_topo;

        internal MeshTopologyEdgeList(MeshTopology topo)
        {
            m_topo = topo;
        }

        /// <summary>The number of edges.</summary>
        public int Count { get { return m_topo.EdgeCount; } }

        /// <summary>
        /// The indices of the faces that use an edge.
        /// </summary>
        public int[] GetConnectedFaces(int topologyEdgeIndex)
        {
            return m_topo.EdgeFaces(topologyEdgeIndex).ToArray();
        }

        /// <summary>
        /// The two topology vertices of an edge.
        /// </summary>
        public IndexPair GetTopologyVertices(int topologyEdgeIndex)
        {
            var e = m_topo.Edge(topologyEdgeIndex);
            return new IndexPair(e.Item1, e.Item2);
        }
    }
}
