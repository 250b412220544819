// Part of the RhinoCommon stand-in written for this project: mesh upkeep (combining and culling
// vertices, welding, orientation, normals, holes, pieces) and mesh topology.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Mesh upkeep operations.
    /// </summary>
    internal static class MeshOps
    {
        /// <summary>A mesh of the triangles of a working mesh, with vertex normals.</summary>
        internal static Mesh ToMesh(TriMesh tm)
        {
            var m = new Mesh();
            var c = tm.Clone();
            c.CompactVertices();
            m.V.AddRange(c.V);
            for (int t = 0; t < c.TriangleCount; t++)
                m.F.Add(new MeshFace(c.T[3 * t], c.T[3 * t + 1], c.T[3 * t + 2]));
            ComputeVertexNormals(m);
            return m;
        }

        /// <summary>One mesh per Brep face, each with its own copies of the face's vertices.</summary>
        internal static Mesh[] FromBrep(Brep b)
        {
            // The faces come from the Brep's stored triangles, one mesh per face, and no meshing
            // parameters are applied. RhinoCommon meshes each face's surface instead.
            var result = new List<Mesh>();
            for (int f = 0; f < b.FaceCount; f++)
            {
                var tm = TriMesh.FromBrepFace(b, f);
                if (tm.TriangleCount == 0)
                    continue;
                result.Add(ToMesh(tm));
            }
            return result.ToArray();
        }

        private static void Remap(Mesh m, int[] map, List<Point3d> newV, List<Vector3f> newN)
        {
            for (int i = 0; i < m.F.Count; i++)
            {
                var f = m.F[i];
                m.F[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
            m.V.Clear();
            m.V.AddRange(newV);
            m.m_normals.m_normals.Clear();
            if (newN != null)
                m.m_normals.m_normals.AddRange(newN);
        }

        internal static void CombineIdentical(Mesh m, bool ignoreNormals)
        {
            bool haveN = m.m_normals.Count == m.V.Count;
            var map = new int[m.V.Count];
            var seen = new Dictionary<Tuple<PosKey, PosKey>, int>();
            var newV = new List<Point3d>();
            var newN = haveN ? new List<Vector3f>() : null;
            for (int i = 0; i < m.V.Count; i++)
            {
                var k = TriMesh.FloatKey(m.V[i]);
                float nx = 0, ny = 0, nz = 0;
                if (!ignoreNormals && haveN)
                {
                    var n = m.m_normals.m_normals[i];
                    nx = n.m_x;
                    ny = n.m_y;
                    nz = n.m_z;
                }
                var key = Tuple.Create(k, new PosKey(nx, ny, nz));
                int j;
                if (!seen.TryGetValue(key, out j))
                {
                    j = newV.Count;
                    seen[key] = j;
                    newV.Add(m.V[i]);
                    if (haveN)
                        newN.Add(m.m_normals.m_normals[i]);
                }
                map[i] = j;
            }
            Remap(m, map, newV, newN);
        }

        internal static int CullUnused(Mesh m)
        {
            bool haveN = m.m_normals.Count == m.V.Count;
            var used = new bool[m.V.Count];
            foreach (var f in m.F)
            {
                used[f.A] = true;
                used[f.B] = true;
                used[f.C] = true;
                used[f.D] = true;
            }
            var map = new int[m.V.Count];
            var newV = new List<Point3d>();
            var newN = haveN ? new List<Vector3f>() : null;
            for (int i = 0; i < m.V.Count; i++)
            {
                if (!used[i])
                {
                    map[i] = -1;
                    continue;
                }
                map[i] = newV.Count;
                newV.Add(m.V[i]);
                if (haveN)
                    newN.Add(m.m_normals.m_normals[i]);
            }
            int removed = m.V.Count - newV.Count;
            if (removed > 0)
                Remap(m, map, newV, newN);
            return removed;
        }

        internal static int CullDegenerateFaces(Mesh m)
        {
            var keep = new List<MeshFace>();
            int removed = 0;
            foreach (var f in m.F)
            {
                var ids = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                // Drop corners repeating the previous corner (same index or same position).
                var corners = new List<int>();
                foreach (var id in ids)
                    if (corners.Count == 0 || !SameVertex(m, corners[corners.Count - 1], id))
                        corners.Add(id);
                while (corners.Count > 1 && SameVertex(m, corners[0], corners[corners.Count - 1]))
                    corners.RemoveAt(corners.Count - 1);
                if (corners.Count == 4)
                    keep.Add(f);
                else if (corners.Count == 3 && !SameVertex(m, corners[0], corners[2]))
                    keep.Add(new MeshFace(corners[0], corners[1], corners[2]));
                else
                    removed++;
            }
            if (removed > 0 || keep.Count != m.F.Count)
            {
                m.F.Clear();
                m.F.AddRange(keep);
                m.m_faceNormals.m_normals.Clear();
            }
            return removed;
        }

        private static bool SameVertex(Mesh m, int a, int b)
        {
            return a == b || TriMesh.FloatKey(m.V[a]).Equals(TriMesh.FloatKey(m.V[b]));
        }

        internal static Vector3d FaceNormal(Mesh m, MeshFace f)
        {
            if (f.IsQuad)
                return Vector3d.CrossProduct(m.V[f.C] - m.V[f.A], m.V[f.D] - m.V[f.B]);
            return Vector3d.CrossProduct(m.V[f.B] - m.V[f.A], m.V[f.C] - m.V[f.A]);
        }

        internal static bool ComputeFaceNormals(Mesh m)
        {
            var list = m.m_faceNormals.m_normals;
            list.Clear();
            foreach (var f in m.F)
            {
                var n = FaceNormal(m, f);
                n.Unitize();
                list.Add(Vector3f.From(n));
            }
            return true;
        }

        internal static bool ComputeVertexNormals(Mesh m)
        {
            var acc = new Vector3d[m.V.Count];
            foreach (var f in m.F)
            {
                // The cross product's length is twice the area: an area-weighted sum.
                var n = FaceNormal(m, f);
                foreach (var id in f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C })
                    acc[id] = Vector3d.Add(acc[id], n);
            }
            var list = m.m_normals.m_normals;
            list.Clear();
            foreach (var n in acc)
            {
                var u = n;
                u.Unitize();
                list.Add(Vector3f.From(u));
            }
            ComputeFaceNormals(m);
            return true;
        }

        /// <summary>
        /// Merges vertices at one position; below a straight angle only among faces that meet across an edge at
        /// no more than the angle.
        /// </summary>
        internal static void Weld(Mesh m, double angle)
        {
            if (angle >= Math.PI - 1e-9)
            {
                CombineIdentical(m, true);
                ComputeVertexNormals(m);
                return;
            }
            var topo = MeshTopology.Build(m);
            var normals = m.F.Select(f => FaceNormal(m, f).Unit()).ToList();
            // Corner slots (face, corner index) grouped by topology vertex.
            var slots = new Dictionary<int, List<Tuple<int, int>>>();
            for (int fi = 0; fi < m.F.Count; fi++)
            {
                var ids = Corners(m.F[fi]);
                for (int k = 0; k < ids.Length; k++)
                {
                    int tv = topo.TopoOf(ids[k]);
                    List<Tuple<int, int>> l;
                    if (!slots.TryGetValue(tv, out l))
                        slots[tv] = l = new List<Tuple<int, int>>();
                    l.Add(Tuple.Create(fi, k));
                }
            }
            double cosTol = Math.Cos(angle);
            var newV = new List<Point3d>();
            var faceCorners = m.F.Select(f => Corners(f)).ToList();
            foreach (var kv in slots)
            {
                var list = kv.Value;
                int n = list.Count;
                var parent = Enumerable.Range(0, n).ToArray();
                Func<int, int> find = null;
                find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
                for (int i = 0; i < n; i++)
                    for (int j = i + 1; j < n; j++)
                    {
                        int fa = list[i].Item1, fb = list[j].Item1;
                        if (!topo.FacesShareEdgeAt(m, fa, fb, kv.Key))
                            continue;
                        if (normals[fa] * normals[fb] >= cosTol)
                            parent[find(i)] = find(j);
                    }
                var groupVertex = new Dictionary<int, int>();
                for (int i = 0; i < n; i++)
                {
                    int r = find(i);
                    int vid;
                    if (!groupVertex.TryGetValue(r, out vid))
                    {
                        vid = newV.Count;
                        newV.Add(m.V[Corners(m.F[list[i].Item1])[list[i].Item2]]);
                        groupVertex[r] = vid;
                    }
                    faceCorners[list[i].Item1][list[i].Item2] = vid;
                }
            }
            for (int fi = 0; fi < m.F.Count; fi++)
            {
                var c = faceCorners[fi];
                m.F[fi] = c.Length == 4 ? new MeshFace(c[0], c[1], c[2], c[3]) : new MeshFace(c[0], c[1], c[2]);
            }
            m.V.Clear();
            m.V.AddRange(newV);
            ComputeVertexNormals(m);
        }

        internal static int[] Corners(MeshFace f)
        {
            return f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
        }

        /// <summary>
        /// Makes faces agree in orientation across shared two-sided edges, keeping the first face of each piece.
        /// </summary>
        internal static int UnifyNormals(Mesh m)
        {
            var topo = MeshTopology.Build(m);
            int nf = m.F.Count;
            var visited = new bool[nf];
            int flipped = 0;
            var queue = new Queue<int>();
            for (int s = 0; s < nf; s++)
            {
                if (visited[s])
                    continue;
                visited[s] = true;
                queue.Enqueue(s);
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue();
                    var c = Corners(m.F[f]);
                    for (int k = 0; k < c.Length; k++)
                    {
                        int a = topo.TopoOf(c[k]), b = topo.TopoOf(c[(k + 1) % c.Length]);
                        if (a == b)
                            continue;
                        var faces = topo.FacesOfEdge(a, b);
                        if (faces.Count != 2)
                            continue;
                        int o = faces[0] == f ? faces[1] : faces[0];
                        if (o == f || visited[o])
                            continue;
                        visited[o] = true;
                        if (topo.FaceRuns(m, o, a, b))
                        {
                            var g = m.F[o];
                            m.F[o] = g.IsQuad ? new MeshFace(g.A, g.D, g.C, g.B) : new MeshFace(g.A, g.C, g.B);
                            flipped++;
                        }
                        queue.Enqueue(o);
                    }
                }
            }
            if (flipped > 0)
            {
                m.m_faceNormals.m_normals.Clear();
                if (m.m_normals.Count > 0)
                    ComputeVertexNormals(m);
            }
            return flipped;
        }

        /// <summary>
        /// Fills every closed naked boundary with triangles (made in the loop's best-fit plane).
        /// </summary>
        internal static bool FillHoles(Mesh m)
        {
            var topo = MeshTopology.Build(m);
            var loops = topo.NakedLoops(m);
            if (loops.Count == 0)
                return true;
            bool all = true;
            foreach (var loop in loops)
            {
                var pts = loop.Select(id => m.V[id]).ToList();
                Plane pl;
                if (!GeomUtil.FitPlane(pts, out pl))
                {
                    all = false;
                    continue;
                }
                var o = pl.m_origin;
                Func<int, double> x = id => (m.V[id] - o) * pl.m_x;
                Func<int, double> y = id => (m.V[id] - o) * pl.m_y;
                bool alongNormal = PolygonTriangulator.Area(loop, x, y) < 0;
                var tris = PolygonTriangulator.Triangulate(new List<List<int>> { loop }, x, y);
                if (tris.Count == 0)
                {
                    all = false;
                    continue;
                }
                foreach (var t in tris)
                    m.F.Add(alongNormal ? new MeshFace(t[0], t[1], t[2]) : new MeshFace(t[0], t[2], t[1]));
            }
            m.m_faceNormals.m_normals.Clear();
            return all;
        }

        internal static Mesh[] SplitDisjointPieces(Mesh m)
        {
            var topo = MeshTopology.Build(m);
            int nf = m.F.Count;
            var comp = new int[nf];
            for (int i = 0; i < nf; i++)
                comp[i] = -1;
            int nc = 0;
            var queue = new Queue<int>();
            for (int s = 0; s < nf; s++)
            {
                if (comp[s] >= 0)
                    continue;
                comp[s] = nc;
                queue.Enqueue(s);
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue();
                    var c = Corners(m.F[f]);
                    for (int k = 0; k < c.Length; k++)
                    {
                        int a = topo.TopoOf(c[k]), b = topo.TopoOf(c[(k + 1) % c.Length]);
                        if (a == b)
                            continue;
                        foreach (var o in topo.FacesOfEdge(a, b))
                            if (comp[o] < 0)
                            {
                                comp[o] = nc;
                                queue.Enqueue(o);
                            }
                    }
                }
                nc++;
            }
            bool haveN = m.m_normals.Count == m.V.Count;
            var result = new Mesh[nc];
            var maps = new Dictionary<int, int>[nc];
            for (int i = 0; i < nc; i++)
            {
                result[i] = new Mesh();
                maps[i] = new Dictionary<int, int>();
            }
            for (int f = 0; f < nf; f++)
            {
                var piece = result[comp[f]];
                var map = maps[comp[f]];
                var c = Corners(m.F[f]);
                var nc2 = new int[c.Length];
                for (int k = 0; k < c.Length; k++)
                {
                    int id;
                    if (!map.TryGetValue(c[k], out id))
                    {
                        id = piece.V.Count;
                        piece.V.Add(m.V[c[k]]);
                        if (haveN)
                            piece.m_normals.m_normals.Add(m.m_normals.m_normals[c[k]]);
                        map[c[k]] = id;
                    }
                    nc2[k] = id;
                }
                piece.F.Add(nc2.Length == 4 ? new MeshFace(nc2[0], nc2[1], nc2[2], nc2[3]) : new MeshFace(nc2[0], nc2[1], nc2[2]));
            }
            return result;
        }
    }

    /// <summary>
    /// Mesh topology: vertices at the same single-precision position are one topology vertex; edges join
    /// topology vertices and know the faces that use them.
    /// </summary>
    internal sealed class MeshTopology
    {
        private int[] m_topoOf;
        private readonly List<Point3d> m_points = new List<Point3d>();
        private readonly List<long> m_edges = new List<long>();
        private readonly Dictionary<long, int> m_edgeIndex = new Dictionary<long, int>(KeyComparer.Instance);
        private readonly List<List<int>> m_edgeFaces = new List<List<int>>();

        internal static MeshTopology Build(Mesh m)
        {
            var t = new MeshTopology();
            t.m_topoOf = new int[m.V.Count];
            var seen = new Dictionary<PosKey, int>();
            for (int i = 0; i < m.V.Count; i++)
            {
                var k = TriMesh.FloatKey(m.V[i]);
                int j;
                if (!seen.TryGetValue(k, out j))
                {
                    j = t.m_points.Count;
                    seen[k] = j;
                    t.m_points.Add(m.V[i]);
                }
                t.m_topoOf[i] = j;
            }
            for (int fi = 0; fi < m.F.Count; fi++)
            {
                var c = MeshOps.Corners(m.F[fi]);
                for (int k = 0; k < c.Length; k++)
                {
                    if (c[k] < 0 || c[k] >= m.V.Count || c[(k + 1) % c.Length] < 0 || c[(k + 1) % c.Length] >= m.V.Count)
                        continue;
                    int a = t.m_topoOf[c[k]], b = t.m_topoOf[c[(k + 1) % c.Length]];
                    if (a == b)
                        continue;
                    long key = TriMesh.UndirectedKey(a, b);
                    int e;
                    if (!t.m_edgeIndex.TryGetValue(key, out e))
                    {
                        e = t.m_edges.Count;
                        t.m_edgeIndex[key] = e;
                        t.m_edges.Add(key);
                        t.m_edgeFaces.Add(new List<int>());
                    }
                    t.m_edgeFaces[e].Add(fi);
                }
            }
            return t;
        }

        internal int TopoOf(int vertex)
        {
            return m_topoOf[vertex];
        }

        internal Point3d TopoPoint(int i)
        {
            return m_points[i];
        }

        internal int EdgeCount { get { return m_edges.Count; } }

        internal List<int> EdgeFaces(int e)
        {
            return m_edgeFaces[e];
        }

        internal Tuple<int, int> Edge(int e)
        {
            long k = m_edges[e];
            return Tuple.Create((int)(k >> 32), (int)(k & 0xffffffff));
        }

        internal List<int> FacesOfEdge(int a, int b)
        {
            int e;
            return m_edgeIndex.TryGetValue(TriMesh.UndirectedKey(a, b), out e) ? m_edgeFaces[e] : new List<int>();
        }

        /// <summary>True when faces fa and fb share an edge that ends at the topology vertex.</summary>
        internal bool FacesShareEdgeAt(Mesh m, int fa, int fb, int topoVertex)
        {
            var na = NeighboursIn(m, fa, topoVertex);
            var nb = NeighboursIn(m, fb, topoVertex);
            foreach (var u in na)
                if (nb.Contains(u))
                    return true;
            return false;
        }

        /// <summary>The topology vertices next to a topology vertex around a face.</summary>
        private List<int> NeighboursIn(Mesh m, int f, int topoVertex)
        {
            var c = MeshOps.Corners(m.F[f]);
            var r = new List<int>();
            for (int k = 0; k < c.Length; k++)
            {
                if (m_topoOf[c[k]] != topoVertex)
                    continue;
                r.Add(m_topoOf[c[(k + 1) % c.Length]]);
                r.Add(m_topoOf[c[(k + c.Length - 1) % c.Length]]);
            }
            return r;
        }

        /// <summary>True when face f runs from topology vertex a to b.</summary>
        internal bool FaceRuns(Mesh m, int f, int a, int b)
        {
            var c = MeshOps.Corners(m.F[f]);
            for (int k = 0; k < c.Length; k++)
                if (m_topoOf[c[k]] == a && m_topoOf[c[(k + 1) % c.Length]] == b)
                    return true;
            return false;
        }

        /// <summary>True when every edge has exactly two faces.</summary>
        internal bool IsClosed
        {
            get { return m_edges.Count > 0 && m_edgeFaces.All(f => f.Count == 2); }
        }

        /// <summary>Naked face sides as directed (vertex index) edges, in face order.</summary>
        private List<long> NakedDirected(Mesh m)
        {
            var result = new List<long>();
            for (int e = 0; e < m_edges.Count; e++)
            {
                if (m_edgeFaces[e].Count != 1)
                    continue;
                int f = m_edgeFaces[e][0];
                var c = MeshOps.Corners(m.F[f]);
                var pair = Edge(e);
                for (int k = 0; k < c.Length; k++)
                {
                    int a = m_topoOf[c[k]], b = m_topoOf[c[(k + 1) % c.Length]];
                    if ((a == pair.Item1 && b == pair.Item2) || (a == pair.Item2 && b == pair.Item1))
                    {
                        result.Add(TriMesh.EdgeKey(a, b));
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>Closed naked boundaries as loops of mesh vertex indices (one vertex per topology vertex).</summary>
        internal List<List<int>> NakedLoops(Mesh m)
        {
            var rep = new int[m_points.Count];
            for (int i = m_topoOf.Length - 1; i >= 0; i--)
                rep[m_topoOf[i]] = i;
            var loops = new List<List<int>>();
            var open = new List<List<int>>();
            SolidOps.ChainDirected(NakedDirected(m), loops, open);
            return loops.Select(l => l.Select(tv => rep[tv]).ToList()).ToList();
        }

        /// <summary>Naked boundaries as polylines, closed ones repeating their first point.</summary>
        internal List<Polyline> NakedPolylines(Mesh m)
        {
            var loops = new List<List<int>>();
            var open = new List<List<int>>();
            SolidOps.ChainDirected(NakedDirected(m), loops, open);
            var result = new List<Polyline>();
            foreach (var l in loops)
            {
                var pts = l.Select(tv => m_points[tv]).ToList();
                pts.Add(pts[0]);
                result.Add(new Polyline(pts));
            }
            foreach (var l in open)
                result.Add(new Polyline(l.Select(tv => m_points[tv])));
            return result;
        }
    }
}
