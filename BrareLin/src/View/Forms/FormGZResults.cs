/*
 * Displays a heel-angle versus GZ curve above a colour-coded table of stability criteria results,
 * and exports both by clipboard, an .xls workbook or a PDF booklet. The constructor stores the
 * data, builds the OxyPlot model once and keeps it so the PDF export renders the same chart, fills
 * the table and lays out a bottom button bar. The table, clipboard text, worksheet and booklet all
 * get their text from the same RequiredText, ValueText and StatusText helpers, so they show
 * identical wording. Angles and GZ values are paired by index, and the plot, copy and Excel export
 * use only the first min(count) pairs. OnLoad sets the splitter position once the form has its
 * real height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Model;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.WindowsForms;
using BrareLin.Properties;
using Excel = Microsoft.Office.Interop.Excel;
using HorizontalAlignment = System.Windows.Forms.HorizontalAlignment;

namespace BrareLin.View.Forms
{
    /// <summary>
    /// WinForms GZ results window: OxyPlot curve on top + colored criteria table.
    /// </summary>
    public class FormGZResults : Form
    {
        readonly PlotView _plotView;
        readonly ListView _listCriteria;
        readonly SplitContainer _split;
        readonly Panel _bottomBar;
        readonly Button _btnCopy;
        readonly Button _btnExcel;
        readonly Button _btnPdf;

        readonly List<double> _anglesDeg;
        readonly List<double> _gz;
        readonly List<CriterionResult> _criteria;
        readonly double _initialGMt;
        readonly GZReportInputs _inputs;
        readonly PlotModel _plotModel;

        public FormGZResults(
            List<double> anglesDeg,
            List<double> gz_m,
            List<CriterionResult> criteria,
            double initialGMt,
            GZReportInputs inputs = null)
        {
            // Null lists become empty ones so every later Count and foreach works without null
            // checks; non-null lists are kept by reference, not copied.
            _anglesDeg = anglesDeg ?? new List<double>();
            _gz = gz_m ?? new List<double>();
            _criteria = criteria ?? new List<CriterionResult>();
            _initialGMt = initialGMt;
            // May stay null; it is passed unchanged to the PDF builder.
            _inputs = inputs;

            Text = "GZ Curve & Stability Criteria — Valvivel Stability";
            Width = 900;
            Height = 740;
            StartPosition = FormStartPosition.CenterScreen;

            // Any failure loading the icon is swallowed so the window still opens with the default
            // icon.
            try { Icon = Properties.Resources.Logo5_icon; } catch { }

            // Horizontal orientation stacks Panel1 (the plot) above Panel2 (the criteria table).
            _split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal
            };

            // Kept in a field because BtnPdf_Click exports this same model to a PNG for the
            // booklet.
            _plotModel = BuildPlot(_anglesDeg, _gz);
            _plotView = new PlotView
            {
                Dock = DockStyle.Fill,
                Model = _plotModel
            };
            _split.Panel1.Controls.Add(_plotView);

            _listCriteria = new ListView
            {
                Dock = DockStyle.Fill,
                View = System.Windows.Forms.View.Details,
                FullRowSelect = true,
                GridLines = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                MultiSelect = true
            };
            // These five columns match, in order, the text and four subitems PopulateList adds per
            // row and the headers used by the copy and Excel exports.
            _listCriteria.Columns.Add("Section", 180);
            _listCriteria.Columns.Add("Criterion", 220);
            _listCriteria.Columns.Add("Required", 110, HorizontalAlignment.Right);
            _listCriteria.Columns.Add("Value", 110, HorizontalAlignment.Right);
            _listCriteria.Columns.Add("Status", 90, HorizontalAlignment.Center);

            PopulateList(_criteria);
            _split.Panel2.Controls.Add(_listCriteria);

            _bottomBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 46
            };

            _btnExcel = new Button
            {
                Text = "Export to Excel",
                Width = 130,
                Height = 28,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _btnExcel.Click += BtnExcel_Click;

            _btnPdf = new Button
            {
                Text = "Export PDF",
                Width = 120,
                Height = 28,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _btnPdf.Click += BtnPdf_Click;

            _btnCopy = new Button
            {
                Text = "Copy Table",
                Width = 110,
                Height = 28,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _btnCopy.Click += BtnCopy_Click;

            _bottomBar.Controls.Add(_btnCopy);
            _bottomBar.Controls.Add(_btnExcel);
            _bottomBar.Controls.Add(_btnPdf);
            // The buttons are placed by hand rather than laid out, so they are positioned once now
            // and again on every resize of the bar.
            PositionButtons();
            _bottomBar.Resize += (s, e) => PositionButtons();

            // The bar is added last so WinForms docks it first, and the Fill-docked split
            // container then takes only the space above it; reversing these two calls would let
            // the split container cover the bar.
            Controls.Add(_split);
            Controls.Add(_bottomBar);
        }

        void PositionButtons()
        {
            // Buttons are laid out right to left with a 10 px right margin and 8 px gaps; with a
            // bar 900 px wide, PDF sits at x=770, Excel at 770-130-8=632 and Copy at
            // 632-110-8=514.
            _btnPdf.Location = new Point(_bottomBar.ClientSize.Width - _btnPdf.Width - 10, 9);
            _btnExcel.Location = new Point(_btnPdf.Left - _btnExcel.Width - 8, 9);
            _btnCopy.Location = new Point(_btnExcel.Left - _btnCopy.Width - 8, 9);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // Runs here rather than in the constructor because only now does the split
                // container have its final height; e.g. height 600 with both minimum sizes 25
                // gives half=300, max1=575, so the splitter goes to 300.
                int half = (int)(_split.Height * 0.5);
                int min1 = _split.Panel1MinSize;
                int max1 = _split.Height - _split.Panel2MinSize;
                // When the container is too small to fit both minimum sizes, the splitter is left
                // where it is; any exception from setting it is also ignored.
                if (max1 > min1)
                {
                    _split.SplitterDistance = Math.Min(Math.Max(half, min1), max1);
                }
            }
            catch { }
        }

        static PlotModel BuildPlot(List<double> anglesDeg, List<double> gz_m)
        {
            var model = new PlotModel { Title = "GZ Curve" };
            // The Catmull-Rom spline draws a smooth curve through the points, while the circle
            // markers show where the actual samples are.
            var series = new LineSeries
            {
                Title = "GZ",
                MarkerType = MarkerType.Circle,
                MarkerSize = 3,
                InterpolationAlgorithm = InterpolationAlgorithms.CatmullRomSpline
            };
            // Points pair angle i with GZ i; with 3 angles and 2 GZ values only 2 points are
            // plotted and the extra angle is ignored.
            int n = Math.Min(anglesDeg.Count, gz_m.Count);
            for (int i = 0; i < n; i++)
            {
                series.Points.Add(new DataPoint(anglesDeg[i], gz_m[i]));
            }
            model.Series.Add(series);

            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Heel (°)",
                MajorGridlineStyle = LineStyle.Dot
            });
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "GZ (m)",
                MajorGridlineStyle = LineStyle.Dot
            });
            return model;
        }

        /// <summary>
        /// Adds one row per criterion, filling the cells in column order and colouring the whole
        /// row by its pass state.
        /// </summary>
        void PopulateList(List<CriterionResult> criteria)
        {
            if (criteria == null) return;
            foreach (var c in criteria)
            {
                var item = new ListViewItem(c.Section ?? "");
                item.SubItems.Add(c.Name ?? "");
                item.SubItems.Add(RequiredText(c));
                item.SubItems.Add(ValueText(c));
                Color back;
                item.SubItems.Add(StatusText(c, out back));
                item.BackColor = back;
                _listCriteria.Items.Add(item);
            }
        }

        static string RequiredText(CriterionResult c)
        {
            // No required value gives an empty cell; otherwise Comparison, the formatted number
            // and Unit are joined, e.g. ">=", 0.2 and "m" give ">= 0.2 m", and Trim drops the
            // stray space when Comparison or Unit is empty.
            if (!c.Required.HasValue) return "";
            return (c.Comparison + " " + Fmt(c.Required.Value) + " " + c.Unit).Trim();
        }

        static string ValueText(CriterionResult c)
        {
            // Without an actual value the cell shows Note instead, or "-" when there is no note.
            if (!c.Actual.HasValue)
            {
                return string.IsNullOrEmpty(c.Note) ? "-" : c.Note;
            }
            return (Fmt(c.Actual.Value) + " " + c.Unit).Trim();
        }

        /// <summary>
        /// Three states: true gives "Pass" on light green, false gives "Fail" on light red, and
        /// anything else (such as no result) gives "-" on light grey.
        /// </summary>
        static string StatusText(CriterionResult c, out Color back)
        {
            if (c.Pass == true) { back = Color.FromArgb(214, 245, 214); return "Pass"; }
            if (c.Pass == false) { back = Color.FromArgb(250, 214, 214); return "Fail"; }
            back = Color.FromArgb(240, 240, 240);
            return "-";
        }

        static string Fmt(double v)
        {
            // Up to three decimals with trailing zeros dropped, using the invariant culture so the
            // decimal separator is always a dot; 0.2000 becomes "0.2" and 1.23456 becomes "1.235".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        void BtnCopy_Click(object sender, EventArgs e)
        {
            try
            {
                // The report always contains its headers, so the text passed to the clipboard is
                // never empty; a clipboard failure falls through to the error message below.
                Clipboard.SetText(BuildTabSeparatedReport());
                MessageBox.Show(
                    "GZ table and criteria copied to clipboard.",
                    "Copy Table",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Copy failed:\n" + ex.Message,
                    "Copy Table",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        string BuildTabSeparatedReport()
        {
            var sb = new StringBuilder();

            sb.AppendLine("GZ Curve");
            sb.AppendLine("Heel (deg)\tGZ (m)");
            int n = Math.Min(_anglesDeg.Count, _gz.Count);
            for (int i = 0; i < n; i++)
            {
                // GZ is written with up to four decimals here, one more than the angles and the
                // criteria values.
                sb.AppendLine(Fmt(_anglesDeg[i]) + "\t" + _gz[i].ToString("0.####", CultureInfo.InvariantCulture));
            }

            sb.AppendLine();
            sb.AppendLine("Stability Criteria");
            sb.AppendLine("Section\tCriterion\tRequired\tValue\tStatus");
            // Criteria rows reuse the table helpers, so the copied text matches what the window
            // shows; the colour output is discarded.
            foreach (var c in _criteria)
            {
                Color ignored;
                sb.AppendLine(string.Join("\t", new[]
                {
                    c.Section ?? "", c.Name ?? "", RequiredText(c), ValueText(c), StatusText(c, out ignored)
                }));
            }

            return sb.ToString();
        }

        void BtnExcel_Click(object sender, EventArgs e)
        {
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = "Export GZ Curve & Criteria";
                sfd.Filter = "Excel 97-2003 Workbook (*.xls)|*.xls";
                sfd.FileName = "GZ_Stability.xls";
                sfd.RestoreDirectory = true;
                if (sfd.ShowDialog(this) != DialogResult.OK) return;

                string path = sfd.FileName;
                // A missing extension is appended, so "report" becomes "report.xls" and
                // "report.xlsx" becomes "report.xlsx.xls".
                if (!path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase)) path += ".xls";

                try
                {
                    ExportToXls(path);
                    csLogger.msgBoxFileWritten("Saved:\n" + path, path);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        this,
                        "Excel export failed:\n" + ex.Message +
                        "\n\nRequires Windows + Excel installed (Microsoft Excel Object Library).",
                        "Export to Excel",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Writes the GZ curve and the criteria table to two worksheets of a new .xls workbook via Excel automation.
        /// </summary>
        void ExportToXls(string filePath)
        {
            Excel.Application excel = null;
            Excel.Workbook workbook = null;
            try
            {
                // Excel is created with its typed constructor, as the sounding-table export does; if
                // Excel is not installed this throws, and the caller reports it to the user.
                excel = new Excel.Application();
                // With alerts off, SaveAs overwrites an existing file without Excel prompting; the
                // save dialog's own overwrite prompt has already run.
                excel.DisplayAlerts = false;
                workbook = excel.Workbooks.Add(Type.Missing);

                // Worksheet indices in Excel automation are 1-based, so this reuses the first
                // sheet of the new workbook for the curve.
                var wsGz = (Excel.Worksheet)workbook.Worksheets[1];
                wsGz.Name = "GZ Curve";
                wsGz.Cells[1, 1] = "Heel (deg)";
                wsGz.Cells[1, 2] = "GZ (m)";
                int rr = 2;
                // Row 1 holds the headers, so data starts at row 2 and the loop stops at the
                // shorter of the two lists.
                for (int i = 0; i < _anglesDeg.Count && i < _gz.Count; i++)
                {
                    // Values go in as numbers, not formatted strings, so they stay usable in Excel
                    // formulas, whereas the criteria sheet receives the formatted display text.
                    wsGz.Cells[rr, 1] = _anglesDeg[i];
                    wsGz.Cells[rr, 2] = _gz[i];
                    rr++;
                }
                // Each worksheet's COM reference is released as soon as it is filled so it does
                // not keep Excel alive after Quit.
                if (Marshal.IsComObject(wsGz)) Marshal.ReleaseComObject(wsGz);

                // Adding after the current last sheet puts "Criteria" at the end of the workbook,
                // after "GZ Curve".
                var wsCr = (Excel.Worksheet)workbook.Worksheets.Add(After: workbook.Worksheets[workbook.Worksheets.Count]);
                wsCr.Name = "Criteria";
                wsCr.Cells[1, 1] = "Section";
                wsCr.Cells[1, 2] = "Criterion";
                wsCr.Cells[1, 3] = "Required";
                wsCr.Cells[1, 4] = "Value";
                wsCr.Cells[1, 5] = "Status";
                rr = 2;
                foreach (var c in _criteria)
                {
                    wsCr.Cells[rr, 1] = c.Section ?? "";
                    wsCr.Cells[rr, 2] = c.Name ?? "";
                    wsCr.Cells[rr, 3] = RequiredText(c);
                    wsCr.Cells[rr, 4] = ValueText(c);
                    Color ignored;
                    wsCr.Cells[rr, 5] = StatusText(c, out ignored);
                    rr++;
                }
                if (Marshal.IsComObject(wsCr)) Marshal.ReleaseComObject(wsCr);

                ((Excel._Workbook)workbook).SaveAs(
                    filePath,
                    Excel.XlFileFormat.xlWorkbookNormal,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Excel.XlSaveAsAccessMode.xlNoChange,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing);
            }
            finally
            {
                // Runs whether or not saving succeeded: the workbook is closed without saving
                // again, Excel is told to quit, and only then are the COM references released so
                // no Excel process is left behind.
                if (workbook != null) ((Excel._Workbook)workbook).Close(false, Type.Missing, Type.Missing);
                if (excel != null) excel.Quit();
                if (workbook != null && Marshal.IsComObject(workbook)) Marshal.ReleaseComObject(workbook);
                if (excel != null && Marshal.IsComObject(excel)) Marshal.ReleaseComObject(excel);
            }
        }

        void BtnPdf_Click(object sender, EventArgs e)
        {
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = "Export Stability Booklet";
                sfd.Filter = "PDF document (*.pdf)|*.pdf";
                sfd.FileName = "Stability_Booklet.pdf";
                sfd.RestoreDirectory = true;
                if (sfd.ShowDialog(this) != DialogResult.OK) return;

                string path = sfd.FileName;
                if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) path += ".pdf";

                string tempChart = null;
                try
                {
                    // A GUID in "N" form (32 hex digits, no hyphens) gives each export its own
                    // temp file, so two exports never overwrite each other's chart image.
                    tempChart = Path.Combine(Path.GetTempPath(), "nhs_gz_" + Guid.NewGuid().ToString("N") + ".png");
                    // The chart is rendered at 900 by 500 pixels from the same model shown in the
                    // window.
                    var png = new PngExporter { Width = 900, Height = 500 };
                    png.ExportToFile(_plotModel, tempChart);

                    // The project name from the running configuration wins; the saved setting is
                    // used only when that name is blank.
                    string project = !string.IsNullOrWhiteSpace(csAppConfig.projectName) ? csAppConfig.projectName : Settings.Default.ProjectName;
                    // Unlike the plot and Excel export, the full angle and GZ lists are passed as
                    // they are, along with the possibly null inputs.
                    StabilityBookletPdf.Build(
                        path,
                        Settings.Default.CompanyName,
                        Settings.Default.CompanyLogoPath,
                        project,
                        _inputs,
                        _anglesDeg,
                        _gz,
                        _criteria,
                        _initialGMt,
                        tempChart);

                    csLogger.msgBoxFileWritten("Saved:\n" + path, path);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        this,
                        "PDF export failed:\n" + ex.Message,
                        "Export PDF",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                finally
                {
                    try
                    {
                        // The temp image is removed on success and on failure; tempChart is still
                        // null if building its path threw, and a failed delete is ignored so it
                        // cannot replace the export's own message.
                        if (tempChart != null && File.Exists(tempChart)) File.Delete(tempChart);
                    }
                    catch { }
                }
            }
        }
    }
}
