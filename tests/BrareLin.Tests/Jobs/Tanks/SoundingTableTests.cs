/*
 * Drives the tank sounding-table feature end to end: the calibration command on picked solids, the
 * Tanks tab button on project or picked tanks, the table window's Copy and .xls export, and the
 * calculator's brep and mesh routes on a box tank. Each UI test selects solids in the active Rhino
 * document or opens a project through TankDesk, then reads the resulting TankVolumesForm. It reads
 * the window's one combo box and one grid, or the .xls file that Export writes. Tests share the
 * "Plug-in" collection and so the same document and panel. Dispose closes every table window
 * afterwards, so each test expects to find none open at its start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Tests.Host;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static BrareLin.Tests.Jobs.Tanks.TankDesk;
using static BrareLin.View.Commands.CmdTankCalibrationVolume;

namespace BrareLin.Tests.Jobs.Tanks
{
    /// <summary>
    /// Sounding tables: the command for picked solids, the Tanks tab button, the
    /// table window's copy and .xls export, and the volumes of a box tank level by level.
    /// </summary>
    [Collection("Plug-in")]
    public class SoundingTableTests : IDisposable
    {
        /// <summary>
        /// The shared plug-in fixture; only the Tanks tab test uses it, to create a database
        /// project.
        /// </summary>
        private readonly PluginFixture fixture;

        public SoundingTableTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        public void Dispose()
        {
            // Closes any table windows left open and brings the Hydrostatics tab back to the
            // front, so the next test in the collection finds the panel as it expects.
            Leave<TankVolumesForm>();
        }

        /// <summary>The table window's tanks and, per tank, its rows as shown.</summary>
        private static Dictionary<string, string[][]> Tables(TankVolumesForm form)
        {
            var combo = form.Controls.OfType<ComboBox>().Single();
            var grid = form.Controls.OfType<DataGridView>().Single();
            var tables = new Dictionary<string, string[][]>();
            // Selecting each combo entry switches the grid to that tank, so the grid is read after
            // every switch and stored under the entry's text.
            for (int i = 0; i < combo.Items.Count; i++)
            {
                combo.SelectedIndex = i;
                tables[(string)combo.Items[i]] = grid.Rows.Cast<DataGridViewRow>()
                    .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).ToArray()).ToArray();
            }
            // Leaves the window showing the first tank again.
            combo.SelectedIndex = 0;
            return tables;
        }

        /// <summary>Two solids in the model: "FO 1" (1 × 2 m, 100–300 mm up) and an unnamed 1 × 1 m one, 120 mm high.</summary>
        private static Guid[] AddTwoSolids(RhinoDoc doc)
        {
            // FO 1 holds 1 × 2 × 0.2 = 0.4 m³ and sits 100 mm above world zero; the second holds 1
            // × 1 × 0.12 = 0.12 m³.
            return new[]
            {
                doc.Objects.AddBrep(new BoundingBox(new Point3d(0, 0, 100), new Point3d(1000, 2000, 300)).ToBrep(), new ObjectAttributes { Name = "FO 1" }),
                doc.Objects.AddBrep(new BoundingBox(new Point3d(2000, 0, 0), new Point3d(3000, 1000, 120)).ToBrep(), new ObjectAttributes())
            };
        }

        [Fact]
        public void CommandTabulatesThePickedSolids()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Clears any earlier selection so that only the solids this test selects are
            // tabulated.
            doc.Objects.UnselectAll();
            Guid[] ids = AddTwoSolids(doc);

            // Nothing picked: the command fails and shows no table.
            Modals.Answer(() => RhinoApp.RunScript("_CmdTankCalibrationVolume _Enter", false));
            Assert.Equal(Result.Failure, Command.LastCommandResult);
            Assert.Empty(Forms<TankVolumesForm>());

            foreach (Guid id in ids)
            {
                doc.Objects.Select(id, true);
            }
            Assert.True(RhinoApp.RunScript("_CmdTankCalibrationVolume", false));
            Assert.Equal(Result.Success, Command.LastCommandResult);

            // 50 mm steps from each tank's bottom, then FULL; volumes in m³ and centroids in m.
            var tables = Tables(Assert.Single(Forms<TankVolumesForm>()));
            // The unnamed solid is listed as "Tank_2".
            Assert.Equal(new[] { "FO 1", "Tank_2" }, tables.Keys);
            // First row worked: 50 of 200 mm is 25.0 %, 1 × 2 × 0.05 = 0.1 m³, and the centroid is
            // 25 mm up the fill, so cz = (100 + 25) mm = 0.125 m.
            Assert.Equal(new[] { "50", "25.0", "0.1", "25.0", "0.5", "1", "0.125" }, tables["FO 1"][0]);
            // After the 50, 100, 150 and 200 rows comes FULL: 0.4 m³, with cz (100 + 100) mm = 0.2
            // m.
            Assert.Equal(new[] { "FULL", "100.0", "0.4", "100.0", "0.5", "1", "0.2" }, tables["FO 1"][4]);
            Assert.Equal(new[] { "50", "100", "FULL" }, tables["Tank_2"].Select(r => r[0]));
            // h % for a 120 mm tank: 50/120 = 41.7 and 100/120 = 83.3.
            Assert.Equal(new[] { "41.7", "83.3", "100.0" }, tables["Tank_2"].Select(r => r[1]));
            Assert.Equal(new[] { "0.05", "0.1", "0.12" }, tables["Tank_2"].Select(r => r[2]));
        }

        [Fact]
        public void TanksTabTabulatesTheProjectTanksOrPickedOnes()
        {
            // FW lies wholly inside the box hull, so cutting it out leaves 1 × 2 × 0.5 = 1 m³;
            // Void is a compartment.
            var panel = Open(fixture, "Sounding", out _, true,
                Box("FW", 5000, 6000, -1000, 1000, 0, 500),
                Box("Void", 1000, 2000, -1000, 1000, 0, 1000, 0, "Compartment"));
            var tanks = Show<View.UserControls.ucTanks>(panel);

            Field<TextBox>(tanks, "tboxHeightInterval").Text = "x";
            // The interval is validated before any calculation, so no table window opens.
            Assert.Equal(new[] { "Invalid Value: Please enter a valid height interval." }, Click(tanks, "btnCalculateTankSoundingTables"));
            Assert.Empty(Forms<TankVolumesForm>());

            // Project tanks: each cut out of the hull; the compartment gets no table.
            Field<TextBox>(tanks, "tboxHeightInterval").Text = "250";
            Field<RadioButton>(tanks, "rBtnUseHydrostabTanks").Checked = true;
            Assert.Empty(Click(tanks, "btnCalculateTankSoundingTables"));
            var table = Assert.Single(Tables(Assert.Single(Forms<TankVolumesForm>())));
            Assert.Equal("FW", table.Key);
            // Columns h, h %, volume, cx and cz: at 250 mm FW holds 0.5 m³ with cz 0.125 m, and at
            // 500 mm it holds 1 m³ with cz 0.25 m.
            Assert.Equal(new[] { "250|50.0|0.5|5.5|0.125", "500|100.0|1|5.5|0.25", "FULL|100.0|1|5.5|0.25" },
                table.Value.Select(r => string.Join("|", r[0], r[1], r[2], r[4], r[6])));

            // Picked tanks: the preselected solid.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            doc.Objects.UnselectAll();
            doc.Objects.Select(AddTwoSolids(doc)[0], true);
            Field<RadioButton>(tanks, "rBtnSelectTanksFromCalculation").Checked = true;
            Assert.Empty(Click(tanks, "btnCalculateTankSoundingTables"));
            // Last, because the project-tank window from the step before is still open.
            table = Assert.Single(Tables(Forms<TankVolumesForm>().Last()));
            Assert.Equal("FO 1", table.Key);
            Assert.Equal(new[] { "250", "FULL" }, table.Value.Select(r => r[0]));
            // The FULL row gives FO 1's whole 0.4 m³.
            Assert.Equal("0.4", table.Value[1][2]);
        }

        [Fact]
        public void CopyAndExportTheTables()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            doc.Objects.UnselectAll();
            foreach (Guid id in AddTwoSolids(doc))
            {
                doc.Objects.Select(id, true);
            }
            RhinoApp.RunScript("_CmdTankCalibrationVolume", false);
            var form = Assert.Single(Forms<TankVolumesForm>());
            var grid = form.Controls.OfType<DataGridView>().Single();
            // Copy and Export are found by their text among the buttons of the window's one panel.
            var buttons = form.Controls.OfType<Panel>().Single().Controls.OfType<Button>().ToList();

            // Copy takes the selected rows in order, or every row when none is selected.
            grid.ClearSelection();
            // Row 3 is selected before row 1, yet the clipboard lists 100 before 200, so rows are
            // copied in grid order and follow a header line; the rows are FO 1's because the
            // window opens on the first tank.
            grid.Rows[3].Selected = true;
            grid.Rows[1].Selected = true;
            buttons.Single(b => b.Text == "Copy").PerformClick();
            Assert.Equal("h\th%\tvolume\tvol%\tcx\tcy\tcz\n100\t50.0\t0.2\t50.0\t0.5\t1\t0.15\n200\t100.0\t0.4\t100.0\t0.5\t1\t0.2\n",
                Clipboard.GetText().Replace("\r", ""));
            grid.ClearSelection();
            buttons.Single(b => b.Text == "Copy").PerformClick();
            // Six lines: the header and FO 1's five rows.
            Assert.Equal(6, Clipboard.GetText().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length);

            // Export: Cancel writes nothing; a name without the extension gets ".xls".
            string path = Path.Combine(Path.GetTempPath(), "tanks_" + Guid.NewGuid().ToString("N"));
            Button export = buttons.Single(b => b.Text == "Export to Excel (.xls)");
            // Accept types the name into the file dialog and presses its Cancel button.
            Modals.Answer(() => export.PerformClick(), f => Accept(f, path, "Cancel"));
            Assert.False(File.Exists(path + ".xls"));
            var seen = Modals.Answer(() => export.PerformClick(), f =>
            {
                // Any other box is closed unanswered; the last message seen confirms the written
                // file.
                if (f.Text == "Save Excel 97-2003 Workbook") Accept(f, path, "Save");
                else f.Close();
            });
            Assert.Equal("FileWrittenBox: BrareLin", seen.Last());

            using (var stream = File.OpenRead(path + ".xls"))
            {
                var book = new HSSFWorkbook(stream);
                // One sheet per tank, in the combo's order.
                Assert.Equal(new[] { "FO 1", "Tank_2" }, Enumerable.Range(0, book.NumberOfSheets).Select(i => book.GetSheetName(i)));
                ISheet sheet = book.GetSheetAt(1);
                Assert.Equal(new[] { "h (mm)", "h %", "volume (m^3)", "vol %", "cx (m)", "cy (m)", "cz (m)" },
                    sheet.GetRow(0).Cells.Select(c => c.StringCellValue));
                // Tank_2's first row is stored as numbers; cx 2.5 m is the middle of 2000–3000 mm,
                // cy 0.5 m is the middle of 0–1000 mm, and cz 0.025 m is half of the 50 mm fill.
                Assert.Equal(new[] { 50, 41.7, 0.05, 41.7, 2.5, 0.5, 0.025 }, sheet.GetRow(1).Cells.Select(c => Math.Round(c.NumericCellValue, 9)));
                Assert.Equal("FULL", sheet.GetRow(3).GetCell(0).StringCellValue);
                Assert.Equal(0.12, sheet.GetRow(3).GetCell(2).NumericCellValue, 9);
                // LastRowNum counts from zero: the header plus three rows.
                Assert.Equal(3, sheet.LastRowNum);
            }
            File.Delete(path + ".xls");
        }

        [Fact]
        public void BoxTankSoundingVolumesLevelByLevel()
        {
            // 2 m × 1.5 m and 230 mm high, from 100 mm up and again wholly below world zero: 0.15 m³
            // for each 50 mm, whole steps only, then FULL.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Declared outside the loop, so the tolerance check at the end reuses the last box,
            // the one below world zero.
            Brep box = null;
            foreach (double bottom in new[] { 100.0, -1100.0 })
            {
                box = new BoundingBox(new Point3d(1000, -1000, bottom), new Point3d(3000, 500, bottom + 230)).ToBrep();
                Assert.Equal(Result.Success, TankSoundingCalculator.CalculateTankSoundingTablesFromBreps(doc, new List<(string, Brep)> { ("T", box) }, 50, out var fromBreps));
                // The mesh route gets the same box as one mesh built from the brep's face meshes,
                // and both routes must give the same table.
                var mesh = new Mesh();
                foreach (Mesh face in Mesh.CreateFromBrep(box, MeshingParameters.FastRenderMesh))
                {
                    mesh.Append(face);
                }
                Assert.Equal(Result.Success, TankSoundingCalculator.CalculateTankSoundingTablesFromMeshes(doc, new List<(string, Mesh)> { ("T", mesh) }, 50, out var fromMeshes));

                foreach (TankResult tank in new[] { fromBreps.Single(), fromMeshes.Single() })
                {
                    Assert.Equal(230, tank.TotalHeight, 9);
                    // 230 is not a multiple of 50, so after 200 only the FULL row at the tank's
                    // own height follows.
                    Assert.Equal(new[] { 50.0, 100, 150, 200, 230 }, tank.Rows.Select(r => r.LocalH));
                    Assert.Equal(new[] { false, false, false, false, true }, tank.Rows.Select(r => r.IsFull));
                    // 2 m × 1.5 m × 0.05 m = 0.15 m³ per step, and 0.69 m³ when full; VolFactor
                    // turns document volume into m³.
                    Assert.Equal(new[] { 0.15, 0.30, 0.45, 0.60, 0.69 }, tank.Rows.Select(r => Math.Round(r.VolumeDoc * tank.VolFactor, 9)));
                    // The centroid sits halfway up the fill, at bottom + h/2; with the bottom at
                    // −1100 mm the first row gives −1.075 m.
                    Assert.Equal(new[] { 25.0, 50, 75, 100, 115 }.Select(z => Math.Round((bottom + z) / 1000, 9)),
                        tank.Rows.Select(r => Math.Round(r.CentroidDoc.Value.Z * tank.LenFactor, 9)));
                    // Level by level, the centroid keeps to the box's plan centre: x midway
                    // between 1000 and 3000, y midway between −1000 and 500.
                    Assert.All(tank.Rows, r => Assert.True(new Point3d(2000, -250, r.CentroidDoc.Value.Z).DistanceTo(r.CentroidDoc.Value) < 1e-6));
                }
            }

            // A step no larger than the model tolerance is refused.
            Assert.Equal(Result.Failure, TankSoundingCalculator.CalculateTankSoundingTablesFromBreps(doc, new List<(string, Brep)> { ("T", box) }, doc.ModelAbsoluteTolerance, out _));
        }
    }
}
