// A stand-in for RhinoCommon's Rhino.Geometry.Curve, PolylineCurve and LineCurve, written for this
// project: only the members the project calls. Every curve keeps a polyline (points with increasing
// parameters); a NURBS curve of degree above one also keeps its control points and evaluates them,
// its polyline being a fine sampling used for lengths, joins and closest points.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// A parametric curve, held as a polyline with a parameter at each point.
    /// </summary>
    [Serializable]
    public abstract class Curve : GeometryBase
    {
        /// <summary>The polyline points.</summary>
        internal List<Point3d> m_pts = new List<Point3d>();

        /// <summary>The parameter at each polyline point, increasing.</summary>
        internal List<double> m_t = new List<double>();

        /// <summary>
        /// Makes an empty curve.
        /// </summary>
        protected Curve()
        {
        }

        /// <summary>Sets the polyline with parameters 0, 1, 2, ….</summary>
        internal void SetPointsByIndex(IEnumerable<Point3d> points)
        {
            m_pts = new List<Point3d>(points);
            m_t = new List<double>(m_pts.Count);
            for (int i = 0; i < m_pts.Count; i++)
                m_t.Add(i);
        }

        /// <summary>Sets the polyline with parameters equal to the running length from the start.</summary>
        internal void SetPointsByLength(IEnumerable<Point3d> points)
        {
            m_pts = new List<Point3d>(points);
            m_t = new List<double>(m_pts.Count);
            double s = 0;
            for (int i = 0; i < m_pts.Count; i++)
            {
                if (i > 0)
                {
                    double d = m_pts[i].DistanceTo(m_pts[i - 1]);
                    // Repeated points still get increasing parameters.
                    s += d > 0 ? d : 1e-12 * Math.Max(1.0, s);
                }
                m_t.Add(s);
            }
        }

        /// <summary>True when the curve has at least two points, all valid.</summary>
        public override bool IsValid
        {
            get
            {
                if (m_pts.Count < 2 || m_t.Count != m_pts.Count)
                    return false;
                for (int i = 0; i < m_pts.Count; i++)
                    if (!m_pts[i].IsValid)
                        return false;
                return m_t[m_t.Count - 1] > m_t[0];
            }
        }

        /// <summary>True when the end point equals the start point and the curve encloses something.</summary>
        public virtual bool IsClosed
        {
            get
            {
                if (m_pts.Count < 4)
                    return false;
                return m_pts[0].DistanceTo(m_pts[m_pts.Count - 1]) <= ClosedTolerance();
            }
        }

        internal double ClosedTolerance()
        {
            var b = BoundingBox.FromPoints(m_pts);
            double size = b.IsValid ? b.Diagonal.Length : 0;
            return Math.Max(RhinoMath.ZeroTolerance, size * 1e-10);
        }

        /// <summary>
        /// The parameter interval. Setting it rescales the parameters linearly.
        /// </summary>
        public Interval Domain
        {
            get
            {
                if (m_t.Count == 0)
                    return new Interval(0, 0);
                return new Interval(m_t[0], m_t[m_t.Count - 1]);
            }
            set
            {
                if (m_t.Count < 2 || !(value.m_t1 > value.m_t0))
                    return;
                double a0 = m_t[0], a1 = m_t[m_t.Count - 1];
                double scale = (value.m_t1 - value.m_t0) / (a1 - a0);
                for (int i = 0; i < m_t.Count; i++)
                    m_t[i] = value.m_t0 + (m_t[i] - a0) * scale;
                m_t[m_t.Count - 1] = value.m_t1;
                OnDomainChanged(a0, scale, value.m_t0);
            }
        }

        /// <summary>Lets a NURBS curve rescale its knots with the parameters.</summary>
        internal virtual void OnDomainChanged(double oldStart, double scale, double newStart)
        {
        }

        /// <summary>The start point.</summary>
        public Point3d PointAtStart
        {
            get { return m_pts.Count > 0 ? m_pts[0] : Point3d.Unset; }
        }

        /// <summary>The end point.</summary>
        public Point3d PointAtEnd
        {
            get { return m_pts.Count > 0 ? m_pts[m_pts.Count - 1] : Point3d.Unset; }
        }

        /// <summary>
        /// The point at parameter <paramref name="t"/> (clamped to the domain).
        /// </summary>
        public virtual Point3d PointAt(double t)
        {
            if (m_pts.Count == 0)
                return Point3d.Unset;
            if (m_pts.Count == 1)
                return m_pts[0];
            int i = SegmentIndex(t);
            double t0 = m_t[i], t1 = m_t[i + 1];
            double s = t1 > t0 ? (t - t0) / (t1 - t0) : 0.0;
            if (s < 0) s = 0;
            if (s > 1) s = 1;
            return Point3d.Lerp(m_pts[i], m_pts[i + 1], s);
        }

        /// <summary>The index of the polyline segment that holds parameter t.</summary>
        internal int SegmentIndex(double t)
        {
            int n = m_t.Count;
            if (t <= m_t[0])
                return 0;
            if (t >= m_t[n - 1])
                return n - 2;
            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (m_t[mid] <= t)
                    lo = mid;
                else
                    hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// The length of the curve.
        /// </summary>
        public double GetLength()
        {
            double s = 0;
            for (int i = 1; i < m_pts.Count; i++)
                s += m_pts[i].DistanceTo(m_pts[i - 1]);
            return s;
        }

        /// <summary>
        /// The parameter at which the length measured from the start equals <paramref name="segmentLength"/>.
        /// </summary>
        public bool LengthParameter(double segmentLength, out double t)
        {
            t = RhinoMath.UnsetValue;
            if (m_pts.Count < 2 || segmentLength < 0)
                return false;
            double s = 0;
            for (int i = 1; i < m_pts.Count; i++)
            {
                double d = m_pts[i].DistanceTo(m_pts[i - 1]);
                if (s + d >= segmentLength && d > 0)
                {
                    double f = (segmentLength - s) / d;
                    t = m_t[i - 1] + f * (m_t[i] - m_t[i - 1]);
                    return true;
                }
                s += d;
            }
            if (segmentLength <= s * (1 + 1e-12))
            {
                t = m_t[m_t.Count - 1];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parameters that divide the curve into <paramref name="segmentCount"/> pieces of equal length.
        /// </summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1 || !IsValid)
                return null;
            double len = GetLength();
            var result = new List<double>();
            bool closed = IsClosed;
            for (int i = 0; i <= segmentCount; i++)
            {
                if (!includeEnds && (i == 0 || i == segmentCount))
                    continue;
                if (closed && i == segmentCount)
                    continue;
                double t;
                if (i == 0)
                    t = m_t[0];
                else if (i == segmentCount)
                    t = m_t[m_t.Count - 1];
                else if (!LengthParameter(len * i / segmentCount, out t))
                    return null;
                result.Add(t);
            }
            return result.ToArray();
        }

        /// <summary>
        /// The parameter of the curve point nearest to a test point.
        /// </summary>
        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = RhinoMath.UnsetValue;
            if (m_pts.Count < 2)
                return false;
            double best = double.MaxValue;
            for (int i = 0; i + 1 < m_pts.Count; i++)
            {
                var a = m_pts[i];
                var d = m_pts[i + 1] - a;
                double dd = d * d;
                double s = dd > 0 ? ((testPoint - a) * d) / dd : 0;
                if (s < 0) s = 0;
                if (s > 1) s = 1;
                double dist = Point3d.Lerp(a, m_pts[i + 1], s).DistanceTo(testPoint);
                if (dist < best)
                {
                    best = dist;
                    t = m_t[i] + s * (m_t[i + 1] - m_t[i]);
                }
            }
            return true;
        }

        /// <summary>
        /// The curvature vector at a parameter: it points to the centre of curvature and its length is
        /// one over the radius. A straight polyline segment has none, so it answers the zero vector.
        /// </summary>
        public virtual Vector3d CurvatureAt(double t)
        {
            return new Vector3d(0, 0, 0);
        }

        /// <summary>The unit tangent at a parameter.</summary>
        internal virtual Vector3d TangentAt(double t)
        {
            if (m_pts.Count < 2)
                return new Vector3d(0, 0, 0);
            int i = SegmentIndex(t);
            // Skip zero-length segments.
            for (int k = i; k + 1 < m_pts.Count; k++)
            {
                var d = m_pts[k + 1] - m_pts[k];
                if (d.Unitize())
                    return d;
            }
            for (int k = i; k > 0; k--)
            {
                var d = m_pts[k] - m_pts[k - 1];
                if (d.Unitize())
                    return d;
            }
            return new Vector3d(0, 0, 0);
        }

        /// <summary>
        /// A plane at parameter <paramref name="t"/> whose normal is the tangent. The frame is carried from the
        /// start without twisting: at each polyline corner it turns by the smallest rotation that takes one
        /// segment direction to the next.
        /// </summary>
        public bool PerpendicularFrameAt(double t, out Plane plane)
        {
            plane = Plane.Unset;
            if (!IsValid)
                return false;
            var frames = CurveFrames.SegmentFrames(m_pts);
            if (frames == null)
                return false;
            int i = SegmentIndex(t);
            var f = frames[Math.Min(i, frames.Length - 1)];
            plane = new Plane(PointAt(t), f.m_x, f.m_y, f.m_z);
            return true;
        }

        /// <summary>
        /// True when every point lies within <paramref name="tolerance"/> of one plane.
        /// </summary>
        public bool IsPlanar(double tolerance)
        {
            Plane p;
            return TryGetPlane(out p, tolerance);
        }

        /// <summary>
        /// The plane of a planar curve. For a closed curve the normal follows the curve's turning direction
        /// (counter-clockwise seen from the normal side).
        /// </summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            if (!IsValid)
                return false;
            Plane fit;
            if (!GeomUtil.FitPlane(m_pts, out fit))
                return false;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            foreach (var p in m_pts)
                if (Math.Abs(fit.DistanceTo(p)) > tol)
                    return false;
            plane = fit;
            return true;
        }

        /// <summary>
        /// Closes the curve by moving its end point onto its start point. Fails for a curve of fewer than
        /// three segments, or when <paramref name="tolerance"/> is positive and the gap is larger.
        /// </summary>
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed)
                return true;
            if (m_pts.Count < 4)
                return false;
            double gap = PointAtStart.DistanceTo(PointAtEnd);
            if (tolerance > 0 && gap > tolerance)
                return false;
            m_pts[m_pts.Count - 1] = m_pts[0];
            OnEndMoved();
            return true;
        }

        /// <summary>Lets a NURBS curve follow a moved end point.</summary>
        internal virtual void OnEndMoved()
        {
        }

        /// <summary>
        /// A deep copy of the curve.
        /// </summary>
        public Curve DuplicateCurve()
        {
            return (Curve)Duplicate();
        }

        /// <summary>
        /// The box around the polyline points.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            return BoundingBox.FromPoints(m_pts);
        }

        /// <summary>
        /// Transforms the curve's points.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < m_pts.Count; i++)
                m_pts[i] = xform.ApplyToPoint(m_pts[i]);
            return true;
        }

        internal void CopyPolylineTo(Curve other)
        {
            other.m_pts = new List<Point3d>(m_pts);
            other.m_t = new List<double>(m_t);
        }

        /// <summary>
        /// Joins curves whose ends meet into longer curves, reversing copies where needed. Ends must meet exactly
        /// (to a tiny fraction of the curves' size).
        /// </summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves)
        {
            return JoinCurves(inputCurves, 0.0);
        }

        /// <summary>
        /// Joins curves whose ends lie within <paramref name="joinTolerance"/> into longer curves, reversing
        /// copies where needed. A chain that comes back to its start within the tolerance is closed.
        /// </summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            if (inputCurves == null)
                throw new ArgumentNullException(nameof(inputCurves));
            return CurveJoiner.Join(inputCurves.Where(c => c != null && c.m_pts.Count >= 2).ToList(), joinTolerance);
        }

        /// <summary>
        /// A degree-1 curve through the points (higher degrees are not provided by this stand-in).
        /// </summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));
            var list = points.ToList();
            if (list.Count < 2)
                return null;
            if (degree != 1)
                throw new NotImplementedException("Interpolated curves above degree 1 are not provided by this stand-in.");
            return NurbsCurve.FromPolyline(list);
        }

        /// <summary>
        /// A copy of the curve projected straight onto a plane (along the plane normal).
        /// </summary>
        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null || !plane.IsValid)
                return null;
            var n = plane.m_z;
            var project = Geometry.Transform.Identity;
            project.m00 = 1 - n.m_x * n.m_x; project.m01 = -n.m_x * n.m_y; project.m02 = -n.m_x * n.m_z;
            project.m10 = -n.m_y * n.m_x; project.m11 = 1 - n.m_y * n.m_y; project.m12 = -n.m_y * n.m_z;
            project.m20 = -n.m_z * n.m_x; project.m21 = -n.m_z * n.m_y; project.m22 = 1 - n.m_z * n.m_z;
            double d = n * plane.m_origin.AsVector();
            project.m03 = d * n.m_x;
            project.m13 = d * n.m_y;
            project.m23 = d * n.m_z;
            var copy = curve.DuplicateCurve();
            copy.Transform(project);
            return copy;
        }
    }

    /// <summary>
    /// A polyline curve: straight segments, the parameter at point i being i.
    /// </summary>
    [Serializable]
    public class PolylineCurve : Curve
    {
        internal PolylineCurve()
        {
        }

        /// <summary>
        /// A polyline curve through the points.
        /// </summary>
        public PolylineCurve(IEnumerable<Point3d> points)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));
            SetPointsByIndex(points);
        }

        /// <summary>
        /// A deep copy.
        /// </summary>
        public override GeometryBase Duplicate()
        {
            var c = new PolylineCurve();
            CopyPolylineTo(c);
            return c;
        }
    }

    /// <summary>
    /// A straight segment, parameterized by length from its start.
    /// </summary>
    [Serializable]
    public class LineCurve : Curve
    {
        internal LineCurve()
        {
        }

        /// <summary>
        /// The segment from one point to another.
        /// </summary>
        public LineCurve(Point3d from, Point3d to)
        {
            m_pts = new List<Point3d> { from, to };
            double len = from.DistanceTo(to);
            m_t = new List<double> { 0.0, len > 0 ? len : 1.0 };
        }

        /// <summary>A segment is never closed.</summary>
        public override bool IsClosed
        {
            get { return false; }
        }

        /// <summary>
        /// A deep copy.
        /// </summary>
        public override GeometryBase Duplicate()
        {
            var c = new LineCurve();
            CopyPolylineTo(c);
            return c;
        }
    }
}
