/*
 * Drives a headless Eto job through three checks of the weight logic: single-object weights and
 * centroids, report totals and the CG marker, and a material library change flowing to weight
 * entries and pushed rows. Each check opens its own EtoJob and disposes it. Objects get weight
 * entries through WeightData, and the calculator, the report dialog or the CG handler read those
 * entries back. Modal dialogs are answered by assigning HeadlessPlatform.ModalHook before the
 * click that opens them. The third check also writes a project to the database shared through the
 * fixture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrareLin.Logic.Weight;
using BrareLin.Tests.Db;
using BrareLin.Tests.Host;
using Eto.Forms;
using Eto.Headless;
using Rhino;
using Rhino.Geometry;
using TorriTra.DataAccessLayer;
using Xunit;

namespace BrareLin.Tests.Jobs.Eto
{
    /// <summary>
    /// The rules the geometry weight jobs rest on: how plates, beams and solids weigh, how the
    /// report totals them and finds their CG, and how a material change reaches the layers on
    /// the objects and the rows pushed to the project.
    /// </summary>
    [Collection("Plug-in")]
    public class WeightRuleTests
    {
        /// <summary>
        /// Shared plug-in fixture. xUnit gives every class in the "Plug-in" collection the same
        /// instance and runs them one at a time; only its Db is used here.
        /// </summary>
        private readonly PluginFixture fixture;

        public WeightRuleTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Replaces the object's weight entries with a single one, then returns the only result the
        /// calculator yields for it. It returns null when the geometry cannot give that measure,
        /// and SingleOrDefault throws if more than one result comes back.
        /// </summary>
        private static WeightResult Weigh(EtoJob job, Guid id, string name, WeightType type, double unitWeight)
        {
            var obj = job.Doc.Objects.FindId(id);
            WeightData.Assign(obj, name, type, unitWeight);
            return GeometryWeightCalculator.ComputeAll(job.Doc, obj).SingleOrDefault();
        }

        [Fact]
        public void PlatesBeamsAndSolidsWeighByAreaLengthAndVolumeInMetres()
        {
            using (var job = new EtoJob())
            {
                // A plate: area x thickness x density, 2 m2 of 6 mm steel (7850 kg/m3 x 0.006 m).
                var plate = Weigh(job, job.Plate(0, 0, 0, 2000, 1000), "PL6-Steel", WeightType.Area, 7850 * 0.006);
                // 2000 × 1000 mm gives 2 m2, and 2 × 47.1 = 94.2 kg; the centroid stays in model
                // millimetres.
                Assert.Equal(2.0, plate.Quantity, 9);
                Assert.Equal(94.2, plate.WeightKg, 9);
                Assert.Equal(new Point3d(1000, 500, 0), plate.Centroid);

                // A beam: length x kg/m, the kg/m from the profile's section area and density.
                double tee = new BeamProfile { WebH = 100, WebTw = 8, FlangeBf = 100, FlangeTf = 8 }.KgPerM(7850);
                // The web and flange are each 100 × 8 mm = 800 mm2, so 1600 mm2 = 0.0016 m2, and ×
                // 7850 = 12.56 kg/m.
                Assert.Equal(12.56, tee, 9);
                // With no flange set, only the web's 60 × 6 = 360 mm2 counts: 0.00036 × 7850 =
                // 2.826.
                Assert.Equal(2.826, new BeamProfile { WebH = 60, WebTw = 6 }.KgPerM(7850), 9);
                var bent = new PolylineCurve(new[] { Point3d.Origin, new Point3d(2000, 0, 0), new Point3d(2000, 1000, 0) });
                var beam = Weigh(job, job.Doc.Objects.AddCurve(bent), "T100x8+100x8", WeightType.Length, tee);
                // The two legs measure 2000 + 1000 = 3000 mm = 3 m, and 3 × 12.56 = 37.68 kg.
                Assert.Equal(37.68, beam.WeightKg, 9);
                // The centroid is the length-weighted mean of the leg midpoints, (1000, 0) over
                // 2000 and (2000, 500) over 1000, giving X ≈ 1333.3 and Y ≈ 166.7.
                Assert.Equal((1000 * 2000 + 2000 * 1000) / 3000.0, beam.Centroid.X, 6);
                Assert.Equal(500 * 1000 / 3000.0, beam.Centroid.Y, 6);

                // A solid: volume x density, as a polysurface and as a closed mesh.
                var box = new BoundingBox(Point3d.Origin, new Point3d(1000, 500, 200));
                // 1000 × 500 × 200 mm = 0.1 m3, and × 7850 = 785 kg.
                var solid = Weigh(job, job.Box(box.Min, box.Max), "Steel", WeightType.Volume, 7850);
                var closed = new Mesh();
                foreach (Mesh face in Mesh.CreateFromBrep(box.ToBrep(), MeshingParameters.FastRenderMesh))
                {
                    closed.Append(face);
                }
                // Welds the coincident vertices along shared edges so the appended faces become
                // one closed mesh, which a volume needs.
                closed.Vertices.CombineIdentical(true, true);
                var mesh = Weigh(job, job.Doc.Objects.AddMesh(closed, null), "Steel", WeightType.Volume, 7850);
                // Both weights are rounded to 9 places so the polysurface and the mesh can be
                // compared in one assertion.
                Assert.Equal(new[] { 785.0, 785.0 }, new[] { solid.WeightKg, mesh.WeightKg }.Select(w => Math.Round(w, 9)));
                Assert.Equal(new Point3d(500, 250, 100), solid.Centroid);

                // A layer the geometry cannot measure gives nothing: a volume on an open plate,
                // an area on a curve.
                Assert.Null(Weigh(job, job.Plate(0, 0, 0, 1000, 1000), "Steel", WeightType.Volume, 7850));
                Assert.Null(Weigh(job, job.Line(Point3d.Origin, new Point3d(1000, 0, 0)), "Paint", WeightType.Area, 1.5));

                // The same plate drawn in a metre model weighs the same.
                job.Doc.ModelUnitSystem = UnitSystem.Meters;
                // The plate is now 2 × 1 m and the unit weight is still 7850 × 0.006 = 47.1, so
                // the area must not be scaled again.
                Assert.Equal(94.2, Weigh(job, job.Plate(0, 0, 0, 2, 1), "PL6-Steel", WeightType.Area, 47.1).WeightKg, 9);
            }
        }

        [Fact]
        public void ReportTotalIsTheSumAndTheCgTheWeightedMeanOfEveryLayer()
        {
            using (var job = new EtoJob())
            {
                Guid lower = job.Plate(0, 0, 0, 2000, 1000);
                Guid upper = job.Plate(0, 0, 1000, 1000, 1000);
                Guid block = job.Box(Point3d.Origin, new Point3d(1000, 500, 200));
                Guid rail = job.Line(new Point3d(0, 0, 500), new Point3d(3000, 0, 500));
                // The lower plate carries two layers, PL5 at 2 × 40 = 80 kg and Paint at 2 × 1.5 =
                // 3 kg, both at its centroid.
                WeightData.AssignMany(job.Doc.Objects.FindId(lower), new[] { new WeightEntry("PL5", WeightType.Area, 40), new WeightEntry("Paint", WeightType.Area, 1.5) });
                WeightData.Assign(job.Doc.Objects.FindId(upper), "PL5", WeightType.Area, 40);
                WeightData.Assign(job.Doc.Objects.FindId(block), "Block", WeightType.Volume, 7850);
                WeightData.Assign(job.Doc.Objects.FindId(rail), "PL5", WeightType.Length, 2);

                // 80 + 3 kg at (1000, 500, 0), 40 kg at (500, 500, 1000), 785 kg at (500, 250, 100)
                // and 6 kg at (1500, 0, 500).
                double total = 80 + 3 + 40 + 785 + 6;
                // Each layer's weight times its centroid, summed and divided by 914 kg.
                var cg = new Point3d(
                    (83 * 1000 + 40 * 500 + 785 * 500 + 6 * 1500) / total,
                    (83 * 500 + 40 * 500 + 785 * 250) / total,
                    (40 * 1000 + 785 * 100 + 6 * 500) / total);
                job.Click("btnCalculateWeight", "_Enter");
                var report = EtoJob.Report;
                // Invariant culture keeps the decimal point fixed whatever the machine's locale.
                Assert.Equal(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "TOTAL: 914.00 kg      LCG: {0:F2}   TCG: {1:F2}   VCG: {2:F2}  (model units)", cg.X, cg.Y, cg.Z),
                    report.Children.OfType<Label>().Single(l => l.Text.StartsWith("TOTAL")).Text);

                // One row per name and type; a row's CG is the weighted mean of its objects.
                var grid = report.Children.OfType<GridView>().First();
                // The PL5 Area row sums two plates, 3 m2 and 120 kg. Its CG is (80 × 1000 + 40 ×
                // 500) / 120 ≈ 833.3 in X and 40 × 1000 / 120 ≈ 333.3 in Z.
                Assert.Equal(new[]
                {
                    "True | Block | Volume | 1 | 0.100 m3 | 7850.000 | 785.00 | 500.0 | 250.0 | 100.0",
                    "True | PL5 | Area | 2 | 3.000 m2 | 40.000 | 120.00 | 833.3 | 500.0 | 333.3",
                    "True | PL5 | Length | 1 | 3.000 m | 2.000 | 6.00 | 1500.0 | 0.0 | 500.0",
                    "True | Paint | Area | 1 | 2.000 m2 | 1.500 | 3.00 | 1000.0 | 500.0 | 0.0"
                }, Enumerable.Range(0, 4).Select(r => EtoJob.Row(grid, r)));
                EtoJob.Button(report, "Close").PerformClick();
                // The marker is the point object tagged with user string NSH_CGMarker = "1", which
                // Single requires to be unique.
                Func<Rhino.Geometry.Point> marker = () => job.Doc.Objects
                    .Where(o => o.Attributes.GetUserString("NSH_CGMarker") == "1").Select(o => o.Geometry).OfType<Rhino.Geometry.Point>().Single();
                Assert.True(marker().Location.DistanceTo(cg) < 1e-9);

                // A weight change moves the marker; hidden objects and the marker itself do not count.
                WeightData.Assign(job.Doc.Objects.FindId(upper), "PL5", WeightType.Area, 80);
                job.Doc.Objects.Hide(rail, true);
                Assert.True(csGeometryWeightHandler.UpdateCgMarker(job.Doc));
                total = 83 + 80 + 785;
                var moved = new Point3d((83 * 1000 + 80 * 500 + 785 * 500) / total, (83 * 500 + 80 * 500 + 785 * 250) / total, (80 * 1000 + 785 * 100) / total);
                Assert.True(marker().Location.DistanceTo(moved) < 1e-9);
                Assert.Equal("CG  948.0 kg", job.Doc.Objects.Select(o => o.Geometry).OfType<TextDot>().Single().Text);
            }
        }

        [Fact]
        public void MaterialChangeIsReappliedToTheLayersAndToThePushedRows()
        {
            using (var job = new EtoJob())
            {
                // A fresh project in the fixture database, so the pushed rows belong only to this
                // check.
                int yachtId = ProjectDbTests.NewProject(fixture.Db, "Reapply");
                job.SelectProject(yachtId);
                var library = MaterialStore.Load();
                // The preset is added only when missing, so a library kept from an earlier run is
                // reused as it is.
                if (MaterialStore.FindByNameType(library, "PL6-Alu", WeightType.Area) == null)
                {
                    library.Add(new MaterialDef { Name = "PL6-Alu", Type = WeightType.Area, UnitWeight = 16.2 });
                    Assert.False(MaterialStore.Save(library).Failed);
                }
                var preset = MaterialJobTests.Library("PL6-Alu", WeightType.Area);
                Guid plate = job.Plate(0, 0, 0, 2000, 1000);
                Guid other = job.Plate(0, 0, 1000, 1000, 1000);
                // Passing the preset's id links this entry to the library preset; the Paint entry
                // gets no id and stays at 1.5 later.
                WeightData.Assign(job.Doc.Objects.FindId(plate), "Hull plate", WeightType.Area, preset.UnitWeight, preset.EffectiveId);
                WeightData.Assign(job.Doc.Objects.FindId(other), "Paint", WeightType.Area, 1.5);

                // Push the plate's row (2 m2 of PL6-Alu) to the project.
                HeadlessPlatform.ModalHook = d => EtoJob.Button(d, "Push").PerformClick();
                job.Click("btnCalculateWeight", "_Enter");
                var grid = EtoJob.Report.Children.OfType<GridView>().First();
                // Unchecks the Paint row, column 0, so only the Hull plate row is pushed.
                grid.EditCell(EtoJob.RowOf<View.EtoDialogs.ReportRow>(grid, r => r.Name == "Paint"), 0, (bool?)false);
                EtoJob.Button(EtoJob.Report, "Push to ValvivelWeight...").PerformClick();
                EtoJob.Report.Close();
                var row = repoWeightInfo.GetWeightInfoByYachtId(yachtId).Single(w => w.Item == "Hull plate");
                // 2 m2 × 16.2 = 32.4 kg.
                Assert.Equal(2 * preset.UnitWeight, row.Weight, 9);

                // The preset goes from 16.2 to 20 kg/m2 in the library.
                HeadlessPlatform.ModalHook = d =>
                {
                    var presets = d.Children.OfType<GridView>().First();
                    // Selects the PL6-Alu row, then sets the second text box, the unit weight, to
                    // 20 before updating and saving.
                    presets.ClickCell(EtoJob.RowOf<MaterialDef>(presets, m => m.Name == "PL6-Alu"), 1);
                    EtoJob.Boxes(d)[1].Text = "20";
                    EtoJob.Button(d, "Update selected").PerformClick();
                    EtoJob.Button(d, "Save && Close").PerformClick();
                };
                job.Click("btnWeightMaterials");

                // The second-to-last message lists each changed preset with its old and new unit
                // weight and the layers it reached; the last message sums them up.
                Assert.Contains("• PL6-Alu (Area):  16.2 → 20 kg/m2   [1 layer(s) on 1 object(s)]", job.Messages[job.Messages.Count - 2]);
                Assert.StartsWith("Material library: 1 weight item(s) were updated automatically", job.Messages.Last());
                Assert.Equal("Hull plate|Area|20", job.Entries(plate));
                Assert.Equal("Paint|Area|1.5", job.Entries(other));
                row = repoWeightInfo.GetWeightInfoByYachtId(yachtId).Single(w => w.ID == row.ID);
                // The row is one piece of 2 m2: 40 kg a piece and in all.
                Assert.Equal(new[] { 40.0, 40.0 }, new[] { row.Weight, row.UnitWeight.Value });
            }
        }
    }
}
