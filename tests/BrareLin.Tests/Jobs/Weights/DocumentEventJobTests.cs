using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Host;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace BrareLin.Tests.Jobs.Weights
{
    /// <summary>
    /// What the plug-in does on document events and on Idle, driven by the
    /// document changes a user makes.
    /// </summary>
    public class DocumentEventJobTests : WeightJobTests
    {
        public DocumentEventJobTests(PluginFixture fixture) : base(fixture)
        {
        }

        private int Revisions(WeightScene s)
        {
            return s.Db.Scalar("SELECT count(*) FROM dbo.\"RevisionSet\" WHERE \"YachtID\" = " + s.YachtId);
        }

        [Fact]
        public void DocumentEventsDropStaleCachesAndPauseDeleteTrackingWhileAFileOpens()
        {
            // A hull object that is replaced (moved) is read anew, not from the cache.
            var doc = RhinoDoc.ActiveDoc;
            Guid hull = doc.Objects.AddBrep(new BoundingBox(new Point3d(0, -2000, -1000), new Point3d(12000, 2000, 2000)).ToBrep(), null);
            List<Guid> saved = csAppConfig.HullIds;
            csAppConfig.HullIds = new List<Guid> { hull };
            try
            {
                Assert.Equal(0, csHullProvider.GetCombinedHull(doc).GetBoundingBox(true).Min.X, 6);
                doc.Objects.Transform(doc.Objects.FindId(hull), Transform.Translation(500, 0, 0), true);
                Assert.Equal(500, csHullProvider.GetCombinedHull(doc).GetBoundingBox(true).Min.X, 6);
            }
            finally
            {
                csAppConfig.HullIds = saved;
                csHullProvider.InvalidateCache();
            }

            // A linked block that goes while another file opens is not taken as a delete; once the
            // file is open, deletes are followed again.
            var s = new WeightScene(Fixture, "Events " + Guid.NewGuid().ToString("N").Substring(0, 8));
            int pump = s.Item("Pump", 200, 1, 0, 0.5);
            s.Click("btnShowPoints");
            Guid[] b = s.Blocks(new Point3d(1000, 500, 300));
            s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + b[0] + " _Enter");
            RhinoDoc opened = RhinoDoc.Open("other.3dm", d => s.Doc.Objects.Delete(b[0], true));
            Assert.Empty(Modals.Answer(RhinoApp.RaiseIdle));
            Assert.NotNull(s.Record(pump));

            var attributes = new ObjectAttributes();
            attributes.SetUserString("NHS_LinkWeightInfoID", pump.ToString());
            attributes.SetUserString("NHS_LinkYachtID", s.YachtId.ToString());
            Guid inFile = opened.Objects.AddBrep(new BoundingBox(Point3d.Origin, new Point3d(100, 100, 100)).ToBrep(), attributes);
            opened.Objects.Delete(inFile, true);
            List<string> asked = Modals.Answer(RhinoApp.RaiseIdle, null, "No");
            Assert.StartsWith("BrareLin: The last object linked to this weight item was deleted:", Assert.Single(asked));
            Assert.NotNull(s.Record(pump));
        }

        [Fact]
        public void LinkedObjectsDragTheirDotsAndOfferToDeleteOrphanedRecords()
        {
            var s = new WeightScene(Fixture, "Follow " + Guid.NewGuid().ToString("N").Substring(0, 8));
            int pump = s.Item("Pump", 200, 1, 0, 0.5);
            int tank = s.Item("Tank", 500, 3, 0, 1);
            s.Click("btnShowPoints");
            Guid[] b = s.Blocks(new Point3d(1000, 500, 300), new Point3d(1400, 500, 300), new Point3d(3000, -500, 700));
            s.Run("_nhsLinkWeightObject " + s.Dot(pump).Id + " " + b[0] + " " + b[1] + " _Enter");
            s.Run("_nhsLinkWeightObject " + s.Dot(tank).Id + " " + b[2] + " _Enter");

            // A move: the dot follows on Idle; the record waits for a sync.
            s.Move(b[1], 0, 0, 1000);
            RhinoApp.RaiseIdle();
            Assert.Equal(new Point3d(1200, 500, 800), s.DotGeometry(pump).Point);
            Assert.Equal(0.3, s.Record(pump).VCG, 9);

            // One of two deleted: the dot goes onto the other, the quantity follows.
            s.Doc.Objects.Delete(b[1], true);
            Assert.Empty(Modals.Answer(RhinoApp.RaiseIdle));
            Assert.Equal(new Point3d(1000, 500, 300), s.DotGeometry(pump).Point);
            Assert.Equal(1, s.Record(pump).Quantity);

            // The last one: on Yes the record and its dot go, and a revision records it.
            int revisions = Revisions(s);
            s.Doc.Objects.Delete(b[0], true);
            Assert.StartsWith("BrareLin: The last object linked to this weight item was deleted:\n\n    - Pump  (#" + pump + ")",
                Assert.Single(Modals.Answer(RhinoApp.RaiseIdle, null, "Yes")));
            Assert.Null(s.Record(pump));
            Assert.Null(s.Dot(pump));
            Assert.Equal(revisions + 1, Revisions(s));

            // On No the record stays, its dot back at the stored position.
            s.Doc.Objects.Delete(b[2], true);
            Modals.Answer(RhinoApp.RaiseIdle, null, "No");
            Assert.Equal(1, s.Record(tank).Quantity);
            Assert.Equal(new Point3d(3000, -500, 700), s.DotGeometry(tank).Point);
        }

        [Fact]
        public void FairingOverlayFollowsTheSurfaceOnIdle()
        {
            var doc = RhinoDoc.ActiveDoc;
            var conduit = PluginHost.Plugin.Conduit;
            conduit.ClearTracked();
            conduit.Enabled = false;
            Guid id = doc.Objects.Add(Patch(0), null);
            try
            {
                Assert.True(RhinoApp.RunScript("_nhsHullFairingToggle " + id + " _Enter", false));
                Assert.True(conduit.Enabled);

                // A control point dragged: the surface is replaced, grips come back on and the
                // flow lines are rebuilt on Idle.
                doc.Objects.Replace(id, Patch(300));
                Assert.False(doc.Objects.FindId(id).GripsOn);
                RhinoApp.RaiseIdle();
                Assert.True(doc.Objects.FindId(id).GripsOn);
                Assert.Contains(PanelTests.Field<List<Line>>(conduit, "_uLines"), l => Math.Abs(l.Length - Math.Sqrt(1000 * 1000 + 300 * 300)) < 1e-6);

                // With the overlay off, Idle leaves the surface alone.
                RhinoApp.RunScript("_nhsHullFairingToggle TurnOff", false);
                doc.Objects.Replace(id, Patch(600));
                RhinoApp.RaiseIdle();
                Assert.False(doc.Objects.FindId(id).GripsOn);
                Assert.DoesNotContain(PanelTests.Field<List<Line>>(conduit, "_uLines"), l => Math.Abs(l.Length - Math.Sqrt(1000 * 1000 + 600 * 600)) < 1e-6);
            }
            finally
            {
                conduit.ClearTracked();
                conduit.Enabled = false;
            }
        }

        /// <summary>A flat 1 m square patch of degree 1 whose far corner is raised by <paramref name="z"/> mm.</summary>
        private static NurbsSurface Patch(double z)
        {
            NurbsSurface srf = NurbsSurface.Create(3, false, 2, 2, 2, 2);
            srf.KnotsU[1] = 1;
            srf.KnotsV[1] = 1;
            srf.Points.SetControlPoint(1, 0, new ControlPoint(new Point3d(1000, 0, 0), 1));
            srf.Points.SetControlPoint(0, 1, new ControlPoint(new Point3d(0, 1000, 0), 1));
            srf.Points.SetControlPoint(1, 1, new ControlPoint(new Point3d(1000, 1000, z), 1));
            return srf;
        }

        [Fact]
        public void EmptyClickClearsTheRoomHighlight()
        {
            var doc = RhinoDoc.ActiveDoc;
            FieldInfo single = typeof(csCompartmentConduitHandler).GetField("_single", BindingFlags.Static | BindingFlags.NonPublic);
            Guid other = doc.Objects.AddBrep(new BoundingBox(Point3d.Origin, new Point3d(10, 10, 10)).ToBrep(), null);
            csCompartmentConduitHandler.UpdateConduitBrep(new BoundingBox(Point3d.Origin, new Point3d(2000, 1000, 1000)).ToBrep());
            var highlight = (DisplayConduit)single.GetValue(null);
            Assert.True(highlight.Enabled);

            // A right click, or a left click with something selected, keeps it.
            MouseCallback.RaiseMouseDown(MouseButton.Right);
            doc.Objects.Select(other, true);
            MouseCallback.RaiseMouseDown(MouseButton.Left);
            Assert.True(highlight.Enabled);

            doc.Objects.UnselectAll();
            MouseCallback.RaiseMouseDown(MouseButton.Left);
            Assert.False(highlight.Enabled);
            Assert.Null(single.GetValue(null));
        }
    }
}
