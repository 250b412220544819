// Part of the RhinoCommon stand-in written for this project: plane fitting, point/triangle distances,
// triangle/triangle crossings, curve frames and curve joining.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Small geometric helpers.
    /// </summary>
    internal static class GeomUtil
    {
        /// <summary>
        /// The least-squares plane through points. Its normal follows the points' turning direction when they run
        /// around a loop (counter-clockwise seen from the normal side). False for a single point.
        /// </summary>
        internal static bool FitPlane(IList<Point3d> pts, out Plane plane)
        {
            plane = Plane.Unset;
            int n = pts.Count;
            if (n == 0)
                return false;
            var r = pts[0];
            double cx = 0, cy = 0, cz = 0;
            foreach (var p in pts)
            {
                cx += p.m_x - r.m_x;
                cy += p.m_y - r.m_y;
                cz += p.m_z - r.m_z;
            }
            var c = new Point3d(r.m_x + cx / n, r.m_y + cy / n, r.m_z + cz / n);
            var m = new double[3, 3];
            foreach (var p in pts)
            {
                var d = p - c;
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        m[i, j] += d[i] * d[j];
            }
            double[] eval;
            Vector3d[] evec;
            SymmetricEigen(m, out eval, out evec);
            // Sorted ascending.
            if (!(eval[2] > 0))
                return false;
            Vector3d normal;
            if (eval[1] <= eval[2] * 1e-20)
                normal = evec[2].Perpendicular();
            else
                normal = evec[0];
            // Turning direction (Newell's sum).
            var newell = new Vector3d(0, 0, 0);
            for (int i = 0; i < n; i++)
            {
                var a = pts[i] - c;
                var b = pts[(i + 1) % n] - c;
                newell = Vector3d.Add(newell, Vector3d.CrossProduct(a, b));
            }
            if (newell * normal < 0)
                normal = -normal;
            plane = new Plane(c, normal);
            return plane.IsValid;
        }

        /// <summary>
        /// Eigenvalues (ascending) and eigenvectors of a symmetric 3x3 matrix, by Jacobi rotations.
        /// </summary>
        private static void SymmetricEigen(double[,] a0, out double[] eval, out Vector3d[] evec)
        {
            var a = (double[,])a0.Clone();
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                double diag = Math.Abs(a[0, 0]) + Math.Abs(a[1, 1]) + Math.Abs(a[2, 2]);
                if (off <= 1e-18 * diag || off == 0)
                    break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0)
                            continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        if (theta == 0)
                            t = 1;
                        double cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = cs * akp - sn * akq;
                            a[k, q] = sn * akp + cs * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = cs * apk - sn * aqk;
                            a[q, k] = sn * apk + cs * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = cs * vkp - sn * vkq;
                            v[k, q] = sn * vkp + cs * vkq;
                        }
                    }
            }
            var idx = new[] { 0, 1, 2 }.OrderBy(i => a[i, i]).ToArray();
            eval = idx.Select(i => a[i, i]).ToArray();
            evec = idx.Select(i => new Vector3d(v[0, i], v[1, i], v[2, i]).Unit()).ToArray();
        }

        /// <summary>The signed area of a closed loop about a normal.</summary>
        internal static double LoopArea(IList<Point3d> pts, Vector3d normal)
        {
            var n = normal.Unit();
            var s = new Vector3d(0, 0, 0);
            for (int i = 1; i + 1 < pts.Count; i++)
                s = Vector3d.Add(s, Vector3d.CrossProduct(pts[i] - pts[0], pts[i + 1] - pts[0]));
            return 0.5 * (s * n);
        }

        /// <summary>The distance from a point to a triangle.</summary>
        internal static double PointTriangleDistance(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            var ab = b - a;
            var ac = c - a;
            var ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0)
                return p.DistanceTo(a);
            var bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3)
                return p.DistanceTo(b);
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
                return p.DistanceTo(a + ab * (d1 / (d1 - d3)));
            var cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6)
                return p.DistanceTo(c);
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
                return p.DistanceTo(a + ac * (d2 / (d2 - d6)));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
                return p.DistanceTo(b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6))));
            double denom = 1.0 / (va + vb + vc);
            double v = vb * denom, w = vc * denom;
            return p.DistanceTo(a + ab * v + ac * w);
        }

        /// <summary>
        /// The segment where two triangles cross. False when they do not, touch in a point only, or are coplanar.
        /// </summary>
        internal static bool TriangleTriangle(Point3d p0, Point3d p1, Point3d p2, Point3d q0, Point3d q1, Point3d q2, double eps, out Line seg)
        {
            seg = new Line();
            var n1 = Vector3d.CrossProduct(p1 - p0, p2 - p0);
            var n2 = Vector3d.CrossProduct(q1 - q0, q2 - q0);
            if (!n1.Unitize() || !n2.Unitize())
                return false;
            var P = new[] { p0, p1, p2 };
            var Q = new[] { q0, q1, q2 };
            var dp = P.Select(p => Snap(n2 * (p - q0), eps)).ToArray();
            var dq = Q.Select(q => Snap(n1 * (q - p0), eps)).ToArray();
            if (dp.All(d => d == 0) || dq.All(d => d == 0))
                return false;
            if (dp.All(d => d > 0) || dp.All(d => d < 0) || dq.All(d => d > 0) || dq.All(d => d < 0))
                return false;
            var sp = PlaneCrossing(P, dp);
            var sq = PlaneCrossing(Q, dq);
            if (sp == null || sq == null)
                return false;
            var dir = Vector3d.CrossProduct(n1, n2);
            if (!dir.Unitize())
                return false;
            double a0 = dir * sp[0].AsVector(), a1 = dir * sp[1].AsVector();
            double b0 = dir * sq[0].AsVector(), b1 = dir * sq[1].AsVector();
            if (a0 > a1)
            {
                var t = sp[0]; sp[0] = sp[1]; sp[1] = t;
                double x = a0; a0 = a1; a1 = x;
            }
            if (b0 > b1)
            {
                double x = b0; b0 = b1; b1 = x;
            }
            double lo = Math.Max(a0, b0), hi = Math.Min(a1, b1);
            if (hi - lo <= eps)
                return false;
            double len = a1 - a0;
            Point3d from = len > 0 ? Point3d.Lerp(sp[0], sp[1], (lo - a0) / len) : sp[0];
            Point3d to = len > 0 ? Point3d.Lerp(sp[0], sp[1], (hi - a0) / len) : sp[1];
            seg = new Line(from, to);
            return true;
        }

        private static double Snap(double d, double eps)
        {
            return Math.Abs(d) <= eps ? 0.0 : d;
        }

        /// <summary>The two points where a triangle meets a plane, given signed corner distances.</summary>
        private static Point3d[] PlaneCrossing(Point3d[] t, double[] d)
        {
            var pts = new List<Point3d>();
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                if (d[i] == 0)
                    pts.Add(t[i]);
                if ((d[i] < 0 && d[j] > 0) || (d[i] > 0 && d[j] < 0))
                    pts.Add(Point3d.Lerp(t[i], t[j], d[i] / (d[i] - d[j])));
            }
            if (pts.Count < 2)
                return null;
            // Farthest pair (a corner in the plane may be counted with a crossing at the same place).
            Point3d a = pts[0], b = pts[1];
            double best = -1;
            for (int i = 0; i < pts.Count; i++)
                for (int j = i + 1; j < pts.Count; j++)
                {
                    double dd = pts[i].DistanceTo(pts[j]);
                    if (dd > best)
                    {
                        best = dd;
                        a = pts[i];
                        b = pts[j];
                    }
                }
            return new[] { a, b };
        }
    }

    /// <summary>
    /// Frames along a polyline that do not twist: at each corner the frame turns by the smallest rotation taking
    /// one segment direction to the next.
    /// </summary>
    internal static class CurveFrames
    {
        /// <summary>One right-handed frame per segment (z along the segment), origin at the segment start.</summary>
        internal static Plane[] SegmentFrames(List<Point3d> pts)
        {
            int ns = pts.Count - 1;
            if (ns < 1)
                return null;
            var tan = new Vector3d[ns];
            int first = -1;
            for (int k = 0; k < ns; k++)
            {
                tan[k] = pts[k + 1] - pts[k];
                if (tan[k].Unitize() && first < 0)
                    first = k;
            }
            if (first < 0)
                return null;
            for (int k = first - 1; k >= 0; k--)
                tan[k] = tan[k + 1];
            for (int k = first + 1; k < ns; k++)
                if (tan[k].IsZero)
                    tan[k] = tan[k - 1];
            var frames = new Plane[ns];
            var z = tan[0];
            var x = z.Perpendicular();
            var y = Vector3d.CrossProduct(z, x);
            frames[0] = new Plane(pts[0], x, y, z);
            for (int k = 1; k < ns; k++)
            {
                var t0 = tan[k - 1];
                var t1 = tan[k];
                var axis = Vector3d.CrossProduct(t0, t1);
                double cos = t0 * t1;
                if (axis.Length > 1e-14)
                {
                    double ang = Math.Atan2(axis.Length, cos);
                    var rot = Transform.Rotation(ang, axis, Point3d.Origin);
                    x = rot.ApplyToVector(x);
                    y = rot.ApplyToVector(y);
                }
                else if (cos < 0)
                {
                    y = -y;
                }
                x.Unitize();
                y = Vector3d.CrossProduct(t1, x);
                y.Unitize();
                frames[k] = new Plane(pts[k], x, y, t1);
            }
            return frames;
        }
    }

    /// <summary>
    /// Joins curves end to end.
    /// </summary>
    internal static class CurveJoiner
    {
        internal static Curve[] Join(List<Curve> curves, double tol)
        {
            var result = new List<Curve>();
            if (curves.Count == 0)
                return result.ToArray();
            var bb = BoundingBox.Empty;
            foreach (var c in curves)
                bb.Union(c.GetBoundingBox(true));
            double t = tol > 0 ? tol : Math.Max(bb.Diagonal.Length * 1e-10, RhinoMath.ZeroTolerance);
            var used = new bool[curves.Count];
            for (int i = 0; i < curves.Count; i++)
            {
                if (used[i])
                    continue;
                used[i] = true;
                if (curves[i].IsClosed)
                {
                    result.Add(curves[i].DuplicateCurve());
                    continue;
                }
                var pts = new List<Point3d>(curves[i].m_pts);
                int members = 1;
                // Grow at the end, then at the start.
                for (int pass = 0; pass < 2; pass++)
                {
                    while (true)
                    {
                        if (pts[0].DistanceTo(pts[pts.Count - 1]) <= t && pts.Count > 2)
                            break;
                        var end = pts[pts.Count - 1];
                        int best = -1;
                        bool reverse = false;
                        double bestD = t;
                        for (int j = 0; j < curves.Count; j++)
                        {
                            if (used[j] || curves[j].IsClosed)
                                continue;
                            double ds = curves[j].PointAtStart.DistanceTo(end);
                            double de = curves[j].PointAtEnd.DistanceTo(end);
                            if (ds <= bestD)
                            {
                                bestD = ds;
                                best = j;
                                reverse = false;
                            }
                            if (de <= bestD && de < ds)
                            {
                                bestD = de;
                                best = j;
                                reverse = true;
                            }
                        }
                        if (best < 0)
                            break;
                        used[best] = true;
                        members++;
                        var add = new List<Point3d>(curves[best].m_pts);
                        if (reverse)
                            add.Reverse();
                        for (int k = 1; k < add.Count; k++)
                            pts.Add(add[k]);
                    }
                    pts.Reverse();
                }
                if (members == 1)
                {
                    result.Add(curves[i].DuplicateCurve());
                    continue;
                }
                if (pts.Count > 3 && pts[0].DistanceTo(pts[pts.Count - 1]) <= t)
                    pts[pts.Count - 1] = pts[0];
                result.Add(NurbsCurve.FromPolyline(pts));
            }
            return result.ToArray();
        }
    }
}
