// Part of the RhinoCommon stand-in written for this project: triangulation of flat polygons with holes
// (hole bridging, then ear clipping), used for caps, planar faces and filled holes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Triangulates polygons with holes given in 2D. Every polygon corner is used, so caps meet the sides they
    /// close without gaps; only strictly convex ears are cut, so no triangle is flat.
    /// </summary>
    internal static class PolygonTriangulator
    {
        private sealed class Node
        {
            internal int Id;
            internal double X;
            internal double Y;
            internal Node Prev;
            internal Node Next;
        }

        /// <summary>
        /// Triangles (ids, counter-clockwise in 2D) covering the region bounded by the loops: loops nested at
        /// even depth are outer boundaries, at odd depth holes. Loops are id lists without a repeated end.
        /// </summary>
        internal static List<int[]> Triangulate(List<List<int>> loops, Func<int, double> x, Func<int, double> y)
        {
            var result = new List<int[]>();
            var clean = new List<List<int>>();
            foreach (var l in loops)
            {
                var c = new List<int>();
                foreach (var id in l)
                    if (c.Count == 0 || !Same(c[c.Count - 1], id, x, y))
                        c.Add(id);
                while (c.Count > 1 && Same(c[0], c[c.Count - 1], x, y))
                    c.RemoveAt(c.Count - 1);
                if (c.Count >= 3 && Math.Abs(Area(c, x, y)) > 0)
                    clean.Add(c);
            }
            if (clean.Count == 0)
                return result;

            double scale = 0;
            foreach (var l in clean)
                foreach (var id in l)
                    scale = Math.Max(scale, Math.Max(Math.Abs(x(id)), Math.Abs(y(id))));
            double eps = Math.Max(scale * scale * 1e-15, 1e-300);

            // Nesting depth of each loop: how many other loops contain it.
            int n = clean.Count;
            var depth = new int[n];
            var area = clean.Select(l => Math.Abs(Area(l, x, y))).ToArray();
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    if (i == j || area[j] < area[i])
                        continue;
                    if (LoopInside(clean[i], clean[j], x, y))
                        depth[i]++;
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (depth[i] % 2 != 0)
                    continue;
                var outer = new List<int>(clean[i]);
                if (Area(outer, x, y) < 0)
                    outer.Reverse();
                var holes = new List<List<int>>();
                for (int j = 0; j < n; j++)
                {
                    if (depth[j] != depth[i] + 1 || area[j] > area[i])
                        continue;
                    if (!LoopInside(clean[j], clean[i], x, y))
                        continue;
                    // The hole belongs to the smallest outer loop at this depth around it.
                    bool closer = false;
                    for (int k = 0; k < n; k++)
                        if (k != i && depth[k] == depth[i] && area[k] < area[i] && LoopInside(clean[j], clean[k], x, y))
                            closer = true;
                    if (closer)
                        continue;
                    var h = new List<int>(clean[j]);
                    if (Area(h, x, y) > 0)
                        h.Reverse();
                    holes.Add(h);
                }
                var ring = MergeHoles(outer, holes, x, y);
                EarClip(ring, x, y, eps, result);
            }
            return result;
        }

        private static bool Same(int a, int b, Func<int, double> x, Func<int, double> y)
        {
            return a == b || (x(a) == x(b) && y(a) == y(b));
        }

        internal static double Area(List<int> l, Func<int, double> x, Func<int, double> y)
        {
            double s = 0;
            double x0 = x(l[0]), y0 = y(l[0]);
            for (int i = 1; i + 1 < l.Count; i++)
                s += (x(l[i]) - x0) * (y(l[i + 1]) - y0) - (x(l[i + 1]) - x0) * (y(l[i]) - y0);
            return 0.5 * s;
        }

        /// <summary>True when loop a lies inside loop b (tested with a vertex of a not on b's boundary).</summary>
        private static bool LoopInside(List<int> a, List<int> b, Func<int, double> x, Func<int, double> y)
        {
            int votes = 0, tests = 0;
            for (int k = 0; k < a.Count && tests < 3; k++)
            {
                int r = PointInLoop(x(a[k]), y(a[k]), b, x, y);
                if (r == 0)
                    continue;
                tests++;
                votes += r;
            }
            if (tests == 0)
            {
                // Every vertex touches b: use an edge midpoint.
                double mx = 0.5 * (x(a[0]) + x(a[1])), my = 0.5 * (y(a[0]) + y(a[1]));
                return PointInLoop(mx, my, b, x, y) > 0;
            }
            return votes > 0;
        }

        /// <summary>1 inside, -1 outside, 0 on the boundary.</summary>
        private static int PointInLoop(double px, double py, List<int> l, Func<int, double> x, Func<int, double> y)
        {
            bool inside = false;
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
            {
                double xi = x(l[i]), yi = y(l[i]), xj = x(l[j]), yj = y(l[j]);
                // On the segment?
                double cr = (xj - xi) * (py - yi) - (yj - yi) * (px - xi);
                if (cr == 0 && px >= Math.Min(xi, xj) && px <= Math.Max(xi, xj) && py >= Math.Min(yi, yj) && py <= Math.Max(yi, yj))
                    return 0;
                if ((yi > py) != (yj > py))
                {
                    double xc = xi + (py - yi) * (xj - xi) / (yj - yi);
                    if (px < xc)
                        inside = !inside;
                }
            }
            return inside ? 1 : -1;
        }

        private static double Orient(double ax, double ay, double bx, double by, double cx, double cy)
        {
            return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        }

        /// <summary>
        /// Joins holes to the outer ring by bridges: from each hole's rightmost vertex to a visible ring vertex.
        /// </summary>
        private static List<int> MergeHoles(List<int> outer, List<List<int>> holes, Func<int, double> x, Func<int, double> y)
        {
            var ring = new List<int>(outer);
            var ordered = holes.OrderByDescending(h => h.Max(id => x(id))).ToList();
            foreach (var hole in ordered)
            {
                int mi = 0;
                for (int k = 1; k < hole.Count; k++)
                    if (x(hole[k]) > x(hole[mi]) || (x(hole[k]) == x(hole[mi]) && y(hole[k]) < y(hole[mi])))
                        mi = k;
                double mx = x(hole[mi]), my = y(hole[mi]);
                int pi = FindBridge(ring, mx, my, x, y);
                if (pi < 0)
                    continue;
                var merged = new List<int>();
                for (int k = 0; k <= pi; k++)
                    merged.Add(ring[k]);
                for (int k = 0; k <= hole.Count; k++)
                    merged.Add(hole[(mi + k) % hole.Count]);
                for (int k = pi; k < ring.Count; k++)
                    merged.Add(ring[k]);
                ring = merged;
            }
            return ring;
        }

        /// <summary>The ring index of a vertex visible from (mx, my) to the right, or -1.</summary>
        private static int FindBridge(List<int> ring, double mx, double my, Func<int, double> x, Func<int, double> y)
        {
            int n = ring.Count;
            double best = double.MaxValue;
            int bestEdge = -1;
            int hitVertex = -1;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double xi = x(ring[i]), yi = y(ring[i]), xj = x(ring[j]), yj = y(ring[j]);
                if (yi == yj)
                    continue;
                if ((yi > my && yj > my) || (yi < my && yj < my))
                    continue;
                double xc = xi + (my - yi) * (xj - xi) / (yj - yi);
                if (xc < mx || xc >= best)
                    continue;
                best = xc;
                bestEdge = i;
                hitVertex = yi == my ? i : (yj == my ? j : -1);
            }
            if (bestEdge < 0)
                return -1;
            int p;
            if (hitVertex >= 0)
                p = hitVertex;
            else
            {
                int j = (bestEdge + 1) % n;
                p = x(ring[bestEdge]) > x(ring[j]) ? bestEdge : j;
                // A reflex vertex inside the triangle (M, I, P) would block the view: take the one at the smallest angle.
                double ix = best, iy = my, px = x(ring[p]), py = y(ring[p]);
                double bestAngle = double.MaxValue, bestDist = double.MaxValue;
                for (int k = 0; k < n; k++)
                {
                    if (k == p)
                        continue;
                    double kx = x(ring[k]), ky = y(ring[k]);
                    if (kx < mx)
                        continue;
                    if (!InTriangle(mx, my, ix, iy, px, py, kx, ky))
                        continue;
                    int kp = (k + n - 1) % n, kn = (k + 1) % n;
                    if (Orient(x(ring[kp]), y(ring[kp]), kx, ky, x(ring[kn]), y(ring[kn])) > 0)
                        continue;
                    double ang = Math.Abs(Math.Atan2(ky - my, kx - mx));
                    double dist = (kx - mx) * (kx - mx) + (ky - my) * (ky - my);
                    if (ang < bestAngle || (ang == bestAngle && dist < bestDist))
                    {
                        bestAngle = ang;
                        bestDist = dist;
                        p = k;
                    }
                }
            }
            // A vertex may occur twice after earlier bridges: use the occurrence whose corner opens towards M.
            int id = ring[p];
            for (int k = 0; k < n; k++)
            {
                if (ring[k] != id)
                    continue;
                int kp = (k + n - 1) % n, kn = (k + 1) % n;
                if (InSector(x(ring[kp]), y(ring[kp]), x(id), y(id), x(ring[kn]), y(ring[kn]), mx, my))
                    return k;
            }
            return p;
        }

        private static bool InSector(double ax, double ay, double px, double py, double bx, double by, double mx, double my)
        {
            double o1 = Orient(ax, ay, px, py, mx, my), o2 = Orient(px, py, bx, by, mx, my);
            if (Orient(ax, ay, px, py, bx, by) >= 0)
                return o1 >= 0 && o2 >= 0;
            return o1 >= 0 || o2 >= 0;
        }

        private static bool InTriangle(double ax, double ay, double bx, double by, double cx, double cy, double px, double py)
        {
            double o1 = Orient(ax, ay, bx, by, px, py), o2 = Orient(bx, by, cx, cy, px, py), o3 = Orient(cx, cy, ax, ay, px, py);
            bool neg = o1 < 0 || o2 < 0 || o3 < 0, pos = o1 > 0 || o2 > 0 || o3 > 0;
            return !(neg && pos);
        }

        /// <summary>
        /// Cuts strictly convex ears that hold no other corner until a triangle is left.
        /// </summary>
        private static void EarClip(List<int> ring, Func<int, double> x, Func<int, double> y, double eps, List<int[]> result)
        {
            int n = ring.Count;
            if (n < 3)
                return;
            var nodes = new Node[n];
            for (int i = 0; i < n; i++)
                nodes[i] = new Node { Id = ring[i], X = x(ring[i]), Y = y(ring[i]) };
            for (int i = 0; i < n; i++)
            {
                nodes[i].Prev = nodes[(i + n - 1) % n];
                nodes[i].Next = nodes[(i + 1) % n];
            }
            int count = n;
            Node cur = nodes[0];
            Node stop = cur;
            while (count > 3)
            {
                if (IsEar(cur, count, eps))
                {
                    result.Add(new[] { cur.Prev.Id, cur.Id, cur.Next.Id });
                    cur.Prev.Next = cur.Next;
                    cur.Next.Prev = cur.Prev;
                    count--;
                    cur = cur.Next;
                    stop = cur;
                    continue;
                }
                cur = cur.Next;
                if (cur != stop)
                    continue;
                // A full round without an ear (numerical trouble): drop a flat corner if there is one, else cut the
                // most convex corner.
                Node best = null;
                double bestCross = double.MinValue;
                Node flat = null;
                Node it = cur;
                for (int k = 0; k < count; k++, it = it.Next)
                {
                    double cr = Orient(it.Prev.X, it.Prev.Y, it.X, it.Y, it.Next.X, it.Next.Y);
                    if (Math.Abs(cr) <= eps && flat == null && (it.Prev.X == it.Next.X && it.Prev.Y == it.Next.Y))
                        flat = it;
                    if (cr > bestCross)
                    {
                        bestCross = cr;
                        best = it;
                    }
                }
                var cut = flat ?? best;
                if (cut == null || (flat == null && bestCross <= eps))
                    return;
                if (flat == null)
                    result.Add(new[] { cut.Prev.Id, cut.Id, cut.Next.Id });
                cut.Prev.Next = cut.Next;
                cut.Next.Prev = cut.Prev;
                count--;
                cur = cut.Next;
                stop = cur;
            }
            if (Orient(cur.Prev.X, cur.Prev.Y, cur.X, cur.Y, cur.Next.X, cur.Next.Y) > eps)
                result.Add(new[] { cur.Prev.Id, cur.Id, cur.Next.Id });
        }

        private static bool IsEar(Node b, int count, double eps)
        {
            var a = b.Prev;
            var c = b.Next;
            if (Orient(a.X, a.Y, b.X, b.Y, c.X, c.Y) <= eps)
                return false;
            double minX = Math.Min(a.X, Math.Min(b.X, c.X)), maxX = Math.Max(a.X, Math.Max(b.X, c.X));
            double minY = Math.Min(a.Y, Math.Min(b.Y, c.Y)), maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));
            for (var p = c.Next; p != a; p = p.Next)
            {
                if (p.X < minX || p.X > maxX || p.Y < minY || p.Y > maxY)
                    continue;
                if ((p.X == a.X && p.Y == a.Y) || (p.X == b.X && p.Y == b.Y) || (p.X == c.X && p.Y == c.Y))
                    continue;
                // Only corners that are not strictly convex can lie inside an ear.
                if (Orient(p.Prev.X, p.Prev.Y, p.X, p.Y, p.Next.X, p.Next.Y) > eps)
                    continue;
                if (Orient(a.X, a.Y, b.X, b.Y, p.X, p.Y) >= -eps && Orient(b.X, b.Y, c.X, c.Y, p.X, p.Y) >= -eps
                    && Orient(c.X, c.Y, a.X, a.Y, p.X, p.Y) >= -eps)
                    return false;
            }
            return true;
        }
    }
}
