// A stand-in for RhinoCommon's Rhino.Geometry.Surface, SurfaceProxy, NurbsSurface and Extrusion, and
// the NURBS point and knot lists of Rhino.Geometry.Collections, written for this project: only the
// members the project calls. A NURBS surface keeps its control points, weights and knots and
// evaluates them; turned into a Brep it becomes a fine triangle mesh carrying the surface.
using System;
using System.Collections.Generic;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// A parametric surface. The generic members work through the NURBS form of the surface.
    /// </summary>
    [Serializable]
    public abstract class Surface : GeometryBase
    {
        /// <summary>
        /// Makes the surface.
        /// </summary>
        protected Surface()
        {
        }

        /// <summary>
        /// The NURBS form of the surface (a copy), or null when it has none.
        /// </summary>
        public abstract NurbsSurface ToNurbsSurface();

        /// <summary>
        /// The surface as a one-face Brep, or null on failure.
        /// </summary>
        public abstract Brep ToBrep();

        /// <summary>
        /// The degree in a direction (0 = u, 1 = v).
        /// </summary>
        public virtual int Degree(int direction)
        {
            var n = ToNurbsSurface();
            return n != null ? n.Degree(direction) : 0;
        }

        /// <summary>
        /// The parameter interval in a direction (0 = u, 1 = v).
        /// </summary>
        public virtual Interval Domain(int direction)
        {
            var n = ToNurbsSurface();
            return n != null ? n.Domain(direction) : new Interval(0, 0);
        }

        /// <summary>
        /// The curve along which one parameter is constant: direction 0 gives srf(t, c), direction 1 gives srf(c, t).
        /// </summary>
        public virtual Curve IsoCurve(int direction, double constantParameter)
        {
            var n = ToNurbsSurface();
            return n != null ? n.IsoCurve(direction, constantParameter) : null;
        }

        /// <summary>
        /// The parameters of the surface point nearest to a test point.
        /// </summary>
        public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var n = ToNurbsSurface();
            if (n == null)
            {
                u = v = RhinoMath.UnsetValue;
                return false;
            }
            return n.ClosestPoint(testPoint, out u, out v);
        }

        /// <summary>
        /// The plane of a planar surface, its normal along the surface normal.
        /// </summary>
        public virtual bool TryGetPlane(out Plane plane, double tolerance)
        {
            var n = ToNurbsSurface();
            if (n == null)
            {
                plane = Plane.Unset;
                return false;
            }
            return n.TryGetPlane(out plane, tolerance);
        }
    }

    /// <summary>
    /// A surface that stands for another one (the base of a Brep face).
    /// </summary>
    [Serializable]
    public abstract class SurfaceProxy : Surface
    {
        /// <summary>
        /// Makes the proxy.
        /// </summary>
        protected SurfaceProxy()
        {
        }
    }

    /// <summary>
    /// A NURBS surface: a grid of weighted control points and a knot list in each direction.
    /// </summary>
    [Serializable]
    public class NurbsSurface : Surface
    {
        internal bool m_rational;
        internal int m_orderU;
        internal int m_orderV;
        internal int m_countU;
        internal int m_countV;
        internal double[] m_knotsU;
        internal double[] m_knotsV;

        /// <summary>Control points, index u * CountV + v.</summary>
        internal ControlPoint[] m_cv;

        internal NurbsSurface()
        {
        }

        /// <summary>
        /// A surface with all control points at the origin (weight 1) and all knots zero, to be filled in.
        /// Null when the dimension is not 3 or a count is below its order.
        /// </summary>
        public static NurbsSurface Create(int dimension, bool isRational, int order0, int order1, int controlPointCount0, int controlPointCount1)
        {
            if (dimension != 3 || order0 < 2 || order1 < 2 || controlPointCount0 < order0 || controlPointCount1 < order1)
                return null;
            var s = new NurbsSurface();
            s.m_rational = isRational;
            s.m_orderU = order0;
            s.m_orderV = order1;
            s.m_countU = controlPointCount0;
            s.m_countV = controlPointCount1;
            s.m_knotsU = new double[order0 + controlPointCount0 - 2];
            s.m_knotsV = new double[order1 + controlPointCount1 - 2];
            s.m_cv = new ControlPoint[controlPointCount0 * controlPointCount1];
            for (int i = 0; i < s.m_cv.Length; i++)
                s.m_cv[i] = new ControlPoint(Point3d.Origin, 1.0);
            return s;
        }

        /// <summary>The control points.</summary>
        public NurbsSurfacePointList Points
        {
            get { return new NurbsSurfacePointList(this); }
        }

        /// <summary>The knots in the u direction.</summary>
        public NurbsSurfaceKnotList KnotsU
        {
            get { return new NurbsSurfaceKnotList(this, 0); }
        }

        /// <summary>The knots in the v direction.</summary>
        public NurbsSurfaceKnotList KnotsV
        {
            get { return new NurbsSurfaceKnotList(this, 1); }
        }

        /// <summary>True when the surface carries weights.</summary>
        public bool IsRational
        {
            get { return m_rational; }
        }

        /// <summary>True when the counts, knots and control points are consistent and the domains not empty.</summary>
        public override bool IsValid
        {
            get
            {
                if (m_cv == null || m_knotsU == null || m_knotsV == null)
                    return false;
                if (m_cv.Length != m_countU * m_countV)
                    return false;
                if (!KnotsValid(m_knotsU, m_orderU, m_countU) || !KnotsValid(m_knotsV, m_orderV, m_countV))
                    return false;
                foreach (var cp in m_cv)
                    if (!cp.m_location.IsValid || !(cp.m_weight > 0))
                        return false;
                return true;
            }
        }

        private static bool KnotsValid(double[] k, int order, int count)
        {
            if (k.Length != order + count - 2)
                return false;
            for (int i = 1; i < k.Length; i++)
                if (k[i] < k[i - 1])
                    return false;
            // No knot may occur more often than the degree.
            for (int i = 0; i + order - 1 < k.Length; i++)
                if (k[i + order - 1] == k[i])
                    return false;
            return k[count - 1] > k[order - 2];
        }

        /// <summary>
        /// The degree in a direction (0 = u, 1 = v).
        /// </summary>
        public override int Degree(int direction)
        {
            return (direction == 0 ? m_orderU : m_orderV) - 1;
        }

        /// <summary>
        /// The parameter interval in a direction (0 = u, 1 = v).
        /// </summary>
        public override Interval Domain(int direction)
        {
            if (direction == 0)
                return new Interval(m_knotsU[m_orderU - 2], m_knotsU[m_countU - 1]);
            return new Interval(m_knotsV[m_orderV - 2], m_knotsV[m_countV - 1]);
        }

        /// <summary>
        /// Inserts a knot in a direction (0 = u, 1 = v) by Boehm's rule: one more row of control
        /// points, those around the knot recomputed in homogeneous form, so the surface keeps its
        /// shape and parameters. False when the value is not inside the domain or the knot would
        /// occur more often than the degree.
        /// </summary>
        internal bool InsertKnot(int direction, double value)
        {
            bool inU = direction == 0;
            int p = (inU ? m_orderU : m_orderV) - 1;
            int n = inU ? m_countU : m_countV;
            int m = inU ? m_countV : m_countU;
            double[] k = inU ? m_knotsU : m_knotsV;
            var dom = Domain(direction);
            if (!IsValid || !(value > dom.T0 && value < dom.T1) || Array.FindAll(k, x => x == value).Length >= p)
                return false;
            var U = NurbsBasis.FullKnots(k);
            int span = NurbsBasis.FindSpan(n, p, value, U);
            var cv = new ControlPoint[(n + 1) * m];
            for (int j = 0; j < m; j++)
            {
                for (int i = 0; i <= n; i++)
                {
                    ControlPoint q;
                    if (i <= span - p)
                        q = inU ? CV(i, j) : CV(j, i);
                    else if (i > span)
                        q = inU ? CV(i - 1, j) : CV(j, i - 1);
                    else
                    {
                        double a = (value - U[i]) / (U[i + p] - U[i]);
                        var p1 = inU ? CV(i, j) : CV(j, i);
                        var p0 = inU ? CV(i - 1, j) : CV(j, i - 1);
                        double w1 = m_rational ? p1.m_weight : 1.0, w0 = m_rational ? p0.m_weight : 1.0;
                        double w = a * w1 + (1 - a) * w0;
                        q = new ControlPoint((p1.m_location * (a * w1) + p0.m_location * ((1 - a) * w0)) * (1.0 / w), w);
                    }
                    cv[inU ? i * m + j : j * (n + 1) + i] = q;
                }
            }
            var knots = new List<double>(k);
            int at = knots.FindIndex(x => x > value);
            knots.Insert(at, value);
            if (inU)
            {
                m_countU++;
                m_knotsU = knots.ToArray();
            }
            else
            {
                m_countV++;
                m_knotsV = knots.ToArray();
            }
            m_cv = cv;
            return true;
        }

        internal ControlPoint CV(int i, int j)
        {
            return m_cv[i * m_countV + j];
        }

        /// <summary>
        /// The point and first and second derivatives at (u, v).
        /// </summary>
        internal void Evaluate(double u, double v, out Point3d S, out Vector3d Su, out Vector3d Sv, out Vector3d Suu, out Vector3d Suv, out Vector3d Svv)
        {
            int pu = m_orderU - 1, pv = m_orderV - 1;
            var U = NurbsBasis.FullKnots(m_knotsU);
            var V = NurbsBasis.FullKnots(m_knotsV);
            var du = Domain(0);
            var dv = Domain(1);
            u = Math.Max(du.T0, Math.Min(du.T1, u));
            v = Math.Max(dv.T0, Math.Min(dv.T1, v));
            int su = NurbsBasis.FindSpan(m_countU, pu, u, U);
            int sv = NurbsBasis.FindSpan(m_countV, pv, v, V);
            var Nu = NurbsBasis.DersBasis(su, u, pu, 2, U);
            var Nv = NurbsBasis.DersBasis(sv, v, pv, 2, V);
            // Homogeneous sums for k + l <= 2.
            var A = new double[3, 3, 4];
            for (int i = 0; i <= pu; i++)
            {
                for (int j = 0; j <= pv; j++)
                {
                    var cp = CV(su - pu + i, sv - pv + j);
                    double w = m_rational ? cp.m_weight : 1.0;
                    double x = cp.m_location.m_x * w, y = cp.m_location.m_y * w, z = cp.m_location.m_z * w;
                    for (int k = 0; k <= 2; k++)
                        for (int l = 0; l + k <= 2; l++)
                        {
                            double b = Nu[k][i] * Nv[l][j];
                            A[k, l, 0] += b * x;
                            A[k, l, 1] += b * y;
                            A[k, l, 2] += b * z;
                            A[k, l, 3] += b * w;
                        }
                }
            }
            Func<int, int, Vector3d> a = (k, l) => new Vector3d(A[k, l, 0], A[k, l, 1], A[k, l, 2]);
            double w0 = A[0, 0, 3], wu = A[1, 0, 3], wv = A[0, 1, 3], wuu = A[2, 0, 3], wuv = A[1, 1, 3], wvv = A[0, 2, 3];
            double inv = 1.0 / w0;
            var s = a(0, 0) * inv;
            Su = Vector3d.Sub(a(1, 0), s * wu) * inv;
            Sv = Vector3d.Sub(a(0, 1), s * wv) * inv;
            Suu = Vector3d.Sub(Vector3d.Sub(a(2, 0), Su * (2 * wu)), s * wuu) * inv;
            Svv = Vector3d.Sub(Vector3d.Sub(a(0, 2), Sv * (2 * wv)), s * wvv) * inv;
            Suv = Vector3d.Sub(Vector3d.Sub(Vector3d.Sub(a(1, 1), Sv * wu), Su * wv), s * wuv) * inv;
            S = new Point3d(s.m_x, s.m_y, s.m_z);
        }

        internal Point3d PointAt(double u, double v)
        {
            Point3d S;
            Vector3d a, b, c, d, e;
            Evaluate(u, v, out S, out a, out b, out c, out d, out e);
            return S;
        }

        /// <summary>
        /// The curve along which one parameter is constant: direction 0 gives srf(t, c), direction 1 gives srf(c, t).
        /// It is exact: its control points are the surface's blended at the constant parameter.
        /// </summary>
        public override Curve IsoCurve(int direction, double constantParameter)
        {
            if (!IsValid)
                return null;
            bool alongU = direction == 0;
            int pc = (alongU ? m_orderV : m_orderU) - 1;
            int nc = alongU ? m_countV : m_countU;
            var K = NurbsBasis.FullKnots(alongU ? m_knotsV : m_knotsU);
            var dom = Domain(alongU ? 1 : 0);
            double c = Math.Max(dom.T0, Math.Min(dom.T1, constantParameter));
            int span = NurbsBasis.FindSpan(nc, pc, c, K);
            var N = NurbsBasis.DersBasis(span, c, pc, 0, K)[0];
            int n = alongU ? m_countU : m_countV;
            var cv = new ControlPoint[n];
            for (int i = 0; i < n; i++)
            {
                double x = 0, y = 0, z = 0, w = 0;
                for (int j = 0; j <= pc; j++)
                {
                    var cp = alongU ? CV(i, span - pc + j) : CV(span - pc + j, i);
                    double cw = m_rational ? cp.m_weight : 1.0;
                    double b = N[j] * cw;
                    x += b * cp.m_location.m_x;
                    y += b * cp.m_location.m_y;
                    z += b * cp.m_location.m_z;
                    w += b;
                }
                cv[i] = new ControlPoint(new Point3d(x / w, y / w, z / w), w);
            }
            var knots = (double[])(alongU ? m_knotsU : m_knotsV).Clone();
            int degree = (alongU ? m_orderU : m_orderV) - 1;
            return NurbsCurve.FromControlPoints(degree, cv, knots);
        }

        /// <summary>
        /// The parameters of the surface point nearest to a test point: the best point of a sampling grid,
        /// refined by Newton steps on the squared distance, kept inside the domain.
        /// </summary>
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            u = v = RhinoMath.UnsetValue;
            if (!IsValid)
                return false;
            var us = SampleParameters(0, 6);
            var vs = SampleParameters(1, 6);
            double best = double.MaxValue;
            double bu = us[0], bv = vs[0];
            foreach (var a in us)
                foreach (var b in vs)
                {
                    double d = PointAt(a, b).DistanceTo(testPoint);
                    if (d < best)
                    {
                        best = d;
                        bu = a;
                        bv = b;
                    }
                }
            var du = Domain(0);
            var dv = Domain(1);
            for (int it = 0; it < 40; it++)
            {
                Point3d S;
                Vector3d Su, Sv, Suu, Suv, Svv;
                Evaluate(bu, bv, out S, out Su, out Sv, out Suu, out Suv, out Svv);
                var r = S - testPoint;
                double gu = r * Su, gv = r * Sv;
                double huu = Su * Su + r * Suu, huv = Su * Sv + r * Suv, hvv = Sv * Sv + r * Svv;
                double det = huu * hvv - huv * huv;
                double stepU, stepV;
                if (Math.Abs(det) > 1e-30 && huu > 0 && hvv > 0)
                {
                    stepU = -(hvv * gu - huv * gv) / det;
                    stepV = -(huu * gv - huv * gu) / det;
                }
                else
                {
                    // Gradient step scaled by the first fundamental form.
                    stepU = Su * Su > 0 ? -gu / (Su * Su) : 0;
                    stepV = Sv * Sv > 0 ? -gv / (Sv * Sv) : 0;
                }
                double nu = Math.Max(du.T0, Math.Min(du.T1, bu + stepU));
                double nv = Math.Max(dv.T0, Math.Min(dv.T1, bv + stepV));
                // Keep only steps that do not move away.
                double nd = PointAt(nu, nv).DistanceTo(testPoint);
                if (nd > best)
                {
                    nu = 0.5 * (bu + nu);
                    nv = 0.5 * (bv + nv);
                    nd = PointAt(nu, nv).DistanceTo(testPoint);
                    if (nd > best)
                        break;
                }
                bool done = Math.Abs(nu - bu) <= 1e-12 * Math.Max(1, Math.Abs(du.Length)) && Math.Abs(nv - bv) <= 1e-12 * Math.Max(1, Math.Abs(dv.Length));
                bu = nu;
                bv = nv;
                best = nd;
                if (done)
                    break;
            }
            u = bu;
            v = bv;
            return true;
        }

        /// <summary>
        /// Parameters spread over the domain: the knot breaks, each span split into
        /// <paramref name="perSpan"/> pieces (one piece for degree 1, whose spans are flat).
        /// </summary>
        internal double[] SampleParameters(int direction, int perSpan)
        {
            var knots = direction == 0 ? m_knotsU : m_knotsV;
            int order = direction == 0 ? m_orderU : m_orderV;
            int count = direction == 0 ? m_countU : m_countV;
            var breaks = NurbsBasis.Breaks(knots, order - 1, count);
            int k = order - 1 <= 1 ? 1 : perSpan;
            var list = new List<double>();
            for (int s = 0; s + 1 < breaks.Length; s++)
                for (int i = 0; i < k; i++)
                    list.Add(breaks[s] + (breaks[s + 1] - breaks[s]) * i / k);
            list.Add(breaks[breaks.Length - 1]);
            return list.ToArray();
        }

        /// <summary>
        /// The plane of a planar surface: all control points within <paramref name="tolerance"/> of one plane,
        /// the normal turned to the surface normal.
        /// </summary>
        public override bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            if (!IsValid)
                return false;
            var pts = new List<Point3d>();
            foreach (var cp in m_cv)
                pts.Add(cp.m_location);
            Plane fit;
            if (!GeomUtil.FitPlane(pts, out fit))
                return false;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            foreach (var p in pts)
                if (Math.Abs(fit.DistanceTo(p)) > tol)
                    return false;
            var du = Domain(0);
            var dv = Domain(1);
            Point3d S;
            Vector3d Su, Sv, a, b, c;
            Evaluate(du.ParameterAt(0.5), dv.ParameterAt(0.5), out S, out Su, out Sv, out a, out b, out c);
            var n = Vector3d.CrossProduct(Su, Sv);
            if (n * fit.m_z < 0)
                fit = new Plane(fit.m_origin, fit.m_x, -fit.m_y, -fit.m_z);
            plane = fit;
            return true;
        }

        /// <summary>
        /// A copy of the surface.
        /// </summary>
        public override NurbsSurface ToNurbsSurface()
        {
            return (NurbsSurface)Duplicate();
        }

        /// <summary>
        /// The surface as a one-face Brep: a triangle mesh sampled on the knot spans (eight pieces per span for
        /// degrees above 1), its face carrying a copy of the surface.
        /// </summary>
        public override Brep ToBrep()
        {
            if (!IsValid)
                return null;
            return Brep.FromSurface(this);
        }

        /// <summary>
        /// The box around the sampled surface; with <paramref name="accurate"/> false, around the control points.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var b = BoundingBox.Empty;
            if (m_cv == null)
                return b;
            if (!accurate || !IsValid)
            {
                foreach (var cp in m_cv)
                    b.Include(cp.m_location);
                return b;
            }
            foreach (var u in SampleParameters(0, 8))
                foreach (var v in SampleParameters(1, 8))
                    b.Include(PointAt(u, v));
            return b;
        }

        /// <summary>
        /// Transforms the control points.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            if (m_cv == null)
                return false;
            for (int i = 0; i < m_cv.Length; i++)
                m_cv[i].m_location = xform.ApplyToPoint(m_cv[i].m_location);
            return true;
        }

        /// <summary>
        /// A deep copy.
        /// </summary>
        public override GeometryBase Duplicate()
        {
            var s = new NurbsSurface();
            s.m_rational = m_rational;
            s.m_orderU = m_orderU;
            s.m_orderV = m_orderV;
            s.m_countU = m_countU;
            s.m_countV = m_countV;
            s.m_knotsU = m_knotsU != null ? (double[])m_knotsU.Clone() : null;
            s.m_knotsV = m_knotsV != null ? (double[])m_knotsV.Clone() : null;
            s.m_cv = m_cv != null ? (ControlPoint[])m_cv.Clone() : null;
            return s;
        }
    }

    /// <summary>
    /// An extruded profile. In this stand-in it holds the solid (or open) shape as a Brep.
    /// </summary>
    [Serializable]
    public class Extrusion : Surface
    {
        internal Brep m_shape;

        internal Extrusion(Brep shape)
        {
            m_shape = shape;
        }

        /// <summary>True when the held shape is valid.</summary>
        public override bool IsValid
        {
            get { return m_shape != null && m_shape.IsValid; }
        }

        /// <summary>
        /// The extrusion as a Brep (a copy of the held shape); kinks need no splitting because the faces are meshes.
        /// </summary>
        public Brep ToBrep(bool splitKinkyFaces)
        {
            return m_shape != null ? m_shape.DuplicateBrep() : null;
        }

        /// <summary>
        /// The extrusion as a Brep.
        /// </summary>
        public override Brep ToBrep()
        {
            return ToBrep(true);
        }

        /// <summary>
        /// An extrusion has no single NURBS form here: null.
        /// </summary>
        public override NurbsSurface ToNurbsSurface()
        {
            return null;
        }

        /// <summary>
        /// The box around the shape.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            return m_shape != null ? m_shape.GetBoundingBox(accurate) : BoundingBox.Empty;
        }

        /// <summary>
        /// Transforms the shape.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            return m_shape != null && m_shape.Transform(xform);
        }

        /// <summary>
        /// A deep copy.
        /// </summary>
        public override GeometryBase Duplicate()
        {
            return new Extrusion(m_shape != null ? m_shape.DuplicateBrep() : null);
        }
    }
}

namespace Rhino.Geometry.Collections
{
    /// <summary>
    /// The control points of a NURBS surface.
    /// </summary>
    public sealed class NurbsSurfacePointList
    {
        private readonly NurbsSurface m_srf;

        internal NurbsSurfacePointList(NurbsSurface srf)
        {
            m_srf = srf;
        }

        /// <summary>The number of points in the u direction.</summary>
        public int CountU { get { return m_srf.m_countU; } }

        /// <summary>The number of points in the v direction.</summary>
        public int CountV { get { return m_srf.m_countV; } }

        /// <summary>
        /// The control point at (u, v); weight 1 on a non-rational surface.
        /// </summary>
        public ControlPoint GetControlPoint(int u, int v)
        {
            var cp = m_srf.m_cv[u * m_srf.m_countV + v];
            if (!m_srf.m_rational)
                cp.m_weight = 1.0;
            return cp;
        }

        /// <summary>
        /// Sets the control point at (u, v). A non-rational surface keeps weight 1.
        /// </summary>
        public bool SetControlPoint(int u, int v, ControlPoint cp)
        {
            if (u < 0 || v < 0 || u >= m_srf.m_countU || v >= m_srf.m_countV)
                return false;
            if (!m_srf.m_rational)
                cp.m_weight = 1.0;
            m_srf.m_cv[u * m_srf.m_countV + v] = cp;
            return true;
        }
    }

    /// <summary>
    /// The knots of a NURBS surface in one direction (count + degree - 1 of them).
    /// </summary>
    public sealed class NurbsSurfaceKnotList
    {
        private readonly NurbsSurface m_srf;
        private readonly int m_direction;

        internal NurbsSurfaceKnotList(NurbsSurface srf, int direction)
        {
            m_srf = srf;
            m_direction = direction;
        }

        private double[] Knots
        {
            get { return m_direction == 0 ? m_srf.m_knotsU : m_srf.m_knotsV; }
        }

        /// <summary>The number of knots.</summary>
        public int Count { get { return Knots.Length; } }

        /// <summary>The knot at an index.</summary>
        public double this[int index]
        {
            get { return Knots[index]; }
            set { Knots[index] = value; }
        }

        /// <summary>
        /// Inserts a knot; the control points change so the surface keeps its shape and
        /// parameters. False when it cannot be inserted.
        /// </summary>
        public bool InsertKnot(double value)
        {
            return m_srf.InsertKnot(m_direction, value);
        }
    }
}
