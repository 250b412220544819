// Part of the RhinoCommon stand-in written for this project: B-spline basis functions and their
// derivatives (the textbook Cox-de Boor recurrences), shared by NURBS curves and surfaces.
using System;

namespace Rhino.Geometry
{
    /// <summary>
    /// B-spline basis evaluation. Knot lists follow the host's convention (count + degree - 1 knots, no
    /// end knots beyond the clamping ones); the full vector adds one copy of each end knot.
    /// </summary>
    internal static class NurbsBasis
    {
        /// <summary>
        /// The full knot vector (count + degree + 1 knots) from the host-style list.
        /// </summary>
        internal static double[] FullKnots(double[] knots)
        {
            var u = new double[knots.Length + 2];
            u[0] = knots[0];
            Array.Copy(knots, 0, u, 1, knots.Length);
            u[u.Length - 1] = knots[knots.Length - 1];
            return u;
        }

        /// <summary>
        /// The span index i with U[i] &lt;= t &lt; U[i+1], degree &lt;= i &lt;= n-1, for n control points.
        /// </summary>
        internal static int FindSpan(int n, int p, double t, double[] U)
        {
            if (t >= U[n])
                return n - 1;
            if (t <= U[p])
                return p;
            int low = p, high = n;
            int mid = (low + high) / 2;
            while (t < U[mid] || t >= U[mid + 1])
            {
                if (t < U[mid])
                    high = mid;
                else
                    low = mid;
                mid = (low + high) / 2;
            }
            return mid;
        }

        /// <summary>
        /// The non-zero basis functions at t and their derivatives up to order <paramref name="nd"/>:
        /// ders[k][j] is the k-th derivative of N(span-p+j).
        /// </summary>
        internal static double[][] DersBasis(int span, double t, int p, int nd, double[] U)
        {
            var ndu = new double[p + 1, p + 1];
            var left = new double[p + 1];
            var right = new double[p + 1];
            ndu[0, 0] = 1.0;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - U[span + 1 - j];
                right[j] = U[span + j] - t;
                double saved = 0.0;
                for (int r = 0; r < j; r++)
                {
                    ndu[j, r] = right[r + 1] + left[j - r];
                    double temp = ndu[j, r] != 0 ? ndu[r, j - 1] / ndu[j, r] : 0.0;
                    ndu[r, j] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }
                ndu[j, j] = saved;
            }
            var ders = new double[nd + 1][];
            for (int k = 0; k <= nd; k++)
                ders[k] = new double[p + 1];
            for (int j = 0; j <= p; j++)
                ders[0][j] = ndu[j, p];
            // Derivatives above the degree are zero.
            int ne = Math.Min(nd, p);
            var a = new double[2, p + 1];
            for (int r = 0; r <= p; r++)
            {
                int s1 = 0, s2 = 1;
                a[0, 0] = 1.0;
                for (int k = 1; k <= ne; k++)
                {
                    double d = 0.0;
                    int rk = r - k, pk = p - k;
                    if (r >= k)
                    {
                        a[s2, 0] = ndu[pk + 1, rk] != 0 ? a[s1, 0] / ndu[pk + 1, rk] : 0.0;
                        d = a[s2, 0] * ndu[rk, pk];
                    }
                    int j1 = rk >= -1 ? 1 : -rk;
                    int j2 = (r - 1 <= pk) ? k - 1 : p - r;
                    for (int j = j1; j <= j2; j++)
                    {
                        a[s2, j] = ndu[pk + 1, rk + j] != 0 ? (a[s1, j] - a[s1, j - 1]) / ndu[pk + 1, rk + j] : 0.0;
                        d += a[s2, j] * ndu[rk + j, pk];
                    }
                    if (r <= pk)
                    {
                        a[s2, k] = ndu[pk + 1, r] != 0 ? -a[s1, k - 1] / ndu[pk + 1, r] : 0.0;
                        d += a[s2, k] * ndu[r, pk];
                    }
                    ders[k][r] = d;
                    int tmp = s1; s1 = s2; s2 = tmp;
                }
            }
            int f = p;
            for (int k = 1; k <= ne; k++)
            {
                for (int j = 0; j <= p; j++)
                    ders[k][j] *= f;
                f *= (p - k);
            }
            return ders;
        }

        /// <summary>
        /// The distinct knot values inside the domain, including both ends (span boundaries).
        /// </summary>
        internal static double[] Breaks(double[] knots, int degree, int count)
        {
            double t0 = knots[degree - 1], t1 = knots[count - 1];
            var list = new System.Collections.Generic.List<double> { t0 };
            for (int i = degree; i < count - 1; i++)
                if (knots[i] > list[list.Count - 1] && knots[i] < t1)
                    list.Add(knots[i]);
            if (t1 > list[list.Count - 1])
                list.Add(t1);
            return list.ToArray();
        }
    }
}
