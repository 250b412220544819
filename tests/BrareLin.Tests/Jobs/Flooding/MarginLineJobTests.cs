/*
 * Each test stores a box-hull project, opens the Margin Line tab and drives its Define, Show and
 * Clear buttons, then checks the tag each picked curve carries and the status label. The tag is a
 * user string under csMarginLine.TagKey holding the project id, so the curves count as that
 * project's margin line. The last test takes the tagged curves' sample points and floats them with
 * the hydrostatic solver to check their freeboard. Dispose returns the panel to the Hydrostatics
 * tab, so the tests can run in any order within the shared plug-in collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Host;
using BrareLin.View.UserControls;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace BrareLin.Tests.Jobs.Flooding
{
    /// <summary>
    /// The Margin Line tab on a box-hull database project, and the freeboard of the
    /// margin line at equilibrium.
    /// </summary>
    [Collection("Plug-in")]
    public class MarginLineJobTests : IDisposable
    {
        /// <summary>
        /// The status label must match this text exactly whenever no curve is tagged, so any change
        /// to the tab's wording breaks these asserts.
        /// </summary>
        private const string NotDefined = "Not defined. Pick the deck-edge curve(s); the GZ criteria will compute the freeboard at equilibrium from them.";

        private readonly PluginFixture fixture;

        public MarginLineJobTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        public void Dispose()
        {
            // Without this, the next test in the collection would find the Margin Line tab still
            // in front.
            BoxProject.Leave();
        }

        /// <summary>The two deck edges of the box hull, selected, as a user picks them before Define.</summary>
        private static Guid[] SelectDeckEdges()
        {
            // Fresh curves are added on every call, so each test tags its own ids and no tag is
            // left over from another test.
            var doc = RhinoDoc.ActiveDoc;
            // Clearing the selection first leaves only the two new deck edges picked when Define
            // runs.
            doc.Objects.UnselectAll();
            Guid[] ids =
            {
                doc.Objects.AddCurve(new LineCurve(new Point3d(0, -BoxProject.B / 2, BoxProject.D), new Point3d(BoxProject.L, -BoxProject.B / 2, BoxProject.D))),
                doc.Objects.AddCurve(new LineCurve(new Point3d(0, BoxProject.B / 2, BoxProject.D), new Point3d(BoxProject.L, BoxProject.B / 2, BoxProject.D)))
            };
            foreach (Guid id in ids)
            {
                doc.Objects.Select(id, true);
            }
            return ids;
        }

        private static string Tag(Guid id)
        {
            // Returns null for an untagged curve and the project id as text for a tagged one.
            return RhinoDoc.ActiveDoc.Objects.Find(id).Attributes.GetUserString(csMarginLine.TagKey);
        }

        [Fact]
        public void DefineTagsThePickedCurves()
        {
            var p = BoxProject.Create(fixture, "ML define");
            var tab = p.Show<ucMarginLine>();
            var status = PanelTests.Field<Label>(tab, "lblStatus");
            Assert.Equal(NotDefined, status.Text);

            // Nothing picked: the prompt is cancelled and nothing is said.
            RhinoDoc.ActiveDoc.Objects.UnselectAll();
            // An empty list means the click opened no window.
            Assert.Empty(BoxProject.Click(tab, "btnDefine"));
            Assert.Equal(NotDefined, status.Text);

            Guid[] ids = SelectDeckEdges();
            Assert.Equal(new[] { "BrareLin: Margin line defined (2 curve(s)). The freeboard criterion will now be computed from it." },
                BoxProject.Click(tab, "btnDefine"));
            Assert.Equal(new[] { p.YachtId.ToString(), p.YachtId.ToString() }, ids.Select(Tag));
            Assert.StartsWith("Defined: 2 curve(s).", status.Text);

            // Defining again replaces the line.
            RhinoDoc.ActiveDoc.Objects.UnselectAll();
            RhinoDoc.ActiveDoc.Objects.Select(ids[1], true);
            BoxProject.Click(tab, "btnDefine");
            // The first curve loses its tag, which shows that Define replaces the line instead of
            // adding to it.
            Assert.Equal(new[] { null, p.YachtId.ToString() }, ids.Select(Tag));
        }

        [Fact]
        public void ShowSelectsTheLine()
        {
            var p = BoxProject.Create(fixture, "ML show");
            var tab = p.Show<ucMarginLine>();
            Assert.Equal(new[] { "BrareLin: No margin line defined for this project." }, BoxProject.Click(tab, "btnShow"));

            Guid[] ids = SelectDeckEdges();
            BoxProject.Click(tab, "btnDefine");
            RhinoDoc.ActiveDoc.Objects.UnselectAll();
            Assert.Empty(BoxProject.Click(tab, "btnShow"));
            // Both sides are sorted because the order of the selected objects is not fixed.
            Assert.Equal(ids.OrderBy(i => i), RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).OrderBy(i => i));
        }

        [Fact]
        public void ClearUntagsAndKeepsTheCurves()
        {
            var p = BoxProject.Create(fixture, "ML clear");
            var tab = p.Show<ucMarginLine>();
            Guid[] ids = SelectDeckEdges();
            BoxProject.Click(tab, "btnDefine");

            Assert.Equal(new[] { "BrareLin: Margin line cleared (2 curve(s) untagged; the curves themselves were not deleted)." },
                BoxProject.Click(tab, "btnClear"));
            // Find still returns both curves here, so Clear removes only the tags and keeps the
            // objects.
            Assert.Equal(new string[] { null, null }, ids.Select(Tag));
            Assert.Equal(NotDefined, PanelTests.Field<Label>(tab, "lblStatus").Text);
            Assert.Equal(new[] { "BrareLin: No margin line defined for this project." }, BoxProject.Click(tab, "btnClear"));
        }

        [Fact]
        public void MarginLineFreeboard_AtEquilibrium_IsTheDeckEdgeHeightAboveTheWaterline()
        {
            var p = BoxProject.Create(fixture, "ML freeboard");
            SelectDeckEdges();
            BoxProject.Click(p.Show<ucMarginLine>(), "btnDefine");

            // What the ISO criteria do with the margin line: its sample points floated at the load
            // case. Upright the deck edge stands D − T clear; heeled, the waterline of the
            // wall-sided box turns about its centre line, so the low edge stands
            // (D − T) cos φ − B/2 sin φ clear while it is still dry.
            List<Point3d> samples = csMarginLine.SamplePoints(p.YachtId);
            // 81 sample points for each of the two curves.
            Assert.Equal(2 * 81, samples.Count);
            Mesh hull = HydrostaticSolver.BuildWeldedHullMesh(out _);
            // The centre of gravity is in mm and matches the load case written by
            // BoxProject.Create.
            var cg = new Point3d(BoxProject.L / 2, 0, BoxProject.Kg);
            foreach (double heel in new[] { 0.0, 10.0 })
            {
                Assert.True(HydrostaticSolver.TryComputePointFreeboards(hull, cg, BoxProject.Rho, BoxProject.Tonnes, heel, 1.0, samples, out double[] freeboards));
                double phi = heel * Math.PI / 180.0;
                // At 0° this gives (3000 − 2000) / 1000 = 1.000 m. At 10° it gives (1000·0.9848 −
                // 3000·0.1736) / 1000 ≈ 0.464 m. The minimum over the samples picks the low edge,
                // so the expected value is compared in metres to three decimals.
                double expected = ((BoxProject.D - BoxProject.T) * Math.Cos(phi) - BoxProject.B / 2 * Math.Sin(phi)) / 1000.0;
                Assert.Equal(expected, freeboards.Min(), 3);
            }
        }
    }
}
