/*
 * Builds a flat 2D lines plan in a Rhino document from a hull. It cuts the hull with section
 * planes at the given frame X, buttock Y and waterline Z positions through HullSectioner, maps
 * each cut into the XY plane and moves it into its own band of the drawing. Each cut goes on a
 * per-section child layer and gets a label. Light grey grid lines and labels are then drawn for
 * each view. DrawAllSectionsWithGrids is the entry point and sets the shared textLayerId that
 * every later AddText call in the grid methods reads, so those methods expect it to have run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using BrareLin.Logic.Handlers;

namespace BrareLin.View.UserControls
{
    public static class LinesPlanGenerator
    {
        /// <summary>
        /// Layer index for all labels, set in DrawAllSectionsWithGrids and read by the grid
        /// methods; it stays 0 until that method runs.
        /// </summary>
        public static int textLayerId;

        /// <summary>
        /// Looks the child up by its full path "Parent::name", so calling this again for the same
        /// name returns the existing index instead of adding a duplicate layer.
        /// </summary>
        public static int EnsureSubLayer(RhinoDoc doc, string name, int parentIndex)
        {
            var parent = doc.Layers[parentIndex];
            string fullPath = parent.FullPath + "::" + name;

            // The -1 argument is what FindByFullPath returns when no layer has that path, which is
            // why any index of 0 or more counts as found.
            int existing = doc.Layers.FindByFullPath(fullPath, -1);
            if (existing >= 0) return existing;

            var newLayer = new Layer { Name = name, ParentLayerId = parent.Id };
            return doc.Layers.Add(newLayer);
        }

        /// <summary>
        /// Draws the three views in a fixed order: frame sections and their grid, buttocks and
        /// their grid, then waterlines and their grid. Each view sits in a Y band derived from bby.
        /// </summary>
        public static void DrawAllSectionsWithGrids(
            RhinoDoc doc,
            HullSectioner sectioner,
            List<double> frames,
            List<double> buttocks,
            List<double> waterlines,
            double bbx, double bby, double bbz,
            double frameSpacing, double buttockSpacing, double wlSpacing, int split)
        {
            doc.ModelSpaceAnnotationScalingEnabled = true;
            int mainLayerId = EnsureLayer(doc, "BrareLin");

            int framesLayerId = EnsureSubLayer(doc, "Frames", mainLayerId);
            int buttocksLayerId = EnsureSubLayer(doc, "Buttocks", mainLayerId);
            int wlLayerId = EnsureSubLayer(doc, "Waterlines", mainLayerId);
            EnsureSubLayer(doc, "Section Grids", mainLayerId);
            textLayerId = EnsureSubLayer(doc, "Texts", mainLayerId);

            // Bands scale from the hull's Y extent. For example, bby = 3000 puts buttocks at Y
            // 6000, waterlines at 12000 and the frame body plan at 18000.
            double buttockYOffset = bby * 2;
            double wlYOffset = buttockYOffset * 2;
            double bodyXOffset = buttockYOffset * 3;

            double frameXShift = 4000;

            // Frames before index split use a +X normal and frames from split onward use -X.
            // Reversing the normal mirrors the flattened section, so the two groups draw on
            // opposite sides. If split is negative or not below frames.Count, no frame is flipped.
            int sideMult = +1;

            for (int i = 0; i < frames.Count; i++)
            {
                if (i == split)
                    sideMult = -1;

                double x = frames[i];
                var frSection = new Plane(new Point3d(x, 0.0, 0.0), sideMult * Vector3d.XAxis);
                // A null result from Section is treated as no curves for this station.
                var frCurves = sectioner.Section(frSection) ?? new Curve[0];

                // Staggers labels when a station yields several curves. With 2 curves annoOffset
                // is 0.2, so labels sit at 50% and 70% of each curve's length. With 0 curves the
                // division is never used because the loop body does not run.
                double annoOffset = 0.4 / frCurves.Count();
                int localId = 0;

                foreach (var crv in frCurves)
                {
                    var frDraw = crv.DuplicateCurve();
                    // Rewrites the section's in-plane coordinates as world XY, then moves the
                    // result right by frameXShift and up into the body plan band.
                    frDraw.Transform(Transform.PlaneToPlane(frSection, Plane.WorldXY));
                    frDraw.Translate(frameXShift, bodyXOffset, 0);

                    var id = AddFlatCurve(doc, frDraw);
                    var fo = doc.Objects.Find(id);
                    string frLayerName = "ST" + i;
                    var color = csLayerHandler.GetFrameColor(i);
                    // Every curve of station i goes to child layer "ST"+i under Frames, coloured
                    // by GetFrameColor(i).
                    int frNewLayerId = csLayerHandler.createChildLayer(frLayerName, framesLayerId, color);
                    fo.Attributes.LayerIndex = frNewLayerId;
                    fo.CommitChanges();

                    // b is an arc length, not a parameter. LengthParameter converts it to the
                    // curve parameter that PointAt needs.
                    double b = (0.5 + annoOffset * localId) * frDraw.GetLength();

                    double mid;
                    frDraw.LengthParameter(b, out mid);
                    var midPoint = frDraw.PointAt(mid);
                    localId++;

                    AddText(doc, "ST" + i, midPoint, textLayerId, 125, TextJustification.Center);
                }
            }


            DrawFrameGrid(doc, frameXShift, buttocks, waterlines,
                bodyXOffset, bbx, bby, bbz, frameSpacing, buttockSpacing, wlSpacing);

            for (int l = 0; l < buttocks.Count; l++)
            {
                double y = buttocks[l];
                // Buttock cuts use a -Y normal. After mapping to XY, they are turned a quarter
                // turn clockwise about the origin and lifted by buttockYOffset.
                Plane blSection = new Plane(new Point3d(0.0, y, 0.0), -Vector3d.YAxis);
                var blCurves = sectioner.Section(blSection) ?? new Curve[0];
                foreach (var crv in blCurves)
                {
                    var color = csLayerHandler.GetFrameColor(l);
                    Curve blDraw = crv.DuplicateCurve();
                    blDraw.Transform(Transform.PlaneToPlane(blSection, Plane.WorldXY));
                    blDraw.Transform(Transform.Rotation(-0.5 * Math.PI, new Point3d(0, 0, 0)));
                    blDraw.Translate(0, buttockYOffset, 0);
                    Guid id = AddFlatCurve(doc, blDraw);
                    var fo = doc.Objects.Find(id);
                    string blName = "B" + l;
                    var col = csLayerHandler.GetFrameColor(l);
                    int blId = csLayerHandler.createChildLayer(blName, buttocksLayerId, col);
                    fo.Attributes.LayerIndex = blId;
                    fo.CommitChanges();

                    // The label point is taken at the middle of the parameter domain, not of the
                    // arc length. It is read from the untransformed crv, which has the same domain
                    // as its duplicate. The same plane mapping, rotation and shift are then
                    // applied to the point so it lands on the drawn curve.
                    double start = blDraw.Domain.Min;
                    double end = blDraw.Domain.Max;
                    double mid = 0.5 * (start + end);
                    Point3d midPoint = crv.PointAt(mid);
                    midPoint.Transform(Transform.PlaneToPlane(blSection, Plane.WorldXY));
                    midPoint.Transform(Transform.Rotation(-0.5 * Math.PI, new Point3d(0, 0, 0)));
                    midPoint.Y += buttockYOffset;

                    AddText(doc, "B" + l, midPoint, textLayerId, 125, TextJustification.Center);
                }
            }

            DrawButtockGrid(doc, frames, waterlines, buttockYOffset,
                bbx, bby, bbz, frameSpacing, buttockSpacing, wlSpacing);

            for (int k = 0; k < waterlines.Count; k++)
            {
                var color = csLayerHandler.GetFrameColor(k);
                double z = waterlines[k];
                // Waterline cuts are already horizontal, so they are only shifted in Y.
                // AddFlatCurve then drops them from height z to Z = 0.
                Plane wlSection = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
                var wlCurves = sectioner.Section(wlSection) ?? new Curve[0];
                foreach (var crv in wlCurves)
                {
                    var wlDraw = crv.DuplicateCurve();
                    wlDraw.Translate(0, wlYOffset, 0);
                    var id = AddFlatCurve(doc, wlDraw);

                    var fo = doc.Objects.Find(id);
                    string wlName = "WL" + k;
                    var col = csLayerHandler.GetFrameColor(k);
                    int wlId = csLayerHandler.createChildLayer(wlName, wlLayerId, col);
                    fo.Attributes.LayerIndex = wlId;
                    fo.CommitChanges();

                    double start = wlDraw.Domain.Min;
                    double end = wlDraw.Domain.Max;
                    double mid = 0.5 * (start + end);

                    // Same parametric midpoint as the buttocks, with the same Y shift applied to
                    // the point instead of the curve.
                    Point3d midPoint = crv.PointAt(mid);
                    midPoint.Y += wlYOffset;

                    AddText(doc, "WL" + k, midPoint, textLayerId, 125, TextJustification.Center);
                }

            }

            DrawWaterlineGrid(doc, frames, buttocks, wlYOffset,
                bbx, bby, bbz, frameSpacing, buttockSpacing, wlSpacing);

            RhinoApp.WriteLine("[NHS] Lines plan sections: " + sectioner.Summary() + ".");
            doc.Views.Redraw();
        }


        /// <summary>
        /// Only the counts of buttocks and waterlines are used here. Line positions come from the
        /// spacings, starting at the centreline x (xof) and the band's base yOffset.
        /// </summary>
        public static void DrawFrameGrid(RhinoDoc doc, double xof, List<double> buttocks, List<double> waterlines, double
                   yOffset, double bbx, double bby, double bbz, double frameSpacing, double buttockSpacing, double wlSpacing)
        {
            // curXof keeps the centreline X, because xof is advanced by buttockSpacing in the
            // first loop.
            var curXof = xof;
            int buttockId = 0, waterlineId = 0;
            foreach (var _ in buttocks)
            {
                if (buttockId == 0)
                {
                    // The centreline is drawn 200 taller than the buttock lines, with CL labels
                    // above and below it.
                    AddGridLine(doc, new Point3d(xof, yOffset, 0), new Point3d(xof, yOffset + bbz + 200, 0));
                    AddText(doc, "CL", new Point3d(xof, yOffset + bbz + 500, 0), textLayerId, 250, TextJustification.Top | TextJustification.Center);
                    AddText(doc, "CL", new Point3d(xof, yOffset - 300, 0), textLayerId, 250, TextJustification.Top | TextJustification.Center);
                }
                else
                {
                    AddGridLine(doc, new Point3d(xof, yOffset, 0), new Point3d(xof, yOffset + bbz, 0));
                    // Mirrors buttock line buttockId to the other side of the centreline. For
                    // example, with xof starting at 4000, spacing 500 and id 2, xof is now 5000
                    // and the mirror is at 3000, so both lines sit 1000 from the centre.
                    AddGridLine(doc, new Point3d(xof - buttockSpacing * buttockId * 2, yOffset, 0), new Point3d(xof - buttockSpacing * buttockId * 2, yOffset + bbz, 0));
                    AddText(doc, "B" + buttockId, new Point3d(xof, yOffset, 0), textLayerId, 250, TextJustification.Top | TextJustification.Center);
                    AddText(doc, "B" + buttockId, new Point3d(xof - buttockSpacing * buttockId * 2, yOffset, 0), textLayerId, 250, TextJustification.Top | TextJustification.Center);
                }
                xof += buttockSpacing;
                buttockId++;
            }

            foreach (var _ in waterlines)
            {
                // Each waterline is a horizontal tick of length bby centred on the centreline,
                // rising by wlSpacing per waterline.
                AddGridLine(doc, new Point3d(curXof - (bby / 2), yOffset, 0), new Point3d(curXof - (bby / 2) + bby, yOffset, 0));
                AddText(doc, "WL" + waterlineId, new Point3d(curXof - (bby / 2), yOffset, 0), textLayerId, 250, TextJustification.BottomRight);
                yOffset += wlSpacing;
                waterlineId++;
            }
        }

        /// <summary>
        /// Station lines use the actual frame X values and run bbz tall. Waterlines span X 0 to
        /// bbx, stepping up by wlSpacing from the band base.
        /// </summary>
        public static void DrawButtockGrid(RhinoDoc doc, List<double> frames, List<double> waterlines, double yOffset,
                  double bbx, double bby, double bbz, double frameSpacing, double buttockSpacing, double wlSpacing)
        {
            int wlId = 0, frId = 0;
            foreach (var x in frames)
            {
                AddGridLine(doc, new Point3d(x, yOffset, 0), new Point3d(x, yOffset + bbz, 0));
                AddText(doc, "ST" + frId, new Point3d(x, yOffset, 0), textLayerId, 250, TextJustification.Top | TextJustification.Center);
                frId++;
            }

            foreach (var _ in waterlines)
            {
                AddGridLine(doc, new Point3d(0, yOffset, 0), new Point3d(bbx, yOffset, 0));
                // The first waterline is drawn but left unlabelled.
                if (wlId != 0)
                    AddText(doc, "WL" + wlId, new Point3d(0, yOffset, 0), textLayerId, 250, TextJustification.Top | TextJustification.Center);
                yOffset += wlSpacing;
                wlId++;
            }
        }

        public static void DrawWaterlineGrid(RhinoDoc doc, List<double> frames, List<double> buttocks, double
                        wlYOffset, double bbx, double bby, double bbz, double frameSpacing, double buttockSpacing, double wlSpacingr)
        {
            // baseY keeps the waterline view's base Y for the buttock lines. wlYOffset is then
            // lowered by half the buttock span so the station ticks start below it.
            double baseY = wlYOffset;
            // For example, 5 buttocks at spacing 500 lower the ticks' start by 1000.
            wlYOffset -= buttockSpacing * (buttocks.Count() - 1) / 2;

            int butId = 0, frId = 0;

            foreach (var frame in frames)
            {
                // Station ticks are bby tall, the same as the hull's Y extent, so they cross the
                // whole plan view.
                AddGridLine(doc, new Point3d(frame, wlYOffset, 0), new Point3d(frame, wlYOffset + bby, 0));
                AddText(doc, "ST" + frId, new Point3d(frame, wlYOffset, 0), textLayerId, 250, TextJustification.BottomLeft);
                frId++;
            }

            double curY = 0;
            foreach (var buttock in buttocks)
            {
                // Only the first line has curY at 0 when buttockSpacing is nonzero, so it gets the
                // larger CL label. If the spacing is 0, every line is labelled CL.
                if (curY == 0)
                {
                    AddGridLine(doc, new Point3d(0, baseY + curY, 0), new Point3d(bbx, baseY + curY, 0));
                    AddText(doc, "CL", new Point3d(0, baseY + curY, 0), textLayerId, 500, TextJustification.BottomLeft);
                }
                else
                {
                    AddGridLine(doc, new Point3d(0, baseY + curY, 0), new Point3d(bbx, baseY + curY, 0));
                    AddText(doc, "B" + butId, new Point3d(0, baseY + curY, 0), textLayerId, 250, TextJustification.BottomLeft);
                }
                curY += buttockSpacing;
                butId++;
            }
        }

        /// <summary>
        /// A top-level layer is matched by name only. If none exists, a black layer with that name
        /// is added.
        /// </summary>
        public static int EnsureLayer(RhinoDoc doc, string name)
        {
            var lay = doc.Layers.FindName(name);
            return lay != null ? lay.Index : doc.Layers.Add(name, Color.Black);
        }

        /// <summary>
        /// Point3d is a struct, so only the local copy loses its Z and the caller's point is
        /// unchanged.
        /// </summary>
        private static Point3d Flat(Point3d p) { p.Z = 0; return p; }

        /// <summary>
        /// The light grey colour is stored on the object itself, so the layer colour does not
        /// apply. The other attributes keep their defaults.
        /// </summary>
        public static Guid AddGridLine(RhinoDoc doc, Point3d a, Point3d b) => doc.Objects.AddLine(
                new Line(Flat(a), Flat(b)), new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = ValvivelColors.GridLightGray }
        );

        /// <summary>
        /// Puts a curve at Z = 0 before adding it. A curve lying flat at one height is moved down,
        /// and a curve that varies in Z is projected onto world XY. The passed curve itself may be
        /// translated.
        /// </summary>
        public static Guid AddFlatCurve(RhinoDoc doc, Curve crv)
        {
            var bbox = crv.GetBoundingBox(true);
            // The document tolerance is used, but never less than this fixed floor.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 2.3283064365386963e-10);

            bool hasZ = Math.Abs(bbox.Min.Z) > tol || Math.Abs(bbox.Max.Z) > tol;
            if (hasZ)
            {
                bool isConstantZ = Math.Abs(bbox.Max.Z - bbox.Min.Z) <= tol;
                if (isConstantZ)
                {
                    crv.Translate(0, 0, -bbox.Min.Z);
                }
                else
                {
                    var flattened = Curve.ProjectToPlane(crv, Plane.WorldXY);
                    // If projection fails, the curve is added as it is, still carrying its Z
                    // values.
                    if (flattened != null) crv = flattened;
                }
            }
            return doc.Objects.AddCurve(crv);
        }

        /// <summary>
        /// Text is placed on a horizontal plane at Z = 0. The layer is set after the object exists,
        /// and CommitChanges writes that attribute change back to the document.
        /// </summary>
        public static void AddText(RhinoDoc doc, string text, Point3d pos, int textLayerIndex, double theight, TextJustification jst)
        {
            pos = Flat(pos);
            var te = new TextEntity
            {
                Text = text,
                Plane = new Plane(pos, Vector3d.ZAxis),
                Justification = jst,
                TextHeight = theight
            };

            Guid id = doc.Objects.AddText(te);
            var obj = doc.Objects.Find(id);
            obj.Attributes.LayerIndex = textLayerIndex;

            obj.CommitChanges();
        }

        public static void AddDot(RhinoDoc doc, string text, Point3d pt, int layerIndex)
        {
            var attrs = new ObjectAttributes();
            // A negative layerIndex leaves the default layer in the new attributes.
            if (layerIndex >= 0) attrs.LayerIndex = layerIndex;
            doc.Objects.AddTextDot(new TextDot(text, pt), attrs);
        }
    }
}
