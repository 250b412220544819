using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Drawing;

namespace BrareLin.Logic.Conduits
{
    /// <summary>
    /// Display conduit that renders ONLY onto the dedicated, hidden capture
    /// viewport (<see cref="ViewportName"/>). Everything else is culled on that viewport,
    /// so the user's Rhino viewports are NEVER disturbed -- no layers, no camera, no visible toggling.
    /// Drawing happens from the generic overrides (PostDrawObjects / DrawOverlay).
    /// </summary>
    internal sealed class csArrangementConduit : DisplayConduit
    {
        /// <summary>The single off-screen viewport this conduit is allowed to act on.</summary>
        public string ViewportName { get; set; }

        /// <summary>
        /// An empty ViewportName matches no viewport, so the conduit then draws and culls nothing.
        /// </summary>
        private bool IsCaptureViewport(RhinoViewport vp) =>
            vp != null && !string.IsNullOrEmpty(ViewportName) && vp.Name == ViewportName;

        // Cull the entire model for the capture viewport only; geometry is drawn by us below.
        protected override void ObjectCulling(CullObjectEventArgs e)
        {
            // Only the named viewport loses its model objects; every other viewport draws as
            // usual.
            if (IsCaptureViewport(e.Viewport)) e.CullObject = true;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!IsCaptureViewport(e.Viewport)) return;
            // Non-overlay items are drawn in the scene pass, so they can be depth-tested against
            // other geometry.
            DrawItems(e, overlay: false);
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (!IsCaptureViewport(e.Viewport)) return;
            DrawItems(e, overlay: true);

            // Labels are drawn last in the overlay pass so they sit above every item.
            if (!ShowLabels) return;
            foreach (var it in Items)
            {
                if (it == null || string.IsNullOrWhiteSpace(it.Label)) continue;
                // Point3d.Unset is invalid, so items with no placed label are skipped.
                if (!it.LabelAt.IsValid) continue;
                e.Display.Draw2dText(it.Label, LabelColor, it.LabelAt, true, LabelHeight);
            }
        }

        private void DrawItems(DrawEventArgs e, bool overlay)
        {
            foreach (var it in Items)
            {
                if (it == null || it.Overlay != overlay) continue;

                if (it.Shade != null)
                {
                    var mat = new DisplayMaterial(it.Fill, it.Transparency);
                    foreach (var m in it.Shade)
                    {
                        if (m == null || !m.IsValid) continue;
                        e.Display.DrawMeshShaded(m, mat);
                    }
                }
                if (it.Edges != null && it.Edges.Count > 0)
                    e.Display.DrawLines(it.Edges, it.EdgeColor);
            }
        }

        /// <summary>One hull instance to draw: shaded meshes, edges, colour, placement + optional label.</summary>
        internal sealed class Item
        {
            public Mesh[]        Shade;
            public List<Line>    Edges;
            public Color         Fill       = Color.LightGray;
            public Color         EdgeColor  = Color.DimGray;
            public double        Transparency = 0.0;
            public Point3d       LabelAt    = Point3d.Unset;
            public string        Label;
            public bool          Overlay;
        }

        /// <summary>
        /// The list is read on every redraw of the capture viewport, so the caller should change it
        /// and then ask for a redraw.
        /// </summary>
        public readonly List<Item> Items = new List<Item>();
        public bool  ShowLabels  { get; set; } = true;
        public int   LabelHeight { get; set; } = 14;
        public Color LabelColor  { get; set; } = Color.FromArgb(20, 30, 90);
    }
}
