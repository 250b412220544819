/*
 * Tracks a set of object ids and draws fairing aids for their surfaces in Rhino viewports.
 * RebuildLines converts each tracked object to NURBS surfaces and builds new lists of
 * control-polygon lines, curvature-comb teeth, suspect points, locked points and planar section
 * curves outside the lock. It then swaps all of them into the buffer fields under the lock.
 * PostDrawObjects copies those references under the same lock and draws each group its flags
 * allow. The comb, suspect-point and section buffers are filled only if their flag was on during
 * the last rebuild, so RebuildLines must run again after those flags change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace BrareLin.Fairing
{
    /// <summary>
    /// Overlay: flow lines, curvature comb, bad point detection,
    /// locked points, and cross-sections (waterlines, stations, buttocks).
    /// </summary>
    public class FairingConduit : DisplayConduit
    {
        // ---------- tracking par ID ----------

        private readonly HashSet<Guid> _trackedIds = new HashSet<Guid>();
        /// <summary>
        /// Guards the tracked-id set and the buffer fields; drawing and rebuilding both read them
        /// under it.
        /// </summary>
        private readonly object _lock = new object();

        public void Track(Guid id)
        {
            // Adding an id that is already tracked leaves the set unchanged; the change only shows
            // after the next RebuildLines.
            lock (_lock) { _trackedIds.Add(id); _dirty = true; }
        }

        public void Untrack(Guid id)
        {
            lock (_lock) { _trackedIds.Remove(id); _dirty = true; }
        }

        public bool IsTracking(Guid id)
        {
            lock (_lock) { return _trackedIds.Contains(id); }
        }

        public int TrackedCount
        {
            get { lock (_lock) { return _trackedIds.Count; } }
        }

        public void ClearTracked()
        {
            // Clearing the buffers as well as the ids means nothing is drawn until RebuildLines
            // runs again.
            lock (_lock)
            {
                _trackedIds.Clear();
                _uLines.Clear(); _vLines.Clear(); _combLines.Clear();
                _badPoints.Clear(); _lockedPoints.Clear();
                _wlCurves.Clear(); _stCurves.Clear(); _bkCurves.Clear();
                _dirty = true;
            }
        }

        /// <summary>IDs actuellement trackés (copie thread-safe).</summary>
        public IEnumerable<Guid> TrackedIds
        {
            // Returns a copy, so callers can enumerate it while other threads track or untrack
            // ids.
            get { lock (_lock) { return new List<Guid>(_trackedIds); } }
        }

        // ---------- propriétés publiques ----------

        public Color UColor { get; set; } = Color.FromArgb(200, 0, 180, 255);
        public Color VColor { get; set; } = Color.FromArgb(200, 255, 100, 0);
        public Color CombColor { get; set; } = Color.FromArgb(180, 0, 220, 80);
        public Color BadPointColor { get; set; } = Color.FromArgb(255, 255, 30, 30);
        public Color LockedColor { get; set; } = Color.FromArgb(220, 200, 200, 0);
        public int LineThickness { get; set; } = 2;
        public bool ShowFlowLines { get; set; } = true;
        public bool ShowCurvatureComb { get; set; } = false;
        public bool ShowBadPoints { get; set; } = false;
        public double CombScale { get; set; } = 1.0;
        /// <summary>
        /// Number of segments each isocurve is divided into for comb teeth; it also divides the
        /// curve length when tooth length is scaled.
        /// </summary>
        public int CombDensity { get; set; } = 30;
        /// <summary>
        /// Fraction of a surface's bounding-box diagonal; with a diagonal of 200 the default gives
        /// a deviation limit of 1.0.
        /// </summary>
        public double BadPointThreshold { get; set; } = 0.005;

        // ---------- sections ----------

        public bool ShowSections { get; set; } = false;
        public bool ShowWaterlines { get; set; } = true;
        public bool ShowStations { get; set; } = true;
        public bool ShowButtocks { get; set; } = true;
        /// <summary>
        /// A count of n yields n-1 interior section planes, so 10 gives 9 waterlines.
        /// </summary>
        public int WaterlineCount { get; set; } = 10;
        public int StationCount { get; set; } = 10;
        public int ButtockCount { get; set; } = 5;
        public Color WaterlineColor { get; set; } = Color.FromArgb(200, 0, 220, 220);
        public Color StationColor { get; set; } = Color.FromArgb(200, 255, 140, 0);
        public Color ButtockColor { get; set; } = Color.FromArgb(200, 80, 220, 80);

        // ---------- buffers ----------

        private List<Line> _uLines = new List<Line>();
        private List<Line> _vLines = new List<Line>();
        private List<Line> _combLines = new List<Line>();
        private List<Point3d> _badPoints = new List<Point3d>();
        private List<Point3d> _lockedPoints = new List<Point3d>();
        private List<Curve> _wlCurves = new List<Curve>();
        private List<Curve> _stCurves = new List<Curve>();
        private List<Curve> _bkCurves = new List<Curve>();
        /// <summary>
        /// Set when the tracked set changes and cleared when a rebuild completes.
        /// </summary>
        private bool _dirty = true;

        // ---------- reconstruction ----------

        public void RebuildLines()
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no active document the existing buffers are kept unchanged.
            if (doc == null) return;

            var uLines = new List<Line>();
            var vLines = new List<Line>();
            var combLines = new List<Line>();
            var badPts = new List<Point3d>();
            var lockedPts = new List<Point3d>();
            var surfaces = new List<NurbsSurface>();

            // Supplies the locked control-point indices that CollectLockedPoints tests.
            var state = BrareLinPlugin.Instance.State;

            List<Guid> tracked;
            // Copies the ids so the geometry work below runs without holding the lock.
            lock (_lock) { tracked = new List<Guid>(_trackedIds); }

            foreach (var id in tracked)
            {
                var rhinoObj = doc.Objects.FindId(id);
                // Ids whose objects are no longer in the document are skipped but stay tracked.
                if (rhinoObj == null) continue;

                var nurbsSrfs = ExtractNurbsSurfaces(rhinoObj);
                foreach (var srf in nurbsSrfs)
                {
                    BuildFlowLines(srf, uLines, vLines);
                    if (ShowCurvatureComb) BuildCurvatureComb(srf, combLines);
                    if (ShowBadPoints) FindBadPoints(srf, badPts);
                    // Locked points are collected whatever the flags are, matching how they are
                    // drawn.
                    CollectLockedPoints(id, srf, state, lockedPts);
                    // Surfaces are kept for sectioning only when sections are enabled.
                    if (ShowSections) surfaces.Add(srf);
                }
            }

            // ---------- sections : waterlines / stations / buttocks ----------
            var wlCurves = new List<Curve>();
            var stCurves = new List<Curve>();
            var bkCurves = new List<Curve>();

            if (ShowSections && surfaces.Count > 0)
            {
                var tol = doc.ModelAbsoluteTolerance;

                // Bounding box global
                var bbox = BoundingBox.Empty;
                // Fast, possibly loose boxes are merged into one box, and section planes are
                // spaced across its extent on each axis.
                foreach (var srf in surfaces)
                    bbox.Union(srf.GetBoundingBox(false));

                // Axis 2 cuts along Z for waterlines, axis 0 along X for stations and axis 1 along
                // Y for buttocks.
                if (ShowWaterlines)
                    CutSections(surfaces, bbox, WaterlineCount, axis: 2, tol, wlCurves);
                if (ShowStations)
                    CutSections(surfaces, bbox, StationCount, axis: 0, tol, stCurves);
                if (ShowButtocks)
                    CutSections(surfaces, bbox, ButtockCount, axis: 1, tol, bkCurves);
            }

            // Replaces whole lists rather than editing them, so a draw pass that already copied
            // the old references keeps a consistent set.
            lock (_lock)
            {
                _uLines = uLines;
                _vLines = vLines;
                _combLines = combLines;
                _badPoints = badPts;
                _lockedPoints = lockedPts;
                _wlCurves = wlCurves;
                _stCurves = stCurves;
                _bkCurves = bkCurves;
                _dirty = false;
            }
        }

        // ---------- sections ----------

        private static void CutSections(List<NurbsSurface> surfaces, BoundingBox bbox, int count, int axis, double tol, List<Curve> result)
        {
            // A count of 1 also produces no planes, because the loop below starts at 1.
            if (count <= 0) return;

            double min = axis == 0 ? bbox.Min.X : axis == 1 ? bbox.Min.Y : bbox.Min.Z;
            double max = axis == 0 ? bbox.Max.X : axis == 1 ? bbox.Max.Y : bbox.Max.Z;

            // The bounding-box ends are skipped: with min 0, max 10 and count 5, t takes 2, 4, 6
            // and 8.
            for (int i = 1; i < count; i++)
            {
                double t = min + (max - min) * i / count;
                var origin = axis == 0 ? new Point3d(t, 0, 0)
                           : axis == 1 ? new Point3d(0, t, 0)
                           : new Point3d(0, 0, t);
                var normal = axis == 0 ? Vector3d.XAxis
                           : axis == 1 ? Vector3d.YAxis
                           : Vector3d.ZAxis;
                var plane = new Plane(origin, normal);

                foreach (var srf in surfaces)
                {
                    // Each surface is converted to a Brep again for every plane so that the
                    // Brep–plane intersection can be used.
                    var brep = srf.ToBrep();
                    if (brep == null) continue;

                    // Only intersection curves are kept; isolated intersection points are
                    // discarded.
                    Intersection.BrepPlane(brep, plane, tol, out Curve[] curves, out Point3d[] points);
                    if (curves != null) result.AddRange(curves);
                }
            }
        }

        // ---------- flow lines ----------

        private static void BuildFlowLines(NurbsSurface srf, List<Line> uLines, List<Line> vLines)
        {
            // The control polygon is drawn: for an nU×nV grid, each row gives nU-1 U segments, so
            // there are nV*(nU-1) in total, and likewise for V.
            int nU = srf.Points.CountU;
            int nV = srf.Points.CountV;

            for (int v = 0; v < nV; v++)
                for (int u = 0; u < nU - 1; u++)
                    uLines.Add(new Line(srf.Points.GetControlPoint(u, v).Location,
                                        srf.Points.GetControlPoint(u + 1, v).Location));

            for (int u = 0; u < nU; u++)
                for (int v = 0; v < nV - 1; v++)
                    vLines.Add(new Line(srf.Points.GetControlPoint(u, v).Location,
                                        srf.Points.GetControlPoint(u, v + 1).Location));
        }

        // ---------- peigne de courbure ----------

        private void BuildCurvatureComb(NurbsSurface srf, List<Line> combLines)
        {
            // Curves running in U are taken at evenly spaced V values, and curves running in V at
            // evenly spaced U values. With 6 V control points this gives 5 steps and 6 isocurves,
            // and at least 3 isocurves are produced.
            var vDomain = srf.Domain(1);
            int vSteps = Math.Max(2, srf.Points.CountV - 1);
            for (int i = 0; i <= vSteps; i++)
            {
                double v = vDomain.ParameterAt((double)i / vSteps);
                var iso = srf.IsoCurve(0, v);
                if (iso != null) AddCombTeeth(iso, combLines);
            }

            var uDomain = srf.Domain(0);
            int uSteps = Math.Max(2, srf.Points.CountU - 1);
            for (int i = 0; i <= uSteps; i++)
            {
                double u = uDomain.ParameterAt((double)i / uSteps);
                var iso = srf.IsoCurve(1, u);
                if (iso != null) AddCombTeeth(iso, combLines);
            }
        }

        private void AddCombTeeth(Curve crv, List<Line> combLines)
        {
            // Includes both end parameters; a failed division returns null and that curve gets no
            // teeth.
            var ts = crv.DivideByCount(CombDensity, true);
            if (ts == null) return;

            // Tooth length is curvature times curve length divided by CombDensity, times
            // CombScale, times 2. For a curve 100 long with density 30 and scale 1, the factor is
            // about 6.67, so curvature 0.01 gives a tooth about 0.067 long.
            double scale = crv.GetLength() / CombDensity * CombScale * 2.0;
            foreach (var t in ts)
            {
                var pt = crv.PointAt(t);
                var k = crv.CurvatureAt(t);
                double mag = k.Length;
                // Near-straight spots get no tooth.
                if (mag < 1e-12) continue;

                // k is non-zero after the check above, so each tooth follows the curvature vector,
                // which points toward the centre of curvature.
                var dir = k.IsZero ? Vector3d.ZAxis : k;
                dir.Unitize();
                combLines.Add(new Line(pt, pt + dir * mag * scale));
            }
        }

        // ---------- points suspects ----------

        private void FindBadPoints(NurbsSurface srf, List<Point3d> badPts)
        {
            var bbox = srf.GetBoundingBox(false);
            double diag = bbox.Diagonal.Length;
            // Degenerate surfaces are skipped because the limit would collapse to zero.
            if (diag < 1e-10) return;

            double limit = BadPointThreshold * diag;
            int nU = srf.Points.CountU;
            int nV = srf.Points.CountV;

            // Each interior point is compared with the midpoint of its two neighbours in U, then
            // in V. A point flagged in both directions is added twice.
            for (int v = 0; v < nV; v++)
            {
                for (int u = 1; u < nU - 1; u++)
                {
                    var prev = srf.Points.GetControlPoint(u - 1, v).Location;
                    var cur = srf.Points.GetControlPoint(u, v).Location;
                    var next = srf.Points.GetControlPoint(u + 1, v).Location;
                    var mid = (prev + next) * 0.5;
                    if (cur.DistanceTo(mid) > limit) badPts.Add(cur);
                }
            }

            for (int u = 0; u < nU; u++)
            {
                for (int v = 1; v < nV - 1; v++)
                {
                    var prev = srf.Points.GetControlPoint(u, v - 1).Location;
                    var cur = srf.Points.GetControlPoint(u, v).Location;
                    var next = srf.Points.GetControlPoint(u, v + 1).Location;
                    var mid = (prev + next) * 0.5;
                    if (cur.DistanceTo(mid) > limit) badPts.Add(cur);
                }
            }
        }

        // ---------- points verrouillés ----------

        private static void CollectLockedPoints(Guid id, NurbsSurface srf, FairingState state, List<Point3d> lockedPts)
        {
            // Lock indices are stored per object id rather than per face, so every face of a Brep
            // is tested against the same (u, v) set.
            int nU = srf.Points.CountU;
            int nV = srf.Points.CountV;
            for (int u = 0; u < nU; u++)
                for (int v = 0; v < nV; v++)
                    if (state.IsLocked(id, u, v))
                        lockedPts.Add(srf.Points.GetControlPoint(u, v).Location);
        }

        // ---------- extraction surfaces ----------

        public static List<NurbsSurface> ExtractNurbsSurfaces(RhinoObject obj)
        {
            var result = new List<NurbsSurface>();

            // A plain surface gives one NURBS surface. A Brep gives one untrimmed NURBS surface
            // per face, and any other geometry gives an empty list.
            if (obj.Geometry is Surface surface)
            {
                var nurbs = surface.ToNurbsSurface();
                if (nurbs != null) result.Add(nurbs);
            }
            else if (obj.Geometry is Brep brep)
            {
                foreach (var face in brep.Faces)
                {
                    var nurbs = face.ToNurbsSurface();
                    if (nurbs != null) result.Add(nurbs);
                }
            }

            return result;
        }

        // ---------- dessin ----------

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            List<Line> uLines, vLines, combLines;
            List<Point3d> badPts, lockedPts;
            List<Curve> wlCurves, stCurves, bkCurves;
            // Only the references are copied under the lock, so drawing does not block a rebuild.
            lock (_lock)
            {
                uLines = _uLines;
                vLines = _vLines;
                combLines = _combLines;
                badPts = _badPoints;
                lockedPts = _lockedPoints;
                wlCurves = _wlCurves;
                stCurves = _stCurves;
                bkCurves = _bkCurves;
            }

            if (ShowFlowLines)
            {
                foreach (var ln in uLines)
                    e.Display.DrawLine(ln, UColor, LineThickness);
                foreach (var ln in vLines)
                    e.Display.DrawLine(ln, VColor, LineThickness);
            }

            if (ShowCurvatureComb)
                foreach (var ln in combLines)
                    e.Display.DrawLine(ln, CombColor, 1);

            if (ShowBadPoints)
                foreach (var pt in badPts)
                    e.Display.DrawPoint(pt, PointStyle.RoundControlPoint, 8, BadPointColor);

            // Locked points are drawn regardless of the display flags.
            foreach (var pt in lockedPts)
                e.Display.DrawPoint(pt, PointStyle.RoundActivePoint, 10, LockedColor);

            // ---------- sections ----------
            if (ShowSections)
            {
                if (ShowWaterlines)
                    foreach (var c in wlCurves)
                        e.Display.DrawCurve(c, WaterlineColor, 2);

                if (ShowStations)
                    foreach (var c in stCurves)
                        e.Display.DrawCurve(c, StationColor, 2);

                if (ShowButtocks)
                    foreach (var c in bkCurves)
                        e.Display.DrawCurve(c, ButtockColor, 2);
            }
        }
    }
}
