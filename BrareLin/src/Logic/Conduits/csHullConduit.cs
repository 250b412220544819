/*
 * Draws a hull as a half-transparent light-blue shaded overlay from a copied Brep or mesh. Each
 * constructor fills only its own field and leaves the other null, so at most one shape is drawn.
 * Only shaded faces are drawn, with no wires or feature edges.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;

namespace BrareLin.Logic.Conduits
{
    internal class csHullConduit : DisplayConduit
    {
        private readonly Brep m_hullBrep;
        private readonly Mesh m_hullMesh;

        public csHullConduit(Brep hullBrep)
        {
            m_hullBrep = null;
            m_hullMesh = null;
            if (hullBrep == null)
                return;

            m_hullBrep = hullBrep.DuplicateBrep();
        }

        public csHullConduit(Mesh hullMesh)
        {
            m_hullBrep = null;
            m_hullMesh = null;
            if (hullMesh == null)
                return;

            m_hullMesh = hullMesh.DuplicateMesh();
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            // Skips the frame when the pipeline asks drawing to stop.
            if (e.Display.InterruptDrawing())
                return;

            var mat = new DisplayMaterial(Color.LightBlue, 0.50);

            if (m_hullBrep != null)
            {
                e.Display.DrawBrepShaded(m_hullBrep, mat);
            }

            if (m_hullMesh != null)
            {
                e.Display.DrawMeshShaded(m_hullMesh, mat);
            }
        }
    }
}
