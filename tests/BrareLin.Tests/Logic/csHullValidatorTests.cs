/*
 * Tests csHullValidator.Validate on Rhino Breps built in the test: a closed box alone gives a
 * report with no issues, while an open flat sheet next to it gets only the sheet's id flagged.
 * Each Surface pairs a Guid with its Brep, so FlaggedIds name exactly which input failed. Both
 * tests use a tolerance of 0.001 and pass null as the last argument.
 */
using System;
using BrareLin.Logic.Handlers;
using Rhino.Geometry;
using Xunit;

namespace BrareLin.Tests.Logic
{
    /// <summary>The hull check as the Update Hull flow calls it.</summary>
    [Collection("Rhino document")]
    public class csHullValidatorTests
    {
        [Fact]
        public void ClosedBrepPasses()
        {
            Guid id = Guid.NewGuid();
            // The box spans 4000 by 1000 by 800, and its Brep is a closed solid, so nothing should
            // be flagged.
            Brep box = new Box(new BoundingBox(new Point3d(0, 0, 0), new Point3d(4000, 1000, 800))).ToBrep();

            var report = csHullValidator.Validate(new[] { new csHullValidator.Surface(id, box) }, 0.001, null);

            Assert.False(report.HasIssues);
            Assert.Empty(report.FlaggedIds);
        }

        [Fact]
        public void OpenBrepIsFlagged()
        {
            Guid closedId = Guid.NewGuid();
            Guid openId = Guid.NewGuid();
            Brep box = new Box(new BoundingBox(new Point3d(0, 0, 0), new Point3d(4000, 1000, 800))).ToBrep();
            // A single flat face away from the box: open, and nothing closes it off.
            var outline = new Polyline(new[]
            {
                new Point3d(0, 5000, 0), new Point3d(1000, 5000, 0), new Point3d(1000, 6000, 0),
                new Point3d(0, 6000, 0), new Point3d(0, 5000, 0)
            });
            // The closed square outline gives one planar face, taken from index 0 of the returned
            // array.
            Brep sheet = Brep.CreatePlanarBreps(outline.ToNurbsCurve(), 0.001)[0];

            var report = csHullValidator.Validate(new[]
            {
                new csHullValidator.Surface(closedId, box),
                new csHullValidator.Surface(openId, sheet)
            }, 0.001, null);

            Assert.True(report.HasIssues);
            Assert.Contains(openId, report.FlaggedIds);
            Assert.DoesNotContain(closedId, report.FlaggedIds);
            // A count of one shows the closed box adds no entry when it is checked together with
            // the open sheet.
            Assert.Equal(1, report.FlaggedIds.Count);
        }
    }
}
