// A stand-in for RhinoCommon's Rhino.Geometry.Polyline, written for this project: only the members
// the project calls.
using System;
using System.Collections.Generic;
using Rhino.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// An ordered list of points joined by straight segments. It is closed when the last point equals the first.
    /// </summary>
    [Serializable]
    public class Polyline : Point3dList
    {
        internal Polyline()
        {
        }

        /// <summary>
        /// A polyline through the given points.
        /// </summary>
        public Polyline(IEnumerable<Point3d> collection)
            : base(collection)
        {
        }

        /// <summary>True when there are at least four points and the last equals the first.</summary>
        public bool IsClosed
        {
            get { return Count >= 4 && m_items[0].DistanceTo(m_items[Count - 1]) <= RhinoMath.ZeroTolerance; }
        }

        /// <summary>
        /// The polyline as a degree-1 NURBS curve, parameterized by arc length; null for fewer than two points.
        /// </summary>
        public NurbsCurve ToNurbsCurve()
        {
            if (Count < 2)
                return null;
            return NurbsCurve.FromPolyline(m_items);
        }

        /// <summary>
        /// The polyline as a polyline curve whose parameter at point i is i; null for fewer than two points.
        /// </summary>
        public PolylineCurve ToPolylineCurve()
        {
            if (Count < 2)
                return null;
            return new PolylineCurve(m_items);
        }
    }
}
