// Stand-in for the Excel interop Worksheet, written for this project: only the members BrareLin
// calls. Cell values and bold formatting are kept in memory until the workbook is saved.

using System;
using System.Collections.Generic;
using System.Globalization;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// One worksheet. Rows and columns count from 1, as in Excel; an .xls sheet has 65536 rows
    /// and 256 columns.
    /// </summary>
    public class Worksheet
    {
        internal const int MaxRows = 65536;
        internal const int MaxColumns = 256;

        private readonly Sheets _sheets;
        private readonly Dictionary<(int Row, int Col), object> _values = new Dictionary<(int Row, int Col), object>();
        // Bold settings in the order they were made; the last area that holds a cell decides.
        private readonly List<(int R1, int C1, int R2, int C2, bool Bold)> _bold = new List<(int R1, int C1, int R2, int C2, bool Bold)>();
        private readonly List<(int C1, int C2)> _autoFit = new List<(int C1, int C2)>();
        private string _name;

        internal Worksheet(Sheets sheets, string name)
        {
            _sheets = sheets;
            _name = name;
        }

        /// <summary>
        /// The tab name. As in Excel, it must be 1 to 31 characters, without : \ / ? * [ ],
        /// and unique in the workbook.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                WorkbookUtil.ValidateSheetName(value);
                if (_sheets.Items.Exists(w => w != this && string.Equals(w.Name, value, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ArgumentException("A sheet named " + value + " already exists.");
                }

                _name = value;
            }
        }

        /// <summary>
        /// Every cell of the sheet; <c>Cells[row, column] = value</c> writes one cell.
        /// </summary>
        public Range Cells
        {
            get { return new Range(this, 1, 1, MaxRows, MaxColumns); }
        }

        /// <summary>
        /// Every column of the sheet, as a range (used for AutoFit).
        /// </summary>
        public Range Columns
        {
            get { return new Range(this, 1, 1, MaxRows, MaxColumns); }
        }

        /// <summary>
        /// Ranges by address: <c>Range["A1", "G1"]</c>.
        /// </summary>
        public RangeIndexer Range
        {
            get { return new RangeIndexer(this); }
        }

        internal void SetValue(int row, int col, object value)
        {
            if (row < 1 || row > MaxRows || col < 1 || col > MaxColumns)
            {
                throw new ArgumentOutOfRangeException(nameof(row), "The cell lies outside an .xls sheet.");
            }

            if (value == null)
            {
                _values.Remove((row, col));
            }
            else
            {
                _values[(row, col)] = value;
            }
        }

        internal object GetValue(int row, int col)
        {
            object value;
            return _values.TryGetValue((row, col), out value) ? value : null;
        }

        internal void SetBold(int r1, int c1, int r2, int c2, bool bold)
        {
            _bold.Add((r1, c1, r2, c2, bold));
        }

        internal bool IsBold(int row, int col)
        {
            for (int i = _bold.Count - 1; i >= 0; i--)
            {
                var a = _bold[i];
                if (row >= a.R1 && row <= a.R2 && col >= a.C1 && col <= a.C2)
                {
                    return a.Bold;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes values and formatting in the area.
        /// </summary>
        internal void Clear(int r1, int c1, int r2, int c2)
        {
            var keys = new List<(int Row, int Col)>(_values.Keys);
            foreach (var k in keys)
            {
                if (k.Row >= r1 && k.Row <= r2 && k.Col >= c1 && k.Col <= c2)
                {
                    _values.Remove(k);
                }
            }

            _bold.Add((r1, c1, r2, c2, false));
        }

        internal void AutoFit(int c1, int c2)
        {
            _autoFit.Add((c1, c2));
        }

        /// <summary>
        /// Writes the cells to an NPOI sheet: text as text, numbers as numbers, booleans as
        /// booleans. Auto-fitted columns get the width of their longest entry.
        /// </summary>
        internal void WriteTo(ISheet sheet, ICellStyle bold)
        {
            var widths = new Dictionary<int, int>();
            foreach (var kv in _values)
            {
                IRow row = sheet.GetRow(kv.Key.Row - 1) ?? sheet.CreateRow(kv.Key.Row - 1);
                ICell cell = row.CreateCell(kv.Key.Col - 1);
                object v = kv.Value;
                string shown;
                if (v is string s)
                {
                    cell.SetCellValue(s);
                    shown = s;
                }
                else if (v is bool b)
                {
                    cell.SetCellValue(b);
                    shown = b ? "TRUE" : "FALSE";
                }
                else if (v is double || v is float || v is int || v is long || v is short || v is byte || v is decimal)
                {
                    double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    cell.SetCellValue(d);
                    shown = d.ToString("G10", CultureInfo.CurrentCulture);
                }
                else
                {
                    shown = Convert.ToString(v, CultureInfo.CurrentCulture);
                    cell.SetCellValue(shown);
                }

                if (IsBold(kv.Key.Row, kv.Key.Col))
                {
                    cell.CellStyle = bold;
                }

                int w;
                widths.TryGetValue(kv.Key.Col, out w);
                widths[kv.Key.Col] = Math.Max(w, shown.Length);
            }

            foreach (var kv in widths)
            {
                if (_autoFit.Exists(a => kv.Key >= a.C1 && kv.Key <= a.C2))
                {
                    // Column widths count 1/256 of a character; two characters of margin.
                    sheet.SetColumnWidth(kv.Key - 1, Math.Min((kv.Value + 2) * 256, 255 * 256));
                }
            }
        }
    }
}
