// A stand-in for RhinoCommon's small geometry structs (Rhino.Geometry.Interval, Line, BoundingBox,
// Box, Sphere, Cylinder, ControlPoint, MeshFace), written for this project: only the members the
// project calls, plus internal helpers.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>
    /// A closed interval of numbers [T0, T1]; T0 may be greater than T1.
    /// </summary>
    [Serializable]
    public struct Interval
    {
        internal double m_t0;
        internal double m_t1;

        /// <summary>
        /// Makes an interval from its two ends.
        /// </summary>
        public Interval(double t0, double t1)
        {
            m_t0 = t0;
            m_t1 = t1;
        }

        /// <summary>The smaller end.</summary>
        public double Min { get { return Math.Min(m_t0, m_t1); } }

        /// <summary>The larger end.</summary>
        public double Max { get { return Math.Max(m_t0, m_t1); } }

        internal double T0 { get { return m_t0; } }

        internal double T1 { get { return m_t1; } }

        internal double Length { get { return m_t1 - m_t0; } }

        /// <summary>
        /// The number at a normalized position: T0 at 0, T1 at 1.
        /// </summary>
        public double ParameterAt(double normalizedParameter)
        {
            return (1.0 - normalizedParameter) * m_t0 + normalizedParameter * m_t1;
        }

        internal double NormalizedParameterAt(double t)
        {
            double len = m_t1 - m_t0;
            return len != 0 ? (t - m_t0) / len : 0.0;
        }
    }

    /// <summary>
    /// A straight segment from one point to another.
    /// </summary>
    [Serializable]
    public struct Line
    {
        internal Point3d m_from;
        internal Point3d m_to;

        /// <summary>
        /// A segment between two points.
        /// </summary>
        public Line(Point3d from, Point3d to)
        {
            m_from = from;
            m_to = to;
        }

        internal Point3d From { get { return m_from; } }

        internal Point3d To { get { return m_to; } }

        /// <summary>True when both ends are valid and distinct.</summary>
        public bool IsValid
        {
            get { return m_from.IsValid && m_to.IsValid && m_from != m_to; }
        }

        /// <summary>
        /// The length. Setting it moves the end point along the line, keeping the start.
        /// </summary>
        public double Length
        {
            get { return m_from.DistanceTo(m_to); }
            set
            {
                var d = m_to - m_from;
                if (!d.Unitize())
                    d = Vector3d.XAxis;
                m_to = m_from + d * value;
            }
        }
    }

    /// <summary>
    /// An axis-aligned box given by its minimum and maximum corners.
    /// </summary>
    [Serializable]
    public struct BoundingBox
    {
        internal Point3d m_min;
        internal Point3d m_max;

        /// <summary>
        /// A box between two corners, taken as given.
        /// </summary>
        public BoundingBox(Point3d min, Point3d max)
        {
            m_min = min;
            m_max = max;
        }

        /// <summary>The empty box: minimum (1,1,1) above maximum (-1,-1,-1), so it is not valid.</summary>
        public static BoundingBox Empty
        {
            get { return new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1)); }
        }

        /// <summary>The box whose corners are unset.</summary>
        public static BoundingBox Unset
        {
            get { return new BoundingBox(Point3d.Unset, Point3d.Unset); }
        }

        /// <summary>The minimum corner.</summary>
        public Point3d Min { get { return m_min; } set { m_min = value; } }

        /// <summary>The maximum corner.</summary>
        public Point3d Max { get { return m_max; } set { m_max = value; } }

        /// <summary>The middle point.</summary>
        public Point3d Center
        {
            get { return new Point3d(0.5 * (m_min.m_x + m_max.m_x), 0.5 * (m_min.m_y + m_max.m_y), 0.5 * (m_min.m_z + m_max.m_z)); }
        }

        /// <summary>The vector from the minimum to the maximum corner.</summary>
        public Vector3d Diagonal { get { return m_max - m_min; } }

        /// <summary>True when both corners are set and the minimum is not above the maximum.</summary>
        public bool IsValid
        {
            get
            {
                return m_min.IsValid && m_max.IsValid && m_min.m_x <= m_max.m_x && m_min.m_y <= m_max.m_y && m_min.m_z <= m_max.m_z;
            }
        }

        /// <summary>The volume (0 for a box that is not valid).</summary>
        public double Volume
        {
            get
            {
                if (!IsValid)
                    return 0.0;
                var d = Diagonal;
                return d.m_x * d.m_y * d.m_z;
            }
        }

        /// <summary>
        /// Grows this box to take in another one. An invalid box takes nothing in; an invalid receiver takes the other.
        /// </summary>
        public void Union(BoundingBox other)
        {
            if (!other.IsValid)
                return;
            if (!IsValid)
            {
                this = other;
                return;
            }
            m_min = new Point3d(Math.Min(m_min.m_x, other.m_min.m_x), Math.Min(m_min.m_y, other.m_min.m_y), Math.Min(m_min.m_z, other.m_min.m_z));
            m_max = new Point3d(Math.Max(m_max.m_x, other.m_max.m_x), Math.Max(m_max.m_y, other.m_max.m_y), Math.Max(m_max.m_z, other.m_max.m_z));
        }

        /// <summary>
        /// Grows the box by <paramref name="amount"/> on every side.
        /// </summary>
        public void Inflate(double amount)
        {
            if (!IsValid)
                return;
            m_min = new Point3d(m_min.m_x - amount, m_min.m_y - amount, m_min.m_z - amount);
            m_max = new Point3d(m_max.m_x + amount, m_max.m_y + amount, m_max.m_z + amount);
        }

        /// <summary>
        /// Replaces the box with the box around its eight transformed corners.
        /// </summary>
        public bool Transform(Transform xform)
        {
            if (!IsValid)
                return false;
            var b = Empty;
            foreach (var c in GetCorners())
                b.Include(xform.ApplyToPoint(c));
            this = b;
            return IsValid;
        }

        /// <summary>
        /// The overlap of two boxes; <see cref="Empty"/> when they do not overlap.
        /// </summary>
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid)
                return Empty;
            var r = new BoundingBox(
                new Point3d(Math.Max(a.m_min.m_x, b.m_min.m_x), Math.Max(a.m_min.m_y, b.m_min.m_y), Math.Max(a.m_min.m_z, b.m_min.m_z)),
                new Point3d(Math.Min(a.m_max.m_x, b.m_max.m_x), Math.Min(a.m_max.m_y, b.m_max.m_y), Math.Min(a.m_max.m_z, b.m_max.m_z)));
            return r.IsValid ? r : Empty;
        }

        /// <summary>
        /// The box as a closed solid of six planar faces, or null when the box is not valid or flat.
        /// </summary>
        public Brep ToBrep()
        {
            if (!IsValid)
                return null;
            return Brep.CreateFromBox(GetCorners());
        }

        /// <summary>The eight corners: the bottom four counter-clockwise from the minimum, then the top four.</summary>
        internal Point3d[] GetCorners()
        {
            double x0 = m_min.m_x, y0 = m_min.m_y, z0 = m_min.m_z, x1 = m_max.m_x, y1 = m_max.m_y, z1 = m_max.m_z;
            return new[]
            {
                new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0),
                new Point3d(x0, y0, z1), new Point3d(x1, y0, z1), new Point3d(x1, y1, z1), new Point3d(x0, y1, z1),
            };
        }

        /// <summary>Grows the box to take in a point; an invalid box becomes that point.</summary>
        internal void Include(Point3d p)
        {
            if (!IsValid)
            {
                m_min = p;
                m_max = p;
                return;
            }
            if (p.m_x < m_min.m_x) m_min.m_x = p.m_x;
            if (p.m_y < m_min.m_y) m_min.m_y = p.m_y;
            if (p.m_z < m_min.m_z) m_min.m_z = p.m_z;
            if (p.m_x > m_max.m_x) m_max.m_x = p.m_x;
            if (p.m_y > m_max.m_y) m_max.m_y = p.m_y;
            if (p.m_z > m_max.m_z) m_max.m_z = p.m_z;
        }

        internal static BoundingBox FromPoints(IEnumerable<Point3d> points)
        {
            var b = Empty;
            foreach (var p in points)
                b.Include(p);
            return b;
        }
    }

    /// <summary>
    /// A box given by a plane and three intervals along its axes.
    /// </summary>
    [Serializable]
    public struct Box
    {
        internal Plane m_plane;
        internal Interval m_dx;
        internal Interval m_dy;
        internal Interval m_dz;

        /// <summary>
        /// A box in plane coordinates.
        /// </summary>
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            m_plane = basePlane;
            m_dx = xSize;
            m_dy = ySize;
            m_dz = zSize;
        }

        /// <summary>
        /// The box of an axis-aligned bounding box, on the world XY plane.
        /// </summary>
        public Box(BoundingBox bbox)
        {
            m_plane = Plane.WorldXY;
            m_dx = new Interval(bbox.m_min.m_x, bbox.m_max.m_x);
            m_dy = new Interval(bbox.m_min.m_y, bbox.m_max.m_y);
            m_dz = new Interval(bbox.m_min.m_z, bbox.m_max.m_z);
        }

        /// <summary>True when the plane is valid and the intervals are set, ordered and not all empty.</summary>
        public bool IsValid
        {
            get
            {
                return m_plane.IsValid && RhinoMath.IsValidDouble(m_dx.m_t0) && RhinoMath.IsValidDouble(m_dx.m_t1)
                    && RhinoMath.IsValidDouble(m_dy.m_t0) && RhinoMath.IsValidDouble(m_dy.m_t1)
                    && RhinoMath.IsValidDouble(m_dz.m_t0) && RhinoMath.IsValidDouble(m_dz.m_t1)
                    && m_dx.m_t0 <= m_dx.m_t1 && m_dy.m_t0 <= m_dy.m_t1 && m_dz.m_t0 <= m_dz.m_t1;
            }
        }

        /// <summary>
        /// The box as a closed solid of six planar faces, or null when it is not valid or flat.
        /// </summary>
        public Brep ToBrep()
        {
            if (!IsValid)
                return null;
            return Brep.CreateFromBox(GetCorners());
        }

        internal Point3d[] GetCorners()
        {
            double x0 = m_dx.Min, x1 = m_dx.Max, y0 = m_dy.Min, y1 = m_dy.Max, z0 = m_dz.Min, z1 = m_dz.Max;
            return new[]
            {
                m_plane.PointAt(x0, y0) + m_plane.m_z * z0, m_plane.PointAt(x1, y0) + m_plane.m_z * z0,
                m_plane.PointAt(x1, y1) + m_plane.m_z * z0, m_plane.PointAt(x0, y1) + m_plane.m_z * z0,
                m_plane.PointAt(x0, y0) + m_plane.m_z * z1, m_plane.PointAt(x1, y0) + m_plane.m_z * z1,
                m_plane.PointAt(x1, y1) + m_plane.m_z * z1, m_plane.PointAt(x0, y1) + m_plane.m_z * z1,
            };
        }
    }

    /// <summary>
    /// A sphere. The project only names the type (a using alias).
    /// </summary>
    [Serializable]
    public struct Sphere
    {
    }

    /// <summary>
    /// A cylinder. The project only names the type (a using alias).
    /// </summary>
    [Serializable]
    public struct Cylinder
    {
    }

    /// <summary>
    /// A NURBS control point: a Euclidean location and a weight.
    /// </summary>
    [Serializable]
    public struct ControlPoint
    {
        internal Point3d m_location;
        internal double m_weight;

        /// <summary>
        /// A control point at a Euclidean location with a weight.
        /// </summary>
        public ControlPoint(Point3d euclideanPt, double weight)
        {
            m_location = euclideanPt;
            m_weight = weight;
        }

        /// <summary>The Euclidean location.</summary>
        public Point3d Location { get { return m_location; } set { m_location = value; } }

        /// <summary>The weight (1 for a non-rational point).</summary>
        public double Weight { get { return m_weight; } set { m_weight = value; } }
    }

    /// <summary>
    /// A mesh face: three or four vertex indices. A triangle repeats its third index as the fourth.
    /// </summary>
    [Serializable]
    public struct MeshFace
    {
        private int m_a;
        private int m_b;
        private int m_c;
        private int m_d;

        internal MeshFace(int a, int b, int c)
        {
            m_a = a;
            m_b = b;
            m_c = c;
            m_d = c;
        }

        internal MeshFace(int a, int b, int c, int d)
        {
            m_a = a;
            m_b = b;
            m_c = c;
            m_d = d;
        }

        /// <summary>The first vertex index.</summary>
        public int A { get { return m_a; } set { m_a = value; } }

        /// <summary>The second vertex index.</summary>
        public int B { get { return m_b; } set { m_b = value; } }

        /// <summary>The third vertex index.</summary>
        public int C { get { return m_c; } set { m_c = value; } }

        /// <summary>The fourth vertex index (equal to C for a triangle).</summary>
        public int D { get { return m_d; } set { m_d = value; } }

        /// <summary>True when the face is a triangle (C equals D).</summary>
        public bool IsTriangle { get { return m_c == m_d; } }

        /// <summary>True when the face is a quad (C differs from D).</summary>
        public bool IsQuad { get { return m_c != m_d; } }
    }
}
