using System;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Cuts a hull with section planes for the lines plan (stations, buttocks, waterlines) and
    /// keeps a count of what the cuts gave, for the summary line at the end of the drawing.
    /// </summary>
    public class HullSectioner
    {
        private readonly Brep _hull;
        private readonly double _tolerance;

        private int _cuts;
        private int _curves;
        private int _empty;
        private int _failed;

        /// <summary>
        /// A sectioner for the hull; <paramref name="tolerance"/> is used for the intersection
        /// and for joining the pieces of a section.
        /// </summary>
        public HullSectioner(Brep hull, double tolerance)
        {
            _hull = hull ?? throw new ArgumentNullException(nameof(hull));
            _tolerance = tolerance > 0.0 ? tolerance : 0.01;
        }

        /// <summary>
        /// The section of the hull with the plane, its pieces joined where they meet. An empty
        /// array when the plane misses the hull or the intersection fails.
        /// </summary>
        public Curve[] Section(Plane plane)
        {
            _cuts++;
            Curve[] pieces;
            Point3d[] points;
            bool ok;
            try
            {
                ok = Intersection.BrepPlane(_hull, plane, _tolerance, out pieces, out points);
            }
            catch
            {
                ok = false;
                pieces = null;
            }

            if (!ok)
            {
                _failed++;
                return new Curve[0];
            }
            if (pieces == null || pieces.Length == 0)
            {
                _empty++;
                return new Curve[0];
            }

            Curve[] joined = Curve.JoinCurves(pieces, _tolerance);
            if (joined == null || joined.Length == 0)
                joined = pieces;
            _curves += joined.Length;
            return joined;
        }

        /// <summary>What the cuts so far gave, e.g. "12 cuts, 14 curves, 1 empty, 0 failed".</summary>
        public string Summary()
        {
            return _cuts + " cuts, " + _curves + " curves, " + _empty + " empty, " + _failed + " failed";
        }
    }
}
