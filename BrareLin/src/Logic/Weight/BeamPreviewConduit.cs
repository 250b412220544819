using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace BrareLin.Logic.Weight
{
    /// <summary>
    /// Transient preview of placed beams: a semi-transparent shaded feed with wireframe edges,
    /// drawn over the viewport. Nothing here is committed to the document.
    /// </summary>
    internal class BeamPreviewConduit : DisplayConduit
    {
        private readonly List<Brep> _breps = new List<Brep>();
        private BoundingBox _bbox = BoundingBox.Empty;

        private readonly DisplayMaterial _material;

        public BeamPreviewConduit()
        {
            // Shaded in the shared project mark colour.
            // DisplayMaterial transparency runs from 0 (opaque) to 1, so 0.15 leaves the preview
            // mostly opaque.
            _material = new DisplayMaterial(ColorSettings.MarkColor) { Transparency = 0.15 };
        }

        public void Add(Brep brep)
        {
            if (brep == null) return;
            _breps.Add(brep);
            // Starting from BoundingBox.Empty, the first Union takes that brep's box as it is.
            _bbox.Union(brep.GetBoundingBox(false));
        }

        public void Clear()
        {
            _breps.Clear();
            _bbox = BoundingBox.Empty;
            Enabled = false;   // and let the viewports redraw without us
        }

        private Color WireColor => ColorSettings.MarkColor;

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Without this, the viewport clipping planes could cut off breps that lie outside the
            // document's own extent.
            if (_bbox.IsValid) e.IncludeBoundingBox(_bbox);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (Brep brep in _breps)
            {
                if (brep == null) continue;
                e.Display.DrawBrepShaded(brep, _material);
                // Passing -1 for wire density uses the object's own isocurve density setting.
                e.Display.DrawBrepWires(brep, WireColor, -1);
            }
        }
    }
}
