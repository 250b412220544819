/*
 * Runs the weight-link commands as typed text through s.Run, then reads back the command output,
 * Command.LastCommandResult, the WeightInfo records (s.Record) and the drawn dots (s.DotGeometry).
 * Every test starts from Scene, a fresh project with a pump and a tank shown as dots and three
 * unlinked blocks. A link command takes the dot id first, then the block ids, and ends with
 * _Enter. Extra arguments to s.Run, such as "Yes", answer the prompt the command raises. Every
 * expected centre follows from the block positions: a linked point sits on the centre of its
 * blocks, and its record stores that point in metres.
 */
using System;
using System.Linq;
using BrareLin.Tests.Host;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrareLin.Tests.Jobs.Weights
{
    /// <summary>
    /// The weight-link commands, run as typed, on a database project whose
    /// weight points are shown in Item mode.
    /// </summary>
    public class WeightLinkCommandTests : WeightJobTests
    {
        public WeightLinkCommandTests(PluginFixture fixture) : base(fixture)
        {
        }

        /// <summary>A project with a pump and a tank, their dots shown, and three blocks.</summary>
        private WeightScene Scene(out int pump, out int tank, out Guid[] blocks)
        {
            // The random 8-character suffix gives each test its own project name, so tests that
            // share one database never read each other's items.
            var s = new WeightScene(Fixture, "Links " + Guid.NewGuid().ToString("N").Substring(0, 8));
            pump = s.Item("Pump", 200, 1, 0, 0.5);
            tank = s.Item("Tank", 500, 3, 0, 1);
            s.Click("btnShowPoints");
            // The blocks sit at (1000,500,300), (1400,500,300) and (3000,-500,700) mm, so every
            // expected centre below can be worked out by hand.
            blocks = s.Blocks(new Point3d(1000, 500, 300), new Point3d(1400, 500, 300), new Point3d(3000, -500, 700));
            return s;
        }

        private static void AssertCg(WeightScene s, int id, double lcg, double tcg, double vcg)
        {
            var w = s.Record(id);
            // Rounding to 6 places lets averages such as (1000 + 1400) / 2 / 1000 compare exactly
            // with 1.2.
            Assert.Equal(new[] { lcg, tcg, vcg }, new[] { Math.Round(w.LCG, 6), Math.Round(w.TCG, 6), Math.Round(w.VCG, 6) });
            // The dot must sit on the same centre in millimetres, so records and drawing are
            // checked together.
            Assert.Equal(new Point3d(lcg * 1000, tcg * 1000, vcg * 1000), s.DotGeometry(id).Point);
        }

        [Fact]
        public void InspectWeightLinkGivesTheVerdict()
        {
            var s = Scene(out int pump, out _, out Guid[] b);
            s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + b[0] + " _Enter");

            // History captures the text the command wrote, and the asserts search that text.
            string linked = WeightScene.History(() => s.Run("_nhsInspectWeightLink " + b[0]));
            Assert.Contains("NHS_LinkWeightInfoID = " + pump, linked);
            Assert.Contains("VERDICT  : link OK — bound to weight record #" + pump, linked);
            Assert.Contains("no link key on the object", WeightScene.History(() => s.Run("_nhsInspectWeightLink " + b[1])));

            // The row is removed straight from the database, so b[0] keeps a link key that points
            // at a record that no longer exists.
            s.Db.Exec("DELETE FROM dbo.\"WeightInfo\" WHERE \"ID\" = " + pump);
            Assert.Contains("NO SUCH RECORD", WeightScene.History(() => s.Run("_nhsInspectWeightLink " + b[0])));
        }

        [Fact]
        public void LinkWeightObjectBindsBlocksToAWeightPoint()
        {
            var s = Scene(out int pump, out int tank, out Guid[] b);
            string said = s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + b[0] + " " + b[1] + " _Enter");
            Assert.Equal(Result.Success, Command.LastCommandResult);
            // Two blocks give quantity 2 and weight 200 x 2 = 400. Their centre, (1200,500,300),
            // gives LCG 1.2, TCG 0.5 and VCG 0.3.
            Assert.Contains("Quantity set to 2 pc, weight 400 kg (200 kg x 2).", said);
            Assert.Equal(2, s.Record(pump).Quantity);
            AssertCg(s, pump, 1.2, 0.5, 0.3);
            Assert.Equal("Pump\n400.0kg", s.DotGeometry(pump).Text);
            Assert.Equal(new[] { b[0], b[1] }, s.Doc.Objects.Where(o => o.Attributes.GetUserString("NHS_LinkWeightInfoID") == pump.ToString()).Select(o => o.Id));

            // The tank takes the second block from the pump (asked) and the third one.
            said = s.Run("_nhsLinkWeightObject " + s.Dot(tank).Id + " " + b[1] + " " + b[2] + " _Enter", "Yes");
            // The "Yes" passed to s.Run answers the question about b[1] already being on the pump.
            // The tank's new centre, between (1400,500,300) and (3000,-500,700), is (2200,0,500),
            // with weight 500 x 2 = 1000. The pump, left with b[0] only, drops to quantity 1 at
            // (1, 0.5, 0.3).
            Assert.StartsWith("BrareLin: This object is already linked to weight point #" + pump, said);
            Assert.Equal(2, s.Record(tank).Quantity);
            Assert.Equal(1000, s.Record(tank).Weight);
            AssertCg(s, tank, 2.2, 0, 0.5);
            Assert.Equal(1, s.Record(pump).Quantity);
            AssertCg(s, pump, 1, 0.5, 0.3);

            // A text dot that is no weight point is refused.
            Guid plain = s.Doc.Objects.AddTextDot("note", Point3d.Origin, new ObjectAttributes());
            Assert.Contains("That dot is not a weight point of the current project.", s.Run("_nhsLinkWeightObject " + plain));
            // A dot from another source ends the command with Result.Nothing, not a failure.
            Assert.Equal(Result.Nothing, Command.LastCommandResult);
        }

        [Fact]
        public void UnlinkWeightObjectFreesOneObject()
        {
            var s = Scene(out int pump, out _, out Guid[] b);
            s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + b[0] + " " + b[1] + " _Enter");

            // With b[1] gone, the centre is b[0] alone, and the weight drops back to 200 x 1.
            Assert.Contains("Quantity is now 1 pc, weight 200 kg.", s.Run("_nhsUnlinkWeightObject " + b[1]));
            AssertCg(s, pump, 1, 0.5, 0.3);
            Assert.Null(s.Doc.Objects.FindId(b[1]).Attributes.GetUserString("NHS_LinkWeightInfoID"));

            // The last object: the dot stays at the recorded position.
            s.Run("_nhsUnlinkWeightObject " + b[0]);
            // Unlinking the last object leaves the record and its dot where they last were; they
            // are not reset.
            AssertCg(s, pump, 1, 0.5, 0.3);
            Assert.Contains("That object is not linked to a weight point of this project.", s.Run("_nhsUnlinkWeightObject " + b[0]));
        }

        [Fact]
        public void UnlinkAllWeightObjectsClearsTheProject()
        {
            var s = Scene(out int pump, out int tank, out Guid[] b);
            s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + b[0] + " " + b[1] + " _Enter");
            s.Run("_nhsLinkWeightObject " + s.Dot(tank).Id + " " + b[2] + " _Enter");
            // The connector lines are drawn first, so the later check can show that unlinking all
            // removes them too.
            s.Run("_nhsShowWeightLinks");

            string said = s.Run("_nhsUnlinkAllWeightObjects", "Yes");
            // The count of 3 is the pump's two links plus the tank's one.
            Assert.Contains("Remove all 3 weight-object link(s) for this project?", said);
            Assert.Contains("Removed 3 weight-object link(s).", said);
            Assert.Equal(1, s.Record(pump).Quantity);
            Assert.Equal(200, s.Record(pump).Weight);
            // The tank keeps the centre of b[2], which it held while linked.
            AssertCg(s, tank, 3, -0.5, 0.7);
            Assert.DoesNotContain(s.Doc.Objects, o => o.Attributes.GetUserString("NHS_WeightLinkConnector") == "1"
                && o.Attributes.GetUserString("NHS_LinkYachtID") == s.YachtId.ToString());
            Assert.All(b, id => Assert.Null(s.Doc.Objects.FindId(id).Attributes.GetUserString("NHS_LinkWeightInfoID")));
            Assert.Contains("There are no weight-object links to remove.", s.Run("_nhsUnlinkAllWeightObjects"));
        }

        [Fact]
        public void SelWeightObjectSelectsLinkedBlocksAndTheirDots()
        {
            var s = Scene(out int pump, out int tank, out Guid[] b);
            Assert.Contains("No linked objects found.", s.Run("_nhsSelWeightObject"));
            s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + b[0] + " " + b[1] + " _Enter");

            s.Run("_nhsSelWeightObject");
            // Both sides are sorted by Guid, because the order of the selection is not part of the
            // check.
            Assert.Equal(new[] { s.Dot(pump).Id, b[0], b[1] }.OrderBy(g => g),
                s.Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).OrderBy(g => g));
            // Clearing the selection leaves none behind for the tests that follow.
            s.Doc.Objects.UnselectAll();
        }

        [Fact]
        public void ShowWeightLinksTogglesConnectorLines()
        {
            var s = Scene(out int pump, out _, out Guid[] b);
            Assert.Contains("No links to show.", s.Run("_nhsShowWeightLinks"));
            s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + b[0] + " " + b[1] + " _Enter");

            s.Run("_nhsShowWeightLinks");
            var lines = s.Doc.Objects.Where(o => o.Attributes.GetUserString("NHS_WeightLinkConnector") == "1"
                && o.Attributes.GetUserString("NHS_LinkYachtID") == s.YachtId.ToString()).ToList();
            Assert.Equal(2, lines.Count);
            // There is one line per linked block, and each starts at the pump's dot, the centre of
            // its two blocks.
            Assert.All(lines, l => Assert.Equal(new Point3d(1200, 500, 300), ((LineCurve)l.Geometry).PointAtStart));
            // A second run toggles the lines off.
            s.Run("_nhsShowWeightLinks");
            Assert.DoesNotContain(s.Doc.Objects, o => lines.Any(l => l.Id == o.Id));
        }

        [Fact]
        public void SyncWeightFromObjectsRewritesTheRecords()
        {
            var s = Scene(out int pump, out _, out Guid[] b);
            Assert.Contains("No linked objects found.", s.Run("_nhsSyncWeightFromObjects"));
            s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + b[0] + " " + b[1] + " _Enter");
            s.Move(b[1], 0, 0, 1000);

            // b[1] now sits at (1400,500,1300). The new centre z is (300 + 1300) / 2 = 800, so VCG
            // 0.8, while LCG and TCG stay as they were. Two objects feed one record.
            Assert.Contains("Synced 2 linked object(s) → 1 weight record(s) updated.", s.Run("_nhsSyncWeightFromObjects"));
            AssertCg(s, pump, 1.2, 0.5, 0.8);
            Assert.Equal(2, s.Record(pump).Quantity);
        }
    }
}
