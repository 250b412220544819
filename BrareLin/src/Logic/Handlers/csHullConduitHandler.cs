using Rhino;
using Rhino.Geometry;
using BrareLin.Logic.Conduits;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// The half-transparent hull preview shown while a GZ sweep heels and trims the hull. One
    /// preview at a time; each update replaces the last.
    /// </summary>
    internal static class csHullConduitHandler
    {
        private static csHullConduit _conduit;

        /// <summary>Shows the hull as the Brep given (a copy is drawn).</summary>
        public static void UpdateConduit(Brep hull)
        {
            Show(hull == null ? null : new csHullConduit(hull));
        }

        /// <summary>Shows the hull as the mesh given (a copy is drawn).</summary>
        public static void UpdateConduit(Mesh hull)
        {
            Show(hull == null ? null : new csHullConduit(hull));
        }

        /// <summary>Removes the preview.</summary>
        public static void DisableConduit()
        {
            Show(null);
        }

        private static void Show(csHullConduit next)
        {
            if (_conduit != null)
                _conduit.Enabled = false;
            _conduit = next;
            if (_conduit != null)
                _conduit.Enabled = true;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }
}
