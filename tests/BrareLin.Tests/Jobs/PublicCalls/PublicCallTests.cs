using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Host;
using BrareLin.View.UserControls;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Valvivel.Shared;
using Xunit;

namespace BrareLin.Tests.Jobs.PublicCalls
{
    /// <summary>
    /// Public calls that no screen reaches, called as their signatures offer behind
    /// the licence check, on a box hull 12 m × 4 m × 3 m with its keel at z = -1 m.
    /// </summary>
    [Collection("Plug-in")]
    public class PublicCallTests : IDisposable
    {
        private readonly RhinoDoc doc = RhinoDoc.ActiveDoc;
        private readonly Brep box = new BoundingBox(new Point3d(0, -2000, -1000), new Point3d(12000, 2000, 2000)).ToBrep();
        private readonly HashSet<Guid> before;

        public PublicCallTests(PluginFixture fixture)
        {
            before = new HashSet<Guid>(doc.Objects.Select(o => o.Id));
        }

        /// <summary>Deletes what the test added to the document.</summary>
        public void Dispose()
        {
            foreach (var added in doc.Objects.Where(o => !before.Contains(o.Id)).ToList())
                doc.Objects.Delete(added, true);
        }

        private int OnLayer(string path) =>
            doc.Objects.Count(o => o.Attributes.LayerIndex == doc.Layers.FindByFullPath(path, -1));

        [Fact]
        public void LinesPlanDrawsFramesButtocksWaterlinesAndGridsOnTheirLayers()
        {
            // The last frame, at x = 20 m, misses the hull.
            var frames = new List<double> { 1000, 6000, 11000, 20000 };
            var buttocks = new List<double> { 0, 1000 };
            var waterlines = new List<double> { -500, 0, 1000 };
            string shown = null;
            for (int run = 1; run <= 2; run++)
            {
                int layers = doc.Layers.Count;
                shown = Invoke(() => LinesPlanGenerator.DrawAllSectionsWithGrids(doc, new HullSectioner(box, doc.ModelAbsoluteTolerance),
                    frames, buttocks, waterlines, 12000, 4000, 3000, 5000, 1000, 1000, 2));
                Assert.Equal(run, OnLayer("BrareLin::Frames::ST2"));
                if (run == 2) Assert.Equal(layers, doc.Layers.Count);
            }
            Assert.Contains("Lines plan sections: 9 cuts, 8 curves, 1 empty, 0 failed.", shown);
            Assert.Equal(-1, doc.Layers.FindByFullPath("BrareLin::Frames::ST3", -1));
            Assert.Equal(2, OnLayer("BrareLin::Buttocks::B1"));
            Assert.Equal(2, OnLayer("BrareLin::Waterlines::WL0"));

            // The body plan: frame 0 drawn flat, beam across x about x = 4 m, height up y from 24 m.
            var frame = doc.Objects.Last(o => o.Attributes.LayerIndex == doc.Layers.FindByFullPath("BrareLin::Frames::ST0", -1));
            var drawn = frame.Geometry.GetBoundingBox(true);
            Assert.Equal(new Point3d(2000, 23000, 0), drawn.Min);
            Assert.Equal(new Point3d(6000, 26000, 0), drawn.Max);
            var texts = doc.Objects.Where(o => o.Attributes.LayerIndex == doc.Layers.FindByFullPath("BrareLin::Texts", -1))
                .Select(o => ((TextEntity)o.Geometry).Text).ToList();
            Assert.Contains("ST3", texts);
            Assert.Contains("CL", texts);

            // The plan view (base y = 16 m) gets one full-length grid line per buttock: CL and B1.
            var planLines = doc.Objects.Select(o => o.Geometry).OfType<LineCurve>()
                .Where(c => c.PointAtStart.X == 0 && c.PointAtEnd.X == 12000 && c.PointAtStart.Y >= 16000 && c.PointAtStart.Y < 20000)
                .Select(c => c.PointAtStart.Y).Distinct().OrderBy(y => y);
            Assert.Equal(new double[] { 16000, 17000 }, planLines);
            Assert.DoesNotContain("B2", texts);
        }

        [Fact]
        public void HydrostaticsWriterStoresTheRecordInTheDocumentStrings()
        {
            Assert.Equal("r", Assert.Throws<ArgumentNullException>(() => ValvivelHydrostaticsWriter.Write(doc, null)).ParamName);
            foreach (double lwl in new[] { 12.0, 11.5 })
            {
                doc.Modified = false;
                ValvivelHydrostaticsWriter.Write(doc, new HydrostaticsRecord { Lwl = lwl, Bwl = 4, Tc = 1, Vc = 48, LcbFromZero = 6, LcfFromZero = 5.9, MidshipFromZero = 6.5, Gmt = 0.833 });
                Assert.Equal(lwl.ToString(System.Globalization.CultureInfo.InvariantCulture), doc.Strings.GetValue(ValvivelHydrostaticsSchema.Lwl));
                Assert.True(doc.Modified);
            }
            Assert.Equal("-0.5", doc.Strings.GetValue(ValvivelHydrostaticsSchema.LcbFromMidship));
            Assert.Equal(-0.6, double.Parse(doc.Strings.GetValue(ValvivelHydrostaticsSchema.LcfFromMidship), System.Globalization.CultureInfo.InvariantCulture), 12);
            Assert.Equal("0.833", doc.Strings.GetValue(ValvivelHydrostaticsSchema.Gmt));
            Assert.Equal("HydroStab", doc.Strings.GetValue(ValvivelHydrostaticsSchema.Source));
            Assert.True(DateTime.UtcNow - DateTime.Parse(doc.Strings.GetValue(ValvivelHydrostaticsSchema.ComputedAt)).ToUniversalTime() < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void QuickGzViewerShowsTheCurveOfTheSelectedHull()
        {
            List<Guid> selected = csAppConfig.HullIds;
            Guid id = doc.Objects.AddBrep(box, new ObjectAttributes());
            try
            {
                // No hull selected: a message and no curve.
                csAppConfig.HullIds = new List<Guid>();
                csHullProvider.InvalidateCache();
                Assert.Equal(new[] { ": Hull object not found." }, Modals.Answer(() => Gz(id)));

                // 49.2 t of sea water floats the box at z = 0: KB 0.5 m, BM 16/12 m; G at z = 0 is
                // 1 m above the keel, so GM = 0.833 m and, wall-sided, GZ(10°) = sin 10° (GM + BM/2 tan² 10°).
                csAppConfig.HullIds = new List<Guid> { id };
                csHullProvider.InvalidateCache();
                List<double> angles = null, gz = null;
                double gmt = 0;
                var seen = Modals.Answer(() => Gz(id), form =>
                {
                    angles = PanelTests.Field<List<double>>(form, "_anglesDeg");
                    gz = PanelTests.Field<List<double>>(form, "_gz");
                    gmt = PanelTests.Field<double>(form, "_initialGMt");
                    Assert.NotEmpty(PanelTests.Field<ListView>(form, "_listCriteria").Items);
                    form.Close();
                });
                Assert.Equal(new[] { "FormGZResults: GZ Curve & Stability Criteria — Valvivel Stability" }, seen);
                Assert.Equal(Enumerable.Range(0, 14).Select(i => 10.0 * i), angles);
                Assert.Equal(0.8333, gmt, 4);
                double phi = Math.PI / 18;
                Assert.Equal(Math.Sin(phi) * (0.8333 + 2.0 / 3 * Math.Pow(Math.Tan(phi), 2)), gz[1], 3);
                // On its side the box floats on a 3 m breadth with G 0.5 m off its middle.
                Assert.Equal(0.5, gz[9], 3);
            }
            finally
            {
                csAppConfig.HullIds = selected;
                csHullProvider.InvalidateCache();
            }
        }

        private static void Gz(Guid hullId) =>
            HydrostaticSolver.ShowGZFromSelectedHull(new Point3d(6000, 0, 0), 1025, 49.2, hullId);

        /// <summary>Runs the action; answers what it wrote to the command line.</summary>
        private static string Invoke(Action action)
        {
            var console = Console.Out;
            var output = new System.IO.StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
