/*
 * Drives the Downflooding Points tab through its buttons on a fresh box-hull project for each
 * test. Each result is checked three ways: the list rows, the stored database records and the text
 * dots in the Rhino document. Open stores the starting points and waits for the list to load, Rows
 * and Dots read back the list and the document, and Fill scripts the point dialog. Dispose leaves
 * the project after every test. The last test calls the solver directly and compares each
 * opening's angle with the wall-sided box formula.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Host;
using BrareLin.View.UserControls;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TorriTra;
using TorriTra.DataAccessLayer;
using Xunit;

namespace BrareLin.Tests.Jobs.Flooding
{
    /// <summary>
    /// The Downflooding Points tab on a box-hull database project, and the
    /// downflooding angle of an opening against its closed form.
    /// </summary>
    [Collection("Plug-in")]
    public class DownfloodingJobTests : IDisposable
    {
        /// <summary>
        /// Shared by the "Plug-in" collection, whose tests xUnit runs one after another rather than
        /// in parallel, since all of them drive the same active Rhino document and database.
        /// </summary>
        private readonly PluginFixture fixture;

        public DownfloodingJobTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        public void Dispose()
        {
            // xUnit builds a new instance for each test and disposes it afterwards, so each test's
            // project is left before the next test creates its own.
            BoxProject.Leave();
        }

        /// <summary>The project with the given points (m) stored, and its tab shown once its list is read.</summary>
        private ucDownfloodingPoints Open(string name, out BoxProject p, params Point3d[] pointsM)
        {
            p = BoxProject.Create(fixture, name);
            for (int i = 0; i < pointsM.Length; i++)
            {
                // Points come in metres and are stored as LCG, TCG and VCG from X, Y and Z, named
                // DF1, DF2… in the order given; the dots later show the same positions in
                // millimetres.
                repoDownfloodingPoint.Insert(new DownfloodingPoint { YachtID = p.YachtId, Name = "DF" + (i + 1), LCG = pointsM[i].X, TCG = pointsM[i].Y, VCG = pointsM[i].Z });
            }
            var tab = p.Show<ucDownfloodingPoints>();
            // The list is read after the tab appears, so the group is polled until it is enabled.
            // Pump's result is asserted, so a tab that never loads fails here rather than at a
            // later row check.
            Assert.True(BoxProject.Pump(() => PanelTests.Field<GroupBox>(tab, "groupPoints").Enabled));
            return tab;
        }

        private static string[] Rows(ucDownfloodingPoints tab)
        {
            return BoxProject.Rows(PanelTests.Field<ListView>(tab, "lvPoints"));
        }

        /// <summary>The project's dots as "text@x,y,z" (mm), the text's lines joined by "/".</summary>
        private static string[] Dots(int yachtId)
        {
            // Only dots tagged as downflooding points of this yacht count, so dots of other
            // projects in the same document are ignored. TextDot.Point prints as x,y,z, and
            // sorting makes the result independent of the document's object order.
            return RhinoDoc.ActiveDoc.Objects
                .Where(o => o.Attributes.GetUserString("DownfloodPoint") == "1" && o.Attributes.GetUserString("YachtID") == yachtId.ToString(CultureInfo.InvariantCulture))
                .Select(o => (TextDot)o.Geometry).Select(d => d.Text.Replace("\n", "/") + "@" + d.Point).OrderBy(s => s).ToArray();
        }

        /// <summary>Fills the point dialog's boxes in order (name, LCG, TCG, VCG, area, recess) where given, then OK.</summary>
        private static Action<Form> Fill(params string[] texts)
        {
            // The returned action runs when the dialog opens. A null entry leaves that box as the
            // dialog filled it, so an edit can change some fields only.
            return f =>
            {
                // Boxes are matched by their position in the dialog's Controls collection, so this
                // relies on that order being name, LCG, TCG, VCG, area, recess.
                List<TextBox> boxes = f.Controls.OfType<TextBox>().ToList();
                for (int i = 0; i < texts.Length; i++)
                {
                    if (texts[i] != null) boxes[i].Text = texts[i];
                }
                // The click is posted rather than made at once, so it runs from the dialog's own
                // message loop after the boxes have been set.
                f.BeginInvoke((Action)(() =>
                {
                    f.AcceptButton.PerformClick();
                    // A refused entry keeps the dialog open; the user then cancels it.
                    if (f.Visible) f.Close();
                }));
            };
        }

        [Fact]
        public void AddPointsByCoordinatesFromObjectsAndByPicking()
        {
            var tab = Open("DF add", out BoxProject p);

            // A coordinate that is not a number is refused in the dialog and nothing is added.
            List<string> seen = BoxProject.Click(tab, "btnAddCoord", Fill(null, "abc"));
            // seen[1] is the message raised after the dialog when OK was refused.
            Assert.Equal("Downflooding Point: Please enter valid numeric coordinates (metres).", seen[1]);
            // So is a mistyped opening area, rather than being taken as 0 (not used).
            seen = BoxProject.Click(tab, "btnAddCoord", Fill(null, "10", "-1.5", "2.4", "4O"));
            Assert.Equal("Downflooding Point: Please enter a valid numeric area (cm²) and recess volume (m³).", seen[1]);
            // Neither refused entry reached the list.
            Assert.Empty(Rows(tab));

            // Accepted: 10, -1.5, 2.4 m with a 40 cm² opening and no recess given.
            BoxProject.Click(tab, "btnAddCoord", Fill(null, "10", "-1.5", "2.4", "40"));
            var doc = RhinoDoc.ActiveDoc;
            // Clearing the selection first makes the two objects selected next the only input to
            // Add from objects.
            doc.Objects.UnselectAll();
            doc.Objects.Select(doc.Objects.AddPoint(new Point3d(10000, 3000, 3000), new ObjectAttributes()), true);
            // The point object gives its own position. The brep spanning 4000–6000, -500–500 and
            // 2000–3000 mm becomes DF3 at 5.000, 0.000, 2.500 m, the centre of its extent.
            doc.Objects.Select(doc.Objects.AddBrep(new BoundingBox(new Point3d(4000, -500, 2000), new Point3d(6000, 500, 3000)).ToBrep(), new ObjectAttributes()), true);
            Assert.Equal(new[] { "BrareLin: Added 2 downflooding point(s)." }, BoxProject.Click(tab, "btnAddSelect"));
            // The keystrokes are queued before the click, so the pick prompt it opens reads
            // 15000,0,2500 mm and then Enter.
            RhinoApp.SendKeystrokes("15000,0,2500 _Enter", false);
            Assert.Equal(new[] { "BrareLin: Added 1 downflooding point(s)." }, BoxProject.Click(tab, "btnAddClick"));

            // Each row reads id, name, LCG, TCG and VCG in metres, then angle and side, which stay
            // "-" until angles are computed.
            Assert.Equal(new[]
            {
                "1,DF1,10.000,-1.500,2.400,-,-", "2,DF2,10.000,3.000,3.000,-,-", "3,DF3,5.000,0.000,2.500,-,-", "4,DF4,15.000,0.000,2.500,-,-"
            }, Rows(tab));
            // The list does not show the area, so it is checked in the record.
            Assert.Equal(40.0, repoDownfloodingPoint.GetByYachtId(p.YachtId)[0].OpeningArea_cm2);
            // The dots carry the same positions in millimetres, metres × 1000.
            Assert.Equal(new[] { "DF1@10000,-1500,2400", "DF2@10000,3000,3000", "DF3@5000,0,2500", "DF4@15000,0,2500" }, Dots(p.YachtId));
        }

        [Fact]
        public void DoubleClickEditsPositionAndOpeningData()
        {
            var tab = Open("DF edit", out BoxProject p, new Point3d(5, 0, 2.5), new Point3d(10, 1, 2.8));
            var list = PanelTests.Field<ListView>(tab, "lvPoints");
            // OnDoubleClick is protected, so it is raised through reflection to reach the list's
            // handler as a real double-click would.
            MethodInfo doubleClick = typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic);

            // With two rows selected the double-click does nothing.
            list.Items[0].Selected = list.Items[1].Selected = true;
            // Modals.Answer returns the forms and messages seen; an empty result means no edit
            // dialog opened.
            Assert.Empty(Modals.Answer(() => doubleClick.Invoke(list, new object[] { EventArgs.Empty })));

            list.Items[0].Selected = false;
            string shown = null;
            Modals.Answer(() => doubleClick.Invoke(list, new object[] { EventArgs.Empty }), f =>
            {
                // The dialog opens on the selected record: DF2 at 10, 1, 2.8 m, with area and
                // recess both 0.
                shown = string.Join(";", f.Controls.OfType<TextBox>().Select(t => t.Text));
                // The quick-draining box is ticked before Fill posts OK, so it is saved with the
                // edit.
                f.Controls.OfType<CheckBox>().Single().Checked = true;
                // Only the name, VCG, area and recess change; LCG and TCG keep 10 and 1.
                Fill("Vent", null, null, "2.6", "55.5", "0.2")(f);
            });

            Assert.Equal("DF2;10;1;2.8;0;0", shown);
            Assert.Equal(new[] { "1,DF1,5.000,0.000,2.500,-,-", "2,Vent,10.000,1.000,2.600,-,-" }, Rows(tab));
            DownfloodingPoint vent = repoDownfloodingPoint.GetByYachtId(p.YachtId)[1];
            Assert.Equal(new object[] { 55.5, 0.2, true }, new object[] { vent.OpeningArea_cm2, vent.RecessVolume_m3, vent.QuickDrainingRecess });
            Assert.Contains("Vent@10000,1000,2600", Dots(p.YachtId));
        }

        [Fact]
        public void ShowUpdateAndHideTheDots()
        {
            var tab = Open("DF show", out BoxProject p, new Point3d(5, 0, 2.5), new Point3d(10, 1, 2.8));
            // Gives point 1 a stored angle of 38.25°. Its dot shows the angle rounded to one
            // decimal, 38.3°, on a second line, while DF2, which has no angle, shows its name
            // only.
            repoDownfloodingPoint.UpdateAngle(1, p.YachtId, 38.25, "Port");

            BoxProject.Click(tab, "btnShow");
            Assert.Equal(new[] { "DF1/38.3°@5000,0,2500", "DF2@10000,1000,2800" }, Dots(p.YachtId));
            // The dot is found by its DFPID user string, the point's id, and must sit on the
            // NA_DOWNFLOODING layer.
            Assert.Equal("NA_DOWNFLOODING", RhinoDoc.ActiveDoc.Layers[RhinoDoc.ActiveDoc.Objects
                .First(o => o.Attributes.GetUserString("DFPID") == "1" && o.Attributes.GetUserString("YachtID") == p.YachtId.ToString()).Attributes.LayerIndex].FullPath);

            // Update redraws from the database instead of stacking a second set.
            repoDownfloodingPoint.UpdatePosition(2, p.YachtId, "DF2", 11, 1, 2.8);
            // Only one DF2 dot remains, at the new X of 11000 mm, so the old set was removed
            // before redrawing.
            BoxProject.Click(tab, "btnUpdate");
            Assert.Equal(new[] { "DF1/38.3°@5000,0,2500", "DF2@11000,1000,2800" }, Dots(p.YachtId));

            BoxProject.Click(tab, "btnHide");
            // Hide removes every dot of this project.
            Assert.Empty(Dots(p.YachtId));
        }

        [Fact]
        public void SyncWritesMovedDotsBack()
        {
            var tab = Open("DF sync", out BoxProject p, new Point3d(5, 0, 2.5), new Point3d(10, 1, 2.8));
            BoxProject.Click(tab, "btnShow");
            // The dots were just drawn from the database and nothing differs, so the first sync
            // reports no change.
            Assert.Equal(new[] { "BrareLin: No moved points detected." }, BoxProject.Click(tab, "btnSync"));

            var doc = RhinoDoc.ActiveDoc;
            RhinoObject dot = doc.Objects.Single(o => o.Attributes.GetUserString("DFPID") == "2" && o.Attributes.GetUserString("YachtID") == p.YachtId.ToString());
            // Replacing the geometry keeps the object's id and attributes, so the sync can still
            // tie the dot to point 2 through DFPID.
            doc.Objects.Replace(dot.Id, new TextDot("DF2", new Point3d(12000, -500, 2900)));
            Assert.Equal(new[] { "BrareLin: Synced 1 moved point(s) to the database." }, BoxProject.Click(tab, "btnSync"));
            // The moved dot's millimetres come back as metres: 12000, -500, 2900 become 12.000,
            // -0.500, 2.900.
            Assert.Equal(new[] { "1,DF1,5.000,0.000,2.500,-,-", "2,DF2,12.000,-0.500,2.900,-,-" }, Rows(tab));
        }

        [Fact]
        public void DeleteSelectedAndAll()
        {
            var tab = Open("DF delete", out BoxProject p, new Point3d(5, 0, 2.5), new Point3d(10, 1, 2.8), new Point3d(15, 0, 3));
            BoxProject.Click(tab, "btnShow");
            var list = PanelTests.Field<ListView>(tab, "lvPoints");
            // Delete needs a list selection; with none, a message is shown and nothing is removed.
            Assert.Equal(new[] { "BrareLin: Select one or more points in the list first." }, BoxProject.Click(tab, "btnDelete"));

            list.Items[1].Selected = true;
            BoxProject.Click(tab, "btnDelete");
            // The first column is the stored id, not the row position: deleting DF2 leaves ids 1
            // and 3.
            Assert.Equal(new[] { "1,DF1,5.000,0.000,2.500,-,-", "3,DF3,15.000,0.000,3.000,-,-" }, Rows(tab));
            Assert.Equal(new[] { "DF1@5000,0,2500", "DF3@15000,0,3000" }, Dots(p.YachtId));

            // The confirmation counts the remaining points, and answering No keeps both of them.
            Assert.Equal(new[] { "BrareLin: Delete all 2 downflooding point(s) for this project?" }, BoxProject.Click(tab, "btnDeleteAll", null, "No"));
            Assert.Equal(2, Rows(tab).Length);
            BoxProject.Click(tab, "btnDeleteAll", null, "Yes");
            Assert.Empty(Rows(tab));
            Assert.Empty(Dots(p.YachtId));
            Assert.Empty(repoDownfloodingPoint.GetByYachtId(p.YachtId));
            // With nothing left, Delete all reports that instead of asking.
            Assert.Equal(new[] { "BrareLin: There are no points to delete." }, BoxProject.Click(tab, "btnDeleteAll"));
        }

        [Fact]
        public void ComputeAnglesAtTheChosenLoadCase()
        {
            var tab = Open("DF compute", out BoxProject p, new Point3d(10, -1.5, 2.4), new Point3d(10, 3, 3), new Point3d(5, 0, 3.5));
            var cases = PanelTests.Field<ComboBox>(tab, "cboLoadCase");
            // A new project starts with these two load cases.
            Assert.Equal(new[] { "LightShip", "Departure" }, cases.Items.Cast<LoadCase>().Select(c => c.Name));

            // The light ship of a new project weighs nothing: the run is refused.
            cases.SelectedIndex = 0;
            Assert.Equal(new[] { "BrareLin: The selected load case has no (positive) displacement." }, BoxProject.Click(tab, "btnCompute"));

            cases.SelectedIndex = 1;
            // A maximum heel of 40° bounds the search: an opening not immersed by then gets no
            // angle.
            PanelTests.Field<TextBox>(tab, "tbMaxHeel").Text = "40";
            // The points are placed in millimetres: a model in metres is refused.
            RhinoDoc.ActiveDoc.ModelUnitSystem = UnitSystem.Meters;
            Assert.Equal(new[] { "BrareLin: Please change the model unit system to millimetres for calculations." }, BoxProject.Click(tab, "btnCompute"));
            RhinoDoc.ActiveDoc.ModelUnitSystem = UnitSystem.Millimeters;
            // Once the model is in millimetres, the run gives a single summary message.
            string summary = Assert.Single(BoxProject.Click(tab, "btnCompute"));
            // At the 2 m draft, DF1 at y -1.5, z 2.4 immerses at atan(0.4/1.5) = 14.9° to Stb, and
            // DF2 at y 3, z 3 at atan(1/3) = 18.4° to Port. DF3 is on the centre line at z 3.5, so
            // it has no side that goes under within 40°, which makes two of three.
            Assert.Contains("Computed downflooding angles for 3 point(s).\n2 immerse within 40°.", summary);
            Assert.Contains("draft 2.000 m, trim 0.00° upright", summary);
            // The governing angle is the smallest one found, DF1's 14.9° to Stb.
            Assert.EndsWith("Governing (first) downflooding angle: 14.9° (Stb).", summary);
            // The opening above the deck at the centre line stays dry up to 40°.
            Assert.Equal(new[] { "1,DF1,10.000,-1.500,2.400,14.9,Stb", "2,DF2,10.000,3.000,3.000,18.4,Port", "3,DF3,5.000,0.000,3.500,-,-" }, Rows(tab));
            // The computed angle is added as the dot's second line.
            Assert.Contains("DF1/14.9°@10000,-1500,2400", Dots(p.YachtId));
        }

        [Fact]
        public void DownfloodingAngle_OfAnOpeningOnABoxHull_IsItsClosedForm()
        {
            // Wall-sided box at draft T: the waterline turns about the centre line until the deck
            // edge immerses or the bilge emerges, so an opening (y, z) immerses at
            // tan φ = (z − T) / |y| on the side it lies, and the deck edge at (D − T) / (B/2).
            const double L = BoxProject.L, B = BoxProject.B, D = BoxProject.D, T = BoxProject.T;
            BoxProject.Create(fixture, "DF closed form");
            // The solver heels this welded mesh of the box; the out value is not needed here.
            Mesh hull = HydrostaticSolver.BuildWeldedHullMesh(out _);
            var openings = new List<Point3d> { new Point3d(10000, -1500, 2400), new Point3d(6000, 2000, 2300), new Point3d(14000, -B / 2, D) };
            // The centre of gravity sits at mid-length on the centre line, at the box's KG.
            List<HydrostaticSolver.DownfloodingPointResult> results = HydrostaticSolver.CalculateDownfloodingAngles(
                hull, new Point3d(L / 2, 0, BoxProject.Kg), BoxProject.Rho, BoxProject.Tonnes, openings, 30.0, 5.0, out HydrostaticSolver.DownfloodingRunInfo info);

            Assert.Equal(HydrostaticSolver.DownfloodingStatus.Ok, info.Status);
            // The solver reports the draft in metres while the constants are in millimetres, hence
            // T / 1000.
            Assert.Equal(T / 1000.0, info.UprightDraft_m, 4);
            // At T = 2000 mm, 400/1500 gives 14.9° and 300/2000 gives 8.5°. The third opening sits
            // at the deck edge, so it takes the deck-edge angle.
            double[] expected =
            {
                Math.Atan(400.0 / 1500.0), Math.Atan(300.0 / 2000.0), Math.Atan((D - T) / (B / 2))
            };
            for (int i = 0; i < openings.Count; i++)
            {
                Assert.True(results[i].Immersed);
                // The angles must agree to one decimal place of a degree.
                Assert.Equal(expected[i] * 180.0 / Math.PI, results[i].AngleDeg, 1);
            }
            // A positive heel takes the −Y side down.
            Assert.Equal(new[] { "Stb", "Port", "Stb" }, results.Select(r => r.Side));
        }
    }
}
