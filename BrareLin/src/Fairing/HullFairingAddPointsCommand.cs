using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.DocObjects;
using Rhino.Input;

namespace BrareLin.Fairing
{
    /// <summary>
    /// nhsHullFairingAddPoints
    ///
    /// Lets the naval architect insert a new row (horizontal) or column (vertical)
    /// of control points at a clicked location along a tracked surface.
    ///
    /// The user picks:
    ///   1. Row or Column insertion mode
    ///   2. Which surface to modify (from already-tracked list)
    ///   3. Picks a point on the surface — the command finds the gap between
    ///      neighbouring rows/columns in the appropriate direction and inserts a
    ///      new control row/column by interpolating between those two rows/columns.
    ///
    /// The insertion is a knot insertion: the surface keeps its shape, and for
    /// degrees above 1 the neighbouring control points shift to make room.
    ///
    /// A live preview shows the proposed new row/column position as a yellow
    /// guide curve before committing.
    /// </summary>
    public class HullFairingAddPointsCommand : Command
    {
        /// <summary>
        /// This is the command name typed at the Rhino command line, and the other fairing
        /// commands' messages refer to commands by such names.
        /// </summary>
        public override string EnglishName => "nhsHullFairingAddPoints";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The conduit is shared by all fairing commands, so the surfaces tracked here are the
            // ones the other commands list, lock and untrack.
            var conduit = BrareLinPlugin.Instance.Conduit;

            if (conduit.TrackedCount == 0)
            {
                RhinoApp.WriteLine("No surfaces tracked. Run nhsHullFairingToggle first.");
                return Result.Nothing;
            }

            // ---- Step 1: choose row or column mode ----
            var modeGO = new GetOption();
            modeGO.SetCommandPrompt("Add control points — choose direction");
            int rowIdx = modeGO.AddOption("Row");
            modeGO.AddOption("Column");
            modeGO.Get();
            if (modeGO.CommandResult() != Result.Success) return modeGO.CommandResult();

            // The choice is recognised by comparing option indices, so only the index returned for
            // "Row" is stored; any other pick means column mode.
            bool insertRow = modeGO.Option().Index == rowIdx;

            // ---- Step 2: select a tracked surface ----
            var getSrf = new GetObject();
            getSrf.SetCommandPrompt(insertRow
                ? "Select surface to insert row (horizontal) into"
                : "Select surface to insert column (vertical) into");
            getSrf.GeometryFilter = ObjectType.PolysrfFilter | ObjectType.Surface | ObjectType.Brep;
            getSrf.SubObjectSelect = false;
            // The custom filter limits picking to objects the conduit already tracks, so untracked
            // surfaces cannot be selected.
            getSrf.SetCustomGeometryFilter((obj, geom, comp) =>
                conduit.IsTracking(obj.Id));
            getSrf.Get();
            if (getSrf.CommandResult() != Result.Success) return getSrf.CommandResult();

            Guid srfId = getSrf.Object(0).ObjectId;
            var rhObj = doc.Objects.FindId(srfId);
            if (rhObj == null) return Result.Failure;

            // Only single-face objects are edited; a polysurface with several faces is refused,
            // since replacing the object with one surface would drop the other faces.
            var nurbsList = FairingConduit.ExtractNurbsSurfaces(rhObj);
            if (nurbsList.Count == 0) { RhinoApp.WriteLine("Could not extract NURBS surface."); return Result.Failure; }
            if (nurbsList.Count > 1) { RhinoApp.WriteLine("Select a single-face surface; polysurfaces with several faces are not supported."); return Result.Failure; }
            var srf = nurbsList[0];

            // ---- Step 3: determine surface orientation ----
            // Rhino surfaces have U running one way and V the other.
            // We need to know which is "horizontal" in the 3D view.
            // Heuristic: check which direction has larger X extent in control points.
            bool uIsHorizontal = DetectUIsHorizontal(srf);

            // Row mode: we insert along V (rows have constant V, vary in U = horizontal)
            // Column mode: we insert along U (columns have constant U, vary in V = vertical)
            // But if srf's U is horizontal, "insert row" means modify V not U.
            bool insertInU = insertRow ? !uIsHorizontal : uIsHorizontal;

            string label = insertRow ? "row (horizontal)" : "column (vertical)";
            string axis  = insertInU ? "U" : "V";
            RhinoApp.WriteLine($"Detected: {axis} direction will be split for {label}.");

            // ---- Step 4: interactive point insertion with preview ----
            Curve previewCrv = null;
            // This is written on every mouse move; the final insertion does not use it and
            // re-projects the clicked point instead.
            double pickedParam = double.NaN;

            var getPt = new GetPoint();
            getPt.SetCommandPrompt($"Pick where to insert new {label} — hover to preview");

            // If projection fails, the previous preview stays, so the guide can lag behind the
            // cursor off the surface.
            getPt.MouseMove += (sender, e) =>
            {
                // Project point onto surface to find closest parameter
                if (!srf.ClosestPoint(e.Point, out double u, out double v)) return;
                double param = insertInU ? u : v;
                pickedParam = param;
                previewCrv = BuildPreviewAtParam(srf, param, insertInU);
            };
            // This draws whatever curve the last successful mouse move built, and nothing until
            // the first one succeeds.
            getPt.DynamicDraw += (sender, e) =>
            {
                if (previewCrv != null)
                    e.Display.DrawCurve(previewCrv, System.Drawing.Color.Yellow, 3);
            };
            getPt.Get();
            if (getPt.CommandResult() != Result.Success) return getPt.CommandResult();

            // Final commit
            if (!srf.ClosestPoint(getPt.Point(), out double uFinal, out double vFinal))
            {
                RhinoApp.WriteLine("Could not project point onto surface.");
                return Result.Failure;
            }

            // The parameter is taken in the direction being split, not the direction of the new
            // row's points.
            double finalParam = insertInU ? uFinal : vFinal;

            // Find which gap between control points contains this parameter
            int insertIndex = FindGapAtParam(srf, finalParam, insertInU);
            // FindGapAtParam always returns a gap index, so this guard only catches a surface with
            // fewer than two points in that direction.
            if (insertIndex < 0)
            {
                RhinoApp.WriteLine("Could not determine insertion position.");
                return Result.Failure;
            }

            // Compute interpolation factor within that gap
            double t = ComputeInterpolationFactor(srf, insertIndex, finalParam, insertInU);

            // Build new surface with one extra row or column: a knot inserted where t falls between
            // the two Greville abscissae, so the surface keeps its shape.
            double knot = GetGreville(srf, insertIndex, insertInU) * (1 - t) + GetGreville(srf, insertIndex + 1, insertInU) * t;
            NurbsSurface newSrf = (NurbsSurface)srf.Duplicate();
            if (!(insertInU ? newSrf.KnotsU : newSrf.KnotsV).InsertKnot(knot)) newSrf = null;

            if (newSrf == null)
            {
                RhinoApp.WriteLine("Failed to create new surface.");
                return Result.Failure;
            }

            // Replace in document
            doc.Objects.Replace(srfId, newSrf);

            // Turn grips back on
            var newObj = doc.Objects.FindId(srfId);
            // The object is looked up again after Replace so grips are switched on for the object
            // now in the document.
            if (newObj != null) newObj.GripsOn = true;

            // Rebuild conduit lines so new points show bad-point analysis immediately
            conduit.RebuildLines();

            doc.Views.Redraw();

            // CountU is reported as columns and CountV as rows, whatever DetectUIsHorizontal
            // found.
            int newCols = newSrf.Points.CountU;
            int newRows = newSrf.Points.CountV;
            RhinoApp.WriteLine(
                $"{( insertRow ? "Row" : "Column")} inserted — " +
                $"surface now has {newCols} × {newRows} control points. " +
                $"Shape unchanged.");

            return Result.Success;
        }

        // ---- Helpers ----

        /// <summary>
        /// Determine whether U direction runs horizontally (left to right)
        /// in world space by comparing X extent vs Z extent of control points along U.
        /// </summary>
        private static bool DetectUIsHorizontal(NurbsSurface srf)
        {
            // Only the first and last points of the v = 0 row are compared. For example, dX = 10
            // and dZ = 2 gives true; a tie gives false.
            int nu = srf.Points.CountU;

            // Check X extent vs Z extent along U at first row
            var p00 = srf.Points.GetControlPoint(0,  0).Location;
            var pu  = srf.Points.GetControlPoint(nu - 1, 0).Location;
            double uSpanX = Math.Abs(pu.X - p00.X);
            double uSpanZ = Math.Abs(pu.Z - p00.Z);

            // If U span has more X than Z, U is the "horizontal" direction
            return uSpanX > uSpanZ;
        }

        /// <summary>
        /// Find the index i of the gap between the Greville abscissae of control
        /// points i and i+1 that contains param.
        /// inU=true uses KnotsU, false uses KnotsV.
        /// </summary>
        private static int FindGapAtParam(NurbsSurface srf, double param, bool inU)
        {
            // The loop visits gaps 0 to count-2.
            int pointCount = inU ? srf.Points.CountU : srf.Points.CountV;
            // Use Greville abscissae or just iterate control point parameter values
            for (int i = 0; i < pointCount - 1; i++)
            {
                double rangeStart = GetGreville(srf, i,     inU);
                double rangeEnd   = GetGreville(srf, i + 1, inU);
                // Both ends are inclusive, so a parameter exactly on a shared abscissa belongs to
                // the lower gap.
                if (param >= rangeStart && param <= rangeEnd)
                    return i;
            }
            // Fallback: nearest
            double start = GetGreville(srf, 0, inU);
            // Outside every range, a parameter before the first abscissa maps to gap 0 and
            // anything else maps to the last gap.
            if (param <= start) return 0;
            return pointCount - 2;
        }

        /// <summary>
        /// Interpolation factor t in [0,1] of where param falls within gap [afterIdx, afterIdx+1].
        /// </summary>
        private static double ComputeInterpolationFactor(
            NurbsSurface srf, int afterIdx, double param, bool inU)
        {
            double prev = GetGreville(srf, afterIdx,     inU);
            double next = GetGreville(srf, afterIdx + 1, inU);
            double range = next - prev;
            // A zero-width gap would divide by zero, so the new row goes midway.
            if (Math.Abs(range) < 1e-12) return 0.5;
            // For example, prev = 0.2, next = 0.6 and param = 0.5 give t = 0.75; results are then
            // clamped to between 0.01 and 0.99.
            double t = (param - prev) / range;
            return Math.Max(0.01, Math.Min(0.99, t)); // clamp so new row is clearly interior
        }

        /// <summary>Greville abscissa for control point index idx along direction inU.</summary>
        private static double GetGreville(NurbsSurface srf, int idx, bool inU)
        {
            var knots = inU ? srf.KnotsU : srf.KnotsV;
            int degree = inU ? srf.Degree(0) : srf.Degree(1);
            // This is the mean of `degree` consecutive knots from idx, and indices past the end
            // reuse the last knot. For degree 3 with knots 0,0,0,1,1,1, idx 1 gives (0+0+1)/3 ≈
            // 0.333.
            double sum = 0;
            for (int k = 0; k < degree; k++)
            {
                int ki = idx + k;
                if (ki < knots.Count) sum += knots[ki];
                else sum += knots[knots.Count - 1];
            }
            return sum / degree;
        }

        /// <summary>
        /// Create a preview curve showing where the new row/column control points would be.
        /// The points are interpolated between the two control rows/columns around the gap
        /// that contains param.
        /// </summary>
        private static Curve BuildPreviewAtParam(NurbsSurface srf, double param, bool insertInU)
        {
            var pts = new List<Point3d>();
            int gapIdx = FindGapAtParam(srf, param, insertInU);
            double t = ComputeInterpolationFactor(srf, gapIdx, param, insertInU);

            if (insertInU) // insert a new U-column (horizontal preview)
            {
                // The Min keeps the second index valid when the gap is the last one.
                int gapI2 = Math.Min(gapIdx + 1, srf.Points.CountU - 1);
                for (int v = 0; v < srf.Points.CountV; v++)
                {
                    var p0 = srf.Points.GetControlPoint(gapIdx, v).Location;
                    var p1 = srf.Points.GetControlPoint(gapI2, v).Location;
                    pts.Add(p0 + (p1 - p0) * t);
                }
            }
            else // insert a new V-row (vertical preview)
            {
                int gapI2 = Math.Min(gapIdx + 1, srf.Points.CountV - 1);
                for (int u = 0; u < srf.Points.CountU; u++)
                {
                    var p0 = srf.Points.GetControlPoint(u, gapIdx).Location;
                    var p1 = srf.Points.GetControlPoint(u, gapI2).Location;
                    pts.Add(p0 + (p1 - p0) * t);
                }
            }

            // A curve needs at least two points, so a one-point row draws no preview.
            if (pts.Count < 2) return null;
            // Degree 1 draws straight segments through the interpolated points, as a
            // control-polygon guide.
            return Curve.CreateInterpolatedCurve(pts, 1);
        }

        // ----------------------------------------------------------------
        // Surface construction: insert a new row or column
        // ----------------------------------------------------------------

        /// <summary>
        /// Insert a new U-row (horizontal line of points) after index afterU.
        /// New row points are interpolated between rows afterU and afterU+1.
        /// </summary>
        private static NurbsSurface InsertRow(NurbsSurface old, int afterU, double t)
        {
            // This method treats the U direction as rows; the caller uses it when the U direction
            // is the one being split.
            int oldRows = old.Points.CountU;
            int cols    = old.Points.CountV;
            int degU    = old.Degree(0);
            int degV    = old.Degree(1);

            int newRows = oldRows + 1;
            // Create takes order, so degree + 1 keeps the old degrees. Dimension is 3 and the
            // rational flag is copied, so weights can be set.
            var newSrf = NurbsSurface.Create(3, old.IsRational, degU + 1, degV + 1, newRows, cols);
            if (newSrf == null) return null;

            // Copy knots — V knots unchanged, U knots need one extra
            for (int i = 0; i < old.KnotsV.Count; i++)
                newSrf.KnotsV[i] = old.KnotsV[i];

            // Build new U knot vector with an interpolated knot at split position.
            // KnotsU count increases by 1 compared to old.
            BuildExpandedKnots(old.KnotsU, newSrf.KnotsU, afterU, t);

            // Copy control points: rows before splitIdx unchanged,
            // new row interpolated, rows after shifted by one.
            int lerpIdx = Math.Min(afterU + 1, oldRows - 1);
            for (int v = 0; v < cols; v++)
            {
                // Rows 0..afterU → rows 0..afterU in new surface
                for (int u = 0; u <= afterU; u++)
                    newSrf.Points.SetControlPoint(u, v, old.Points.GetControlPoint(u, v));

                // New row at afterU+1: lerp between afterU and afterU+1 old rows
                var p0 = old.Points.GetControlPoint(afterU, v);
                var p1 = old.Points.GetControlPoint(lerpIdx, v);
                Point3d lerped = p0.Location + (p1.Location - p0.Location) * t;
                // Weights are interpolated with the same t as positions, so rational surfaces get
                // a weight between their neighbours.
                double   lerpedW = p0.Weight + (p1.Weight - p0.Weight) * t;
                newSrf.Points.SetControlPoint(afterU + 1, v, new ControlPoint(lerped, lerpedW));

                // Rows afterU+1.. → rows afterU+2.. in new surface (shifted by one)
                for (int u = afterU + 1; u < oldRows; u++)
                    newSrf.Points.SetControlPoint(u + 1, v, old.Points.GetControlPoint(u, v));
            }

            return newSrf;
        }

        /// <summary>
        /// This mirrors InsertRow with U and V swapped: the U knots are copied and the V knots gain
        /// one.
        /// </summary>
        private static NurbsSurface InsertColumn(NurbsSurface old, int afterV, double t)
        {
            int rows    = old.Points.CountU;
            int oldCols = old.Points.CountV;
            int degU    = old.Degree(0);
            int degV    = old.Degree(1);

            int newCols = oldCols + 1;
            var newSrf = NurbsSurface.Create(3, old.IsRational, degU + 1, degV + 1, rows, newCols);
            if (newSrf == null) return null;

            for (int i = 0; i < old.KnotsU.Count; i++)
                newSrf.KnotsU[i] = old.KnotsU[i];

            BuildExpandedKnots(old.KnotsV, newSrf.KnotsV, afterV, t);

            int lerpIdx = Math.Min(afterV + 1, oldCols - 1);
            for (int u = 0; u < rows; u++)
            {
                for (int v = 0; v <= afterV; v++)
                    newSrf.Points.SetControlPoint(u, v, old.Points.GetControlPoint(u, v));

                var p0 = old.Points.GetControlPoint(u, afterV);
                var p1 = old.Points.GetControlPoint(u, lerpIdx);
                Point3d lerped = p0.Location + (p1.Location - p0.Location) * t;
                double   lerpedW = p0.Weight + (p1.Weight - p0.Weight) * t;
                newSrf.Points.SetControlPoint(u, afterV + 1, new ControlPoint(lerped, lerpedW));

                for (int v = afterV + 1; v < oldCols; v++)
                    newSrf.Points.SetControlPoint(u, v + 1, old.Points.GetControlPoint(u, v));
            }

            return newSrf;
        }

        /// <summary>
        /// Build expanded knot vector: copies old knots but inserts an interpolated
        /// knot value at position afterIdx+1 (the split point).
        /// </summary>
        private static void BuildExpandedKnots(
            NurbsSurfaceKnotList oldKnots,
            NurbsSurfaceKnotList newKnots,
            int afterIdx, double t)
        {
            // The new surface has one more knot than the old. For example, knots 0,0,1,2,2 with
            // afterIdx 1 and t = 0.5 become 0,0,0.5,1,2,2.
            int splitIdx = afterIdx + 1;
            // Clamp so we don't go out of range
            if (splitIdx >= oldKnots.Count) splitIdx = oldKnots.Count - 1;
            // Move past repeated knots so the new knot falls inside a non-empty span
            while (splitIdx < oldKnots.Count - 1 && oldKnots[splitIdx - 1] >= oldKnots[splitIdx])
                splitIdx++;

            // Copy all old knots up to splitIdx
            for (int i = 0; i < splitIdx; i++)
                newKnots[i] = oldKnots[i];

            // Interpolated knot value for the new point position
            double kPrev = oldKnots[Math.Max(0, splitIdx - 1)];
            // The Min and Max keep both neighbour reads inside the old vector even after clamping.
            double kNext = oldKnots[Math.Min(splitIdx, oldKnots.Count - 1)];
            newKnots[splitIdx] = kPrev + (kNext - kPrev) * t;

            // Copy remaining old knots, shifted by one
            for (int i = splitIdx; i < oldKnots.Count; i++)
                newKnots[i + 1] = oldKnots[i];
        }
    }
}
