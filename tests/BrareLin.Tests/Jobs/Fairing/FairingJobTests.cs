/*
 * Exercises the hull fairing commands end to end against the plug-in that PluginFixture loads for
 * the "Plug-in" collection, so every test shares one Rhino document and one plug-in instance. The
 * constructor swaps a new FairingConduit and FairingState onto the plug-in by reflection and adds
 * two panels, and Dispose turns that conduit off and deletes only objects that were not in the
 * document beforehand. Commands are driven by RunScript macros in which object ids are typed as
 * picks, and their command-line output is caught by redirecting Console.Out. Results are read from
 * the conduit's non-public overlay buffers, its public settings, the state's locks and the
 * document's geometry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using BrareLin.Fairing;
using BrareLin.Tests.Host;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace BrareLin.Tests.Jobs.Fairing
{
    /// <summary>
    /// Hull fairing behind the licence check: the nhsHullFairing commands run through
    /// macros on two cubic hull side panels, and the overlay buffers, the document and the
    /// command line show what they did. Then the rules they rest on.
    /// </summary>
    [Collection("Plug-in")]
    public class FairingJobTests : IDisposable
    {
        /// <summary>
        /// The document PluginHost made active; the panels, baked curves and joined hulls all go
        /// into it.
        /// </summary>
        private readonly RhinoDoc doc = RhinoDoc.ActiveDoc;
        /// <summary>
        /// Ids present before the constructor adds anything, so Dispose removes this test's objects
        /// and nothing earlier.
        /// </summary>
        private readonly HashSet<Guid> before;
        private readonly FairingConduit conduit = new FairingConduit();
        private readonly FairingState state = new FairingState();
        private readonly Guid a;
        private readonly Guid b;

        /// <summary>
        /// The fairing tools as just after a load (a new conduit and state, as OnLoad makes
        /// them), and two panels in the document: a at x 0–10 m, b at x 20–30 m.
        /// </summary>
        public FairingJobTests(PluginFixture fixture)
        {
            // Taken before the two panels are added, so the panels count as added and are deleted
            // in Dispose.
            before = new HashSet<Guid>(doc.Objects.Select(o => o.Id));
            var plugin = BrareLinPlugin.Instance;
            // The conduit the plug-in held until now is switched off before being replaced, so
            // only this test's conduit is left enabled.
            plugin.Conduit.Enabled = false;
            // Set by reflection, as PluginHost does, so the commands work on this test's conduit
            // and state, which the assertions then read.
            typeof(BrareLinPlugin).GetProperty("Conduit").SetValue(plugin, conduit);
            typeof(BrareLinPlugin).GetProperty("State").SetValue(plugin, state);
            // Panel(0) spans x 0..10000 and Panel(20000) spans x 20000..30000, since u steps by
            // 2000 over six control points.
            a = doc.Objects.Add(Panel(0), new ObjectAttributes());
            b = doc.Objects.Add(Panel(20000), new ObjectAttributes());
        }

        /// <summary>Turns the overlay off and deletes what the test added to the document.</summary>
        public void Dispose()
        {
            conduit.Enabled = false;
            // The added objects are collected into a list first, so the object table is not
            // changed while it is being enumerated.
            foreach (var added in doc.Objects.Where(o => !before.Contains(o.Id)).ToList())
                doc.Objects.Delete(added, true);
        }

        /// <summary>
        /// A cubic side panel, 6 × 5 control points: u along the length, v from keel to sheer,
        /// curved along u (fair: each point within 40 mm of its neighbours' midpoint).
        /// </summary>
        internal static NurbsSurface Panel(double x0, bool rational = false)
        {
            // Degree 3 means order 4 in both directions. The knot counts follow order + count − 2:
            // 4 + 6 − 2 = 8 in u and 4 + 5 − 2 = 7 in v, which gives a u domain of 0..3 and a v
            // domain of 0..2.
            var s = NurbsSurface.Create(3, rational, 4, 4, 6, 5);
            double[] ku = { 0, 0, 0, 1, 2, 3, 3, 3 }, kv = { 0, 0, 0, 1, 2, 2, 2 };
            for (int i = 0; i < ku.Length; i++) s.KnotsU[i] = ku[i];
            for (int i = 0; i < kv.Length; i++) s.KnotsV[i] = kv[i];
            // y = (1500 − 40(u − 2.5)²)(0.6 + 0.1v) peaks between u = 2 and 3. Any point minus its
            // u-neighbours' midpoint is 40 × (0.6 + 0.1v), so at most 40. z runs from −800 at v =
            // 0 to 1200 at v = 4. When rational, the weights cycle through 1, 1.2 and 1.4.
            for (int u = 0; u < 6; u++)
                for (int v = 0; v < 5; v++)
                    s.Points.SetControlPoint(u, v, new ControlPoint(
                        new Point3d(x0 + 2000 * u, (1500 - 40 * (u - 2.5) * (u - 2.5)) * (0.6 + 0.1 * v), 500 * v - 800),
                        rational ? 1 + 0.2 * ((u + v) % 3) : 1));
            return s;
        }

        /// <summary>Runs a macro with nothing selected; answers what the command line showed.</summary>
        private static string Run(string macro)
        {
            // Clearing the selection means a command can only act on ids typed into the macro,
            // never on leftovers from earlier steps.
            RhinoDoc.ActiveDoc.Objects.UnselectAll();
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // In this host the Rhino command line goes to Console.Out, so the command's messages
            // land in the StringWriter.
            Console.SetOut(output);
            try
            {
                // A failed script fails the test, and the captured output becomes the assertion
                // message.
                Assert.True(RhinoApp.RunScript(macro, false), output.ToString());
            }
            finally
            {
                // Restored in finally so later output is not sent to this discarded writer when
                // the script fails.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private string Run(string macro, params Guid[] ids)
        {
            // "{0}" becomes ids[0], "{1}" becomes ids[1] and so on; a Guid typed at a pick prompt
            // selects that object.
            for (int i = 0; i < ids.Length; i++) macro = macro.Replace("{" + i + "}", ids[i].ToString());
            return Run(macro);
        }

        /// <summary>
        /// Only for objects whose geometry is a NurbsSurface, such as the panels; a polysurface
        /// would make the cast throw.
        /// </summary>
        private NurbsSurface Surface(Guid id) => (NurbsSurface)doc.Objects.FindId(id).Geometry;

        private Point3d Cv(Guid id, int u, int v) => Surface(id).Points.GetControlPoint(u, v).Location;

        /// <summary>An overlay buffer of the conduit: what it draws.</summary>
        private IList Overlay(string buffer) =>
            (IList)typeof(FairingConduit).GetField(buffer, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(conduit);

        /// <summary>Moves one control point, as dragging its grip does.</summary>
        private void Drag(Guid id, int u, int v, double dy, double dz = 0)
        {
            // The point is moved on the surface from ToNurbsSurface and written back with Replace,
            // giving it weight 1.
            var s = Surface(id).ToNurbsSurface();
            s.Points.SetControlPoint(u, v, new ControlPoint(s.Points.GetControlPoint(u, v).Location + new Point3d(0, dy, dz), 1));
            doc.Objects.Replace(id, s);
            // Raising Idle runs the Idle handlers, among them the OnRhinoIdle that PluginHost
            // attached, so Idle-driven updates happen before the overlay is read.
            RhinoApp.RaiseIdle();
        }

        /// <summary>
        /// FindByFullPath gives −1 when the layer does not exist.
        /// </summary>
        private int OnLayer(string path) =>
            doc.Objects.Count(o => o.Attributes.LayerIndex == doc.Layers.FindByFullPath(path, -1));

        [Fact]
        public void ToggleTracksPickedSurfacesAndTurnsTheOverlayOffAndOn()
        {
            // Enter with nothing picked changes nothing.
            Run("_nhsHullFairingToggle _Enter");
            // With nothing picked the command ends as Cancel and tracks nothing.
            Assert.Equal(Result.Cancel, Command.LastCommandResult);
            Assert.Equal(0, conduit.TrackedCount);

            Assert.Contains("Tracking 1 object(s) — 1 newly added.", Run("_nhsHullFairingToggle {0} _Enter", a));
            // a is already tracked, so _Add counts only b as new: two tracked in total, one newly
            // added.
            Assert.Contains("Tracking 2 object(s) — 1 newly added.", Run("_nhsHullFairingToggle _Add {0} {1} _Enter", a, b));
            Assert.True(conduit.Enabled);
            Assert.True(doc.Objects.FindId(b).GripsOn);
            // _uLines holds (CountU − 1) × CountV segments per surface: 5 × 5 for each 6 × 5
            // panel, so 50 for two.
            Assert.Equal(2 * 5 * 5, Overlay("_uLines").Count);

            // _TurnOff hides the overlay but keeps the tracked set, while _ClearAll empties both.
            Run("_nhsHullFairingToggle _TurnOff");
            Assert.False(conduit.Enabled);
            Assert.Equal(2, conduit.TrackedCount);
            Assert.Contains("turned back on", Run("_nhsHullFairingToggle"));
            Assert.True(conduit.Enabled);
            Run("_nhsHullFairingToggle _ClearAll");
            Assert.False(conduit.Enabled);
            Assert.Equal(0, conduit.TrackedCount);
            Assert.Empty(Overlay("_uLines"));
        }

        [Fact]
        public void RemoveStopsTrackingAndTurnsTheOverlayOffWhenNoneAreLeft()
        {
            Assert.Contains("No surfaces are currently being tracked.", Run("_nhsHullFairingRemove"));
            Run("_nhsHullFairingToggle {0} {1} _Enter", a, b);

            // 25 u segments left are b's alone.
            Assert.Contains("Removed 1 object(s). 1 still tracked.", Run("_nhsHullFairingRemove {0} _Enter", a));
            Assert.True(conduit.Enabled);
            Assert.Equal(5 * 5, Overlay("_uLines").Count);
            Run("_nhsHullFairingRemove {0} _Enter", b);
            Assert.False(conduit.Enabled);
            // Removing the last surface only stops tracking it; the object stays in the document.
            Assert.NotNull(doc.Objects.FindId(b));
        }

        [Fact]
        public void SettingsSetTheThicknessAndColours()
        {
            // The hook answers the colour dialog that _UColor opens with red; it is reset in
            // finally so other tests get the real dialog.
            Dialogs.ColorDialogAnswer = c => Color.Red;
            try
            {
                // Thickness=4 is accepted, while Thickness=40 is refused as out of range and
                // leaves 4 in place.
                string shown = Run("_nhsHullFairingSettings _Thickness=4 _UColor _Thickness=40 _Enter");
                Assert.Contains("Thickness must be a whole number from 1 to 10.", shown);
                Assert.Contains("U: Red", shown);
            }
            finally
            {
                Dialogs.ColorDialogAnswer = null;
            }
            Assert.Equal(4, conduit.LineThickness);
            Assert.Equal(Color.Red.ToArgb(), conduit.UColor.ToArgb());
        }

        [Fact]
        public void AnalysisMarksAnEditedPointAndDrawsTheComb()
        {
            Assert.Contains("No surfaces tracked.", Run("_nhsHullFairingAnalysis"));
            Run("_nhsHullFairingToggle {0} {1} _Enter", a, b);

            Run("_nhsHullFairingAnalysis _BadPointsOn");
            Assert.True(conduit.ShowBadPoints);
            // The panels are fair, so no point is flagged until one is dragged 300 out of line.
            Assert.Empty(Overlay("_badPoints"));
            Drag(a, 2, 2, 300);
            Assert.Contains(Cv(a, 2, 2), Overlay("_badPoints").Cast<Point3d>());

            // A sensitivity below its limit is asked again; Escape then leaves it unchanged.
            Run("_nhsHullFairingAnalysis _Sensitivity=0 _Escape");
            Assert.Equal(0.005, conduit.BadPointThreshold, 9);
            Run("_nhsHullFairingAnalysis _Sensitivity=2");
            // A sensitivity of 2 is kept as a threshold of 0.002, and the refused 0 left the 0.005
            // in place.
            Assert.Equal(0.002, conduit.BadPointThreshold, 9);
            Run("_nhsHullFairingAnalysis _CombOn");
            Assert.NotEmpty(Overlay("_combLines"));
        }

        [Fact]
        public void SectionsShowTheOverlayAndBakeCurvesOnTheirLayers()
        {
            Assert.Contains("No surfaces tracked.", Run("_nhsHullFairingSections"));
            Run("_nhsHullFairingToggle {0} {1} _Enter", a, b);

            Run("_nhsHullFairingSections _ShowSections");
            Assert.True(conduit.ShowSections);
            // By default each surface gets 9 waterlines; _Waterlines=5 gives 4 per surface, one
            // fewer than the number given.
            Assert.Equal(2 * 9, Overlay("_wlCurves").Count);
            Run("_nhsHullFairingSections _Waterlines=5 _Enter");
            Assert.Equal(2 * 4, Overlay("_wlCurves").Count);

            // Counts are taken before baking because earlier tests may have left curves on these
            // layers.
            int waterlines = OnLayer("Sections::Waterlines"), stations = OnLayer("Sections::Stations");
            string shown = Run("_nhsHullFairingSections _Stations=abc _Stations=4 _BakeToDoc");
            Assert.Contains("Stations must be a whole number from 1 to 100.", shown);
            // Four stations over x 0..30000 would fall at 7500, 15000 and 22500; 15000 lies in the
            // gap between the panels, which fits two baked stations.
            Assert.Contains("Baked 8 waterlines, 2 stations", shown);
            Assert.Equal(waterlines + 8, OnLayer("Sections::Waterlines"));
            Assert.Equal(stations + 2, OnLayer("Sections::Stations"));
            // Hull height -800..1200 in five: waterlines at -400, 0, 400 and 800.
            var heights = doc.Objects.Where(o => o.Attributes.LayerIndex == doc.Layers.FindByFullPath("Sections::Waterlines", -1))
                .Select(o => o.Geometry.GetBoundingBox(true)).ToList();
            // Skip relies on the newly baked curves coming after the earlier ones in the object
            // table.
            Assert.All(heights.Skip(waterlines), box => Assert.Contains(Math.Round(box.Max.Z, 6), new[] { -400.0, 0, 400, 800 }));
        }

        [Fact]
        public void SmoothAppliesItsOptionsToEveryTrackedSurface()
        {
            Assert.Contains("No surfaces tracked.", Run("_nhsHullFairingSmooth _Enter"));
            Run("_nhsHullFairingToggle {0} {1} _Enter", a, b);
            Drag(a, 2, 2, 300);

            Assert.Contains("strength 1.00, 3 pass(es)", Run("_nhsHullFairingSmooth _Strength=1 _Passes=3 _Direction=UOnly _Enter"));
            // Both panels are smoothed; what a has over b is the bump, smoothed three times along
            // u only: 300 at u = 2 becomes 150 either side, then 150 and 75, then 75 and 112.5.
            Assert.NotEqual(Panel(20000).Points.GetControlPoint(2, 1).Location, Cv(b, 2, 1));
            Assert.Equal(new[] { 0, 75, 0, 112.5, 0, 0 }, Bump(2));
            // With UOnly, row 1 of a and b stays identical, so the bump does not spread across v.
            Assert.Equal(new double[6], Bump(1));

            Run("_nhsHullFairingSmooth _Direction=UandV _Enter");
            Assert.NotEqual(0, Bump(1)[1]);

            // A polysurface of two panels keeps both faces, each smoothed: the crown at u = 2 and
            // 3 is pulled in toward its neighbours, and the faces' triangles follow.
            Guid hull = doc.Objects.AddBrep(Brep.JoinBreps(new[] { Panel(0).ToBrep(), Panel(10000).ToBrep() }, 1)[0], new ObjectAttributes());
            double crown = doc.Objects.FindId(hull).Geometry.GetBoundingBox(true).Max.Y;
            Run("_nhsHullFairingToggle _Add {0} _Enter", hull);
            // Three objects: a, b and the joined hull.
            Assert.Contains("Smooth applied to 3 object(s)", Run("_nhsHullFairingSmooth _Enter"));
            var faces = ((Brep)doc.Objects.FindId(hull).Geometry).Faces;
            Assert.Equal(2, faces.Count);
            Assert.All(faces, f => Assert.True(((NurbsSurface)f.UnderlyingSurface()).Points.GetControlPoint(2, 2).Location.Y < Panel(0).Points.GetControlPoint(2, 2).Location.Y));
            Assert.True(doc.Objects.FindId(hull).Geometry.GetBoundingBox(true).Max.Y < crown - 1);
        }

        /// <summary>What a's control points in row v stand out from b's, in y.</summary>
        private double[] Bump(int v) => Enumerable.Range(0, 6).Select(u => Math.Round(Cv(a, u, v).Y - Cv(b, u, v).Y, 6)).ToArray();

        [Fact]
        public void LockListsAndClearsLockedRowsAndColumns()
        {
            Run("_nhsHullFairingToggle {0} {1} _Enter", a, b);

            Assert.Contains("Locked V row 2 on object.", Run("_nhsHullFairingLock _LockRow {0} _Enter 2", a));
            // 9 is refused because a 6-column panel has columns 0..5, and the prompt then takes 1.
            string shown = Run("_nhsHullFairingLock _LockColumn {0} _Enter 9 1", b);
            Assert.Contains("Number must be from 0 to 5.", shown);
            Assert.Contains("Locked U column 1 on object.", shown);
            Assert.True(state.IsLocked(a, 5, 2) && state.IsLocked(b, 1, 4));
            // Row 2 holds 6 points, one per u, and column 1 holds 5, one per v.
            Assert.Equal(6 + 5, Overlay("_lockedPoints").Count);
            shown = Run("_nhsHullFairingLock _ListLocked");
            // The listing names each object by the first eight characters of its id.
            Assert.Contains(a.ToString().Substring(0, 8) + ": 6 locked point(s)", shown);
            Assert.Contains(b.ToString().Substring(0, 8) + ": 5 locked point(s)", shown);

            Run("_nhsHullFairingLock _UnlockAll");
            Assert.Empty(Overlay("_lockedPoints"));
            Assert.Contains("No points currently locked.", Run("_nhsHullFairingLock _ListLocked"));
        }

        [Fact]
        public void SnapshotsSaveRestoreAndDelete()
        {
            Run("_nhsHullFairingToggle {0} {1} _Enter", a, b);
            Assert.Contains("No snapshots saved.", Run("_nhsHullFairingSnapshot _Restore"));

            Assert.Contains("Saved snapshot 'base' for 2 surface(s).", Run("_nhsHullFairingSnapshot _Save base"));
            Run("_nhsHullFairingSmooth _Strength=1 _Enter");
            Assert.NotEqual(Panel(0).Points.GetControlPoint(2, 2).Location, Cv(a, 2, 2));
            // An unknown name is not an error; it restores to zero objects.
            Assert.Contains("Restored snapshot 'nosuch' to 0 object(s).", Run("_nhsHullFairingSnapshot _Restore nosuch"));
            Assert.Contains("Restored snapshot 'base' to 2 object(s).", Run("_nhsHullFairingSnapshot _Restore base"));
            Assert.Equal(Panel(0).Points.GetControlPoint(2, 2).Location, Cv(a, 2, 2));
            Assert.Equal(Panel(20000).Points.GetControlPoint(3, 1).Location, Cv(b, 3, 1));
            Assert.Contains(": base", Run("_nhsHullFairingSnapshot _List"));

            Run("_nhsHullFairingSnapshot _Delete base");
            Assert.Contains("No snapshots saved.", Run("_nhsHullFairingSnapshot _List"));
        }

        [Fact]
        public void AddPointsInsertsARowOrColumnIntoATrackedSurface()
        {
            Guid loose = doc.Objects.Add(Panel(40000), new ObjectAttributes());
            Run("_nhsHullFairingToggle {0} {1} _Enter", a, b);

            // An untracked surface is refused at the pick, and Escape then cancels the command.
            Assert.Contains("cannot be picked here", Run("_nhsHullFairingAddPoints _Row {0} _Escape", loose));
            Assert.Equal(Result.Cancel, Command.LastCommandResult);

            // A row adds one v row: 6 × 5 becomes 6 × 6. A column adds one u column: 6 × 5 becomes
            // 7 × 5.
            Assert.Contains("surface now has 6 × 6 control points", Run("_nhsHullFairingAddPoints _Row {0} 3000,1500,0", a));
            Assert.Contains("surface now has 7 × 5 control points", Run("_nhsHullFairingAddPoints _Column {0} 25000,1500,0", b));
            Assert.True(Surface(a).IsValid && Surface(b).IsValid);
            // (5 × 6) + (6 × 5) = 60 u segments and (6 × 5) + (7 × 4) = 58 v segments, following
            // (CountU − 1) × CountV and CountU × (CountV − 1).
            Assert.Equal(5 * 6 + 6 * 5, Overlay("_uLines").Count);
            Assert.Equal(6 * 5 + 7 * 4, Overlay("_vLines").Count);

            // A tracked polysurface of several faces is refused and keeps all its faces.
            Guid box = doc.Objects.AddBrep(new BoundingBox(new Point3d(0, 5000, 0), new Point3d(1000, 6000, 1000)).ToBrep(), new ObjectAttributes());
            Run("_nhsHullFairingToggle _Add {0} _Enter", box);
            // Called directly rather than through Run, because Run asserts on RunScript's return
            // and this command is meant to fail.
            RhinoApp.RunScript("_nhsHullFairingAddPoints _Row " + box + " 500,5000,500", false);
            Assert.Equal(Result.Failure, Command.LastCommandResult);
            Assert.Equal(6, ((Brep)doc.Objects.FindId(box).Geometry).Faces.Count);
        }

        [Fact]
        public void SmoothingLeavesLockedRowsFixed()
        {
            Run("_nhsHullFairingToggle {0} _Enter", a);
            Drag(a, 2, 2, 300);
            Drag(a, 3, 1, -200, 100);
            // The surface as it stood after both drags and before locking and smoothing.
            var before = Surface(a);
            Run("_nhsHullFairingLock _LockRow {0} _Enter 1", a);
            Run("_nhsHullFairingLock _LockColumn {0} _Enter 2", a);

            Run("_nhsHullFairingSmooth _Strength=1 _Passes=5 _Enter");
            for (int u = 0; u < 6; u++)
                for (int v = 0; v < 5; v++)
                {
                    var was = before.Points.GetControlPoint(u, v).Location;
                    // Locked points must not move. Unlocked interior points (u 1..4, v 1..3) must
                    // move; edge points are not checked.
                    if (v == 1 || u == 2)
                        Assert.Equal(was, Cv(a, u, v));
                    else if (u > 0 && u < 5 && v > 0 && v < 4)
                        Assert.NotEqual(was, Cv(a, u, v));
                }
        }

        [Theory]
        [InlineData("Row", 3000.0, 1000.0, 6, 6)]
        [InlineData("Column", 7100.0, 0.0, 7, 5)]
        public void AnInsertedRowKeepsTheShapeAtTheOldParameters(string direction, double x, double z, int countU, int countV)
        {
            // The rational panel makes the weights part of the check, not only the positions.
            Guid r = doc.Objects.Add(Panel(0, true), new ObjectAttributes());
            var before = Panel(0, true);
            Run("_nhsHullFairingToggle {0} _Enter", r);

            // The Row case picks at z 1000 on a 6 × 5 panel and gets 6 × 6; the Column case picks
            // at x 7100 and gets 7 × 5.
            Run("_nhsHullFairingAddPoints _" + direction + " {0} " + x + ",1500," + z, r);
            var after = Surface(r);
            Assert.Equal((countU, countV), (after.Points.CountU, after.Points.CountV));
            // Samples a 13 × 9 grid in steps of 0.25 over u 0..3 and v 0..2, so the domains must
            // stay unchanged after the insertion.
            for (int i = 0; i <= 12; i++)
                for (int j = 0; j <= 8; j++)
                {
                    double u = 3.0 * i / 12, v = 2.0 * j / 8;
                    // IsoCurve(0, v) runs along u at constant v, so PointAt(u) is the surface
                    // point at (u, v), compared before and after within 1e-6.
                    Assert.True(before.IsoCurve(0, v).PointAt(u).DistanceTo(after.IsoCurve(0, v).PointAt(u)) < 1e-6);
                }
        }
    }
}
