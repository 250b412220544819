/*
 * Runs the GZ curve from the Hydrostatics tab and then works the results window it opens. It
 * checks what the window shows, what it copies to the clipboard, what it writes to an .xls
 * workbook and what it prints into a PDF booklet. Gz answers every modal form the run raises: the
 * heel dialog is accepted, the results window is handed to the test's action and then closed, save
 * dialogs are filled with the given path, and any other form is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Host;
using BrareLin.View.Forms;
using BrareLin.View.UserControls;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using OxyPlot.WindowsForms;
using Xunit;
using static BrareLin.Tests.Jobs.Hydro.HydroUi;

namespace BrareLin.Tests.Jobs.Hydro
{
    /// <summary>
    /// The GZ results window opened by the Hydrostatics tab's GZ Curve button for the box at
    /// 1 m draft, KG 1 m, heeled 0–90° in 5° steps: the window and its copy, the .xls
    /// export and the PDF booklet, each read back.
    /// </summary>
    [Collection("Plug-in")]
    public class GzWindowJobTests
    {
        private readonly PluginFixture fixture;

        public GzWindowJobTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Runs the GZ curve with the heel dialog's settings; <paramref name="inWindow"/> works the
        /// results window, whose save dialogs are answered with <paramref name="saveTo"/>.
        /// </summary>
        private List<string> Gz(Action<FormGZResults> inWindow, string saveTo = null)
        {
            // Opens the project with its hull loaded; without one the GZ run would be refused.
            ucAutoFloat hydro = Open(fixture, "GZ window", true, out _);
            return Click(hydro, "BtnShowGZ", f =>
            {
                if (f is FormHeelAngles)
                    All(f).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                else if (f is FormGZResults results)
                    f.BeginInvoke(new Action(() =>
                    {
                        inWindow(results);
                        f.Close();
                    }));
                else if (f.GetType().Name == "DialogForm")
                    SaveAs(f, saveTo);
                else
                    f.Close();
            });
        }

        [Fact]
        public void WindowShowsCurveAndCriteria_CopyPutsThemOnTheClipboard()
        {
            int points = 0;
            var rows = new List<string>();
            var seen = Gz(w =>
            {
                points = All(w).OfType<PlotView>().Single().Model.Series.OfType<OxyPlot.Series.LineSeries>().First().Points.Count;
                rows.AddRange(All(w).OfType<ListView>().Single().Items.Cast<ListViewItem>()
                    .Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
                Field<Button>(w, "_btnCopy").PerformClick();
            });

            Assert.Contains("Copy Table: GZ table and criteria copied to clipboard.", seen);
            // 0° to 90° in 5° steps gives 19 points.
            Assert.Equal(19, points);
            // GMt = T/2 + B²/12T − KG = 0.5 + 16/12 − 1 = 0.833 m for the 4 m wide box at 1 m
            // draft and KG 1 m.
            Assert.Contains("2.1 General intact stability | Initial GMt | >= 0.15 m | 0.833 m | Pass", rows);
            var text = Clipboard.GetText().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // The copied table is tab-separated, with a title and a header line first; heel 0 has
            // GZ 0.
            Assert.Equal(new[] { "GZ Curve", "Heel (deg)\tGZ (m)", "0\t0", "5\t0.0731" }, text.Take(4));
            Assert.Contains("Section\tCriterion\tRequired\tValue\tStatus", text);
            Assert.Contains("2.1 General intact stability\tInitial GMt\t>= 0.15 m\t0.833 m\tPass", text);
        }

        [Fact]
        public void ExcelExportWritesTheCurveAndTheCriteria()
        {
            string path = Path.Combine(TempFolder(), "gz");
            // The path has no extension; the export adds ".xls".
            var seen = Gz(w => Field<Button>(w, "_btnExcel").PerformClick(), path);

            Assert.Contains("DialogForm: Export GZ Curve & Criteria", seen);
            Assert.Contains("FileWrittenBox: BrareLin", seen);
            using (var stream = File.OpenRead(path + ".xls"))
            {
                var book = new HSSFWorkbook(stream);
                ISheet gz = book.GetSheet("GZ Curve");
                Assert.Equal("Heel (deg)", gz.GetRow(0).GetCell(0).StringCellValue);
                // Row 0 is the header, so 19 heel rows end at index 19, and row 2 is the 5° heel
                // that follows 0° in row 1.
                Assert.Equal(19, gz.LastRowNum);
                Assert.Equal(5, gz.GetRow(2).GetCell(0).NumericCellValue);
                Assert.Equal(0.0731, gz.GetRow(2).GetCell(1).NumericCellValue, 4);
                ISheet criteria = book.GetSheet("Criteria");
                // Criteria rows start after the header at row 1; columns 2 to 4 hold the required
                // value, the actual value and the status.
                var initialGm = Enumerable.Range(1, criteria.LastRowNum).Select(r => criteria.GetRow(r))
                    .Single(r => r.GetCell(1).StringCellValue == "Initial GMt");
                Assert.Equal(new[] { ">= 0.15 m", "0.833 m", "Pass" }, Enumerable.Range(2, 3).Select(c => initialGm.GetCell(c).StringCellValue));
            }
        }

        [Fact]
        public void PdfBookletHoldsTheProjectTheCurveAndTheVerdicts()
        {
            string path = Path.Combine(TempFolder(), "booklet.pdf");
            var seen = Gz(w => Field<Button>(w, "_btnPdf").PerformClick(), path);

            Assert.Contains("DialogForm: Export Stability Booklet", seen);
            Assert.Contains("FileWrittenBox: BrareLin", seen);
            string text = PdfText(path);
            Assert.Contains(csAppConfig.projectName, text);
            Assert.Contains("Stability Booklet", text);
            Assert.Contains("1. LightShip", text);
            // The regexes allow any spacing, since text extracted from a PDF separates columns
            // with varying whitespace.
            Assert.Matches(@"Immersion Tcp\s+0\.492 ton/cm", text);
            Assert.Matches(@"\n5\s+0\.0731\s*\n", text);
            Assert.Matches(@"Initial GMt\s+>= 0\.15 m\s+0\.833 m\s+Pass", text);
        }
    }
}
