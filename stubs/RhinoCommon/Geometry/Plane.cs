// A stand-in for RhinoCommon's Rhino.Geometry.Plane, written for this project: only the members the
// project calls, plus internal helpers.
using System;

namespace Rhino.Geometry
{
    /// <summary>
    /// A plane: an origin and three orthonormal axes, the z axis being the normal.
    /// </summary>
    [Serializable]
    public struct Plane
    {
        internal Point3d m_origin;
        internal Vector3d m_x;
        internal Vector3d m_y;
        internal Vector3d m_z;

        internal Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            m_origin = origin;
            m_x = xAxis;
            m_y = yAxis;
            m_z = zAxis;
        }

        /// <summary>
        /// A plane through <paramref name="origin"/> with the given normal. The x axis is a unit vector
        /// perpendicular to the normal in the plane of its two largest components, and y = z × x.
        /// </summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            m_origin = origin;
            m_z = normal;
            if (!m_z.Unitize())
            {
                this = Unset;
                return;
            }
            m_x = m_z.Perpendicular();
            m_y = Vector3d.CrossProduct(m_z, m_x);
            m_y.Unitize();
        }

        /// <summary>The world XY plane: origin (0,0,0), x = X, y = Y, normal = Z.</summary>
        public static Plane WorldXY
        {
            get { return new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis); }
        }

        /// <summary>The world ZX plane: origin (0,0,0), x = Z, y = X, normal = Y.</summary>
        public static Plane WorldZX
        {
            get { return new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis, Vector3d.YAxis); }
        }

        /// <summary>A plane whose origin and axes are all unset.</summary>
        public static Plane Unset
        {
            get
            {
                var u = new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
                return new Plane(Point3d.Unset, u, u, u);
            }
        }

        /// <summary>The origin.</summary>
        public Point3d Origin { get { return m_origin; } set { m_origin = value; } }

        /// <summary>The y axis.</summary>
        public Vector3d YAxis { get { return m_y; } set { m_y = value; } }

        /// <summary>The z axis.</summary>
        public Vector3d ZAxis { get { return m_z; } set { m_z = value; } }

        /// <summary>The normal (the z axis).</summary>
        public Vector3d Normal { get { return m_z; } }

        internal Vector3d XAxis { get { return m_x; } }

        /// <summary>
        /// True when the origin is set and the axes are unit length, mutually perpendicular and right-handed.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (!m_origin.IsValid || !m_x.IsValid || !m_y.IsValid || !m_z.IsValid)
                    return false;
                const double tol = 1e-6;
                if (Math.Abs(m_x.Length - 1) > tol || Math.Abs(m_y.Length - 1) > tol || Math.Abs(m_z.Length - 1) > tol)
                    return false;
                if (Math.Abs(m_x * m_y) > tol || Math.Abs(m_y * m_z) > tol || Math.Abs(m_z * m_x) > tol)
                    return false;
                return Vector3d.CrossProduct(m_x, m_y) * m_z > 0;
            }
        }

        /// <summary>
        /// The point at plane coordinates (u, v): origin + u·x + v·y.
        /// </summary>
        public Point3d PointAt(double u, double v)
        {
            return m_origin + (m_x * u) + (m_y * v);
        }

        /// <summary>
        /// The signed distance from the plane to a point, positive on the normal side.
        /// </summary>
        public double DistanceTo(Point3d testPoint)
        {
            return (testPoint - m_origin) * m_z;
        }

        /// <summary>
        /// The foot of the perpendicular from a point to the plane.
        /// </summary>
        public Point3d ClosestPoint(Point3d testPoint)
        {
            double d = DistanceTo(testPoint);
            return testPoint.Sub(m_z * d);
        }

        /// <summary>
        /// Rotates the plane (origin and axes) about an axis through a centre.
        /// </summary>
        public bool Rotate(double angle, Vector3d axis, Point3d centerOfRotation)
        {
            if (axis.IsTiny())
                return false;
            return Transform(Geometry.Transform.Rotation(angle, axis, centerOfRotation));
        }

        /// <summary>
        /// Moves the plane by the transform and makes its axes orthonormal again.
        /// </summary>
        public bool Transform(Transform xform)
        {
            var o = xform.ApplyToPoint(m_origin);
            var x = xform.ApplyToVector(m_x);
            var y = xform.ApplyToVector(m_y);
            if (!x.Unitize())
                return false;
            var z = Vector3d.CrossProduct(x, y);
            if (!z.Unitize())
                return false;
            y = Vector3d.CrossProduct(z, x);
            y.Unitize();
            m_origin = o;
            m_x = x;
            m_y = y;
            m_z = z;
            return true;
        }

        /// <summary>Plane coordinates (u, v, w) of a world point.</summary>
        internal void ToLocal(Point3d p, out double u, out double v, out double w)
        {
            var d = p - m_origin;
            u = d * m_x;
            v = d * m_y;
            w = d * m_z;
        }
    }
}
