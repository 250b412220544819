using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using BrareLin.Logic.Conduits;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// The two room previews in the viewport: one highlighted room (a click in the tank list)
    /// and a set of rooms (show all, or the rooms of a damage case). Each is a display conduit
    /// switched on while it has something to show.
    /// </summary>
    internal static class csCompartmentConduitHandler
    {
        /// <summary>The highlighted room; null when none is shown.</summary>
        private static csCompartmentConduit _single;

        /// <summary>The set of rooms; made on first use and reused.</summary>
        private static csAllTankConduit _all;

        /// <summary>Highlights one room given as a mesh. Null or an invalid mesh clears the highlight.</summary>
        public static void UpdateConduit(Mesh mesh)
        {
            DisableSingle();
            if (mesh != null && mesh.IsValid)
                _single = new csCompartmentConduit(mesh) { Enabled = true };
            Redraw();
        }

        /// <summary>Highlights one room given as a Brep. Null or an invalid Brep clears the highlight.</summary>
        public static void UpdateConduitBrep(Brep brep)
        {
            DisableSingle();
            if (brep != null && brep.IsValid)
                _single = new csCompartmentConduit(brep) { Enabled = true };
            Redraw();
        }

        /// <summary>Removes the highlighted room; the set of rooms stays.</summary>
        public static void DisableConduit()
        {
            if (_single == null)
                return;
            DisableSingle();
            Redraw();
        }

        /// <summary>Removes the set of rooms; the highlighted room stays.</summary>
        public static void DisableAllTankConduit()
        {
            if (_all != null)
            {
                _all.Clear();
                _all.Enabled = false;
            }
            Redraw();
        }

        /// <summary>Removes both previews.</summary>
        public static void Clear()
        {
            DisableSingle();
            DisableAllTankConduit();
        }

        /// <summary>
        /// Shows a set of rooms as Breps, plus rooms that only have a mesh (may be null).
        /// </summary>
        public static void ShowMultiple(List<Brep> breps, List<Mesh> meshes)
        {
            if (_all == null)
                _all = new csAllTankConduit();
            _all.SetBreps(breps, meshes);
            _all.Enabled = _all.HasGeometry;
            Redraw();
        }

        /// <summary>
        /// Shows a set of rooms as meshes with precomputed feature edges.
        /// </summary>
        /// <param name="meshes">The room meshes.</param>
        /// <param name="featureEdges">Edges drawn as lines over the shading.</param>
        /// <param name="hideHighlight">True removes the highlighted room, so only the set shows.</param>
        public static void ShowMultipleMeshes(List<Mesh> meshes, List<Line> featureEdges, bool hideHighlight)
        {
            if (hideHighlight)
                DisableSingle();
            if (_all == null)
                _all = new csAllTankConduit();
            _all.SetMeshes(meshes, featureEdges);
            _all.Enabled = _all.HasGeometry;
            Redraw();
        }

        private static void DisableSingle()
        {
            if (_single != null)
            {
                _single.Enabled = false;
                _single = null;
            }
        }

        private static void Redraw()
        {
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }
}
