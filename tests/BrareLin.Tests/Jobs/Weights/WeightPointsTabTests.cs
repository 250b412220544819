/*
 * Drives the Weight Points tab by its controls, through s.Click, s.Control and dialog callbacks,
 * on a fresh database project per test. Each test checks the result in three places: the text dots
 * in the document, the WeightInfo and RevisionSet rows, and the messages the tab writes. Some
 * steps edit the database directly to copy changes made in the weight program, and then check how
 * the tab picks them up. Selection-driven checks call Application.DoEvents after changing the
 * selection, so the queued window messages are handled before the assertion. Every test that
 * selects objects clears the selection before it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BrareLin.Logic.Weight;
using BrareLin.Tests.Host;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrareLin.Tests.Jobs.Weights
{
    /// <summary>
    /// The Weight Points tab, driven through its controls on a
    /// database project.
    /// </summary>
    public class WeightPointsTabTests : WeightJobTests
    {
        public WeightPointsTabTests(PluginFixture fixture) : base(fixture)
        {
        }

        private WeightScene Scene(string name)
        {
            // The random suffix keeps project names distinct between runs, because each scene is
            // created in the shared database.
            return new WeightScene(Fixture, name + " " + Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        /// <summary>The labels of the project's dots on show, sorted.</summary>
        private static string[] Labels(WeightScene s)
        {
            // The dots are filtered by their YachtID user string, so dots of other projects are
            // ignored. Ordinal sorting keeps the order the same across cultures, which the array
            // compares rely on.
            return s.Doc.Objects.Where(o => o.ObjectType == ObjectType.TextDot && o.Attributes.GetUserString("YachtID") == s.YachtId.ToString())
                .Select(o => ((TextDot)o.Geometry).Text).OrderBy(t => t, StringComparer.Ordinal).ToArray();
        }

        private static string[] Row(ListViewItem item)
        {
            // Every subitem is included, the first one being the item's own text, so a row reads
            // from its first column to its last.
            return item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(i => i.Text).ToArray();
        }

        [Fact]
        public void ShowRefreshAndHideWeightPoints()
        {
            var s = Scene("Points");
            int pump = s.Item("Pump", 200, 1, 0, 0.5);
            // The margin of 10 makes the tank's label 500 x 1.10 = 550 kg; the later update to 900
            // gives 990.
            int tank = s.Item("Tank", 500, 3, 0, 1, margin: 10);
            s.Item("Mast", 300, 5, 0, 10, category: "Deck");
            s.Click("btnUpdatePoints");
            s.Click("btnShowPoints");
            s.Click("btnShowPoints");
            Assert.Equal(new[] { "Mast\n300.0kg", "Pump\n200.0kg", "Tank\n550.0kg" }, Labels(s));
            Assert.Equal(new Point3d(3000, 0, 1000), s.DotGeometry(tank).Point);

            // A category picked in the filter: the points go, and Show draws that category only.
            var filter = s.Control<ComboBox>("cbPointCategory");
            // Pump and Tank come out under Hull, and the Mast under Deck, so the filter lists
            // <All> and then both categories.
            Assert.Equal(new object[] { "<All>", "Deck", "Hull" }, filter.Items.Cast<object>());
            filter.SelectedItem = "Deck";
            // Picking a category removes the dots on show; they come back only with the next Show.
            Assert.Empty(Labels(s));
            s.Click("btnShowPoints");
            Assert.Equal(new[] { "Mast\n300.0kg" }, Labels(s));
            // Index 0 is <All>, restored so the category mode below sees every item.
            filter.SelectedIndex = 0;

            // Category mode: one point per category, at its weight-weighted centre.
            s.Control<RadioButton>("rbCategoryBased").Checked = true;
            s.Click("btnShowPoints");
            var hull = (TextDot)s.Doc.Objects.Single(o => o.Attributes.GetUserString("PointMode") == "Category"
                && o.Attributes.GetUserString("YachtID") == s.YachtId.ToString() && o.Attributes.GetUserString("Category") == "Hull").Geometry;
            // The Hull point is weighted by weight with margin: (200 x 1 + 550 x 3) / 750 = 1850 /
            // 750 m for LCG, and (200 x 0.5 + 550 x 1) / 750 = 650 / 750 m for VCG.
            Assert.Equal(1850.0 / 750 * 1000, hull.Point.X, 6);
            Assert.Equal(650.0 / 750 * 1000, hull.Point.Z, 6);

            // Back in Item mode, Refresh follows the records: the tank heavier, the pump gone.
            s.Control<RadioButton>("rbItemBased").Checked = true;
            s.Db.Exec("UPDATE dbo.\"WeightInfo\" SET \"Weight\" = 900 WHERE \"ID\" = " + tank);
            s.Db.Exec("DELETE FROM dbo.\"WeightInfo\" WHERE \"ID\" = " + pump);
            s.Click("btnUpdatePoints");
            Assert.Equal(new[] { "Mast\n300.0kg", "Tank\n990.0kg" }, Labels(s));

            s.Click("btnHidePoints");
            Assert.Empty(Labels(s));
            // A second Hide, with nothing left on show, only writes a message.
            Assert.Contains("[NHS] No weight points are shown.", WeightScene.History(() => s.Click("btnHidePoints")));
        }

        [Fact]
        public void IsolateShowsOnlyThePointsOfTheSelectedObjects()
        {
            var s = Scene("Isolate");
            int pump = s.Item("Pump", 200, 1, 0, 0.5);
            int tank = s.Item("Tank", 500, 3, 0, 1);
            s.Click("btnShowPoints");
            Guid pumpDot = s.Dot(pump).Id, tankDot = s.Dot(tank).Id;
            Guid[] b = s.Blocks(new Point3d(1000, 500, 300), new Point3d(3000, 0, 0));
            s.Run("_nhsLinkWeightObject " + pumpDot + " " + b[0] + " _Enter");
            // The checks read IsHidden on the dots, because isolation hides the other dots; it
            // does not delete them.
            Func<Guid, bool> hidden = id => s.Doc.Objects.FindId(id).IsHidden;

            s.Control<CheckBox>("chkIsolatePoint").Checked = true;
            s.Doc.Objects.Select(b[0], true);
            Application.DoEvents();
            Assert.True(hidden(tankDot));
            Assert.False(hidden(pumpDot));

            // An object without a link isolates nothing.
            s.Doc.Objects.UnselectAll();
            s.Doc.Objects.Select(b[1], true);
            Application.DoEvents();
            // Selecting a block with no link lifts the isolation, so the tank's dot shows again.
            Assert.False(hidden(tankDot));

            s.Doc.Objects.Select(b[0], true);
            Application.DoEvents();
            Assert.True(hidden(tankDot));
            s.Control<CheckBox>("chkIsolatePoint").Checked = false;
            // Unchecking the box restores every dot, even while b[0] is still selected.
            Assert.False(hidden(tankDot));
            s.Doc.Objects.UnselectAll();
            Application.DoEvents();
        }

        [Fact]
        public void SyncMovedPointsWritesThePositionsWithTwoRevisions()
        {
            var s = Scene("Sync");
            int pump = s.Item("Pump", 200, 1, 0, 0.5);
            int tank = s.Item("Tank", 500, 3, 0, 1);
            s.Click("btnShowPoints");
            Guid[] b = s.Blocks(new Point3d(1000, 500, 300), new Point3d(1400, 500, 300));
            s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + b[0] + " " + b[1] + " _Enter");
            // The tank's dot moves 500 mm in X, so its LCG goes from 3 to 3.5.
            s.Move(s.Dot(tank).Id, 500, 0, 0);
            // b[1] moves up to z 1300. The pump's centre z becomes (300 + 1300) / 2 = 800, so its
            // VCG goes from 0.3 to 0.8.
            s.Move(b[1], 0, 0, 1000);
            RhinoApp.RaiseIdle();

            s.Control<RadioButton>("rbCategoryBased").Checked = true;
            // In Category mode the dots are per category, so a sync there is refused with a
            // message.
            Assert.Contains("not available in Category mode", s.Click("btnSyncWeights"));
            s.Control<RadioButton>("rbItemBased").Checked = true;

            var rows = new List<string>();
            string said = s.Click("btnSyncWeights", form =>
            {
                // Skip(2) drops the first two cells of each grid row. The rest read: name, source,
                // old and new LCG, old and new TCG, old and new VCG, and a last column of 500 in
                // both rows.
                foreach (DataGridViewRow r in form.Controls.OfType<DataGridView>().Single().Rows)
                    rows.Add(string.Join(" ", r.Cells.Cast<DataGridViewCell>().Skip(2).Select(c => c.Value)));
                ((Button)form.AcceptButton).PerformClick();
            });
            Assert.Equal(new[] { "Tank Dot 3.000 3.500 0.000 0.000 1.000 1.000 500", "Pump Linked object 1.200 1.200 0.500 0.500 0.300 0.800 500" }, rows);
            int revisions = s.Db.Scalar("SELECT count(*) FROM dbo.\"RevisionSet\" WHERE \"YachtID\" = " + s.YachtId);
            // Two changed records are expected to leave exactly two revisions for this project.
            Assert.Equal(2, revisions);
            Assert.Contains("Synced 2 point(s) → 2 weight record(s) updated.\nRevisions created:", said);
            Assert.Equal(3.5, s.Record(tank).LCG, 9);
            Assert.Equal(0.8, s.Record(pump).VCG, 9);
            Assert.Equal(new Point3d(3500, 0, 1000), s.DotGeometry(tank).Point);

            // After the sync the records match the dots, so nothing counts as moved.
            Assert.Contains("No moved points detected.", s.Click("btnSyncWeights"));
        }

        [Fact]
        public void PanelLinkUnlinkAndUnlinkAll()
        {
            var s = Scene("Panel links");
            s.Item("Pump", 200, 1, 0, 0.5);
            int tank = s.Item("Tank", 500, 3, 0, 1);
            Guid[] b = s.Blocks(new Point3d(3000, 0, 1000), new Point3d(3400, 0, 1000));

            // Picked from the list, the tank's point is drawn (none is shown) and takes both blocks.
            var picker = new List<string>();
            // The queued keystrokes answer the object prompts that the link button raises.
            RhinoApp.SendKeystrokes("List " + b[0] + " " + b[1], true);
            string said = s.Click("btnLinkObject", form =>
            {
                var tree = form.Controls.OfType<TreeView>().Single();
                picker.AddRange(tree.Nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(n.Nodes.Cast<TreeNode>())).Select(n => n.Text));
                // Tree nodes carry the record id in Tag; the tank is picked from under the first
                // (category) node.
                tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => (int)n.Tag == tank);
                ((Button)form.AcceptButton).PerformClick();
            });
            // Category nodes show the item count, and item nodes show the weight in tonnes.
            Assert.Equal(new[] { "Hull  (2)", "Pump  —  0.2T", "Tank  —  0.5T" }, picker);
            Assert.Contains("Matched 2 object(s) with weight point #" + tank, said);
            Assert.Equal(2, s.Record(tank).Quantity);
            // The tank's dot, not shown before, is drawn at the centre of its two blocks,
            // (3200,0,1000).
            Assert.Equal(new Point3d(3200, 0, 1000), s.DotGeometry(tank).Point);

            RhinoApp.SendKeystrokes(b[1].ToString(), false);
            Assert.Contains("Quantity is now 1 pc, weight 500 kg.", s.Click("btnUnlinkObject"));
            // Unlinking b[1] moves the dot onto b[0] alone.
            Assert.Equal(new Point3d(3000, 0, 1000), s.DotGeometry(tank).Point);

            // "Yes" answers the confirmation prompt.
            Assert.Contains("Removed 1 weight-object link(s).", s.Click("btnUnlinkAll", null, "Yes"));
            Assert.Null(s.Doc.Objects.FindId(b[0]).Attributes.GetUserString("NHS_LinkWeightInfoID"));
            Assert.Contains("There are no weight-object links to remove.", s.Click("btnUnlinkAll"));
        }

        [Fact]
        public void SelectUnlinkedPointsHighlightsThePointsWithoutObjects()
        {
            var s = Scene("Unlinked");
            int pump = s.Item("Pump", 200, 1, 0, 0.5);
            int tank = s.Item("Tank", 500, 3, 0, 1);
            s.Click("btnShowPoints");
            Guid[] b = s.Blocks(new Point3d(1000, 500, 300));
            s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + b[0] + " _Enter");
            // The Mast is added after the dots were drawn, so it has no dot yet.
            int mast = s.Item("Mast", 300, 5, 0, 10);

            string said = s.Click("btnSelectUnlinked", null, "Yes");
            // Answering "Yes" draws the missing point, so both unlinked points end up selected.
            Assert.Contains("1 point(s) are not drawn yet (1 of them unlinked).", said);
            Assert.Contains("2 of 3 weight point(s) have no linked object.\n2 unlinked dot(s) highlighted yellow, 1 linked dot(s) shown unselected.", said);
            Assert.Equal(new[] { s.Dot(tank).Id, s.Dot(mast).Id }.OrderBy(g => g),
                s.Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).OrderBy(g => g));
            s.Doc.Objects.UnselectAll();
            Application.DoEvents();

            // A fresh project with no items gets only a message.
            Assert.Contains("This project has no weight items.", Scene("No items").Click("btnSelectUnlinked"));
        }

        [Fact]
        public void DefinedWeightsListFollowsTheSelection()
        {
            var s = Scene("Defined");
            int pump = s.Item("Pump", 200, 1, 0, 0.5);
            s.Click("btnShowPoints");
            Guid[] b = s.Blocks(new Point3d(1000, 500, 300));
            s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + b[0] + " _Enter");
            Guid cube = s.Doc.Objects.AddBrep(new BoundingBox(Point3d.Origin, new Point3d(1000, 1000, 1000)).ToBrep(), null);
            // A 1 m cube at 7850 kg/m3 weighs 7850 kg, with its centre at 0.5 m on each axis.
            WeightData.Assign(s.Doc.Objects.FindId(cube), "Cube steel", WeightType.Volume, 7850);
            var list = s.Control<ListView>("lvDefinedWeights");
            var summary = s.Control<Label>("lblDefinedSummary");

            // Nothing selected: the document's inventory; a row picked there selects its object.
            s.Click("btnRefreshDefined");
            Assert.StartsWith("Whole document · ", summary.Text);
            list.Items.Cast<ListViewItem>().Single(i => i.Text == "Cube steel").Selected = true;
            // Picking a row selects the object that row stands for.
            Assert.Equal(new[] { cube }, s.Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));

            // The cube and the linked block selected: their rows, measured, and the total.
            s.Doc.Objects.Select(b[0], true);
            Application.DoEvents();
            var rows = list.Items.Cast<ListViewItem>().Select(i => string.Join(" | ", Row(i))).ToList();
            Assert.Contains("Cube steel | Volume | 7850 | 1 | 7850 | 0.5 | 0.5 | 0.5", rows);
            Assert.Contains("→ Pump | Point | 200 | 1 | 200 | 1 | 0.5 | 0.3", rows);
            // The linked point's 200 kg is listed but left out of TOTAL, which sums only the
            // defined weights.
            Assert.Equal("TOTAL |  |  |  | 7850 | 0.5 | 0.5 | 0.5", rows.Last());
            Assert.Equal("2 objects · 2 layers · 7850 kg · 1 linked point (200 kg)", summary.Text);
            s.Doc.Objects.UnselectAll();
            Application.DoEvents();
        }

        [Fact]
        public void PointsAndMaterialsRefreshWhenRhinoRegainsTheFocus()
        {
            var s = Scene("Focus");
            int tank = s.Item("Tank", 500, 3, 0, 1);
            int paint = s.Db.Scalar("INSERT INTO dbo.\"WeightMaterial\" (\"Name\", \"Type\", \"UnitWeight\", \"CompanyID\") VALUES ('Deck paint', 'Area', 14, "
                + s.Db.CompanyId + ") RETURNING \"ID\"");
            Guid deck = s.Doc.Objects.AddBrep(new BoundingBox(Point3d.Origin, new Point3d(1000, 1000, 10)).ToBrep(), null);
            WeightData.Assign(s.Doc.Objects.FindId(deck), "Deck paint", WeightType.Area, 14, "db:" + paint);
            s.Click("btnShowPoints");
            s.Click("btnUpdatePoints");
            IntPtr window = s.Tab.FindForm().Handle;
            try
            {
                // Away and back: the stamps are as they were, nothing changes.
                WeightScene.Focus(IntPtr.Zero);
                RhinoApp.RaiseIdle();
                WeightScene.Focus(window);
                RhinoApp.RaiseIdle();
                // A short trip away with nothing changed in the database leaves the dot label as
                // it was.
                Assert.Equal("Tank\n500.0kg", s.DotGeometry(tank).Text);

                // Changed in the weight program meanwhile; Idle while Rhino stays in front does nothing.
                s.Db.Exec("UPDATE dbo.\"WeightInfo\" SET \"Weight\" = 900, \"Item\" = 'Big tank' WHERE \"ID\" = " + tank);
                s.Db.Exec("UPDATE dbo.\"WeightMaterial\" SET \"UnitWeight\" = 20 WHERE \"ID\" = " + paint);
                RhinoApp.RaiseIdle();
                Assert.Equal("Tank\n500.0kg", s.DotGeometry(tank).Text);

                // Back after more than 2 s away: the point and the weight layer follow.
                WeightScene.Focus(IntPtr.Zero);
                RhinoApp.RaiseIdle();
                // The wait is over 2 s, so the return to focus counts as a long absence and
                // triggers the reload.
                Thread.Sleep(2100);
                WeightScene.Focus(window);
                RhinoApp.RaiseIdle();
                Assert.Equal("Big tank\n900.0kg", s.DotGeometry(tank).Text);
                // The deck's stored unit weight follows the material row, from 14 to 20, through
                // its "db:" reference.
                Assert.Equal("20", s.Doc.Objects.FindId(deck).Attributes.GetUserString(WeightData.KeyUnitWeight));
            }
            finally
            {
                // Focus is restored even when an assert fails, so later tests do not start with it
                // moved.
                WeightScene.FocusPointerRoot();
            }
        }
    }
}
