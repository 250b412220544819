using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace BrareLin.Logic.Conduits
{
    /// <summary>
    /// Holds either Brep previews with their shading meshes or a fast mesh preview; the two Set
    /// methods and Clear replace all state at once.
    /// </summary>
    internal class csAllTankConduit : DisplayConduit
    {
        /// <summary>
        /// Brep preview output (tank / hull previews).
        /// </summary>
        public List<Brep> PreviewBreps { get; private set; } = new List<Brep>();

        /// <summary>
        /// Shaded meshes output (tank grid volumes display without Brep).
        /// </summary>
        private readonly List<Mesh> _shadeMeshes = new List<Mesh>();

        /// <summary>
        /// Precomputed feature edges (as cheap GL lines) for the mesh-mode draw.
        /// </summary>
        private readonly List<Line> _featureEdges = new List<Line>();
        /// <summary>
        /// In mesh mode, drawing uses only the precomputed edges and skips Brep wires.
        /// </summary>
        private bool _meshMode;

        public csAllTankConduit()
        {
        }

        // -------------------------
        // Brep-based
        // -------------------------
        public bool HasGeometry => PreviewBreps.Count > 0 || _shadeMeshes.Count > 0;

        /// <summary>
        /// Sets the preview BReps (Brep mode) and optionally adds extra prebuilt
        /// shading meshes with precomputed wire edges.
        /// </summary>
        public void SetBreps(IEnumerable<Brep> breps, IEnumerable<Mesh> extraShadeMeshes = null)
        {
            // A new list is assigned rather than cleared, so a list a caller took from
            // PreviewBreps earlier stays as it was.
            PreviewBreps = new List<Brep>();
            _shadeMeshes.Clear();
            _featureEdges.Clear();
            _meshMode = false;

            if (breps != null)
                foreach (var b in breps)
                {
                    if (b == null || !b.IsValid) continue;
                    PreviewBreps.Add(b);

                    // Meshing happens once here, not per frame; invalid Breps and meshes are
                    // skipped so drawing can assume valid geometry.
                    Mesh[] meshes = Mesh.CreateFromBrep(b, PreviewMeshingParameters());
                    if (meshes != null)
                        foreach (var mesh in meshes)
                            if (mesh != null && mesh.IsValid)
                                _shadeMeshes.Add(mesh);
                }

            if (extraShadeMeshes != null)
            {
                foreach (var mesh in extraShadeMeshes)
                {
                    if (mesh == null || !mesh.IsValid) continue;
                    _shadeMeshes.Add(mesh);
                    // Only extra meshes get feature edges; Brep outlines come from DrawBrepWires
                    // at draw time.
                    _featureEdges.AddRange(ExtractFeatureEdges(mesh, 30.0));
                }
            }
        }

        private static MeshingParameters PreviewMeshingParameters()
        {
            // Faceted preview: keep planar tank faces as planar polygons, avoid
            // the jagged/sharp seam behavior from QualityRenderMesh (which can
            // create very long "sliver" triangles across bow/stern boundaries).
            var p = MeshingParameters.QualityRenderMesh;
            // Settings change a copy of the QualityRenderMesh preset that belongs to this call
            // only.
            p.JaggedSeams = false;
            p.SimplePlanes = true;
            p.RefineGrid = true;
            return p;
        }

        // -------------------------
        // Mesh-based (fast tank preview)
        // -------------------------
        /// <summary>
        /// Sets the mesh preview: shaded meshes plus precomputed feature edges.
        /// </summary>
        public void SetMeshes(IEnumerable<Mesh> meshes, IEnumerable<Line> featureEdges)
        {
            PreviewBreps = new List<Brep>();
            _shadeMeshes.Clear();
            _featureEdges.Clear();
            _meshMode = true;

            if (meshes != null)
                foreach (var m in meshes)
                    if (m != null && m.IsValid) _shadeMeshes.Add(m);

            if (featureEdges != null) _featureEdges.AddRange(featureEdges);
        }

        /// <summary>
        /// Extracts cheap feature edges from a mesh: boundary edges plus edges between
        /// faces whose normals differ by more than <paramref name="breakAngleDeg"/>.
        /// </summary>
        public static System.Collections.Generic.List<Line> ExtractFeatureEdges(Mesh mesh, double breakAngleDeg = 25.0)
        {
            var edges = new System.Collections.Generic.List<Line>();
            // Face normals are needed for the angle test, so they are computed first.
            if (!CsTargetGeometry.IsValidMesh(mesh) || mesh.Faces.Count == 0) return edges;

            mesh.FaceNormals.ComputeFaceNormals();
            // Comparing dot products with the cosine avoids an acos per edge: at 30 degrees the
            // cosine is about 0.866, so a lower dot means a sharper fold.
            double cos = System.Math.Cos(Rhino.RhinoMath.ToRadians(breakAngleDeg));

            var topo = mesh.TopologyEdges;
            var vtop = mesh.TopologyVertices;
            for (int i = 0; i < topo.Count; i++)
            {
                var faces = topo.GetConnectedFaces(i);
                bool keep;
                if (faces == null || faces.Length != 2)
                {
                    // boundary (or non-manifold) edge -> always keep
                    keep = true;
                }
                else
                {
                    var n0 = mesh.FaceNormals[faces[0]];
                    var n1 = mesh.FaceNormals[faces[1]];
                    // dot is cheap; only keep sharp hull chines
                    keep = (n0 * n1) < cos;
                }
                if (!keep) continue;
                var pair = topo.GetTopologyVertices(i);
                edges.Add(new Line(vtop[pair.I], vtop[pair.J]));
            }
            return edges;
        }

        public void Clear()
        {
            PreviewBreps = new List<Brep>();
            _shadeMeshes.Clear();
            _featureEdges.Clear();
            _meshMode = false;
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            // Returns early when Rhino asks to stop drawing, keeping the view responsive.
            if (e.Display.InterruptDrawing()) return;
            if (!HasGeometry) return;

            // Shaded meshes (Brep-generated or fast-preview meshes)
            var material = new DisplayMaterial(Color.LightBlue, 0.55);
            foreach (var mesh in _shadeMeshes)
            {
                if (mesh == null || !mesh.IsValid) continue;
                e.Display.DrawMeshShaded(mesh, material);
            }

            if (_meshMode)
            {
                // Draw precomputed feature edges as cheap GL lines (no per-object edge extraction per frame)
                if (_featureEdges.Count > 0)
                    e.Display.DrawLines(_featureEdges, Color.SteelBlue);
                return;
            }

            // Also draw wires from the Brep previews
            foreach (var brep in PreviewBreps)
            {
                if (brep != null && brep.IsValid)
                    e.Display.DrawBrepWires(brep, Color.SteelBlue, -1);
            }

            // Draw precomputed feature edges
            if (_featureEdges.Count > 0)
                e.Display.DrawLines(_featureEdges, Color.SteelBlue);
        }
    }
}
