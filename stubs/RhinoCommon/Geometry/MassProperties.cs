// A stand-in for RhinoCommon's Rhino.Geometry.VolumeMassProperties and AreaMassProperties, written
// for this project: only the members the project calls. Volumes and centroids come from the
// divergence theorem over the triangles; areas and second moments from exact triangle integrals.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>
    /// The volume and volume centroid of a closed object.
    /// </summary>
    public class VolumeMassProperties : IDisposable
    {
        private readonly double m_volume;
        private readonly Point3d m_centroid;

        internal VolumeMassProperties(double volume, Point3d centroid)
        {
            m_volume = volume;
            m_centroid = centroid;
        }

        /// <summary>The signed volume: negative for a solid whose faces point inward.</summary>
        public double Volume { get { return m_volume; } }

        /// <summary>The centroid of the volume.</summary>
        public Point3d Centroid { get { return m_centroid; } }

        /// <summary>
        /// The volume properties of a mesh (open meshes are measured against their bounding-box centre).
        /// Null for a mesh with no faces.
        /// </summary>
        public static VolumeMassProperties Compute(Mesh mesh)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));
            return FromTriMesh(TriMesh.FromMesh(mesh));
        }

        /// <summary>
        /// The volume properties of a closed Brep; null for an open one.
        /// </summary>
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null)
                throw new ArgumentNullException(nameof(brep));
            if (!brep.IsSolid)
                return null;
            return FromTriMesh(TriMesh.FromBrep(brep));
        }

        /// <summary>
        /// The volume properties of a closed Brep; the flags choose what to compute and volume and centroid are
        /// always given.
        /// </summary>
        public static VolumeMassProperties Compute(Brep brep, bool volume, bool firstMoments, bool secondMoments, bool productMoments)
        {
            return Compute(brep);
        }

        /// <summary>
        /// The combined volume properties of several closed objects (Breps, extrusions, meshes): total volume and
        /// volume-weighted centroid. Null when none of them can be measured.
        /// </summary>
        public static VolumeMassProperties Compute(IEnumerable<GeometryBase> geometry, bool volume, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (geometry == null)
                throw new ArgumentNullException(nameof(geometry));
            double total = 0, cx = 0, cy = 0, cz = 0;
            bool any = false;
            foreach (var g in geometry)
            {
                VolumeMassProperties p = null;
                if (g is Brep b)
                    p = Compute(b);
                else if (g is Mesh m)
                    p = Compute(m);
                else if (g is Extrusion e)
                {
                    var eb = e.ToBrep(true);
                    p = eb != null ? Compute(eb) : null;
                }
                if (p == null)
                    continue;
                any = true;
                total += p.m_volume;
                cx += p.m_volume * p.m_centroid.m_x;
                cy += p.m_volume * p.m_centroid.m_y;
                cz += p.m_volume * p.m_centroid.m_z;
            }
            if (!any)
                return null;
            var c = total != 0 ? new Point3d(cx / total, cy / total, cz / total) : Point3d.Origin;
            return new VolumeMassProperties(total, c);
        }

        private static VolumeMassProperties FromTriMesh(TriMesh tm)
        {
            if (tm.TriangleCount == 0)
                return null;
            Point3d c;
            double v = tm.SignedVolume(out c);
            return new VolumeMassProperties(v, c);
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The area, area centroid and centroidal moments of inertia of a surface, mesh or closed planar curve.
    /// </summary>
    public class AreaMassProperties : IDisposable
    {
        private readonly double m_area;
        private readonly Point3d m_centroid;
        private readonly Vector3d m_inertia;

        internal AreaMassProperties(double area, Point3d centroid, Vector3d inertia)
        {
            m_area = area;
            m_centroid = centroid;
            m_inertia = inertia;
        }

        /// <summary>The area.</summary>
        public double Area { get { return m_area; } }

        /// <summary>The centroid of the area.</summary>
        public Point3d Centroid { get { return m_centroid; } }

        /// <summary>
        /// Moments of inertia about axes through the centroid parallel to the world axes:
        /// (∫(y²+z²), ∫(x²+z²), ∫(x²+y²)) dA, coordinates taken from the centroid.
        /// </summary>
        public Vector3d CentroidCoordinatesMomentsOfInertia { get { return m_inertia; } }

        /// <summary>
        /// The properties of the region bounded by a closed planar curve; null when the curve is not closed or
        /// not planar.
        /// </summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            return Compute(closedPlanarCurve, 1e-6);
        }

        /// <summary>
        /// The properties of the region bounded by a closed curve planar within <paramref name="planarTolerance"/>;
        /// null when it is not closed or not planar.
        /// </summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
        {
            if (closedPlanarCurve == null)
                throw new ArgumentNullException(nameof(closedPlanarCurve));
            if (!closedPlanarCurve.IsClosed)
                return null;
            var size = closedPlanarCurve.GetBoundingBox(true).Diagonal.Length;
            Plane plane;
            if (!closedPlanarCurve.TryGetPlane(out plane, Math.Max(planarTolerance, size * 1e-9)))
                return null;
            var acc = new AreaAccumulator();
            acc.AddPolygon(closedPlanarCurve.m_pts, plane.m_z);
            return acc.Result(true);
        }

        /// <summary>
        /// The surface area properties of a Brep.
        /// </summary>
        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null)
                throw new ArgumentNullException(nameof(brep));
            if (!brep.IsValid)
                return null;
            return FromTriMesh(TriMesh.FromBrep(brep));
        }

        /// <summary>
        /// The area properties of a surface.
        /// </summary>
        public static AreaMassProperties Compute(Surface surface)
        {
            if (surface == null)
                throw new ArgumentNullException(nameof(surface));
            var b = surface.ToBrep();
            return b != null ? Compute(b) : null;
        }

        /// <summary>
        /// The area properties of a mesh.
        /// </summary>
        public static AreaMassProperties Compute(Mesh mesh)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));
            if (!mesh.IsValid)
                return null;
            return FromTriMesh(TriMesh.FromMesh(mesh));
        }

        private static AreaMassProperties FromTriMesh(TriMesh tm)
        {
            var acc = new AreaAccumulator();
            for (int t = 0; t < tm.TriangleCount; t++)
                acc.AddTriangle(tm.V[tm.T[3 * t]], tm.V[tm.T[3 * t + 1]], tm.V[tm.T[3 * t + 2]], 1.0);
            return acc.Result(false);
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Sums area, first and second moments over triangles (exact for flat triangles).
    /// </summary>
    internal sealed class AreaAccumulator
    {
        private double m_a;
        private readonly double[] m_s = new double[3];
        private readonly double[,] m_ss = new double[3, 3];
        private bool m_haveRef;
        private Point3d m_ref;

        /// <summary>
        /// Adds a triangle with a sign (+1, or -1 to subtract). Coordinates are taken from a reference point
        /// near the data to keep the sums accurate.
        /// </summary>
        internal void AddTriangle(Point3d a, Point3d b, Point3d c, double sign)
        {
            double area = 0.5 * Vector3d.CrossProduct(b - a, c - a).Length * sign;
            AddWeighted(a, b, c, area);
        }

        private void AddWeighted(Point3d a, Point3d b, Point3d c, double area)
        {
            if (!m_haveRef)
            {
                m_ref = a;
                m_haveRef = true;
            }
            var p = new[] { a - m_ref, b - m_ref, c - m_ref };
            m_a += area;
            for (int i = 0; i < 3; i++)
            {
                double si = p[0][i] + p[1][i] + p[2][i];
                m_s[i] += area * si / 3.0;
                for (int j = 0; j < 3; j++)
                {
                    double sj = p[0][j] + p[1][j] + p[2][j];
                    double sum = 0;
                    for (int k = 0; k < 3; k++)
                        sum += p[k][i] * p[k][j];
                    // ∫ x_i x_j dA over a triangle = A/12 (Σ_k v_ki v_kj + s_i s_j).
                    m_ss[i, j] += area / 12.0 * (sum + si * sj);
                }
            }
        }

        /// <summary>
        /// Adds a closed planar polygon as a fan of triangles with signed areas about the normal.
        /// </summary>
        internal void AddPolygon(IList<Point3d> pts, Vector3d normal)
        {
            int n = pts.Count;
            if (n > 1 && pts[0].DistanceTo(pts[n - 1]) == 0)
                n--;
            var n0 = normal.Unit();
            for (int i = 1; i + 1 < n; i++)
            {
                var cr = Vector3d.CrossProduct(pts[i] - pts[0], pts[i + 1] - pts[0]);
                double area = 0.5 * (cr * n0);
                AddWeighted(pts[0], pts[i], pts[i + 1], area);
            }
        }

        internal AreaMassProperties Result(bool makePositive)
        {
            double a = m_a;
            var s = (double[])m_s.Clone();
            var ss = (double[,])m_ss.Clone();
            if (makePositive && a < 0)
            {
                a = -a;
                for (int i = 0; i < 3; i++)
                {
                    s[i] = -s[i];
                    for (int j = 0; j < 3; j++)
                        ss[i, j] = -ss[i, j];
                }
            }
            if (!(a > 0))
                return null;
            var c = new double[3];
            for (int i = 0; i < 3; i++)
                c[i] = s[i] / a;
            // Second moments about the centroid: ∫x_i² - A c_i².
            double xx = ss[0, 0] - a * c[0] * c[0];
            double yy = ss[1, 1] - a * c[1] * c[1];
            double zz = ss[2, 2] - a * c[2] * c[2];
            var centroid = new Point3d(m_ref.m_x + c[0], m_ref.m_y + c[1], m_ref.m_z + c[2]);
            return new AreaMassProperties(a, centroid, new Vector3d(yy + zz, xx + zz, xx + yy));
        }
    }
}
