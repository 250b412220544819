using System;
using System.Linq;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Host;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace BrareLin.Tests.Jobs.Weights
{
    /// <summary>
    /// The rules the weight links rest on: a weight point sits on the centre of its linked
    /// objects and moves with them, and its quantity is the number of linked blocks.
    /// </summary>
    public class WeightLinkRuleTests : WeightJobTests
    {
        public WeightLinkRuleTests(PluginFixture fixture) : base(fixture)
        {
        }

        private static Guid Cube(WeightScene s, Point3d centre, double side)
        {
            double h = side / 2;
            return s.Doc.Objects.AddBrep(new BoundingBox(new Point3d(centre.X - h, centre.Y - h, centre.Z - h),
                new Point3d(centre.X + h, centre.Y + h, centre.Z + h)).ToBrep(), null);
        }

        [Fact]
        public void AMovedSolidCarriesItsWeightPointByVolume()
        {
            var s = new WeightScene(Fixture, "CG rule " + Guid.NewGuid().ToString("N").Substring(0, 8));
            int frame = s.Item("Frame", 100, 0, 0, 0);
            s.Click("btnShowPoints");
            Guid small = Cube(s, new Point3d(1000, 0, 0), 1000), big = Cube(s, new Point3d(4000, 0, 0), 2000);
            csWeightObjectLink.LinkObjectsToWeight(s.Doc, new[] { small, big }.Select(s.Doc.Objects.FindId), frame, s.YachtId, 500);
            Assert.True(csWeightObjectLink.RepositionDotToObject(s.Doc, null, frame, s.YachtId));
            Assert.Equal((1000 + 8 * 4000) / 9.0, s.DotGeometry(frame).Point.X, 6);

            // The big cube moved 900 mm aft: the point follows on Idle, weighted 1 : 8 by volume.
            s.Move(big, 900, 0, 300);
            RhinoApp.RaiseIdle();
            Point3d at = s.DotGeometry(frame).Point;
            Assert.Equal((1000 + 8 * 4900) / 9.0, at.X, 6);
            Assert.Equal(8 * 300 / 9.0, at.Z, 6);

            // A sync writes that centre with the weight of 9 m3 at 500 kg/m3 and the count.
            Assert.Contains("→ 1 weight record(s) updated.", s.Run("_nhsSyncWeightFromObjects"));
            var w = s.Record(frame);
            Assert.Equal(at.X / 1000, w.LCG, 9);
            Assert.Equal(4500, w.Weight, 6);
            Assert.Equal(2, w.Quantity);
            Assert.Equal("Frame\n4.5T", s.DotGeometry(frame).Text);

            // The big cube linked without a density, on a record without one: the point is the
            // centre of the weight that is known, not pulled by the big cube's volume.
            csWeightObjectLink.LinkObjectToWeight(s.Doc, s.Doc.Objects.FindId(big), frame, s.YachtId);
            Assert.True(csWeightObjectLink.RepositionDotToObject(s.Doc, null, frame, s.YachtId));
            Assert.Equal(new Point3d(1000, 0, 0), s.DotGeometry(frame).Point);
        }

        [Fact]
        public void QuantityIsTheNumberOfLinkedBlocks()
        {
            var s = new WeightScene(Fixture, "Count rule " + Guid.NewGuid().ToString("N").Substring(0, 8));
            int pump = s.Item("Pump", 200, 1, 0, 0.5);
            s.Click("btnShowPoints");
            Guid[] b = s.Blocks(new Point3d(1000, 0, 0), new Point3d(2000, 0, 0), new Point3d(3000, 0, 0));
            Func<(int?, double)> qty = () => (s.Record(pump).Quantity, s.Record(pump).Weight);

            s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + string.Join(" ", b) + " _Enter");
            Assert.Equal((3, 600.0), qty());
            s.Run("_nhsUnlinkWeightObject " + b[2]);
            Assert.Equal((2, 400.0), qty());
            s.Doc.Objects.Delete(b[1], true);
            RhinoApp.RaiseIdle();
            Assert.Equal((1, 200.0), qty());

            // The last one gone still leaves one piece.
            s.Run("_nhsUnlinkWeightObject " + b[0]);
            Assert.Equal((1, 200.0), qty());

            // Members of a set family (an entry name on the link) are not more of the item.
            csWeightObjectLink.LinkObjectToWeight(s.Doc, s.Doc.Objects.FindId(b[0]), pump, s.YachtId, null, "Pump body");
            csWeightObjectLink.LinkObjectToWeight(s.Doc, s.Doc.Objects.FindId(b[2]), pump, s.YachtId, null, "Pump body");
            Assert.False(csWeightObjectLink.ApplyLinkedQuantity(s.Doc, s.YachtId, pump).Written);
            Assert.Equal((1, 200.0), qty());
        }
    }
}
