using System;
using System.Collections.Generic;
using System.Linq;
using BrareLin.Tests.Host;
using BrareLin.View.Forms;
using Rhino.Geometry;
using TorriTra;
using Xunit;
using static BrareLin.Tests.Jobs.LoadCases.LoadCaseDesk;
using static BrareLin.Tests.Jobs.Tanks.TankDesk;

namespace BrareLin.Tests.Jobs.LoadCases
{
    /// <summary>
    /// The rules the load-case editor works by: totals and their mass-weighted centre, and the
    /// free-surface correction from each tank's free-surface moment.
    /// </summary>
    [Collection("Plug-in")]
    public class LoadCaseRuleTests : IDisposable
    {
        private readonly PluginFixture fixture;

        public LoadCaseRuleTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        public void Dispose()
        {
            Leave<FormLoadCaseItems>();
        }

        /// <summary>A new load case of the project, opened with Add.</summary>
        private FormLoadCaseItems NewCase(string name, params Compartment[] more)
        {
            var tab = OpenCases(fixture, name, out _, true, more);
            Click(tab, "btnAddTank");
            return Editor(tab);
        }

        private static LoadCaseItem Item(FormLoadCaseItems form, string name)
        {
            return Field<List<LoadCaseItem>>(form, "loadCaseItems").Single(i => i.CustomItemName == name);
        }

        private static double[] Figures(FormLoadCaseItems form, string name, Func<LoadCaseItem, double?>[] columns)
        {
            LoadCaseItem item = Item(form, name);
            return columns.Select(c => Math.Round(c(item) ?? 0, 6)).ToArray();
        }

        [Fact]
        public void TotalsAreTheSumOfMassesAtTheMassWeightedCentre()
        {
            FormLoadCaseItems form = NewCase("Totals");
            var grid = Grid(form);
            Type(grid, Row(form, "FW"), "colQuantity", "0.25");
            Type(grid, Row(form, "DO"), "colQuantity", "1");

            // Four crew of 80 kg at (3, 0.5, 3) m; the light ship stays one whatever is pasted.
            Click(form, "btnAddLoad");
            int crew = grid.CurrentCell.RowIndex;
            Type(grid, crew, "colItemName", "Crew");
            foreach (var (column, text) in new[] { ("colLongitudinalArm", "3"), ("colTransversalArm", "0.5"), ("colVerticalArm", "3"), ("colUnitMassTonne", "0.08"), ("colQuantity", "4") })
            {
                Type(grid, crew, column, text);
            }
            Paste(form, Row(form, "LightShip"), "colQuantity", "2");

            var mass = new Func<LoadCaseItem, double?>[] { i => double.Parse(i.TotalMassTonne, System.Globalization.CultureInfo.InvariantCulture), i => i.TotalVolume, i => i.UnitVolume };
            Assert.Equal(new[] { 20, 0, 0.0 }, Figures(form, "LightShip", mass));
            Assert.Equal(new[] { 1, 1, 4.0 }, Figures(form, "FW", mass));
            Assert.Equal(new[] { 1.7, 2, 2.0 }, Figures(form, "DO", mass));
            Assert.Equal(new[] { 0.32, 0, 0.0 }, Figures(form, "Crew", mass));
            Assert.Equal(new[] { 23.02, 3, 6.0 }, Figures(form, "Total Loadcase", mass));

            // (20·4 + 1·6 + 1.7·1.5 + 0.32·3) / 23.02 and so on.
            var centre = new Func<LoadCaseItem, double?>[] { i => i.LongitudinalArm, i => i.TransversalArm, i => i.VerticalArm };
            Assert.Equal(new[] { Math.Round(89.51 / 23.02, 6), Math.Round(0.16 / 23.02, 6), Math.Round(31.51 / 23.02, 6) }, Figures(form, "Total Loadcase", centre));
            Assert.StartsWith("Total Loadcase|||23.020|6.000|3.000|3.888|0.007|1.369|", Line(form, "Total Loadcase"));
        }

        [Fact]
        public void FreeSurfaceCorrectionIsTheSumOfMomentsOverTheMass()
        {
            // A V-shaped tank 2 m long, its sides rising from the keel line to ±1 m at 1 m: a
            // quarter of its 2 m³ fills to 0.5 m, where the surface is 1 m wide, centred 1/3 m
            // up: i = 2 · 1³ / 12. Its widest surface is 2 m: i = 2 · 2³ / 12.
            var v = new Mesh();
            foreach (var p in new[] { new Point3d(5000, 0, 0), new Point3d(5000, -1000, 1000), new Point3d(5000, 1000, 1000),
                new Point3d(7000, 0, 0), new Point3d(7000, -1000, 1000), new Point3d(7000, 1000, 1000) })
            {
                v.Vertices.Add(p);
            }
            foreach (int[] f in new[] { new[] { 0, 1, 2 }, new[] { 3, 5, 4 }, new[] { 0, 3, 4 }, new[] { 0, 4, 1 }, new[] { 0, 2, 5 }, new[] { 0, 5, 3 }, new[] { 1, 4, 5 }, new[] { 1, 5, 2 } })
            {
                v.Faces.AddFace(f[0], f[1], f[2]);
            }
            Compartment vee = Picked("Vee", v, "Tank");
            vee.Volume = 2;

            FormLoadCaseItems form = NewCase("Free surface", vee);
            var grid = Grid(form);
            Type(grid, Row(form, "FW"), "colQuantity", "0");
            Type(grid, Row(form, "DO"), "colQuantity", "1");
            Type(grid, Row(form, "Vee"), "colQuantity", "0.25");
            Paste(form, Row(form, "FW"), "colFsmType", "Actual");
            Paste(form, Row(form, "DO"), "colFsmType", "Max");

            // Actual: at the fill level; an empty or full tank has no free surface.
            Paste(form, Row(form, "Vee"), "colFsmType", "Actual");
            var fsm = new Func<LoadCaseItem, double?>[] { i => i.TotalFSMTonne, i => i.VerticalArm };
            Assert.Equal(new[] { 0, 0.0 }, Figures(form, "FW", fsm).Take(1).Concat(Figures(form, "DO", fsm).Take(1)));
            Assert.Equal(new[] { Math.Round(2.0 / 12, 6), Math.Round(1.0 / 3, 6) }, Figures(form, "Vee", fsm));
            double vcg = (20 * 1.5 + 1.7 * 0.25 + 0.5 / 3) / 22.2;
            Assert.Equal(Math.Round(vcg, 6), Figures(form, "Total Loadcase", fsm)[1]);
            Assert.Equal(new[] { Math.Round(2.0 / 12, 6), Math.Round(2.0 / 12 / 22.2, 6) }, Figures(form, "FS correction", fsm));
            Assert.Equal(Math.Round(vcg + 2.0 / 12 / 22.2, 6), Figures(form, "VCG fluid", fsm)[1]);

            // Max: the largest over the fill range.
            Paste(form, Row(form, "Vee"), "colFsmType", "Max");
            Assert.Equal(16.0 / 12, Item(form, "Vee").TotalFSMTonne.Value, 4);
            Assert.Equal(16.0 / 12 / 22.2, Item(form, "FS correction").VerticalArm.Value, 6);

            // User defined: the moment typed in stays as typed.
            Paste(form, Row(form, "Vee"), "colFsmType", "UserDefined");
            Paste(form, Row(form, "Vee"), "colTotalFsmTonne", "0.9");
            Assert.Equal(new[] { 0.9, Math.Round(0.9 / 22.2, 6) }, Figures(form, "FS correction", fsm));
            Assert.Equal("VCG fluid||||||||" + (vcg + 0.9 / 22.2).ToString("0.000") + "|", Line(form, "VCG fluid"));
        }
    }
}
