/*
 * Runs the tank calibration command. It fixes a 50-unit step, lets the calculator collect the
 * selected tanks and build their tables, and then opens a window owned by Rhino's main window. The
 * window lists the tanks in a drop-down and shows the chosen one in a read-only grid. It can copy
 * rows as tab-separated text or export every tank to its own sheet of an Excel 97-2003 workbook
 * through Excel COM automation. TankResult and TankRow carry the tables from the calculator to the
 * window in document units, along with the factors that convert them for display.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Properties;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Excel = Microsoft.Office.Interop.Excel;

namespace BrareLin.View.Commands
{
    public partial class CmdTankCalibrationVolume : Command
    {
        /// <summary>
        /// Points to the most recently constructed command object; the constructor sets it.
        /// </summary>
        public static CmdTankCalibrationVolume Instance { get; private set; }

        public CmdTankCalibrationVolume()
        {
            Instance = this;
        }

        public override string EnglishName => "CmdTankCalibrationVolume";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The step is in document units, so in a millimetre model the rows are 50 mm apart.
            double step = 50.0;

            // Cancellation and calculation failure both end the command as Failure, and no window
            // opens.
            if (TankSoundingCalculator.CalculateTankSoundingTables(doc, mode, step, out var tankResults)
                != Result.Success)
                return Result.Failure;

            var formTanks = new TankVolumesForm(tankResults);
            // Show, not ShowDialog, so the window is modeless: the command returns while the table
            // stays open, owned by Rhino's main window.
            formTanks.Show(new RhinoWin32Window(RhinoApp.MainWindowHandle()));

            return Result.Success;
        }

        /// <summary>
        /// Makes a tank name acceptable as an Excel sheet name. The characters : \ / ? * [ ] are
        /// replaced with underscores, an empty result becomes "Tank", and the name is cut to 31
        /// characters. Example: " Tank A/B " becomes "Tank A_B".
        /// </summary>
        private static string MakeSafeSheetName(string name)
        {
            string s = (name ?? "").Trim();
            foreach (var ch in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                s = s.Replace(ch, '_');

            if (s.Length == 0) s = "Tank";
            if (s.Length > 31) s = s.Substring(0, 31);

            return s;
        }

        /// <summary>
        /// An alternative way to close a Brep. Each face is duplicated on its own, the faces are
        /// rejoined within tol, and the joined piece with the largest bounding-box diagonal is kept
        /// and its planar openings are capped. Unlike the calculator's version, the result is
        /// returned even if it is still open, and the plain copy is returned when the faces cannot
        /// be duplicated or joined.
        /// </summary>
        private static Brep EnsureSolidBestEffort(Brep brep, double tol)
        {
            if (brep == null) return null;

            var b = brep.DuplicateBrep();
            if (b.IsSolid) return b;

            var faceBreps = new List<Brep>();
            foreach (var f in b.Faces)
            {
                var fb = f.DuplicateFace(true);
                if (fb != null) faceBreps.Add(fb);
            }
            if (faceBreps.Count == 0) return b;

            var joined = Brep.JoinBreps(faceBreps, tol);
            if (joined == null || joined.Length == 0) return b;

            var best = joined
                .OrderByDescending(br => br.GetBoundingBox(true).Diagonal.Length)
                .FirstOrDefault();

            if (best == null) return b;

            var capped = best.CapPlanarHoles(tol);
            if (capped != null) best = capped;

            return best;
        }

        private static Brep MakeCutterBox(BoundingBox bbox, double h, HeightMode mode, double tol)
        {
            // The XY padding is at least one document unit, or ten tolerances if that is larger.
            // Example: tol = 0.01 gives pad = 1.0, and tol = 0.5 gives pad = 5.0.
            double pad = Math.Max(1.0, tol * 10.0);

            var p0 = bbox.Min;
            var p1 = bbox.Max;

            double z0 = p0.Z;
            // In FromWorldZero mode h is an absolute Z. Otherwise h is measured up from the
            // bounding-box bottom. Example: with minZ = 200 and h = 50, the top is at 50 in the
            // first case and at 250 in the second.
            double z1 = (mode == HeightMode.FromWorldZero) ? (h) : (p0.Z + h);

            // The four bottom corners come first, then the four top corners, each going around the
            // same way. This is the corner order Brep.CreateFromBox expects.
            var corners = new[]
            {
                new Point3d(p0.X - pad, p0.Y - pad, z0),
                new Point3d(p1.X + pad, p0.Y - pad, z0),
                new Point3d(p1.X + pad, p1.Y + pad, z0),
                new Point3d(p0.X - pad, p1.Y + pad, z0),
                new Point3d(p0.X - pad, p0.Y - pad, z1),
                new Point3d(p1.X + pad, p0.Y - pad, z1),
                new Point3d(p1.X + pad, p1.Y + pad, z1),
                new Point3d(p0.X - pad, p1.Y + pad, z1),
            };

            return Brep.CreateFromBox(corners);
        }

        /// <summary>
        /// Caps the planar openings of each piece before measuring it, then returns the
        /// volume-weighted centroid. A total that is zero or negative gives null.
        /// </summary>
        private static (double vol, Point3d cen)? ComputeTotalVolumeAndCentroid(IEnumerable<Brep> parts, double tol)
        {
            double vTotal = 0.0;
            double cx = 0, cy = 0, cz = 0;

            foreach (var p in parts)
            {
                if (p == null) continue;

                Brep brep = p;

                var cap = brep.CapPlanarHoles(tol);
                if (cap != null) brep = cap;

                var vmp = VolumeMassProperties.Compute(brep);
                if (vmp == null) continue;

                double v = vmp.Volume;
                var c = vmp.Centroid;

                vTotal += v;
                cx += c.X * v;
                cy += c.Y * v;
                cz += c.Z * v;
            }

            if (vTotal <= 0) return null;
            return (vTotal, new Point3d(cx / vTotal, cy / vTotal, cz / vTotal));
        }

        // -------------------------
        // WinForms okno s tabulkou + export XLS
        // -------------------------
        public class TankVolumesForm : Form
        {
            /// <summary>
            /// Tanks in the order they were computed; the drop-down's selected index is used
            /// directly as an index into this list.
            /// </summary>
            private readonly List<TankResult> _tanks;
            private ComboBox _cmbTank;
            private DataGridView _grid;
            private Button _btnCopy;
            private Button _btnExport;

            public TankVolumesForm(List<TankResult> tanks)
            {
                // A null list becomes an empty one, so the window still opens, with an empty
                // drop-down and grid.
                _tanks = tanks ?? new List<TankResult>();

                this.Icon = Resources.Logo5_icon;

                Text = "Tank Volumes";
                Width = 1100;
                Height = 700;
                StartPosition = FormStartPosition.CenterScreen;

                _cmbTank = new ComboBox
                {
                    Dock = DockStyle.Top,
                    Height = 28,
                    DropDownStyle = ComboBoxStyle.DropDownList
                };

                // Read-only, full-row selection with multiselect. The copy button relies on this
                // to copy just the selected rows.
                _grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    MultiSelect = true
                };

                // The columns must exist before LoadSelectedTank adds rows by position.
                BuildGridColumns();

                var panelBottom = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 48
                };

                _btnCopy = new Button
                {
                    Text = "Copy",
                    Width = 140,
                    Height = 30,
                    Left = 10,
                    Top = 9
                };
                _btnCopy.Click += (s, e) => CopyGridToClipboard();

                _btnExport = new Button
                {
                    Text = "Export to Excel (.xls)",
                    Width = 220,
                    Height = 30,
                    Left = 160,
                    Top = 9
                };
                _btnExport.Click += (s, e) => ExportAllTanksToXls();

                panelBottom.Controls.Add(_btnCopy);
                panelBottom.Controls.Add(_btnExport);

                // The Fill-docked grid is added before the bottom panel and the top drop-down, so
                // it takes only the space those two leave.
                Controls.Add(_grid);
                Controls.Add(panelBottom);
                Controls.Add(_cmbTank);

                _cmbTank.Items.Clear();
                // Null tanks are left out of the drop-down.
                _cmbTank.Items.AddRange(_tanks.Where(t => t != null).Select(t => t.Name).ToArray());

                _cmbTank.SelectedIndexChanged += (s, e) => LoadSelectedTank();
                // Selecting the first entry raises SelectedIndexChanged, which fills the grid; the
                // Shown handler loads the same tank again.
                if (_cmbTank.Items.Count > 0) _cmbTank.SelectedIndex = 0;

                // fallback: zkus naËÌst i po Shown
                Shown += (s, e) => LoadSelectedTank();
            }

            /// <summary>
            /// Seven columns, in the order used by both the clipboard header and the values passed
            /// to Rows.Add in LoadSelectedTank.
            /// </summary>
            private void BuildGridColumns()
            {
                _grid.Columns.Clear();
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "h", HeaderText = "h", Width = 90 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "hpct", HeaderText = "h %", Width = 70 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "vol", HeaderText = "volume", Width = 140 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "volpct", HeaderText = "vol %", Width = 70 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "cx", HeaderText = "cx", Width = 140 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "cy", HeaderText = "cy", Width = 140 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "cz", HeaderText = "cz", Width = 140 });
            }

            private void LoadSelectedTank()
            {
                if (_tanks == null || _tanks.Count == 0) return;
                // Guards against no selection and against an index beyond the tank list.
                if (_cmbTank.SelectedIndex < 0 || _cmbTank.SelectedIndex >= _tanks.Count) return;

                var tank = _tanks[_cmbTank.SelectedIndex];
                if (tank == null) return;

                double volFactor = tank.VolFactor;
                double lenFactor = tank.LenFactor;

                _grid.Rows.Clear();
                foreach (var r in tank.Rows ?? new List<TankRow>())
                {
                    // Height percentage example: with TotalHeight = 1234, the row at 1200 gives
                    // 1200 / 1234 × 100 ≈ 97.2 %. The FULL row is forced to 100 %.
                    double cutH = GetCutHeightForPercent(tank, r.LocalH);

                    double hpct = r.IsFull
                        ? 100.0
                        : (tank.TotalHeight > 0 ? (cutH / tank.TotalHeight) * 100.0 : 0.0);

                    // Volumes are shown converted (m³ for millimetre models), while the h column
                    // stays in document units.
                    double volRowDoc = r.VolumeDoc * volFactor;

                    // The percentage uses the unconverted volumes, so the unit factor cancels out.
                    // A zero full volume gives 0 %.
                    double volpct = tank.FullVolumeDoc > 0
                        ? (r.VolumeDoc / tank.FullVolumeDoc) * 100.0
                        : 0.0;

                    string h = r.IsFull ? "FULL" : r.LocalH.ToString("0.###", CultureInfo.InvariantCulture);

                    string cx = "";
                    string cy = "";
                    string cz = "";
                    // Rows whose slice failed have no centroid, and their cx, cy and cz cells stay
                    // blank.
                    if (r.CentroidDoc.HasValue)
                    {
                        var cen = r.CentroidDoc.Value;
                        cx = (cen.X * lenFactor).ToString("0.######", CultureInfo.InvariantCulture);
                        cy = (cen.Y * lenFactor).ToString("0.######", CultureInfo.InvariantCulture);
                        cz = (cen.Z * lenFactor).ToString("0.######", CultureInfo.InvariantCulture);
                    }

                    _grid.Rows.Add(
                        h,
                        Math.Round(hpct, 1).ToString("0.0", CultureInfo.InvariantCulture),
                        volRowDoc.ToString("0.######", CultureInfo.InvariantCulture),
                        Math.Round(volpct, 1).ToString("0.0", CultureInfo.InvariantCulture),
                        cx, cy, cz
                    );
                }
            }

            private void CopyGridToClipboard()
            {
                // Selected rows are sorted back into grid order before copying. With no selection,
                // every row is copied.
                var rows = _grid.SelectedRows.Count > 0
                    ? _grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).ToList()
                    : _grid.Rows.Cast<DataGridViewRow>().ToList();

                var sb = new StringBuilder();

                // header
                sb.AppendLine("h\th%\tvolume\tvol%\tcx\tcy\tcz");

                foreach (var row in rows)
                {
                    // Reads the cells by column index, so the copied values follow the grid's
                    // column order under the fixed header line.
                    var cells = new string[_grid.Columns.Count];
                    for (int i = 0; i < _grid.Columns.Count; i++)
                        cells[i] = (row.Cells[i].Value ?? "").ToString();

                    sb.AppendLine(string.Join("\t", cells));
                }

                // The header line means the clipboard text is never empty, even when the grid has
                // no rows.
                Clipboard.SetText(sb.ToString());
            }

            private void ExportAllTanksToXls()
            {
                using (var sfd = new SaveFileDialog())
                {
                    sfd.Title = "Save Excel 97-2003 Workbook";
                    sfd.Filter = "Excel 97-2003 Workbook (*.xls)|*.xls";
                    sfd.FileName = "TankVolumes.xls";

                    if (sfd.ShowDialog(this) != DialogResult.OK)
                        return;

                    string path = sfd.FileName;
                    // The extension is appended when it is absent. Example: "tanks" becomes
                    // "tanks.xls".
                    if (!path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
                        path += ".xls";

                    // Any COM or Excel error, for example when Excel is not installed, ends in an
                    // error message box instead of an exception.
                    try
                    {
                        ExportToXls(path, _tanks.Where(t => t != null).ToList());
                        csLogger.msgBoxFileWritten("Saved:\n" + path, path);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this,
                            "Excel export failed:\n" + ex.Message + "\n\n" +
                            "Requires Windows + Excel installed + COM reference (Microsoft Excel Object Library) + x64.",
                            "Export",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
            }

            private void ExportToXls(string filePath, List<TankResult> tanks)
            {
                // An empty tank list throws, so the caller's error box reports it.
                if (tanks == null || tanks.Count == 0)
                    throw new InvalidOperationException("No tanks to export.");

                Excel.Application app = null;
                Excel.Workbook wb = null;

                try
                {
                    app = new Excel.Application();
                    // With alerts turned off, Excel does not prompt at SaveAs, including when the
                    // target file already exists.
                    app.DisplayAlerts = false;

                    wb = app.Workbooks.Add(Type.Missing);

                    // helper: zaruËÌ unik·tnÌ n·zvy list˘
                    var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // default workbook m· obvykle Sheet1 -> p¯ejmenujeme prvnÌ list a pak p¯id·me dalöÌ
                    Excel.Worksheet ws0 = (Excel.Worksheet)wb.Worksheets[1];
                    // The first tank reuses the new workbook's first sheet. Every later tank gets
                    // a sheet appended after the current last one, so sheet order matches tank
                    // order.
                    WriteTankToSheet(ws0, MakeUniqueSheetName(tanks[0].Name, used), tanks[0]);
                    // Each worksheet's COM reference is released once it has been written.
                    if (Marshal.IsComObject(ws0)) Marshal.ReleaseComObject(ws0);

                    for (int i = 1; i < tanks.Count; i++)
                    {
                        Excel.Worksheet ws = (Excel.Worksheet)wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
                        WriteTankToSheet(ws, MakeUniqueSheetName(tanks[i].Name, used), tanks[i]);
                        if (Marshal.IsComObject(ws)) Marshal.ReleaseComObject(ws);
                    }

                    // SaveAs: .xls = xlWorkbookNormal
                    wb.SaveAs(
                        filePath,
                        Excel.XlFileFormat.xlWorkbookNormal,
                        Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                        Excel.XlSaveAsAccessMode.xlNoChange);
                }
                finally
                {
                    // uklid COM
                    if (wb != null) wb.Close(false);
                    // The workbook is closed without saving again, and Excel is quit, even if
                    // writing failed. The workbook and application references are then released.
                    if (app != null) app.Quit();

                    if (wb != null && Marshal.IsComObject(wb)) Marshal.ReleaseComObject(wb);
                    if (app != null && Marshal.IsComObject(app)) Marshal.ReleaseComObject(app);
                }
            }

            private void WriteTankToSheet(Excel.Worksheet ws, string sheetName, TankResult tank)
            {
                // Renames and clears the sheet, writes a bold header in row 1, and writes one line
                // per table row from row 2 on.
                ws.Name = sheetName;
                ws.Cells.Clear();

                // headers
                int r = 1;
                // Millimetre models label h in mm but the volume in m³ and the centroid in m,
                // matching the conversions applied to the values below. Other units are labelled
                // doc.
                string lenLabel = tank.DocIsMM ? "mm" : "doc";
                string volLabel = tank.DocIsMM ? "m^3" : "doc^3";
                string lenUnitLabel = tank.DocIsMM ? "m" : "doc";

                ws.Cells[r, 1] = $"h ({lenLabel})";
                ws.Cells[r, 2] = "h %";
                ws.Cells[r, 3] = $"volume ({volLabel})";
                ws.Cells[r, 4] = "vol %";
                ws.Cells[r, 5] = $"cx ({lenUnitLabel})";
                ws.Cells[r, 6] = $"cy ({lenUnitLabel})";
                ws.Cells[r, 7] = $"cz ({lenUnitLabel})";

                // tuËnÏ z·hlavÌ
                var hdr = ws.Range["A1", "G1"];
                hdr.Font.Bold = true;
                if (Marshal.IsComObject(hdr)) Marshal.ReleaseComObject(hdr);

                r++;

                foreach (var row in tank.Rows ?? new List<TankRow>())
                {
                    // Cells receive numbers rather than formatted strings, so Excel keeps them
                    // numeric. Only the FULL row puts text in the height column.
                    ws.Cells[r, 1] = row.IsFull ? (object)"FULL" : (object)row.LocalH;

                    double cutH = GetCutHeightForPercent(tank, row.LocalH);

                    double hpct = row.IsFull
                        ? 100.0
                        : (tank.TotalHeight > 0 ? (cutH / tank.TotalHeight) * 100.0 : 0.0);

                    ws.Cells[r, 2] = Math.Round(hpct, 1);
                    // Volumes are written converted and unrounded. The two percentage columns are
                    // rounded to one decimal place.
                    ws.Cells[r, 3] = row.VolumeDoc * tank.VolFactor;

                    double volpct = tank.FullVolumeDoc > 0
                        ? (row.VolumeDoc / tank.FullVolumeDoc) * 100.0
                        : 0.0;

                    ws.Cells[r, 4] = Math.Round(volpct, 1);

                    // The centroid cells stay empty for rows that have no centroid.
                    if (row.CentroidDoc.HasValue)
                    {
                        var c = row.CentroidDoc.Value;
                        ws.Cells[r, 5] = c.X * tank.LenFactor;
                        ws.Cells[r, 6] = c.Y * tank.LenFactor;
                        ws.Cells[r, 7] = c.Z * tank.LenFactor;
                    }

                    r++;
                }

                // Column widths are fitted once, after all rows are written.
                ws.Columns.AutoFit();
            }

            /// <summary>
            /// Converts a row height into the height above the tank bottom for the percentage,
            /// clamped to between 0 and TotalHeight. Example: in FromWorldZero mode with BboxMinZ =
            /// 200, localH = 450 gives 250, and localH = 150 gives 0.
            /// </summary>
            private static double GetCutHeightForPercent(TankResult tank, double localH)
            {
                if (tank.Mode == HeightMode.FullHeightFromBottom)
                    return Clamp(localH, 0.0, tank.TotalHeight);

                // height from bbox.min.Z
                return Clamp(localH - tank.BboxMinZ, 0.0, tank.TotalHeight);
            }

            /// <summary>
            /// Returns min for values below range and max for values above it; max is assumed to be
            /// at least min.
            /// </summary>
            private static double Clamp(double v, double min, double max)
            {
                if (v < min) return min;
                if (v > max) return max;
                return v;
            }

            /// <summary>
            /// Makes the name sheet-safe and unique. The set ignores case, as Excel does for sheet
            /// names. On a clash, _1 through _999 are tried in turn, and the base is cut so the
            /// result still fits in 31 characters. Example: a 31-character name that clashes
            /// becomes its first 29 characters plus "_1".
            /// </summary>
            private static string MakeUniqueSheetName(string baseName, HashSet<string> used)
            {
                string name = MakeSafeSheetName(baseName);

                if (!used.Contains(name))
                {
                    used.Add(name);
                    return name;
                }

                // zkus p¯idat suffix _1.._999
                for (int i = 1; i < 1000; i++)
                {
                    string suffix = "_" + i.ToString();
                    string cut = name;

                    // 31 je excel limit
                    if (cut.Length + suffix.Length > 31)
                        cut = cut.Substring(0, 31 - suffix.Length);

                    string cand = cut + suffix;

                    if (!used.Contains(cand))
                    {
                        used.Add(cand);
                        return cand;
                    }
                }

                // posledn÷ pojistka
                string fallback = "Tank_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // After 999 clashes, "Tank_" plus eight characters of a fresh GUID is used and
                // recorded in the set.
                used.Add(fallback);
                return fallback;
            }

        }
        /// <summary>
        /// Wraps Rhino's main window handle so a WinForms window can be shown with Rhino as its
        /// owner.
        /// </summary>
        public class RhinoWin32Window : IWin32Window
        {
            private readonly IntPtr _handle;
            public RhinoWin32Window(IntPtr handle) { _handle = handle; }
            public IntPtr Handle => _handle;
        }
        // -------------------------
        // Data p¯enos
        // -------------------------
        public class TankResult
        {
            public string Name;
            public List<TankRow> Rows;

            /// <summary>
            /// Distance from the bounding-box bottom to the top, in document units.
            /// </summary>
            public double TotalHeight;     // v Rhino jednotk·ch doc
            public double FullVolumeDoc;   // v Rhino jednotk·ch doc

            // Co pu·ûno pro % v tabulce:
            public HeightMode Mode;

            // Potøebnù pro p¯epoËet mode -> skuteËnÈ ca¯nutÌ prim v·lce
            public double BboxMinZ;
            /// <summary>
            /// The absolute Z bounds of the tank. BboxMinZ converts absolute row heights in
            /// FromWorldZero mode.
            /// </summary>
            public double BboxMaxZ;

            // --- UI helpers (units) ---
            public bool DocIsMM;        // true => ukazuj mm + m^3 doËasnÏ
            /// <summary>
            /// Multipliers from document units to display units. They are 1e-9 and 0.001 for
            /// millimetre models and 1.0 otherwise.
            /// </summary>
            public double VolFactor;    // 1.0 nebo 1e-9
            public double LenFactor;    // 1.0 nebo 0.001

            /// <summary>
            /// Mode is not assigned here, so it keeps its default, FullHeightFromBottom, which
            /// makes GetCutHeightForPercent treat LocalH as a height above the bottom.
            /// </summary>
            public TankResult(string name, List<TankRow> rows, double totalHeight, double fullVolumeDoc, double bboxMinZ, double bboxMaxZ, bool docIsMM, double volFactor, double lenFactor)
            {
                Name = name;
                Rows = rows;
                TotalHeight = totalHeight;
                FullVolumeDoc = fullVolumeDoc;
                BboxMinZ = bboxMinZ;
                BboxMaxZ = bboxMaxZ;
                DocIsMM = docIsMM;
                VolFactor = volFactor;
                LenFactor = lenFactor;
            }
        }

        /// <summary>
        /// One table line: height, volume and centroid in document units. IsFull marks the closing
        /// whole-tank line.
        /// </summary>
        public class TankRow
        {
            /// <summary>
            /// Height above the bounding-box bottom. For the FULL row it is the tank's total
            /// height.
            /// </summary>
            public double LocalH;        // DOC units
            public double VolumeDoc;     // DOC^3
            public Point3d? CentroidDoc; // DOC units
            public bool IsFull;

            /// <summary>
            /// A slice that failed is stored with volume 0 and a null centroid rather than being
            /// left out.
            /// </summary>
            public TankRow(double localH, double volumeDoc, Point3d? centroidDoc, bool isFull)
            {
                LocalH = localH;
                VolumeDoc = volumeDoc;
                CentroidDoc = centroidDoc;
                IsFull = isFull;
            }
        }

        /// <summary>
        /// Chooses whether a height counts up from the bounding-box bottom or is an absolute Z from
        /// the world origin.
        /// </summary>
        public enum HeightMode
        {
            FullHeightFromBottom, // height = bbox.min + h
            FromWorldZero         // height = h
        }
    }
}
