// A stand-in for RhinoCommon's Rhino.Geometry.ComponentIndex, written for this project: the
// object picker's custom filter (GetObjectGeometryFilter) passes one; the stand-in picks whole
// objects only, so it is always Unset. Kept beside the picker because nothing in the geometry
// half uses it.
namespace Rhino.Geometry
{
    /// <summary>Which part of a geometry was picked; Unset for a whole object.</summary>
    public struct ComponentIndex
    {
        private ComponentIndex(int index)
        {
            Index = index;
        }

        /// <summary>The part's index; -1 for a whole object.</summary>
        public int Index { get; }

        /// <summary>No part: the whole object.</summary>
        public static ComponentIndex Unset
        {
            get { return new ComponentIndex(-1); }
        }
    }
}
