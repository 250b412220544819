using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BrareLin.Logic.Conduits;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using TorriTra;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Profile and plan pictures of the hull and its compartments for the damage booklet. The
    /// geometry is drawn by a <see cref="csArrangementConduit"/> into a view opened for the
    /// capture only and closed afterwards, so the user's viewports are left as they are. Rooms of
    /// the damage case are filled red.
    /// </summary>
    internal static class csDamageViewCapture
    {
        private const int ImageWidth = 1600;

        /// <summary>The hull and room meshes, built once and captured for every case.</summary>
        internal sealed class Scene
        {
            internal Mesh Hull;
            internal List<Line> HullEdges = new List<Line>();
            internal readonly List<SceneRoom> Rooms = new List<SceneRoom>();
            internal BoundingBox Bounds = BoundingBox.Empty;
        }

        /// <summary>One room of the scene.</summary>
        internal sealed class SceneRoom
        {
            internal int Id;
            internal string Name;
            internal Mesh Mesh;
            internal List<Line> Edges;
            internal Point3d LabelAt;
        }

        /// <summary>
        /// Meshes the combined hull and the given rooms. Rooms that give no geometry are left
        /// out; null when there is neither hull nor room to draw.
        /// </summary>
        public static Scene BuildScene(List<Compartment> rooms)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return null;

            Scene scene = new Scene();
            try
            {
                Brep hull = csHullProvider.GetCombinedHull(doc);
                if (hull != null && hull.IsValid)
                {
                    scene.Hull = TankVolumeCentroidHandler.BrepToWeldedMesh(hull);
                    if (scene.Hull != null && scene.Hull.IsValid)
                    {
                        scene.HullEdges = csAllTankConduit.ExtractFeatureEdges(scene.Hull, 30.0);
                        scene.Bounds.Union(scene.Hull.GetBoundingBox(true));
                    }
                    else
                    {
                        scene.Hull = null;
                    }
                }
            }
            catch (Exception ex)
            {
                csLogger.log("[Damage] Hull could not be prepared for the arrangement views: " + ex.Message);
            }

            foreach (Compartment room in rooms ?? new List<Compartment>())
            {
                if (room == null) continue;
                Mesh mesh = null;
                try { mesh = TankVolumeCentroidHandler.GetRoomMeshSilent(room); }
                catch (Exception ex) { csLogger.log("[Damage] Room '" + room.Name + "' could not be drawn: " + ex.Message); }
                if (mesh == null || !mesh.IsValid) continue;

                BoundingBox box = mesh.GetBoundingBox(true);
                scene.Rooms.Add(new SceneRoom
                {
                    Id      = room.ID,
                    Name    = room.Name ?? string.Empty,
                    Mesh    = mesh,
                    Edges   = csAllTankConduit.ExtractFeatureEdges(mesh, 30.0),
                    LabelAt = box.Center
                });
                scene.Bounds.Union(box);
            }

            return scene.Hull == null && scene.Rooms.Count == 0 ? null : scene;
        }

        /// <summary>
        /// Writes a profile and a plan PNG of the scene to the temp folder; the caller deletes
        /// them. Rooms in <paramref name="floodedRoomIds"/> are filled red and labelled; with null
        /// every room is drawn alike and labelled (the plain arrangement). A path is null when its
        /// view could not be captured.
        /// </summary>
        public static void CapturePair(Scene scene, List<int> floodedRoomIds, out string profilePngPath, out string planPngPath)
        {
            profilePngPath = null;
            planPngPath = null;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (scene == null || doc == null || !scene.Bounds.IsValid) return;

            csArrangementConduit conduit = new csArrangementConduit
            {
                ViewportName = "BrareLin capture " + Guid.NewGuid().ToString("N")
            };
            Fill(conduit, scene, floodedRoomIds);

            BoundingBox b = scene.Bounds;
            double dx = Math.Max(b.Max.X - b.Min.X, 1.0);
            int profileHeight = ImageHeight((b.Max.Z - b.Min.Z) / dx);
            int planHeight = ImageHeight((b.Max.Y - b.Min.Y) / dx);

            conduit.Enabled = true;
            try
            {
                profilePngPath = Capture(doc, conduit, DefinedViewportProjection.Front, b, profileHeight);
                planPngPath = Capture(doc, conduit, DefinedViewportProjection.Top, b, planHeight);
            }
            finally
            {
                conduit.Enabled = false;
            }
        }

        private static int ImageHeight(double aspect)
        {
            // Margins around the geometry; a flat hull still gets a readable strip.
            int h = (int)Math.Round(ImageWidth * aspect * 1.4);
            return Math.Max(300, Math.Min(900, h));
        }

        private static void Fill(csArrangementConduit conduit, Scene scene, List<int> flooded)
        {
            HashSet<int> red = new HashSet<int>(flooded ?? new List<int>());
            if (scene.Hull != null)
            {
                conduit.Items.Add(new csArrangementConduit.Item
                {
                    Shade        = new[] { scene.Hull },
                    Edges        = scene.HullEdges,
                    Fill         = Color.LightGray,
                    EdgeColor    = Color.DimGray,
                    Transparency = 0.7
                });
            }
            foreach (SceneRoom r in scene.Rooms)
            {
                bool isFlooded = red.Contains(r.Id);
                conduit.Items.Add(new csArrangementConduit.Item
                {
                    Shade        = new[] { r.Mesh },
                    Edges        = r.Edges,
                    Fill         = isFlooded ? Color.Red : Color.LightSteelBlue,
                    EdgeColor    = isFlooded ? Color.DarkRed : Color.SteelBlue,
                    Transparency = isFlooded ? 0.2 : 0.75,
                    Label        = flooded == null || isFlooded ? r.Name : null,
                    LabelAt      = r.LabelAt
                });
            }
        }

        /// <summary>
        /// Opens a floating view named for the conduit, zooms it to the scene, captures it and
        /// closes it again. Returns the PNG path, or null.
        /// </summary>
        private static string Capture(RhinoDoc doc, csArrangementConduit conduit, DefinedViewportProjection projection,
                                      BoundingBox bounds, int height)
        {
            RhinoView view = null;
            try
            {
                view = doc.Views.Add(conduit.ViewportName, projection, new Rectangle(0, 0, ImageWidth, height), true);
                if (view == null) return null;
                view.ActiveViewport.Name = conduit.ViewportName;
                view.ActiveViewport.ZoomBoundingBox(bounds);
                view.Redraw();

                using (Bitmap bmp = view.CaptureToBitmap(new Size(ImageWidth, height)))
                {
                    if (bmp == null) return null;
                    string path = Path.Combine(Path.GetTempPath(), "nhs_dmg_view_" + Guid.NewGuid().ToString("N") + ".png");
                    bmp.Save(path, ImageFormat.Png);
                    return path;
                }
            }
            catch (Exception ex)
            {
                csLogger.log("[Damage] Arrangement view could not be captured: " + ex.Message);
                return null;
            }
            finally
            {
                if (view != null) view.Close();
            }
        }
    }
}
