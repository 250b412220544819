// A stand-in for RhinoCommon's point and vector structs (Rhino.Geometry.Point3d, Point3f,
// Vector3d, Vector3f), written for this project: only the members the project calls, plus internal
// helpers the other geometry of this stand-in uses.
using System;

namespace Rhino.Geometry
{
    /// <summary>
    /// A point in three dimensions, in double precision.
    /// </summary>
    [Serializable]
    public struct Point3d
    {
        internal double m_x;
        internal double m_y;
        internal double m_z;

        /// <summary>
        /// Makes a point from its coordinates.
        /// </summary>
        public Point3d(double x, double y, double z)
        {
            m_x = x;
            m_y = y;
            m_z = z;
        }

        /// <summary>The x coordinate.</summary>
        public double X { get { return m_x; } set { m_x = value; } }

        /// <summary>The y coordinate.</summary>
        public double Y { get { return m_y; } set { m_y = value; } }

        /// <summary>The z coordinate.</summary>
        public double Z { get { return m_z; } set { m_z = value; } }

        /// <summary>The point (0,0,0).</summary>
        public static Point3d Origin { get { return new Point3d(0, 0, 0); } }

        /// <summary>The point whose coordinates are all the unset marker.</summary>
        public static Point3d Unset { get { return new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue); } }

        /// <summary>True when every coordinate is finite and set.</summary>
        public bool IsValid
        {
            get { return RhinoMath.IsValidDouble(m_x) && RhinoMath.IsValidDouble(m_y) && RhinoMath.IsValidDouble(m_z); }
        }

        /// <summary>
        /// The distance to another point.
        /// </summary>
        public double DistanceTo(Point3d other)
        {
            double dx = other.m_x - m_x, dy = other.m_y - m_y, dz = other.m_z - m_z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Moves this point by the transform (with the projective divide when the last row is not 0,0,0,1).
        /// </summary>
        public void Transform(Transform xform)
        {
            this = xform.ApplyToPoint(this);
        }

        /// <summary>The vector from <paramref name="point2"/> to <paramref name="point1"/>.</summary>
        public static Vector3d operator -(Point3d point1, Point3d point2)
        {
            return new Vector3d(point1.m_x - point2.m_x, point1.m_y - point2.m_y, point1.m_z - point2.m_z);
        }

        /// <summary>The coordinate-wise sum of two points.</summary>
        public static Point3d operator +(Point3d point1, Point3d point2)
        {
            return new Point3d(point1.m_x + point2.m_x, point1.m_y + point2.m_y, point1.m_z + point2.m_z);
        }

        /// <summary>The point moved by a vector.</summary>
        public static Point3d operator +(Point3d point, Vector3d vector)
        {
            return new Point3d(point.m_x + vector.m_x, point.m_y + vector.m_y, point.m_z + vector.m_z);
        }

        /// <summary>The point with every coordinate multiplied by <paramref name="t"/>.</summary>
        public static Point3d operator *(Point3d point, double t)
        {
            return new Point3d(point.m_x * t, point.m_y * t, point.m_z * t);
        }

        /// <summary>The point with every coordinate divided by <paramref name="t"/>.</summary>
        public static Point3d operator /(Point3d point, double t)
        {
            return new Point3d(point.m_x / t, point.m_y / t, point.m_z / t);
        }

        /// <summary>True when the coordinates are equal.</summary>
        public static bool operator ==(Point3d a, Point3d b)
        {
            return a.m_x == b.m_x && a.m_y == b.m_y && a.m_z == b.m_z;
        }

        /// <summary>True when any coordinate differs.</summary>
        public static bool operator !=(Point3d a, Point3d b)
        {
            return !(a == b);
        }

        /// <summary>A single-precision point widened to double precision.</summary>
        public static implicit operator Point3d(Point3f point)
        {
            return new Point3d(point.m_x, point.m_y, point.m_z);
        }

        /// <summary>True for a point with the same coordinates.</summary>
        public override bool Equals(object obj)
        {
            return obj is Point3d && this == (Point3d)obj;
        }

        /// <summary>A hash of the coordinates.</summary>
        public override int GetHashCode()
        {
            return m_x.GetHashCode() ^ (m_y.GetHashCode() * 397) ^ (m_z.GetHashCode() * 7919);
        }

        /// <summary>The coordinates, comma separated.</summary>
        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2}", m_x, m_y, m_z);
        }

        internal static Point3d Lerp(Point3d a, Point3d b, double t)
        {
            return new Point3d(a.m_x + (b.m_x - a.m_x) * t, a.m_y + (b.m_y - a.m_y) * t, a.m_z + (b.m_z - a.m_z) * t);
        }

        internal Point3d Sub(Vector3d v)
        {
            return new Point3d(m_x - v.m_x, m_y - v.m_y, m_z - v.m_z);
        }

        internal Vector3d AsVector()
        {
            return new Vector3d(m_x, m_y, m_z);
        }

        internal double this[int i]
        {
            get { return i == 0 ? m_x : (i == 1 ? m_y : m_z); }
        }
    }

    /// <summary>
    /// A point in three dimensions, in single precision (mesh vertices).
    /// </summary>
    [Serializable]
    public struct Point3f
    {
        internal float m_x;
        internal float m_y;
        internal float m_z;

        internal Point3f(float x, float y, float z)
        {
            m_x = x;
            m_y = y;
            m_z = z;
        }

        /// <summary>The x coordinate.</summary>
        public float X { get { return m_x; } set { m_x = value; } }

        /// <summary>The y coordinate.</summary>
        public float Y { get { return m_y; } set { m_y = value; } }

        /// <summary>The z coordinate.</summary>
        public float Z { get { return m_z; } set { m_z = value; } }

        internal static Point3f From(Point3d p)
        {
            return new Point3f((float)p.m_x, (float)p.m_y, (float)p.m_z);
        }
    }

    /// <summary>
    /// A vector in three dimensions, in double precision.
    /// </summary>
    [Serializable]
    public struct Vector3d
    {
        internal double m_x;
        internal double m_y;
        internal double m_z;

        internal Vector3d(double x, double y, double z)
        {
            m_x = x;
            m_y = y;
            m_z = z;
        }

        /// <summary>
        /// The vector from the origin to a point.
        /// </summary>
        public Vector3d(Point3d point)
        {
            m_x = point.m_x;
            m_y = point.m_y;
            m_z = point.m_z;
        }

        /// <summary>The x component.</summary>
        public double X { get { return m_x; } set { m_x = value; } }

        /// <summary>The y component.</summary>
        public double Y { get { return m_y; } set { m_y = value; } }

        /// <summary>The z component.</summary>
        public double Z { get { return m_z; } set { m_z = value; } }

        /// <summary>The unit vector along x.</summary>
        public static Vector3d XAxis { get { return new Vector3d(1, 0, 0); } }

        /// <summary>The unit vector along y.</summary>
        public static Vector3d YAxis { get { return new Vector3d(0, 1, 0); } }

        /// <summary>The unit vector along z.</summary>
        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }

        /// <summary>The Euclidean length.</summary>
        public double Length
        {
            get { return Math.Sqrt(m_x * m_x + m_y * m_y + m_z * m_z); }
        }

        /// <summary>True when every component is finite and set.</summary>
        public bool IsValid
        {
            get { return RhinoMath.IsValidDouble(m_x) && RhinoMath.IsValidDouble(m_y) && RhinoMath.IsValidDouble(m_z); }
        }

        /// <summary>True when every component is exactly zero.</summary>
        public bool IsZero
        {
            get { return m_x == 0.0 && m_y == 0.0 && m_z == 0.0; }
        }

        /// <summary>
        /// True when every component is at most <see cref="RhinoMath.ZeroTolerance"/> in size.
        /// </summary>
        public bool IsTiny()
        {
            return Math.Abs(m_x) <= RhinoMath.ZeroTolerance && Math.Abs(m_y) <= RhinoMath.ZeroTolerance
                && Math.Abs(m_z) <= RhinoMath.ZeroTolerance;
        }

        /// <summary>
        /// Scales the vector to length one. Returns false (and leaves it unchanged) for a zero vector.
        /// </summary>
        public bool Unitize()
        {
            double len = Length;
            if (!(len > 0.0) || double.IsInfinity(len))
                return false;
            m_x /= len;
            m_y /= len;
            m_z /= len;
            return true;
        }

        /// <summary>
        /// The cross product a × b.
        /// </summary>
        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.m_y * b.m_z - a.m_z * b.m_y, a.m_z * b.m_x - a.m_x * b.m_z, a.m_x * b.m_y - a.m_y * b.m_x);
        }

        /// <summary>The vector scaled by <paramref name="t"/>.</summary>
        public static Vector3d operator *(Vector3d vector, double t)
        {
            return new Vector3d(vector.m_x * t, vector.m_y * t, vector.m_z * t);
        }

        /// <summary>The vector scaled by <paramref name="t"/>.</summary>
        public static Vector3d operator *(double t, Vector3d vector)
        {
            return new Vector3d(vector.m_x * t, vector.m_y * t, vector.m_z * t);
        }

        /// <summary>The dot product.</summary>
        public static double operator *(Vector3d vector1, Vector3d vector2)
        {
            return vector1.m_x * vector2.m_x + vector1.m_y * vector2.m_y + vector1.m_z * vector2.m_z;
        }

        /// <summary>The reversed vector.</summary>
        public static Vector3d operator -(Vector3d vector)
        {
            return new Vector3d(-vector.m_x, -vector.m_y, -vector.m_z);
        }

        /// <summary>The components, comma separated.</summary>
        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2}", m_x, m_y, m_z);
        }

        internal static Vector3d Add(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.m_x + b.m_x, a.m_y + b.m_y, a.m_z + b.m_z);
        }

        internal static Vector3d Sub(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.m_x - b.m_x, a.m_y - b.m_y, a.m_z - b.m_z);
        }

        internal static double Dot(Vector3d a, Vector3d b)
        {
            return a.m_x * b.m_x + a.m_y * b.m_y + a.m_z * b.m_z;
        }

        internal Vector3d Unit()
        {
            var v = this;
            v.Unitize();
            return v;
        }

        internal double this[int i]
        {
            get { return i == 0 ? m_x : (i == 1 ? m_y : m_z); }
        }

        internal double SquareLength
        {
            get { return m_x * m_x + m_y * m_y + m_z * m_z; }
        }

        /// <summary>
        /// A unit vector perpendicular to this one: it lies in the plane of this vector's two largest
        /// components, so a vector along a world axis gets a world axis back.
        /// </summary>
        internal Vector3d Perpendicular()
        {
            double ax = Math.Abs(m_x), ay = Math.Abs(m_y), az = Math.Abs(m_z);
            Vector3d p;
            if (az >= ax && az >= ay)
                p = ax >= ay ? new Vector3d(m_z, 0, -m_x) : new Vector3d(0, m_z, -m_y);
            else if (ay >= ax)
                p = az >= ax ? new Vector3d(0, -m_z, m_y) : new Vector3d(-m_y, m_x, 0);
            else
                p = ay >= az ? new Vector3d(-m_y, m_x, 0) : new Vector3d(-m_z, 0, m_x);
            p.Unitize();
            return p;
        }
    }

    /// <summary>
    /// A vector in three dimensions, in single precision (mesh normals).
    /// </summary>
    [Serializable]
    public struct Vector3f
    {
        internal float m_x;
        internal float m_y;
        internal float m_z;

        internal Vector3f(float x, float y, float z)
        {
            m_x = x;
            m_y = y;
            m_z = z;
        }

        /// <summary>The dot product.</summary>
        public static double operator *(Vector3f point1, Vector3f point2)
        {
            return (double)point1.m_x * point2.m_x + (double)point1.m_y * point2.m_y + (double)point1.m_z * point2.m_z;
        }

        internal static Vector3f From(Vector3d v)
        {
            return new Vector3f((float)v.m_x, (float)v.m_y, (float)v.m_z);
        }
    }
}
