/*
 * Previews one compartment as a translucent orange-red overlay, built from either a mesh or a Brep
 * depending on which constructor ran. Each constructor copies its input and does the costly work
 * once: the mesh path extracts feature edges through csAllTankConduit.ExtractFeatureEdges, and the
 * Brep path meshes the copy for shading. DrawOverlay then only replays that prepared data each
 * frame, and checks the Brep first.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Drawing;

namespace BrareLin.Logic.Conduits
{
    internal class csCompartmentConduit : DisplayConduit
    {
        private readonly Mesh m_hullMesh;
        private readonly List<Line> m_meshEdges;
        private readonly Brep m_brep;
        private readonly Mesh[] m_brepShade;

        public csCompartmentConduit(Mesh hullMesh)
        {
            m_hullMesh = null;
            // A null or invalid mesh leaves every field null, so this conduit draws nothing.
            if (hullMesh == null || hullMesh.IsValid != true)
                return;
            m_hullMesh = hullMesh.DuplicateMesh();
            // Extract cheap, precomputed feature edges once (no per-frame topology walk).
            m_meshEdges = csAllTankConduit.ExtractFeatureEdges(m_hullMesh, 30.0);
        }

        public csCompartmentConduit(Brep tankBrep)
        {
            m_brep = null;
            if (tankBrep == null || tankBrep.IsValid != true)
                return;
            m_brep = tankBrep.DuplicateBrep();
            // Prebuild shaded meshes once (not per frame).
            m_brepShade = Mesh.CreateFromBrep(m_brep, MeshingParameters.FastRenderMesh);
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (e.Display.InterruptDrawing())
                return;

            // Brep mode: prebuilt shaded meshes + wires (mirrors csAllTankConduit).
            if (m_brep != null && m_brep.IsValid)
            {
                var mat = new DisplayMaterial(Color.OrangeRed, 0.15);
                if (m_brepShade != null)
                {
                    foreach (var m in m_brepShade)
                    {
                        if (m == null || !m.IsValid) continue;
                        e.Display.DrawMeshShaded(m, mat);
                    }
                }
                e.Display.DrawBrepWires(m_brep, Color.DarkRed, -1);
                return;
            }

            // Mesh mode: shaded mesh faces + feature edges precomputed once in the ctor.
            if (m_hullMesh != null && m_hullMesh.IsValid)
            {
                var mat = new DisplayMaterial(Color.OrangeRed, 0.15);
                e.Display.DrawMeshShaded(m_hullMesh, mat);
                if (m_meshEdges != null && m_meshEdges.Count > 0)
                    e.Display.DrawLines(m_meshEdges, Color.DarkRed);
            }
        }
    }
}
