// Part of the RhinoCommon stand-in written for this project: the internal triangle-mesh kernel that
// Breps, meshes, sections and mass properties rest on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// A single-precision position used as a dictionary key.
    /// </summary>
    internal struct PosKey : IEquatable<PosKey>
    {
        private readonly float m_x, m_y, m_z;

        internal PosKey(float x, float y, float z)
        {
            m_x = x;
            m_y = y;
            m_z = z;
        }

        public bool Equals(PosKey o)
        {
            return m_x.Equals(o.m_x) && m_y.Equals(o.m_y) && m_z.Equals(o.m_z);
        }

        public override bool Equals(object obj)
        {
            return obj is PosKey && Equals((PosKey)obj);
        }

        public override int GetHashCode()
        {
            // 0 and -0 compare equal, so hash them alike.
            ulong h = (ulong)(m_x == 0 ? 0 : m_x.GetHashCode());
            h = h * 0x9E3779B97F4A7C15UL + (ulong)(m_y == 0 ? 0 : m_y.GetHashCode());
            h = h * 0x9E3779B97F4A7C15UL + (ulong)(m_z == 0 ? 0 : m_z.GetHashCode());
            return KeyComparer.Mix(h);
        }
    }

    /// <summary>
    /// Hashes packed vertex-pair keys well (the default hash of a long folds the two halves together).
    /// </summary>
    internal sealed class KeyComparer : IEqualityComparer<long>
    {
        internal static readonly KeyComparer Instance = new KeyComparer();

        internal static int Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            return (int)z;
        }

        public bool Equals(long a, long b)
        {
            return a == b;
        }

        public int GetHashCode(long k)
        {
            return Mix((ulong)k);
        }
    }

    /// <summary>
    /// A working triangle mesh: vertex positions, triangles (three indices each) and a face label per
    /// triangle. Vertices at the same single-precision position are one vertex for topology.
    /// </summary>
    internal sealed class TriMesh
    {
        internal List<Point3d> V = new List<Point3d>();
        internal List<int> T = new List<int>();
        internal List<int> F = new List<int>();

        internal int TriangleCount { get { return T.Count / 3; } }

        internal static long EdgeKey(int a, int b)
        {
            return ((long)a << 32) | (uint)b;
        }

        internal static long UndirectedKey(int a, int b)
        {
            return a < b ? EdgeKey(a, b) : EdgeKey(b, a);
        }

        internal void AddTriangle(int a, int b, int c, int face)
        {
            T.Add(a);
            T.Add(b);
            T.Add(c);
            F.Add(face);
        }

        internal static TriMesh FromBrep(Brep b)
        {
            var tm = new TriMesh();
            tm.V = new List<Point3d>(b.m_v);
            tm.T = new List<int>(b.m_t);
            tm.F = new List<int>(b.m_tf);
            return tm;
        }

        /// <summary>The triangles of one Brep face, with only the vertices they use.</summary>
        internal static TriMesh FromBrepFace(Brep b, int face)
        {
            var tm = new TriMesh();
            var map = new Dictionary<int, int>();
            foreach (var t in b.FaceTriangles(face))
            {
                var c = new int[3];
                for (int k = 0; k < 3; k++)
                {
                    int v = b.m_t[3 * t + k];
                    int id;
                    if (!map.TryGetValue(v, out id))
                    {
                        id = tm.V.Count;
                        tm.V.Add(b.m_v[v]);
                        map[v] = id;
                    }
                    c[k] = id;
                }
                tm.AddTriangle(c[0], c[1], c[2], face);
            }
            return tm;
        }

        /// <summary>A mesh's faces as triangles (a quad A,B,C,D becomes A,B,C and A,C,D), labelled by face index.</summary>
        internal static TriMesh FromMesh(Mesh m)
        {
            var tm = new TriMesh();
            tm.V = new List<Point3d>(m.V);
            int n = tm.V.Count;
            for (int i = 0; i < m.F.Count; i++)
            {
                var f = m.F[i];
                if (f.A < 0 || f.B < 0 || f.C < 0 || f.D < 0 || f.A >= n || f.B >= n || f.C >= n || f.D >= n)
                    continue;
                tm.AddTriangle(f.A, f.B, f.C, i);
                if (f.IsQuad)
                    tm.AddTriangle(f.A, f.C, f.D, i);
            }
            return tm;
        }

        internal TriMesh Clone()
        {
            var tm = new TriMesh();
            tm.V = new List<Point3d>(V);
            tm.T = new List<int>(T);
            tm.F = new List<int>(F);
            return tm;
        }

        /// <summary>Writes the triangles into a Brep, with the given face surfaces (one per face label).</summary>
        internal void ToBrep(Brep target, List<NurbsSurface> srf)
        {
            target.m_v = new List<Point3d>(V);
            target.m_t = new List<int>(T);
            target.m_tf = new List<int>(F);
            int faces = F.Count > 0 ? F.Max() + 1 : 0;
            var list = new List<NurbsSurface>();
            for (int i = 0; i < faces; i++)
                list.Add(srf != null && i < srf.Count ? srf[i] : null);
            target.m_srf = list;
            target.Changed();
        }

        internal Brep ToBrep(List<NurbsSurface> srf)
        {
            var b = new Brep();
            ToBrep(b, srf);
            return b;
        }

        /// <summary>Single-precision position key: vertices with equal keys are one topological vertex.</summary>
        internal static PosKey FloatKey(Point3d p)
        {
            return new PosKey((float)p.m_x, (float)p.m_y, (float)p.m_z);
        }

        /// <summary>
        /// Merges vertices at the same single-precision position (tolerance 0) or closer than the tolerance, and
        /// drops triangles that lose a corner.
        /// </summary>
        internal void Weld(double tol)
        {
            int[] map = tol > 0 ? ProximityMap(tol) : ExactMap();
            for (int i = 0; i < T.Count; i++)
                T[i] = map[T[i]];
            RemoveDegenerate();
        }

        private int[] ExactMap()
        {
            var map = new int[V.Count];
            var seen = new Dictionary<PosKey, int>();
            for (int i = 0; i < V.Count; i++)
            {
                var k = FloatKey(V[i]);
                int j;
                if (seen.TryGetValue(k, out j))
                    map[i] = j;
                else
                {
                    seen[k] = i;
                    map[i] = i;
                }
            }
            return map;
        }

        /// <summary>Maps each vertex to the first earlier vertex within the tolerance (grid hashing).</summary>
        private int[] ProximityMap(double tol)
        {
            var map = new int[V.Count];
            var grid = new Dictionary<Tuple<long, long, long>, List<int>>();
            double cell = tol * 2;
            for (int i = 0; i < V.Count; i++)
            {
                var p = V[i];
                long cx = (long)Math.Floor(p.m_x / cell), cy = (long)Math.Floor(p.m_y / cell), cz = (long)Math.Floor(p.m_z / cell);
                int found = -1;
                for (long dx = -1; dx <= 1 && found < 0; dx++)
                    for (long dy = -1; dy <= 1 && found < 0; dy++)
                        for (long dz = -1; dz <= 1 && found < 0; dz++)
                        {
                            List<int> bucket;
                            if (!grid.TryGetValue(Tuple.Create(cx + dx, cy + dy, cz + dz), out bucket))
                                continue;
                            foreach (var j in bucket)
                                if (V[j].DistanceTo(p) <= tol)
                                {
                                    found = j;
                                    break;
                                }
                        }
                if (found >= 0)
                    map[i] = found;
                else
                {
                    map[i] = i;
                    var key = Tuple.Create(cx, cy, cz);
                    List<int> b;
                    if (!grid.TryGetValue(key, out b))
                        grid[key] = b = new List<int>();
                    b.Add(i);
                }
            }
            return map;
        }

        /// <summary>Drops triangles with a repeated corner.</summary>
        internal void RemoveDegenerate()
        {
            var t2 = new List<int>(T.Count);
            var f2 = new List<int>(F.Count);
            for (int t = 0; t < TriangleCount; t++)
            {
                int a = T[3 * t], b = T[3 * t + 1], c = T[3 * t + 2];
                if (a == b || b == c || c == a)
                    continue;
                t2.Add(a);
                t2.Add(b);
                t2.Add(c);
                f2.Add(F[t]);
            }
            T = t2;
            F = f2;
        }

        /// <summary>
        /// Closes gaps where a naked edge runs past naked vertices of a neighbouring face (different samplings
        /// along a shared edge): such an edge is split at those vertices.
        /// </summary>
        internal void FixTJunctions(double tol)
        {
            if (!(tol > 0))
                return;
            for (int pass = 0; pass < 10; pass++)
            {
                var naked = NakedDirectedEdges();
                if (naked.Count == 0)
                    return;
                var nakedVerts = new HashSet<int>();
                foreach (var e in naked)
                {
                    nakedVerts.Add((int)(e >> 32));
                    nakedVerts.Add((int)(e & 0xffffffff));
                }
                var verts = nakedVerts.ToList();
                var owner = new Dictionary<long, int>(KeyComparer.Instance);
                for (int t = 0; t < TriangleCount; t++)
                    for (int k = 0; k < 3; k++)
                        owner[EdgeKey(T[3 * t + k], T[3 * t + (k + 1) % 3])] = t;
                var touched = new HashSet<int>();
                bool changed = false;
                foreach (var e in naked)
                {
                    int a = (int)(e >> 32), b = (int)(e & 0xffffffff);
                    int t;
                    if (!owner.TryGetValue(e, out t) || touched.Contains(t))
                        continue;
                    var pa = V[a];
                    var ab = V[b] - pa;
                    double len2 = ab * ab;
                    if (!(len2 > 0))
                        continue;
                    var hits = new List<Tuple<double, int>>();
                    foreach (var v in verts)
                    {
                        if (v == a || v == b)
                            continue;
                        var p = V[v];
                        double s = ((p - pa) * ab) / len2;
                        if (s <= 0 || s >= 1)
                            continue;
                        if (p.DistanceTo(pa) <= tol || p.DistanceTo(V[b]) <= tol)
                            continue;
                        if (p.DistanceTo(pa + ab * s) <= tol)
                            hits.Add(Tuple.Create(s, v));
                    }
                    if (hits.Count == 0)
                        continue;
                    hits.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                    int k0 = 0;
                    while (!(T[3 * t + k0] == a && T[3 * t + (k0 + 1) % 3] == b))
                        k0++;
                    int c = T[3 * t + (k0 + 2) % 3], f = F[t];
                    var chain = new List<int> { a };
                    chain.AddRange(hits.Select(h => h.Item2));
                    chain.Add(b);
                    T[3 * t] = chain[0];
                    T[3 * t + 1] = chain[1];
                    T[3 * t + 2] = c;
                    for (int i = 1; i + 1 < chain.Count; i++)
                        AddTriangle(chain[i], chain[i + 1], c, f);
                    touched.Add(t);
                    changed = true;
                }
                if (!changed)
                    return;
            }
        }

        /// <summary>A copy welded at single precision (the usual start of a topology operation).</summary>
        internal TriMesh Welded()
        {
            var c = Clone();
            c.Weld(0);
            c.CompactVertices();
            return c;
        }

        /// <summary>Drops vertices no triangle uses.</summary>
        internal void CompactVertices()
        {
            var map = new int[V.Count];
            for (int i = 0; i < map.Length; i++)
                map[i] = -1;
            var v2 = new List<Point3d>();
            for (int i = 0; i < T.Count; i++)
            {
                int v = T[i];
                if (map[v] < 0)
                {
                    map[v] = v2.Count;
                    v2.Add(V[v]);
                }
                T[i] = map[v];
            }
            V = v2;
        }

        /// <summary>Renumbers face labels 0..n-1 in order of use and gives the surfaces of the kept faces.</summary>
        internal void CompactFaces(List<NurbsSurface> srf, out List<NurbsSurface> kept)
        {
            var map = new Dictionary<int, int>();
            kept = new List<NurbsSurface>();
            for (int i = 0; i < F.Count; i++)
            {
                int f = F[i];
                int g;
                if (!map.TryGetValue(f, out g))
                {
                    g = map.Count;
                    map[f] = g;
                    kept.Add(srf != null && f >= 0 && f < srf.Count ? srf[f] : null);
                }
                F[i] = g;
            }
        }

        internal BoundingBox GetBoundingBox()
        {
            var b = BoundingBox.Empty;
            foreach (var i in T)
                b.Include(V[i]);
            return b;
        }

        internal double Size()
        {
            var b = GetBoundingBox();
            return b.IsValid ? b.Diagonal.Length : 0.0;
        }

        internal Vector3d TriangleNormal(int t)
        {
            var a = V[T[3 * t]];
            return Vector3d.CrossProduct(V[T[3 * t + 1]] - a, V[T[3 * t + 2]] - a);
        }

        /// <summary>
        /// True when every edge is run once in each direction (closed and consistently oriented), after welding.
        /// </summary>
        internal bool IsClosedOriented()
        {
            var w = Welded();
            if (w.TriangleCount == 0)
                return false;
            return w.NakedDirectedEdges().Count == 0 && w.EdgesManifold();
        }

        /// <summary>Directed edges whose reverse is not present (the boundary of an oriented surface).</summary>
        internal List<long> NakedDirectedEdges()
        {
            var count = new Dictionary<long, int>(KeyComparer.Instance);
            for (int t = 0; t < TriangleCount; t++)
                for (int k = 0; k < 3; k++)
                {
                    long key = EdgeKey(T[3 * t + k], T[3 * t + (k + 1) % 3]);
                    int c;
                    count.TryGetValue(key, out c);
                    count[key] = c + 1;
                }
            var naked = new List<long>();
            foreach (var kv in count)
            {
                int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xffffffff);
                int r;
                count.TryGetValue(EdgeKey(b, a), out r);
                for (int i = r; i < kv.Value; i++)
                    naked.Add(kv.Key);
            }
            return naked;
        }

        /// <summary>True when no undirected edge is used by more than two triangles.</summary>
        private bool EdgesManifold()
        {
            var count = new Dictionary<long, int>(KeyComparer.Instance);
            for (int t = 0; t < TriangleCount; t++)
                for (int k = 0; k < 3; k++)
                {
                    long key = UndirectedKey(T[3 * t + k], T[3 * t + (k + 1) % 3]);
                    int c;
                    count.TryGetValue(key, out c);
                    if (c >= 2)
                        return false;
                    count[key] = c + 1;
                }
            return true;
        }

        /// <summary>
        /// Signed volume by the divergence theorem (positive for outward faces) and the volume centroid,
        /// measured from the bounding-box centre for accuracy.
        /// </summary>
        internal double SignedVolume(out Point3d centroid)
        {
            // The volume and centroid are those of the flat triangles. For a curved solid they
            // only approximate the values that RhinoCommon computes from a Brep's exact surfaces.
            var bb = GetBoundingBox();
            var r = bb.IsValid ? bb.Center : Point3d.Origin;
            double vol = 0, cx = 0, cy = 0, cz = 0;
            for (int t = 0; t < TriangleCount; t++)
            {
                var a = V[T[3 * t]] - r;
                var b = V[T[3 * t + 1]] - r;
                var c = V[T[3 * t + 2]] - r;
                double v = (a * Vector3d.CrossProduct(b, c)) / 6.0;
                vol += v;
                cx += v * (a.m_x + b.m_x + c.m_x) / 4.0;
                cy += v * (a.m_y + b.m_y + c.m_y) / 4.0;
                cz += v * (a.m_z + b.m_z + c.m_z) / 4.0;
            }
            centroid = vol != 0 ? new Point3d(r.m_x + cx / vol, r.m_y + cy / vol, r.m_z + cz / vol) : r;
            return vol;
        }

        internal void FlipAll()
        {
            for (int t = 0; t < TriangleCount; t++)
            {
                int tmp = T[3 * t + 1];
                T[3 * t + 1] = T[3 * t + 2];
                T[3 * t + 2] = tmp;
            }
        }

        /// <summary>
        /// Inside test by the winding number (sum of solid angles), which does not depend on ray directions.
        /// Points within the tolerance of the surface count as inside unless strictly inside is asked for.
        /// </summary>
        internal bool IsPointInside(Point3d p, double tol, bool strictlyIn)
        {
            double dmin = double.MaxValue;
            double omega = 0;
            for (int t = 0; t < TriangleCount; t++)
            {
                var A = V[T[3 * t]];
                var B = V[T[3 * t + 1]];
                var C = V[T[3 * t + 2]];
                double d = GeomUtil.PointTriangleDistance(p, A, B, C);
                if (d < dmin)
                    dmin = d;
                var a = A - p;
                var b = B - p;
                var c = C - p;
                double la = a.Length, lb = b.Length, lc = c.Length;
                double num = a * Vector3d.CrossProduct(b, c);
                double den = la * lb * lc + (a * b) * lc + (b * c) * la + (c * a) * lb;
                omega += 2.0 * Math.Atan2(num, den);
            }
            if (dmin <= Math.Max(tol, 0.0))
                return !strictlyIn;
            return Math.Abs(omega) > 2.0 * Math.PI;
        }

        /// <summary>
        /// The plane of the triangles (all vertices within the tolerance of it), normal along the summed
        /// triangle normals, origin at the area centroid.
        /// </summary>
        internal bool TryGetPlane(out Plane plane, double tol)
        {
            plane = Plane.Unset;
            if (TriangleCount == 0)
                return false;
            var n = new Vector3d(0, 0, 0);
            double area = 0, cx = 0, cy = 0, cz = 0;
            for (int t = 0; t < TriangleCount; t++)
            {
                var cr = TriangleNormal(t);
                n = Vector3d.Add(n, cr);
                double a = cr.Length;
                var a0 = V[T[3 * t]];
                var a1 = V[T[3 * t + 1]];
                var a2 = V[T[3 * t + 2]];
                area += a;
                cx += a * (a0.m_x + a1.m_x + a2.m_x) / 3;
                cy += a * (a0.m_y + a1.m_y + a2.m_y) / 3;
                cz += a * (a0.m_z + a1.m_z + a2.m_z) / 3;
            }
            if (!n.Unitize() || !(area > 0))
                return false;
            var pl = new Plane(new Point3d(cx / area, cy / area, cz / area), n);
            double t0 = Math.Max(tol, Size() * 1e-12);
            foreach (var i in T)
                if (Math.Abs(pl.DistanceTo(V[i])) > t0)
                    return false;
            plane = pl;
            return true;
        }

        /// <summary>
        /// The section by a plane as polylines. Vertices on the plane count as lying on its positive side, so
        /// each crossing is found once; crossings are keyed by mesh edge, which chains them into loops.
        /// </summary>
        internal List<Polyline> Section(Plane plane)
        {
            var result = new List<Polyline>();
            var w = Welded();
            // Crossings are cut from flat triangles, so the section of a curved Brep is a polyline
            // through its facets. RhinoCommon instead sections the exact surfaces.
            int nt = w.TriangleCount;
            if (nt == 0 || !plane.IsValid)
                return result;
            double eps = Math.Max(w.Size() * 1e-12, 1e-300);
            var d = new double[w.V.Count];
            for (int i = 0; i < d.Length; i++)
            {
                double di = plane.DistanceTo(w.V[i]);
                d[i] = Math.Abs(di) <= eps ? 0.0 : di;
            }
            // Segments run from the crossing of an edge going + to - to the crossing of an edge going - to +.
            var segStart = new List<long>();
            var segEnd = new List<long>();
            var points = new Dictionary<long, Point3d>(KeyComparer.Instance);
            for (int t = 0; t < nt; t++)
            {
                long start = -1, end = -1;
                for (int k = 0; k < 3; k++)
                {
                    int a = w.T[3 * t + k], b = w.T[3 * t + (k + 1) % 3];
                    bool pa = d[a] >= 0, pb = d[b] >= 0;
                    if (pa == pb)
                        continue;
                    long key = UndirectedKey(a, b);
                    if (!points.ContainsKey(key))
                        points[key] = CrossingPoint(w.V, d, a, b);
                    if (pa)
                        start = key;
                    else
                        end = key;
                }
                if (start >= 0 && end >= 0)
                {
                    segStart.Add(start);
                    segEnd.Add(end);
                }
            }
            foreach (var chain in ChainSegments(segStart, segEnd))
            {
                var pts = new List<Point3d>();
                foreach (var key in chain)
                {
                    var p = points[key];
                    if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > eps)
                        pts.Add(p);
                }
                bool closed = chain.Count > 1 && chain[0] == chain[chain.Count - 1];
                if (closed && pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= eps)
                    pts[pts.Count - 1] = pts[0];
                if (pts.Count >= 2)
                    result.Add(new Polyline(pts));
            }
            return result;
        }

        /// <summary>The point where the plane crosses edge (a, b), computed the same way from both sides.</summary>
        internal static Point3d CrossingPoint(List<Point3d> v, double[] d, int a, int b)
        {
            // Order the ends by position, so the same edge gives the same point in any numbering.
            if (Before(v[b], v[a]))
            {
                int tmp = a;
                a = b;
                b = tmp;
            }
            if (d[a] == 0)
                return v[a];
            if (d[b] == 0)
                return v[b];
            double s = d[a] / (d[a] - d[b]);
            return Point3d.Lerp(v[a], v[b], s);
        }

        private static bool Before(Point3d p, Point3d q)
        {
            if (p.m_x != q.m_x)
                return p.m_x < q.m_x;
            if (p.m_y != q.m_y)
                return p.m_y < q.m_y;
            return p.m_z < q.m_z;
        }

        /// <summary>
        /// Chains segments (start key → end key) into key sequences: open chains first (from keys that no
        /// segment ends at), then loops, which repeat their first key at the end.
        /// </summary>
        internal static List<List<long>> ChainSegments(List<long> segStart, List<long> segEnd)
        {
            var byStart = new Dictionary<long, List<int>>(KeyComparer.Instance);
            var endCount = new Dictionary<long, int>(KeyComparer.Instance);
            for (int i = 0; i < segStart.Count; i++)
            {
                List<int> l;
                if (!byStart.TryGetValue(segStart[i], out l))
                    byStart[segStart[i]] = l = new List<int>();
                l.Add(i);
                int c;
                endCount.TryGetValue(segEnd[i], out c);
                endCount[segEnd[i]] = c + 1;
            }
            var used = new bool[segStart.Count];
            var chains = new List<List<long>>();
            Func<int, List<long>> walk = first =>
            {
                var chain = new List<long> { segStart[first] };
                int cur = first;
                while (true)
                {
                    used[cur] = true;
                    long e = segEnd[cur];
                    chain.Add(e);
                    List<int> next;
                    int nxt = -1;
                    if (byStart.TryGetValue(e, out next))
                        foreach (var n in next)
                            if (!used[n])
                            {
                                nxt = n;
                                break;
                            }
                    if (nxt < 0)
                        break;
                    cur = nxt;
                }
                return chain;
            };
            for (int i = 0; i < segStart.Count; i++)
                if (!used[i] && !endCount.ContainsKey(segStart[i]))
                    chains.Add(walk(i));
            for (int i = 0; i < segStart.Count; i++)
                if (!used[i])
                    chains.Add(walk(i));
            return chains;
        }

        /// <summary>The section by a plane as curves.</summary>
        internal Curve[] SectionCurves(Plane plane)
        {
            return Section(plane).Select(pl => (Curve)NurbsCurve.FromPolyline(pl)).ToArray();
        }

        /// <summary>
        /// Groups triangles into pieces connected through shared edges (after welding).
        /// </summary>
        internal List<TriMesh> Components()
        {
            var w = Welded();
            int nt = w.TriangleCount;
            var parent = new int[nt];
            for (int i = 0; i < nt; i++)
                parent[i] = i;
            Func<int, int> find = null;
            find = x =>
            {
                while (parent[x] != x)
                {
                    parent[x] = parent[parent[x]];
                    x = parent[x];
                }
                return x;
            };
            var firstTri = new Dictionary<long, int>(KeyComparer.Instance);
            for (int t = 0; t < nt; t++)
                for (int k = 0; k < 3; k++)
                {
                    long key = UndirectedKey(w.T[3 * t + k], w.T[3 * t + (k + 1) % 3]);
                    int o;
                    if (firstTri.TryGetValue(key, out o))
                    {
                        int ra = find(o), rb = find(t);
                        if (ra != rb)
                            parent[ra] = rb;
                    }
                    else
                        firstTri[key] = t;
                }
            var groups = new Dictionary<int, TriMesh>();
            var order = new List<TriMesh>();
            for (int t = 0; t < nt; t++)
            {
                int r = find(t);
                TriMesh g;
                if (!groups.TryGetValue(r, out g))
                {
                    g = new TriMesh { V = w.V };
                    groups[r] = g;
                    order.Add(g);
                }
                g.AddTriangle(w.T[3 * t], w.T[3 * t + 1], w.T[3 * t + 2], w.F[t]);
            }
            var result = new List<TriMesh>();
            foreach (var g in order)
            {
                var c = g.Clone();
                c.CompactVertices();
                result.Add(c);
            }
            return result;
        }
    }
}
