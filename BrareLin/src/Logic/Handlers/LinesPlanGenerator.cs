/*
 * Cuts the hull Brep into frame, buttock and waterline contours and lays them out flat in the XY
 * plane for a lines plan. DrawSections slices the hull at each requested station, shifts each
 * family into its own band along +Y, labels every curve and then has DrawSectionGrids add
 * reference lines on the same offsets. EnsureLayer and AddText are the shared helpers for layer
 * lookup and label placement.
 */
using Rhino.Geometry;
using Rhino.DocObjects;
using System.Collections.Generic;
using System.Linq;

namespace BrareLin.Logic.Handlers
{
    public static class LinesPlanGenerator
    {
        /// <summary>
        /// Stations are in document units and must match the hull's coordinates, because they are
        /// used directly as plane positions and as label offsets.
        /// </summary>
        public static void DrawSections(
            Rhino.RhinoDoc doc,
            Brep hull,
            List<double> frames,
            List<double> buttocks,
            List<double> waterlines)
        {
            int framesLayer = EnsureLayer(doc, "Frames");
            int buttocksLayer = EnsureLayer(doc, "Buttocks");
            int wlLayer = EnsureLayer(doc, "Waterlines");
            int gridLayer = EnsureLayer(doc, "Section Grids");

            //--- Frame curves: contours in the YZ plane at X = frame, moved by a large Y offset
            //    so they don't overlap the hull, with a label at (X = frame, Y = offset + 2000).
            double frameYOffset = 100000.0;
            foreach (double x in frames)
            {
                // The plane passes through (x, 0, 0) with normal +X, so the slice is the hull's
                // cross-section at that station. A plane that misses the hull yields no curves,
                // and therefore no label either.
                var curves = Brep.CreateContourCurves(hull,
                    new Plane(new Point3d(x, 0, 0), Vector3d.XAxis));
                foreach (var c in curves)
                {
                    var frameCurve = c.DuplicateCurve();
                    // Each family is moved by its own Y offset (100000 for frames, 85000 for
                    // buttocks, 70000 for waterlines) so the three groups sit in separate bands
                    // away from the hull.
                    frameCurve.Translate(0, frameYOffset, 0);
                    doc.Objects.AddCurve(frameCurve);
                    // The label is added once per contour curve, so a station cut into several
                    // curves gets several labels at the same point.
                    AddText(doc, $"Frame {x}",
                        new Point3d(x, frameYOffset + 2000.0, 0), framesLayer);
                }
            }

            //--- Buttock curves: contours in the XZ plane at Y = buttock (normal = +Y),
            //    moved by a large Y offset, with a label at (X = 0, Y = offset + buttock + 2000).
            double buttockYOffset = 85000.0;
            foreach (double y in buttocks)
            {
                var curves = Brep.CreateContourCurves(hull,
                    new Plane(new Point3d(0, y, 0), Vector3d.YAxis));
                foreach (var c in curves)
                {
                    var buttockCurve = c.DuplicateCurve();
                    buttockCurve.Translate(0, buttockYOffset, 0);
                    doc.Objects.AddCurve(buttockCurve);
                    // For example, buttock y = 1000 puts the label at Y = 85000 + 1000 + 2000 =
                    // 88000, which is 2000 above its grid line at 86000.
                    AddText(doc, $"Buttock {y}",
                        new Point3d(0, buttockYOffset + y + 2000.0, 0), buttocksLayer);
                }
            }

            //--- Waterline curves: contours in the XY plane at Z = waterline, moved by a
            //    large Y offset, with a label at (X = 0, Y = offset + waterline + 2000).
            double wlYOffset = 70000.0;
            foreach (double z in waterlines)
            {
                var curves = Brep.CreateContourCurves(hull,
                    new Plane(new Point3d(0, 0, z), Vector3d.ZAxis));
                foreach (var c in curves)
                {
                    var wlCurve = c.DuplicateCurve();
                    wlCurve.Translate(0, wlYOffset, 0);
                    doc.Objects.AddCurve(wlCurve);
                    AddText(doc, $"WL {z}",
                        new Point3d(0, wlYOffset + z + 2000.0, 0), wlLayer);
                }
            }

            // This runs only after every contour has been added. It needs all three lists to be
            // non-empty, because their Min and Max are taken there.
            DrawSectionGrids(doc, frames, buttocks, waterlines,
                             frameYOffset, buttockYOffset, wlYOffset, gridLayer);

            doc.Views.Redraw();
        }

        /// <summary>
        /// Reuses an existing layer with the same name, so repeated runs don't create duplicates.
        /// Otherwise it adds a new black layer and returns its index.
        /// </summary>
        public static int EnsureLayer(Rhino.RhinoDoc doc, string name)
        {
            var layer = doc.Layers.FindName(name);
            if (layer != null) return layer.Index;
            return doc.Layers.Add(name, System.Drawing.Color.Black);
        }

        public static void AddText(Rhino.RhinoDoc doc, string text, Point3d pos, int layerIndex)
        {
            var textEntity = new TextEntity();
            textEntity.PlainText = text;
            // The text plane is parallel to XY at pos, so labels lie flat with the flattened
            // curves. Height 500 is in document units.
            textEntity.Plane = new Plane(pos, Vector3d.ZAxis);                
            textEntity.Justification = Rhino.Geometry.TextJustification.Middle;
            textEntity.TextHeight = 500;
            TextEntity txt = textEntity;
            doc.Objects.AddText(txt, new ObjectAttributes { LayerIndex = layerIndex });
        }

        public static void DrawSectionGrids(Rhino.RhinoDoc doc,
        List<double> frames, List<double> buttocks, List<double> waterlines,
        double frameYOffset, double buttockYOffset, double wlYOffset, int gridLayer)
        {
            // LINQ Min and Max throw InvalidOperationException on an empty list.
            double minFrame = frames.Min();
            double maxFrame = frames.Max();
            double minButtock = buttocks.Min();
            double maxButtock = buttocks.Max();
            double minWL = waterlines.Min();
            double maxWL = waterlines.Max();
            var gridAttributes = new ObjectAttributes { LayerIndex = gridLayer };

            // Frames: lines along Y at each frame station
            foreach (var x in frames)
            {
                // Each frame line runs along Y from 1000 below to 20000 above the frame offset, at
                // that station's X.
                doc.Objects.AddLine(
                    new Line(
                        new Point3d(x, frameYOffset - 1000, 0),
                        new Point3d(x, frameYOffset + 20000, 0)
                    ),
                    gridAttributes
                );
            }

            // Buttocks: lines along X at each buttock
            foreach (var y in buttocks)
            {
                // The line spans from 1000 before the first frame to 1000 past the last, so its
                // extent comes from the frames list, not from the buttocks.
                doc.Objects.AddLine(
                    new Line(
                        new Point3d(minFrame - 1000, buttockYOffset + y, 0),
                        new Point3d(maxFrame + 1000, buttockYOffset + y, 0)
                    ),
                    gridAttributes
                );
            }

            // Waterlines: lines along X at each waterline
            foreach (var z in waterlines)
            {
                doc.Objects.AddLine(
                    new Line(
                        new Point3d(minFrame - 1000, wlYOffset + z, 0),
                        new Point3d(maxFrame + 1000, wlYOffset + z, 0)
                    ),
                    gridAttributes
                );
            }
        }
    }
}
