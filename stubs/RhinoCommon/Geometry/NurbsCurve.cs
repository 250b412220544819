// A stand-in for RhinoCommon's Rhino.Geometry.NurbsCurve, written for this project: the project only
// uses it as a Curve. Degree 1 curves are their polyline; higher degrees keep control points, weights
// and knots and evaluate them (points, tangents, curvature), the polyline being a fine sampling.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>
    /// A NURBS curve.
    /// </summary>
    [Serializable]
    public class NurbsCurve : Curve
    {
        /// <summary>The degree; 1 means the polyline is the curve.</summary>
        internal int m_degree = 1;

        /// <summary>Knots in the host's convention (count + degree - 1), only for degree above 1.</summary>
        internal double[] m_knots;

        /// <summary>Control points (Euclidean location and weight), only for degree above 1.</summary>
        internal ControlPoint[] m_cv;

        /// <summary>Samples per knot span in the polyline of a curve above degree 1.</summary>
        private const int SamplesPerSpan = 24;

        internal NurbsCurve()
        {
        }

        /// <summary>
        /// A degree-1 curve through the points, parameterized by running length.
        /// </summary>
        internal static NurbsCurve FromPolyline(IEnumerable<Point3d> points)
        {
            var c = new NurbsCurve();
            c.SetPointsByLength(points);
            return c;
        }

        /// <summary>
        /// A curve from control points, weights and host-style knots.
        /// </summary>
        internal static NurbsCurve FromControlPoints(int degree, ControlPoint[] cv, double[] knots)
        {
            var c = new NurbsCurve();
            if (degree <= 1)
            {
                var pts = new List<Point3d>();
                foreach (var p in cv)
                    pts.Add(p.m_location);
                c.m_pts = pts;
                c.m_t = new List<double>();
                for (int i = 0; i < cv.Length; i++)
                    c.m_t.Add(knots[i]);
                return c;
            }
            c.m_degree = degree;
            c.m_cv = cv;
            c.m_knots = knots;
            c.Resample();
            return c;
        }

        private bool IsExact
        {
            get { return m_degree > 1 && m_cv != null && m_knots != null; }
        }

        /// <summary>Rebuilds the polyline from the control points.</summary>
        private void Resample()
        {
            var breaks = NurbsBasis.Breaks(m_knots, m_degree, m_cv.Length);
            m_pts = new List<Point3d>();
            m_t = new List<double>();
            for (int s = 0; s + 1 < breaks.Length; s++)
            {
                for (int k = 0; k < SamplesPerSpan; k++)
                {
                    double t = breaks[s] + (breaks[s + 1] - breaks[s]) * k / SamplesPerSpan;
                    m_t.Add(t);
                    m_pts.Add(Evaluate(t, 0)[0]);
                }
            }
            double tEnd = breaks[breaks.Length - 1];
            m_t.Add(tEnd);
            m_pts.Add(Evaluate(tEnd, 0)[0]);
        }

        /// <summary>
        /// The point and its derivatives up to order <paramref name="nd"/> (at most 2) at parameter t.
        /// </summary>
        internal Vector3d[] EvaluateDerivatives(double t, int nd)
        {
            int n = m_cv.Length, p = m_degree;
            var U = NurbsBasis.FullKnots(m_knots);
            double t0 = m_knots[p - 1], t1 = m_knots[n - 1];
            if (t < t0) t = t0;
            if (t > t1) t = t1;
            int span = NurbsBasis.FindSpan(n, p, t, U);
            var ders = NurbsBasis.DersBasis(span, t, p, nd, U);
            // Homogeneous derivatives A(k) and w(k).
            var A = new Vector3d[nd + 1];
            var w = new double[nd + 1];
            for (int k = 0; k <= nd; k++)
            {
                double ax = 0, ay = 0, az = 0, aw = 0;
                for (int j = 0; j <= p; j++)
                {
                    var cp = m_cv[span - p + j];
                    double b = ders[k][j] * cp.m_weight;
                    ax += b * cp.m_location.m_x;
                    ay += b * cp.m_location.m_y;
                    az += b * cp.m_location.m_z;
                    aw += b;
                }
                A[k] = new Vector3d(ax, ay, az);
                w[k] = aw;
            }
            var C = new Vector3d[nd + 1];
            C[0] = A[0] * (1.0 / w[0]);
            if (nd >= 1)
                C[1] = Vector3d.Sub(A[1], C[0] * w[1]) * (1.0 / w[0]);
            if (nd >= 2)
                C[2] = Vector3d.Sub(Vector3d.Sub(A[2], C[1] * (2 * w[1])), C[0] * w[2]) * (1.0 / w[0]);
            return C;
        }

        private Point3d[] Evaluate(double t, int nd)
        {
            var d = EvaluateDerivatives(t, nd);
            var r = new Point3d[d.Length];
            for (int i = 0; i < d.Length; i++)
                r[i] = new Point3d(d[i].m_x, d[i].m_y, d[i].m_z);
            return r;
        }

        /// <summary>
        /// The point at a parameter, evaluated from the control points for degrees above 1.
        /// </summary>
        public override Point3d PointAt(double t)
        {
            if (!IsExact)
                return base.PointAt(t);
            return Evaluate(t, 0)[0];
        }

        /// <summary>
        /// The curvature vector at a parameter, from the first and second derivatives.
        /// </summary>
        public override Vector3d CurvatureAt(double t)
        {
            if (!IsExact)
                return base.CurvatureAt(t);
            var d = EvaluateDerivatives(t, 2);
            var d1 = d[1];
            double len2 = d1 * d1;
            if (len2 <= 0)
                return new Vector3d(0, 0, 0);
            // k = (d2 - (d2·T)T) / |d1|², T = d1/|d1|.
            var T = d1 * (1.0 / Math.Sqrt(len2));
            var d2 = d[2];
            return Vector3d.Sub(d2, T * (d2 * T)) * (1.0 / len2);
        }

        internal override Vector3d TangentAt(double t)
        {
            if (!IsExact)
                return base.TangentAt(t);
            var d = EvaluateDerivatives(t, 1)[1];
            if (!d.Unitize())
                return base.TangentAt(t);
            return d;
        }

        internal override void OnDomainChanged(double oldStart, double scale, double newStart)
        {
            if (!IsExact)
                return;
            for (int i = 0; i < m_knots.Length; i++)
                m_knots[i] = newStart + (m_knots[i] - oldStart) * scale;
        }

        internal override void OnEndMoved()
        {
            if (!IsExact)
                return;
            m_cv[m_cv.Length - 1].m_location = m_cv[0].m_location;
            Resample();
        }

        /// <summary>
        /// Transforms the control points and the polyline.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            if (IsExact)
            {
                for (int i = 0; i < m_cv.Length; i++)
                    m_cv[i].m_location = xform.ApplyToPoint(m_cv[i].m_location);
                Resample();
                return true;
            }
            return base.Transform(xform);
        }

        /// <summary>
        /// The box around the polyline; with <paramref name="accurate"/> false, around the control points.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            if (IsExact && !accurate)
            {
                var b = BoundingBox.Empty;
                foreach (var cp in m_cv)
                    b.Include(cp.m_location);
                return b;
            }
            return base.GetBoundingBox(accurate);
        }

        /// <summary>
        /// A deep copy.
        /// </summary>
        public override GeometryBase Duplicate()
        {
            var c = new NurbsCurve();
            CopyPolylineTo(c);
            c.m_degree = m_degree;
            c.m_knots = m_knots != null ? (double[])m_knots.Clone() : null;
            c.m_cv = m_cv != null ? (ControlPoint[])m_cv.Clone() : null;
            return c;
        }
    }
}
