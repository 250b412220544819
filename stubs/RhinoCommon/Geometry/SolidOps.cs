// Part of the RhinoCommon stand-in written for this project: Brep construction, capping, plane
// clipping, splitting, Booleans with a convex operand, joins and sweeps, all on closed triangle meshes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Solid modelling on labelled triangle meshes.
    /// </summary>
    internal static class SolidOps
    {
        // ---------------------------------------------------------------- plane splitting and clipping

        /// <summary>
        /// Cuts the triangles of a welded mesh along a plane. Crossing points are made once per mesh edge, so
        /// neighbours share them. side[t] is -1 or +1 for each resulting triangle; a triangle lying in the plane
        /// goes to the side it bounds (-1 when it faces the plane normal).
        /// </summary>
        internal static TriMesh SplitByPlane(TriMesh w, Plane pl, double eps, out List<int> side)
        {
            var r = new TriMesh { V = new List<Point3d>(w.V) };
            side = new List<int>();
            var d = new double[w.V.Count];
            var s = new int[w.V.Count];
            for (int i = 0; i < d.Length; i++)
            {
                double di = pl.DistanceTo(w.V[i]);
                if (Math.Abs(di) <= eps)
                    di = 0;
                d[i] = di;
                s[i] = Math.Sign(di);
            }
            var cross = new Dictionary<long, int>(KeyComparer.Instance);
            Func<int, int, int> crossing = (a, b) =>
            {
                long key = TriMesh.UndirectedKey(a, b);
                int idx;
                if (!cross.TryGetValue(key, out idx))
                {
                    idx = r.V.Count;
                    r.V.Add(TriMesh.CrossingPoint(w.V, d, a, b));
                    cross[key] = idx;
                }
                return idx;
            };
            for (int t = 0; t < w.TriangleCount; t++)
            {
                int a = w.T[3 * t], b = w.T[3 * t + 1], c = w.T[3 * t + 2], f = w.F[t];
                int sa = s[a], sb = s[b], sc = s[c];
                bool anyPos = sa > 0 || sb > 0 || sc > 0, anyNeg = sa < 0 || sb < 0 || sc < 0;
                if (!anyPos || !anyNeg)
                {
                    int sd;
                    if (anyPos)
                        sd = 1;
                    else if (anyNeg)
                        sd = -1;
                    else
                        sd = w.TriangleNormal(t) * pl.m_z > 0 ? -1 : 1;
                    r.AddTriangle(a, b, c, f);
                    side.Add(sd);
                    continue;
                }
                // Rotate so that the special corner comes first.
                for (int k = 0; k < 3; k++)
                {
                    bool zeroFirst = sa == 0;
                    bool loneFirst = sa != 0 && sb != 0 && sc != 0 && sb == sc;
                    if (zeroFirst || loneFirst)
                        break;
                    int ta = a; a = b; b = c; c = ta;
                    int ts = sa; sa = sb; sb = sc; sc = ts;
                }
                if (sa == 0)
                {
                    int p = crossing(b, c);
                    r.AddTriangle(a, b, p, f);
                    side.Add(sb);
                    r.AddTriangle(a, p, c, f);
                    side.Add(sc);
                }
                else
                {
                    int p = crossing(a, b), q = crossing(c, a);
                    r.AddTriangle(a, p, q, f);
                    side.Add(sa);
                    r.AddTriangle(p, b, c, f);
                    side.Add(sb);
                    r.AddTriangle(p, c, q, f);
                    side.Add(sb);
                }
            }
            return r;
        }

        private static TriMesh Select(TriMesh m, List<int> side, int keep)
        {
            var r = new TriMesh { V = m.V };
            for (int t = 0; t < m.TriangleCount; t++)
                if (side[t] == keep)
                    r.AddTriangle(m.T[3 * t], m.T[3 * t + 1], m.T[3 * t + 2], m.F[t]);
            return r;
        }

        /// <summary>
        /// Clips a closed, consistently oriented mesh by a plane, keeps one side and closes the cut with flat caps
        /// labelled <paramref name="capLabel"/>. The result is closed again (it may be empty).
        /// </summary>
        internal static TriMesh ClipClosed(TriMesh w, Plane pl, bool keepNegative, double eps, int capLabel)
        {
            List<int> side;
            var split = SplitByPlane(w, pl, eps, out side);
            var kept = Select(split, side, keepNegative ? -1 : 1);
            kept.CompactVertices();
            if (kept.TriangleCount == 0)
                return kept;
            var loops = ChainLoops(kept.NakedDirectedEdges());
            if (loops.Count > 0)
                CapLoops(kept, loops, pl, capLabel);
            return kept;
        }

        /// <summary>
        /// Chains directed edges into loops of vertex ids (no repeated end); chains that do not close are dropped.
        /// </summary>
        internal static List<List<int>> ChainLoops(List<long> edges)
        {
            var loops = new List<List<int>>();
            var open = new List<List<int>>();
            ChainDirected(edges, loops, open);
            return loops;
        }

        internal static void ChainDirected(List<long> edges, List<List<int>> loops, List<List<int>> open)
        {
            var byStart = new Dictionary<int, List<int>>();
            var endCount = new Dictionary<int, int>();
            for (int i = 0; i < edges.Count; i++)
            {
                int a = (int)(edges[i] >> 32), b = (int)(edges[i] & 0xffffffff);
                List<int> l;
                if (!byStart.TryGetValue(a, out l))
                    byStart[a] = l = new List<int>();
                l.Add(i);
                int c;
                endCount.TryGetValue(b, out c);
                endCount[b] = c + 1;
            }
            var used = new bool[edges.Count];
            Func<int, List<int>> walk = first =>
            {
                var chain = new List<int> { (int)(edges[first] >> 32) };
                int cur = first;
                while (true)
                {
                    used[cur] = true;
                    int e = (int)(edges[cur] & 0xffffffff);
                    chain.Add(e);
                    if (e == chain[0])
                        break;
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
            for (int i = 0; i < edges.Count; i++)
            {
                if (used[i])
                    continue;
                int a = (int)(edges[i] >> 32);
                if (endCount.ContainsKey(a))
                    continue;
                open.Add(walk(i));
            }
            for (int i = 0; i < edges.Count; i++)
            {
                if (used[i])
                    continue;
                var chain = walk(i);
                if (chain.Count > 1 && chain[0] == chain[chain.Count - 1])
                {
                    chain.RemoveAt(chain.Count - 1);
                    if (chain.Count >= 3)
                        loops.Add(chain);
                }
                else
                    open.Add(chain);
            }
        }

        /// <summary>
        /// Closes naked loops (ids in naked-edge direction) lying in a plane with triangles: the caps run the loop
        /// edges the other way, so the shell stays consistently oriented.
        /// </summary>
        internal static void CapLoops(TriMesh m, List<List<int>> loops, Plane pl, int label)
        {
            var o = pl.m_origin;
            Func<int, double> x = id => (m.V[id] - o) * pl.m_x;
            Func<int, double> y = id => (m.V[id] - o) * pl.m_y;
            // The caps run the loops backwards; the largest reversed loop tells which way the caps face.
            var largest = loops.OrderByDescending(l => Math.Abs(PolygonTriangulator.Area(l, x, y))).First();
            bool capAlongNormal = PolygonTriangulator.Area(largest, x, y) < 0;
            var tris = PolygonTriangulator.Triangulate(loops, x, y);
            foreach (var t in tris)
            {
                if (capAlongNormal)
                    m.AddTriangle(t[0], t[1], t[2], label);
                else
                    m.AddTriangle(t[0], t[2], t[1], label);
            }
        }

        // ---------------------------------------------------------------- solids and convexity

        /// <summary>
        /// A closed, outward-oriented welded copy of a Brep or mesh (faces turned to agree where needed), or null
        /// when it is not closed.
        /// </summary>
        internal static TriMesh Solid(TriMesh tm)
        {
            var w = tm.Welded();
            if (w.TriangleCount == 0)
                return null;
            if (!w.IsClosedOriented())
            {
                UnifyOrientation(w);
                if (!w.IsClosedOriented())
                    return null;
            }
            Point3d c;
            if (w.SignedVolume(out c) < 0)
                w.FlipAll();
            return w;
        }

        /// <summary>
        /// The outward face planes of a closed convex mesh, or null when it is not convex.
        /// </summary>
        internal static List<Plane> ConvexPlanes(TriMesh w)
        {
            double size = w.Size();
            double tol = Math.Max(size * 1e-9, 1e-300);
            var planes = new List<Plane>();
            var offsets = new List<double>();
            for (int t = 0; t < w.TriangleCount; t++)
            {
                var n = w.TriangleNormal(t);
                if (n.Length <= size * size * 1e-14 || !n.Unitize())
                    continue;
                var a = w.V[w.T[3 * t]];
                double off = n * a.AsVector();
                bool found = false;
                for (int k = 0; k < planes.Count; k++)
                    if (planes[k].m_z * n > 1 - 1e-9 && Math.Abs(offsets[k] - off) <= tol)
                    {
                        found = true;
                        break;
                    }
                if (found)
                    continue;
                planes.Add(new Plane(a, n));
                offsets.Add(off);
            }
            foreach (var pl in planes)
                foreach (var i in w.T)
                    if (pl.DistanceTo(w.V[i]) > tol * 10)
                        return null;
            return planes;
        }

        private static double Eps(TriMesh a, TriMesh b)
        {
            var bb = a.GetBoundingBox();
            bb.Union(b.GetBoundingBox());
            return Math.Max(bb.Diagonal.Length * 1e-10, 1e-300);
        }

        /// <summary>
        /// Clips a closed mesh by convex planes (keeping their negative sides), capping after each cut.
        /// </summary>
        private static TriMesh ClipByConvex(TriMesh w, List<Plane> planes, double eps, ref int nextLabel)
        {
            return ClipByConvex(w, planes, eps, ref nextLabel, null);
        }

        /// <summary>
        /// As above; <paramref name="capPlane"/>, when given, records which plane each cap label belongs to.
        /// </summary>
        private static TriMesh ClipByConvex(TriMesh w, List<Plane> planes, double eps, ref int nextLabel, Dictionary<int, int> capPlane)
        {
            var cur = w;
            for (int pi = 0; pi < planes.Count; pi++)
            {
                var pl = planes[pi];
                bool crosses = false, anyAbove = false;
                foreach (var i in cur.T)
                {
                    double d = pl.DistanceTo(cur.V[i]);
                    if (d > eps)
                        anyAbove = true;
                    if (d < -eps)
                        crosses = true;
                }
                if (!anyAbove)
                    continue;
                if (!crosses)
                    return new TriMesh();
                if (capPlane != null)
                    capPlane[nextLabel] = pi;
                cur = ClipClosed(cur, pl, true, eps, nextLabel++);
                if (cur.TriangleCount == 0)
                    return cur;
            }
            return cur;
        }

        private static Brep[] ToBreps(IEnumerable<TriMesh> pieces, List<NurbsSurface> srf)
        {
            var list = new List<Brep>();
            foreach (var p in pieces)
            {
                if (p.TriangleCount == 0)
                    continue;
                var c = p.Clone();
                c.CompactVertices();
                List<NurbsSurface> kept;
                c.CompactFaces(srf, out kept);
                list.Add(c.ToBrep(kept.Select(s => s != null ? (NurbsSurface)s.Duplicate() : null).ToList()));
            }
            return list.ToArray();
        }

        private static bool BoxesOverlap(TriMesh a, TriMesh b, double eps)
        {
            var x = a.GetBoundingBox();
            var y = b.GetBoundingBox();
            return x.m_min.m_x <= y.m_max.m_x + eps && y.m_min.m_x <= x.m_max.m_x + eps
                && x.m_min.m_y <= y.m_max.m_y + eps && y.m_min.m_y <= x.m_max.m_y + eps
                && x.m_min.m_z <= y.m_max.m_z + eps && y.m_min.m_z <= x.m_max.m_z + eps;
        }

        /// <summary>
        /// A ∩ B for closed meshes when one is convex: pieces of the other, clipped. Null when neither is convex or
        /// either is open.
        /// </summary>
        internal static List<TriMesh> IntersectSolids(TriMesh a, TriMesh b, out bool swapped)
        {
            swapped = false;
            var sa = Solid(a);
            var sb = Solid(b);
            if (sa == null || sb == null)
                return null;
            double eps = Eps(sa, sb);
            var planes = ConvexPlanes(sb);
            var target = sa;
            if (planes == null)
            {
                planes = ConvexPlanes(sa);
                if (planes == null)
                    return null;
                target = sb;
                swapped = true;
            }
            if (!BoxesOverlap(sa, sb, eps))
                return new List<TriMesh>();
            int label = target.F.Count > 0 ? target.F.Max() + 1 : 0;
            var clipped = ClipByConvex(target, planes, eps, ref label);
            return clipped.TriangleCount > 0 ? clipped.Components() : new List<TriMesh>();
        }

        /// <summary>
        /// A \ B for closed meshes when B is convex: the part of A's surface outside B, closed by the faces of
        /// A ∩ B that lie on B's planes, turned round. Null when B is not convex or either is open.
        /// </summary>
        internal static List<TriMesh> SubtractConvex(TriMesh a, TriMesh b)
        {
            var sa = Solid(a);
            var sb = Solid(b);
            if (sa == null || sb == null)
                return null;
            var planes = ConvexPlanes(sb);
            if (planes == null)
                return null;
            double eps = Eps(sa, sb);
            if (!BoxesOverlap(sa, sb, eps))
                return sa.Components();
            int capBase = sa.F.Count > 0 ? sa.F.Max() + 1 : 0;
            int label = capBase;
            var inside = ClipByConvex(sa, planes, eps, ref label);
            // A's surface cut along every plane of B; the pieces outside B are kept.
            var cur = sa;
            foreach (var pl in planes)
            {
                List<int> side;
                cur = SplitByPlane(cur, pl, eps, out side);
            }
            var result = new TriMesh();
            result.V.AddRange(cur.V);
            for (int t = 0; t < cur.TriangleCount; t++)
                if (!InsideConvex(cur, t, planes, eps))
                    result.AddTriangle(cur.T[3 * t], cur.T[3 * t + 1], cur.T[3 * t + 2], cur.F[t]);
            int vo = result.V.Count;
            result.V.AddRange(inside.V);
            for (int t = 0; t < inside.TriangleCount; t++)
                if (inside.F[t] >= capBase)
                    result.AddTriangle(inside.T[3 * t] + vo, inside.T[3 * t + 2] + vo, inside.T[3 * t + 1] + vo, inside.F[t]);
            if (result.TriangleCount == 0)
                return new List<TriMesh>();
            var welded = result.Welded();
            if (welded.IsClosedOriented())
                return welded.Components();
            // Should the two parts not meet exactly, fall back to pieces that do not overlap:
            // A ∩ (outside face i of B) ∩ (inside the faces before i).
            var pieces = new List<TriMesh>();
            for (int i = 0; i < planes.Count; i++)
            {
                var pl = planes[i];
                var flipped = new Plane(pl.m_origin, pl.m_x, -pl.m_y, -pl.m_z);
                var piece = ClipByConvex(sa, new List<Plane> { flipped }, eps, ref label);
                if (piece.TriangleCount == 0)
                    continue;
                piece = ClipByConvex(piece, planes.Take(i).ToList(), eps, ref label);
                if (piece.TriangleCount > 0)
                    pieces.AddRange(piece.Components());
            }
            return pieces;
        }

        /// <summary>
        /// True when a triangle (already cut along the planes) lies inside the convex solid. A triangle in one of
        /// its face planes counts as inside when it faces the same way as that face, outside when it faces away.
        /// </summary>
        private static bool InsideConvex(TriMesh m, int t, List<Plane> planes, double eps)
        {
            var c = (m.V[m.T[3 * t]] + m.V[m.T[3 * t + 1]] + m.V[m.T[3 * t + 2]]) / 3.0;
            Vector3d n = new Vector3d(0, 0, 0);
            bool haveN = false;
            foreach (var pl in planes)
            {
                double d = pl.DistanceTo(c);
                if (d < -eps)
                    continue;
                if (d > eps)
                    return false;
                if (!haveN)
                {
                    n = m.TriangleNormal(t);
                    haveN = true;
                }
                if (n * pl.m_z <= 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The index of the face plane of the convex solid that a triangle lies on from outside (facing away, within
        /// that face), or -1.
        /// </summary>
        private static int TouchingFace(TriMesh m, int t, List<Plane> planes, double eps)
        {
            var c = (m.V[m.T[3 * t]] + m.V[m.T[3 * t + 1]] + m.V[m.T[3 * t + 2]]) / 3.0;
            int on = -1;
            for (int i = 0; i < planes.Count; i++)
            {
                double d = planes[i].DistanceTo(c);
                if (d > eps)
                    return -1;
                if (d >= -eps)
                {
                    if (on >= 0 || m.TriangleNormal(t) * planes[i].m_z >= 0)
                        return -1;
                    on = i;
                }
            }
            return on;
        }

        /// <summary>
        /// A ∪ B for closed meshes when B is convex: A's surface outside B, and each face of B less the part of it
        /// inside A (the faces of A ∩ B on B's planes). Null when the result does not close.
        /// </summary>
        internal static List<TriMesh> UniteConvex(TriMesh sa, TriMesh sb, List<Plane> planes)
        {
            double eps = Eps(sa, sb);
            if (!BoxesOverlap(sa, sb, eps))
                return new List<TriMesh> { sa, sb };
            int capBase = sa.F.Count > 0 ? sa.F.Max() + 1 : 0;
            int label = capBase;
            var capPlane = new Dictionary<int, int>();
            var inside = ClipByConvex(sa, planes, eps, ref label, capPlane);
            if (inside.TriangleCount > 0 && capPlane.Count == 0)
                return new List<TriMesh> { sb };
            var cur = sa;
            foreach (var pl in planes)
            {
                List<int> side;
                cur = SplitByPlane(cur, pl, eps, out side);
            }
            // A's faces lying on a face of B from outside (touching solids) are shared walls: both go.
            var touchPlane = new int[cur.TriangleCount];
            bool touching = false;
            var result = new TriMesh();
            result.V.AddRange(cur.V);
            for (int t = 0; t < cur.TriangleCount; t++)
            {
                touchPlane[t] = TouchingFace(cur, t, planes, eps);
                if (touchPlane[t] >= 0)
                {
                    touching = true;
                    continue;
                }
                if (!InsideConvex(cur, t, planes, eps))
                    result.AddTriangle(cur.T[3 * t], cur.T[3 * t + 1], cur.T[3 * t + 2], cur.F[t]);
            }
            if (inside.TriangleCount == 0 && !touching)
                return new List<TriMesh> { sa, sb };
            int faceLabel = label;
            for (int i = 0; i < planes.Count; i++)
            {
                var pl = planes[i];
                // B's face on this plane.
                var face = new TriMesh { V = sb.V };
                for (int t = 0; t < sb.TriangleCount; t++)
                {
                    var n = sb.TriangleNormal(t);
                    if (!n.Unitize() || n * pl.m_z < 1 - 1e-9 || Math.Abs(pl.DistanceTo(sb.V[sb.T[3 * t]])) > eps)
                        continue;
                    face.AddTriangle(sb.T[3 * t], sb.T[3 * t + 1], sb.T[3 * t + 2], faceLabel);
                }
                var caps = new TriMesh();
                caps.V.AddRange(inside.V);
                for (int t = 0; t < inside.TriangleCount; t++)
                {
                    int pi;
                    if (inside.F[t] >= capBase && capPlane.TryGetValue(inside.F[t], out pi) && pi == i)
                        caps.AddTriangle(inside.T[3 * t], inside.T[3 * t + 1], inside.T[3 * t + 2], faceLabel);
                }
                // Touching faces of A cover B's face too (turned to face B's way).
                int to = caps.V.Count;
                caps.V.AddRange(cur.V);
                for (int t = 0; t < cur.TriangleCount; t++)
                    if (touchPlane[t] == i)
                        caps.AddTriangle(cur.T[3 * t] + to, cur.T[3 * t + 2] + to, cur.T[3 * t + 1] + to, faceLabel);
                caps = caps.Welded();
                List<int[]> tris;
                List<Point3d> pts;
                if (caps.TriangleCount == 0)
                {
                    pts = sb.V;
                    tris = new List<int[]>();
                    for (int t = 0; t < face.TriangleCount; t++)
                        tris.Add(new[] { face.T[3 * t], face.T[3 * t + 1], face.T[3 * t + 2] });
                }
                else if (!FaceLessCaps(face, caps, pl, eps, out pts, out tris))
                    return null;
                int vo = result.V.Count;
                result.V.AddRange(pts);
                foreach (var tr in tris)
                    result.AddTriangle(tr[0] + vo, tr[1] + vo, tr[2] + vo, faceLabel);
                faceLabel++;
            }
            var welded = result.Welded();
            welded.FixTJunctions(eps * 10);
            if (!welded.IsClosedOriented())
                return null;
            return welded.Components();
        }

        /// <summary>
        /// The part of a flat convex face not covered by cap triangles on the same plane, triangulated facing the
        /// plane normal. The face boundary is split at every cap vertex lying on it.
        /// </summary>
        private static bool FaceLessCaps(TriMesh face, TriMesh caps, Plane pl, double eps, out List<Point3d> pts, out List<int[]> tris)
        {
            pts = new List<Point3d>();
            tris = new List<int[]>();
            var fw = face.Clone();
            fw.CompactVertices();
            var faceLoops = ChainLoops(fw.NakedDirectedEdges());
            if (faceLoops.Count != 1)
                return false;
            var corners = faceLoops[0].Select(id => fw.V[id]).ToList();
            var cw = caps.Clone();
            cw.CompactVertices();
            var capEdges = cw.NakedDirectedEdges();
            // Local points: cap vertices first, then face corners not already among them.
            pts.AddRange(cw.V);
            var cornerIds = new List<int>();
            foreach (var c in corners)
            {
                int found = -1;
                for (int k = 0; k < cw.V.Count; k++)
                    if (cw.V[k].DistanceTo(c) <= eps)
                    {
                        found = k;
                        break;
                    }
                if (found < 0)
                {
                    found = pts.Count;
                    pts.Add(c);
                }
                cornerIds.Add(found);
            }
            var capSet = new HashSet<long>(capEdges);
            var edges = new List<long>();
            int nc = cornerIds.Count;
            for (int k = 0; k < nc; k++)
            {
                int a = cornerIds[k], b = cornerIds[(k + 1) % nc];
                var pa = pts[a];
                var ab = pts[b] - pa;
                double len2 = ab * ab;
                var on = new List<Tuple<double, int>>();
                for (int v = 0; v < cw.V.Count; v++)
                {
                    if (v == a || v == b)
                        continue;
                    double s = ((cw.V[v] - pa) * ab) / len2;
                    if (s <= 0 || s >= 1)
                        continue;
                    if (cw.V[v].DistanceTo(pa + ab * s) <= eps)
                        on.Add(Tuple.Create(s, v));
                }
                on.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                var chain = new List<int> { a };
                chain.AddRange(on.Select(o => o.Item2));
                chain.Add(b);
                for (int j = 0; j + 1 < chain.Count; j++)
                {
                    long e = TriMesh.EdgeKey(chain[j], chain[j + 1]);
                    // A stretch of the face boundary that a cap edge runs along is covered.
                    if (!capSet.Contains(e))
                        edges.Add(e);
                }
            }
            foreach (var e in capEdges)
            {
                int a = (int)(e >> 32), b = (int)(e & 0xffffffff);
                if (OnFaceBoundary(pts, cornerIds, a, b, eps))
                    continue;
                edges.Add(TriMesh.EdgeKey(b, a));
            }
            var loops = ChainLoops(edges);
            if (loops.Count == 0)
                return true;
            var o = pl.m_origin;
            var local = pts;
            Func<int, double> x = id => (local[id] - o) * pl.m_x;
            Func<int, double> y = id => (local[id] - o) * pl.m_y;
            tris = PolygonTriangulator.Triangulate(loops, x, y);
            return true;
        }

        private static bool OnFaceBoundary(List<Point3d> pts, List<int> cornerIds, int a, int b, double eps)
        {
            int nc = cornerIds.Count;
            for (int k = 0; k < nc; k++)
            {
                var p = pts[cornerIds[k]];
                var q = pts[cornerIds[(k + 1) % nc]];
                if (DistanceToSegment(pts[a], p, q) <= eps && DistanceToSegment(pts[b], p, q) <= eps)
                    return true;
            }
            return false;
        }

        private static double DistanceToSegment(Point3d x, Point3d p, Point3d q)
        {
            var d = q - p;
            double len2 = d * d;
            double s = len2 > 0 ? ((x - p) * d) / len2 : 0;
            s = Math.Max(0, Math.Min(1, s));
            return x.DistanceTo(p + d * s);
        }

        /// <summary>
        /// The tolerance is never read, and a result comes only when one operand is convex once
        /// meshed. RhinoCommon's Boolean intersection works on general closed Breps and uses the
        /// tolerance it is given.
        /// </summary>
        internal static Brep[] BooleanIntersection(Brep a, Brep b, double tol)
        {
            if (!a.IsValid || !b.IsValid)
                return null;
            bool swapped;
            var pieces = IntersectSolids(TriMesh.FromBrep(a), TriMesh.FromBrep(b), out swapped);
            if (pieces == null)
                return null;
            return ToBreps(pieces, swapped ? b.m_srf : a.m_srf);
        }

        /// <summary>
        /// This works only when the second Brep is a closed solid that is convex once meshed, and
        /// the tolerance is never read. RhinoCommon's Boolean difference subtracts general closed
        /// Breps within the given tolerance.
        /// </summary>
        internal static Brep[] BooleanDifference(Brep a, Brep b, double tol)
        {
            if (!a.IsValid || !b.IsValid)
                return null;
            var pieces = SubtractConvex(TriMesh.FromBrep(a), TriMesh.FromBrep(b));
            if (pieces == null)
                return null;
            return ToBreps(pieces, a.m_srf);
        }

        /// <summary>
        /// The tolerance is not read, and the cutter must be a closed convex solid once meshed, or
        /// the result is null. RhinoCommon's Boolean split handles general closed Breps within the
        /// tolerance.
        /// </summary>
        internal static Brep[] BooleanSplit(Brep a, Brep b, double tol)
        {
            if (!a.IsValid || !b.IsValid)
                return null;
            var ta = TriMesh.FromBrep(a);
            var tb = TriMesh.FromBrep(b);
            var sb = Solid(tb);
            if (sb == null || ConvexPlanes(sb) == null)
                return null;
            bool swapped;
            var inside = IntersectSolids(ta, tb, out swapped);
            var outside = SubtractConvex(ta, tb);
            if (inside == null || outside == null)
                return null;
            var all = ToBreps(inside, a.m_srf).Concat(ToBreps(outside, a.m_srf)).ToArray();
            return all;
        }

        /// <summary>
        /// Union of closed Breps, merged one by one: each pair that overlaps must have a convex member. Breps that do
        /// not overlap come back as separate pieces. Null when a pair cannot be merged (a failed Boolean).
        /// </summary>
        internal static Brep[] BooleanUnion(List<Brep> breps, double tol)
        {
            // The tolerance is never read here, while RhinoCommon's Boolean union uses it and does
            // not need a convex member in each overlapping pair.
            if (breps.Count == 0)
                return null;
            var pieces = new List<TriMesh>();
            var srf = new List<NurbsSurface>();
            foreach (var b in breps)
            {
                if (!b.IsValid)
                    return null;
                var s = Solid(TriMesh.FromBrep(b));
                if (s == null)
                    return null;
                // Face labels made unique across inputs.
                for (int i = 0; i < s.F.Count; i++)
                    s.F[i] += srf.Count;
                srf.AddRange(b.m_srf);
                var merged = s;
                var rest = new List<TriMesh>();
                foreach (var p in pieces)
                {
                    double eps = Eps(p, merged);
                    if (!BoxesOverlap(p, merged, eps))
                    {
                        rest.Add(p);
                        continue;
                    }
                    var pl = ConvexPlanes(merged);
                    List<TriMesh> u;
                    if (pl != null)
                        u = UniteConvex(p, merged, pl);
                    else
                    {
                        pl = ConvexPlanes(p);
                        if (pl == null)
                            return null;
                        u = UniteConvex(merged, p, pl);
                    }
                    if (u == null)
                        return null;
                    if (u.Count == 1)
                        merged = u[0];
                    else
                        rest.Add(p);
                }
                rest.Add(merged);
                pieces = rest;
            }
            // Labels of cap faces made during merging have no surface.
            return ToBreps(pieces, srf);
        }

        /// <summary>
        /// Each pair needs a convex member, and one invalid mesh makes the whole call return null.
        /// RhinoCommon's mesh Boolean intersection is not limited to convex operands.
        /// </summary>
        internal static Mesh[] MeshBooleanIntersection(List<Mesh> first, List<Mesh> second)
        {
            var result = new List<Mesh>();
            foreach (var a in first)
                foreach (var b in second)
                {
                    if (!a.IsValid || !b.IsValid)
                        return null;
                    bool swapped;
                    var pieces = IntersectSolids(TriMesh.FromMesh(a), TriMesh.FromMesh(b), out swapped);
                    if (pieces == null)
                        return null;
                    foreach (var p in pieces)
                        result.Add(MeshOps.ToMesh(p));
                }
            return result.ToArray();
        }

        // ---------------------------------------------------------------- splitting by a cutter

        /// <summary>
        /// Splits a Brep's surface by a closed convex cutter into connected pieces inside and outside the cutter.
        /// Empty when nothing is cut.
        /// </summary>
        internal static Brep[] Split(Brep brep, Brep cutter, double tol)
        {
            // Only a closed cutter that is convex once meshed can split here, and any other cutter
            // gives an empty array. RhinoCommon splits by general cutting Breps. The tolerance is
            // not read.
            var sc = Solid(TriMesh.FromBrep(cutter));
            if (sc == null)
                return new Brep[0];
            var planes = ConvexPlanes(sc);
            if (planes == null)
                return new Brep[0];
            var w = TriMesh.FromBrep(brep).Welded();
            double eps = Eps(w, sc);
            if (!BoxesOverlap(w, sc, eps))
                return new Brep[0];
            var cur = w;
            foreach (var pl in planes)
            {
                List<int> side;
                cur = SplitByPlane(cur, pl, eps, out side);
            }
            // Inside the cutter when the centroid is on the inner side of every plane.
            int nt = cur.TriangleCount;
            var inside = new bool[nt];
            int nIn = 0;
            for (int t = 0; t < nt; t++)
            {
                var c = (cur.V[cur.T[3 * t]] + cur.V[cur.T[3 * t + 1]] + cur.V[cur.T[3 * t + 2]]) / 3.0;
                bool inAll = true;
                foreach (var pl in planes)
                    if (pl.DistanceTo(c) > eps)
                    {
                        inAll = false;
                        break;
                    }
                inside[t] = inAll;
                if (inAll)
                    nIn++;
            }
            if (nIn == 0 || nIn == nt)
                return new Brep[0];
            var pieces = new List<TriMesh>();
            foreach (var flag in new[] { true, false })
            {
                var part = new TriMesh { V = cur.V };
                for (int t = 0; t < nt; t++)
                    if (inside[t] == flag)
                        part.AddTriangle(cur.T[3 * t], cur.T[3 * t + 1], cur.T[3 * t + 2], cur.F[t]);
                pieces.AddRange(part.Components());
            }
            return ToBreps(pieces, brep.m_srf);
        }

        // ---------------------------------------------------------------- capping and planar faces

        internal static Brep CapPlanarHoles(Brep b, double tol)
        {
            var w = TriMesh.FromBrep(b).Welded();
            var loops = ChainLoops(w.NakedDirectedEdges());
            if (loops.Count == 0)
                return null;
            double t = Math.Max(tol, w.Size() * 1e-12);
            var planes = new List<Plane>();
            var planar = new List<int>();
            for (int i = 0; i < loops.Count; i++)
            {
                Plane pl;
                var pts = loops[i].Select(id => w.V[id]).ToList();
                if (!GeomUtil.FitPlane(pts, out pl))
                    continue;
                if (pts.Any(p => Math.Abs(pl.DistanceTo(p)) > t))
                    continue;
                planes.Add(pl);
                planar.Add(i);
            }
            if (planar.Count == 0)
                return null;
            int label = w.F.Count > 0 ? w.F.Max() + 1 : 0;
            var done = new bool[planar.Count];
            for (int i = 0; i < planar.Count; i++)
            {
                if (done[i])
                    continue;
                var group = new List<List<int>> { loops[planar[i]] };
                done[i] = true;
                for (int j = i + 1; j < planar.Count; j++)
                {
                    if (done[j])
                        continue;
                    if (Math.Abs(planes[i].m_z * planes[j].m_z) < 1 - 1e-6)
                        continue;
                    if (Math.Abs(planes[i].DistanceTo(planes[j].m_origin)) > t)
                        continue;
                    group.Add(loops[planar[j]]);
                    done[j] = true;
                }
                CapLoops(w, group, planes[i], label++);
            }
            var srf = new List<NurbsSurface>(b.m_srf.Select(s => s != null ? (NurbsSurface)s.Duplicate() : null));
            return w.ToBrep(srf);
        }

        internal static Brep[] CreatePlanarBreps(Curve c, double tol)
        {
            if (!c.IsClosed)
                return null;
            Plane pl;
            if (!c.TryGetPlane(out pl, Math.Max(tol, c.ClosedTolerance())))
                return null;
            var tm = new TriMesh();
            var pts = new List<Point3d>(c.m_pts);
            pts.RemoveAt(pts.Count - 1);
            tm.V = pts;
            var loop = Enumerable.Range(0, pts.Count).ToList();
            var o = pl.m_origin;
            Func<int, double> x = id => (pts[id] - o) * pl.m_x;
            Func<int, double> y = id => (pts[id] - o) * pl.m_y;
            foreach (var t in PolygonTriangulator.Triangulate(new List<List<int>> { loop }, x, y))
                tm.AddTriangle(t[0], t[1], t[2], 0);
            if (tm.TriangleCount == 0)
                return null;
            tm.Weld(0);
            tm.CompactVertices();
            return new[] { tm.ToBrep(new List<NurbsSurface> { null }) };
        }

        /// <summary>The solid box from eight corners (bottom four, top four), outward; null when it has no volume.</summary>
        internal static Brep CreateFromBox(Point3d[] c)
        {
            // The faces come out as triangles with no surface behind them (six null surface
            // entries). RhinoCommon's box Brep has six planar surface faces.
            if (c.Length != 8 || c.Any(p => !p.IsValid))
                return null;
            var tm = new TriMesh { V = new List<Point3d>(c) };
            int[][] quads =
            {
                new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
                new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 },
            };
            for (int f = 0; f < 6; f++)
            {
                var q = quads[f];
                tm.AddTriangle(q[0], q[1], q[2], f);
                tm.AddTriangle(q[0], q[2], q[3], f);
            }
            Point3d cen;
            double vol = tm.SignedVolume(out cen);
            double size = tm.Size();
            if (!(Math.Abs(vol) > size * size * size * 1e-12))
                return null;
            if (vol < 0)
                tm.FlipAll();
            return tm.ToBrep(new List<NurbsSurface>(new NurbsSurface[6]));
        }

        internal static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, double tol)
        {
            // Only flat Breps are offset here, and a Brep that does not lie in one plane gives
            // null. RhinoCommon offsets curved Breps as well.
            var w = TriMesh.FromBrep(brep).Welded();
            Plane pl;
            if (!w.TryGetPlane(out pl, Math.Max(tol, w.Size() * 1e-9)))
                return null;
            var move = pl.m_z * distance;
            int nv = w.V.Count;
            int faces = w.F.Count > 0 ? w.F.Max() + 1 : 0;
            var srf = new List<NurbsSurface>();
            for (int i = 0; i < faces; i++)
                srf.Add(i < brep.m_srf.Count && brep.m_srf[i] != null ? (NurbsSurface)brep.m_srf[i].Duplicate() : null);
            if (!solid)
            {
                var off = w.Clone();
                for (int i = 0; i < off.V.Count; i++)
                    off.V[i] = off.V[i] + move;
                var xf = Transform.Translation(move);
                foreach (var s in srf)
                    if (s != null)
                        s.Transform(xf);
                return new[] { off.ToBrep(srf) };
            }
            var r = new TriMesh { V = new List<Point3d>(w.V) };
            for (int i = 0; i < nv; i++)
                r.V.Add(w.V[i] + move);
            var naked = w.NakedDirectedEdges();
            for (int t = 0; t < w.TriangleCount; t++)
            {
                int a = w.T[3 * t], b = w.T[3 * t + 1], c = w.T[3 * t + 2];
                r.AddTriangle(a, c, b, w.F[t]);
                r.AddTriangle(a + nv, b + nv, c + nv, w.F[t] + faces);
            }
            int label = 2 * faces;
            foreach (var e in naked)
            {
                int a = (int)(e >> 32), b = (int)(e & 0xffffffff);
                r.AddTriangle(a, b, b + nv, label);
                r.AddTriangle(a, b + nv, a + nv, label);
                label++;
            }
            var allSrf = new List<NurbsSurface>(srf);
            var moved = Transform.Translation(move);
            foreach (var s in srf)
            {
                var m = s != null ? (NurbsSurface)s.Duplicate() : null;
                if (m != null)
                    m.Transform(moved);
                allSrf.Add(m);
            }
            Point3d cen;
            if (r.SignedVolume(out cen) < 0)
                r.FlipAll();
            return new[] { r.ToBrep(allSrf) };
        }

        // ---------------------------------------------------------------- joins and conversions

        internal static Brep[] JoinBreps(List<Brep> breps, double tol)
        {
            var all = new TriMesh();
            var srf = new List<NurbsSurface>();
            foreach (var b in breps)
            {
                int vo = all.V.Count, fo = srf.Count;
                all.V.AddRange(b.m_v);
                for (int t = 0; t < b.TriangleCount; t++)
                    all.AddTriangle(b.m_t[3 * t] + vo, b.m_t[3 * t + 1] + vo, b.m_t[3 * t + 2] + vo, b.m_tf[t] + fo);
                srf.AddRange(b.m_srf);
            }
            all.Weld(Math.Max(tol, 0.0));
            all.FixTJunctions(tol);
            all.CompactVertices();
            var pieces = all.Components();
            foreach (var p in pieces)
            {
                UnifyOrientation(p);
                Point3d c;
                if (p.IsClosedOriented() && p.SignedVolume(out c) < 0)
                    p.FlipAll();
            }
            return ToBreps(pieces, srf);
        }

        /// <summary>
        /// Turns triangles so that neighbours across each two-sided edge run it in opposite directions, keeping the
        /// first triangle of each piece. Returns the number turned.
        /// </summary>
        internal static int UnifyOrientation(TriMesh w)
        {
            int nt = w.TriangleCount;
            var edgeTris = new Dictionary<long, List<int>>(KeyComparer.Instance);
            for (int t = 0; t < nt; t++)
                for (int k = 0; k < 3; k++)
                {
                    long key = TriMesh.UndirectedKey(w.T[3 * t + k], w.T[3 * t + (k + 1) % 3]);
                    List<int> l;
                    if (!edgeTris.TryGetValue(key, out l))
                        edgeTris[key] = l = new List<int>();
                    l.Add(t);
                }
            var visited = new bool[nt];
            int flipped = 0;
            var queue = new Queue<int>();
            for (int s = 0; s < nt; s++)
            {
                if (visited[s])
                    continue;
                visited[s] = true;
                queue.Enqueue(s);
                while (queue.Count > 0)
                {
                    int t = queue.Dequeue();
                    for (int k = 0; k < 3; k++)
                    {
                        int a = w.T[3 * t + k], b = w.T[3 * t + (k + 1) % 3];
                        var l = edgeTris[TriMesh.UndirectedKey(a, b)];
                        if (l.Count != 2)
                            continue;
                        int o = l[0] == t ? l[1] : l[0];
                        if (visited[o])
                            continue;
                        visited[o] = true;
                        // The neighbour must run b→a.
                        bool same = false;
                        for (int j = 0; j < 3; j++)
                            if (w.T[3 * o + j] == a && w.T[3 * o + (j + 1) % 3] == b)
                                same = true;
                        if (same)
                        {
                            int tmp = w.T[3 * o + 1];
                            w.T[3 * o + 1] = w.T[3 * o + 2];
                            w.T[3 * o + 2] = tmp;
                            flipped++;
                        }
                        queue.Enqueue(o);
                    }
                }
            }
            return flipped;
        }

        internal static Brep FromMesh(Mesh m)
        {
            var tm = TriMesh.FromMesh(m);
            if (tm.TriangleCount == 0)
                return null;
            tm.Weld(0);
            tm.CompactVertices();
            List<NurbsSurface> kept;
            tm.CompactFaces(null, out kept);
            return tm.ToBrep(kept);
        }

        internal static Brep FromSurface(NurbsSurface srf)
        {
            var us = srf.SampleParameters(0, 8);
            var vs = srf.SampleParameters(1, 8);
            var tm = new TriMesh();
            int nu = us.Length, nv = vs.Length;
            foreach (var u in us)
                foreach (var v in vs)
                    tm.V.Add(srf.PointAt(u, v));
            for (int i = 0; i + 1 < nu; i++)
                for (int j = 0; j + 1 < nv; j++)
                {
                    int p00 = i * nv + j, p10 = (i + 1) * nv + j, p11 = (i + 1) * nv + j + 1, p01 = i * nv + j + 1;
                    tm.AddTriangle(p00, p10, p11, 0);
                    tm.AddTriangle(p00, p11, p01, 0);
                }
            tm.Weld(0);
            tm.CompactVertices();
            if (tm.TriangleCount == 0)
                return null;
            return tm.ToBrep(new List<NurbsSurface> { (NurbsSurface)srf.Duplicate() });
        }

        // ---------------------------------------------------------------- faces

        internal static List<BrepLoop> FaceLoops(BrepFace face)
        {
            var w = face.FaceMesh().Welded();
            var result = new List<BrepLoop>();
            if (w.TriangleCount == 0)
                return result;
            var n = new Vector3d(0, 0, 0);
            for (int t = 0; t < w.TriangleCount; t++)
                n = Vector3d.Add(n, w.TriangleNormal(t));
            var loops = ChainLoops(w.NakedDirectedEdges());
            if (loops.Count == 0)
                return result;
            var areas = loops.Select(l => Math.Abs(GeomUtil.LoopArea(l.Select(id => w.V[id]).ToList(), n))).ToList();
            int outer = areas.IndexOf(areas.Max());
            for (int i = 0; i < loops.Count; i++)
            {
                var pts = loops[i].Select(id => w.V[id]).ToList();
                pts.Add(pts[0]);
                var loop = new BrepLoop(pts, i == outer ? BrepLoopType.Outer : BrepLoopType.Inner);
                if (i == outer)
                    result.Insert(0, loop);
                else
                    result.Add(loop);
            }
            return result;
        }

        internal static Brep ExtractFace(Brep b, int face)
        {
            var tm = TriMesh.FromBrepFace(b, face);
            if (tm.TriangleCount == 0)
                return null;
            tm.CompactVertices();
            for (int i = 0; i < tm.F.Count; i++)
                tm.F[i] = 0;
            var s = b.m_srf[face];
            return tm.ToBrep(new List<NurbsSurface> { s != null ? (NurbsSurface)s.Duplicate() : null });
        }

        /// <summary>
        /// The plane rectangle around a flat face as a degree-1 NURBS surface (u along the plane x axis, v along y,
        /// so its normal is the face normal); null for a face that is not flat.
        /// </summary>
        internal static Surface PlanarFaceSurface(BrepFace face)
        {
            var tm = face.FaceMesh();
            Plane pl;
            if (!tm.TryGetPlane(out pl, Math.Max(tm.Size() * 1e-9, 1e-12)))
                return null;
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            foreach (var i in tm.T)
            {
                double u, v, w;
                pl.ToLocal(tm.V[i], out u, out v, out w);
                u0 = Math.Min(u0, u);
                u1 = Math.Max(u1, u);
                v0 = Math.Min(v0, v);
                v1 = Math.Max(v1, v);
            }
            if (!(u1 > u0) || !(v1 > v0))
                return null;
            var s = NurbsSurface.Create(3, false, 2, 2, 2, 2);
            s.m_knotsU[0] = 0;
            s.m_knotsU[1] = u1 - u0;
            s.m_knotsV[0] = 0;
            s.m_knotsV[1] = v1 - v0;
            s.m_cv[0] = new ControlPoint(pl.PointAt(u0, v0), 1);
            s.m_cv[1] = new ControlPoint(pl.PointAt(u0, v1), 1);
            s.m_cv[2] = new ControlPoint(pl.PointAt(u1, v0), 1);
            s.m_cv[3] = new ControlPoint(pl.PointAt(u1, v1), 1);
            return s;
        }

        // ---------------------------------------------------------------- sweep

        internal static Brep[] Sweep(Curve rail, Curve shape, bool closed, double tol)
        {
            // The rail is followed only through its points, giving flat mitred segments with no
            // surfaces behind the faces, and the tolerance is not read. RhinoCommon's one-rail
            // sweep builds smooth swept surfaces.
            if (!rail.IsValid || !shape.IsValid)
                return null;
            // Rail points without zero-length segments.
            var rp = new List<Point3d>();
            foreach (var p in rail.m_pts)
                if (rp.Count == 0 || rp[rp.Count - 1].DistanceTo(p) > 0)
                    rp.Add(p);
            bool railClosed = closed && rail.IsClosed && rp.Count >= 4;
            if (railClosed)
                rp[rp.Count - 1] = rp[0];
            if (rp.Count < 2)
                return null;
            var frames = CurveFrames.SegmentFrames(rp);
            if (frames == null)
                return null;
            int nseg = rp.Count - 1;
            // Profile in the start frame.
            var f0 = frames[0];
            var prof = new List<Point3d>(shape.m_pts);
            bool profClosed = shape.IsClosed;
            if (profClosed)
                prof.RemoveAt(prof.Count - 1);
            var uv = prof.Select(p => new[] { (p - f0.m_origin) * f0.m_x, (p - f0.m_origin) * f0.m_y }).ToList();
            if (profClosed)
            {
                double area = 0;
                for (int i = 0; i < uv.Count; i++)
                {
                    var a = uv[i];
                    var b = uv[(i + 1) % uv.Count];
                    area += a[0] * b[1] - b[0] * a[1];
                }
                if (area < 0)
                    uv.Reverse();
            }
            int np = uv.Count;
            // Sections at each rail point, on the mitre plane between neighbouring segments.
            int nsec = railClosed ? nseg : nseg + 1;
            var tm = new TriMesh();
            for (int k = 0; k < nsec; k++)
            {
                int segIn = k - 1, segOut = k;
                if (railClosed && k == 0)
                    segIn = nseg - 1;
                var origin = rp[k];
                for (int i = 0; i < np; i++)
                {
                    Point3d p;
                    if (segIn >= 0 && segOut < nseg)
                    {
                        var fi = frames[segIn];
                        var m = Vector3d.Add(fi.m_z, frames[segOut].m_z);
                        var q = Vector3d.Add(fi.m_x * uv[i][0], fi.m_y * uv[i][1]);
                        double den = fi.m_z * m;
                        double s = Math.Abs(den) > 1e-12 ? -(q * m) / den : 0;
                        p = origin + q + fi.m_z * s;
                    }
                    else
                    {
                        var fk = frames[Math.Min(Math.Max(segIn, 0), nseg - 1)];
                        if (segOut < nseg)
                            fk = frames[segOut];
                        p = origin + fk.m_x * uv[i][0] + fk.m_y * uv[i][1];
                    }
                    tm.V.Add(p);
                }
            }
            int label = 0;
            int nrings = railClosed ? nsec : nsec - 1;
            for (int k = 0; k < nrings; k++)
            {
                int k2 = (k + 1) % nsec;
                int edges = profClosed ? np : np - 1;
                for (int i = 0; i < edges; i++)
                {
                    int i2 = (i + 1) % np;
                    int a = k * np + i, b = k * np + i2, c = k2 * np + i2, d = k2 * np + i;
                    tm.AddTriangle(a, b, c, label);
                    tm.AddTriangle(a, c, d, label);
                    label++;
                }
            }
            tm.Weld(0);
            tm.CompactVertices();
            if (tm.TriangleCount == 0)
                return null;
            Point3d cen;
            if (tm.IsClosedOriented() && tm.SignedVolume(out cen) < 0)
                tm.FlipAll();
            return new[] { tm.ToBrep(new List<NurbsSurface>(new NurbsSurface[label])) };
        }

        // ---------------------------------------------------------------- surface intersections

        internal static Curve[] SurfaceIntersectionCurves(TriMesh a, TriMesh b, double tol)
        {
            // The tolerance is not read. The curves are joined straight segments from crossings of
            // the meshed triangles, with a joining tolerance taken from the bounding-box size.
            // RhinoCommon intersects the exact surfaces within the given tolerance.
            var segs = SurfaceIntersectionSegments(a.Welded(), b.Welded());
            if (segs.Count == 0)
                return new Curve[0];
            var curves = segs.Select(s => (Curve)new LineCurve(s.From, s.To)).ToList();
            var bb = a.GetBoundingBox();
            bb.Union(b.GetBoundingBox());
            double jt = Math.Max(bb.Diagonal.Length * 1e-9, 1e-12);
            return CurveJoiner.Join(curves, jt);
        }

        /// <summary>
        /// Segments where triangles of one mesh cross triangles of the other (coplanar pairs are skipped).
        /// </summary>
        internal static List<Line> SurfaceIntersectionSegments(TriMesh a, TriMesh b)
        {
            var result = new List<Line>();
            var bbB = new List<BoundingBox>();
            for (int t = 0; t < b.TriangleCount; t++)
                bbB.Add(BoundingBox.FromPoints(new[] { b.V[b.T[3 * t]], b.V[b.T[3 * t + 1]], b.V[b.T[3 * t + 2]] }));
            var all = a.GetBoundingBox();
            all.Union(b.GetBoundingBox());
            double eps = Math.Max(all.Diagonal.Length * 1e-12, 1e-300);
            for (int i = 0; i < a.TriangleCount; i++)
            {
                var p0 = a.V[a.T[3 * i]];
                var p1 = a.V[a.T[3 * i + 1]];
                var p2 = a.V[a.T[3 * i + 2]];
                var bbA = BoundingBox.FromPoints(new[] { p0, p1, p2 });
                for (int j = 0; j < b.TriangleCount; j++)
                {
                    var q = bbB[j];
                    if (q.m_min.m_x > bbA.m_max.m_x || q.m_max.m_x < bbA.m_min.m_x || q.m_min.m_y > bbA.m_max.m_y
                        || q.m_max.m_y < bbA.m_min.m_y || q.m_min.m_z > bbA.m_max.m_z || q.m_max.m_z < bbA.m_min.m_z)
                        continue;
                    Line seg;
                    if (GeomUtil.TriangleTriangle(p0, p1, p2, b.V[b.T[3 * j]], b.V[b.T[3 * j + 1]], b.V[b.T[3 * j + 2]], eps, out seg))
                        result.Add(seg);
                }
            }
            return result;
        }
    }
}
