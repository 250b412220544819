using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Drawing;

namespace BrareLin.Logic.Conduits
{
    /// <summary>Draws shaded mesh preview parts with feature-edge wireframe for tank grid preview.</summary>
    public class TankCalcPreviewConduit : DisplayConduit
    {
        public Color Color = Color.Aqua;
        private readonly List<Mesh> _prepared = new List<Mesh>();
        private readonly List<Line> _edges = new List<Line>();

        public void SetParts(IEnumerable<Mesh> parts)
        {
            _prepared.Clear();
            _edges.Clear();

            if (parts == null) return;

            foreach (var part in parts)
            {
                if (part == null || !part.IsValid) continue;

                // Works on a copy so the caller's meshes stay unedited.
                var m = part.DuplicateMesh();
                // Merge coincident vertices and weld for smooth shading, then
                // restore normals after the edit.
                m.Vertices.CombineIdentical(true, true);
                // A weld angle of 180 degrees welds every shared edge, giving fully smooth
                // shading.
                m.Weld(Rhino.RhinoMath.ToRadians(180.0));
                m.UnifyNormals();
                m.Normals.ComputeNormals();
                m.Compact();
                _prepared.Add(m);

                // Reuse the same cheap feature-edge extraction as csAllTankConduit.
                _edges.AddRange(csAllTankConduit.ExtractFeatureEdges(m, 30.0));
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            var pipeline = e.Display;
            // The public Color is read each frame, so changes show on the next redraw.
            var mat = new DisplayMaterial(Color, 0.6);
            foreach (var m in _prepared)
            {
                if (m != null && m.IsValid)
                    pipeline.DrawMeshShaded(m, mat);
            }
            if (_edges.Count > 0)
                pipeline.DrawLines(_edges, Color);
        }
    }
}
