// Stand-in for the Excel interop Range and Font, written for this project: only the members
// BrareLin calls. A range is a rectangle of cells on one worksheet.

using System;
using NPOI.SS.Util;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// A rectangle of cells, from (Row1, Col1) to (Row2, Col2) inclusive, counted from 1.
    /// </summary>
    public class Range
    {
        private readonly Worksheet _sheet;
        private readonly int _row1;
        private readonly int _col1;
        private readonly int _row2;
        private readonly int _col2;

        internal Range(Worksheet sheet, int row1, int col1, int row2, int col2)
        {
            _sheet = sheet;
            _row1 = row1;
            _col1 = col1;
            _row2 = row2;
            _col2 = col2;
        }

        /// <summary>
        /// The cell at a row and column counted from the range's top-left corner. Reading gives
        /// that cell as a Range; writing sets its value (text, number or boolean; null empties
        /// it).
        /// </summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int r = _row1 + Convert.ToInt32(RowIndex) - 1;
                int c = _col1 + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(_sheet, r, c, r, c);
            }
            set
            {
                _sheet.SetValue(_row1 + Convert.ToInt32(RowIndex) - 1, _col1 + Convert.ToInt32(ColumnIndex) - 1, value);
            }
        }

        /// <summary>
        /// The font of the range's cells.
        /// </summary>
        public Font Font
        {
            get { return new Font(this); }
        }

        /// <summary>
        /// Empties the cells and drops their formatting.
        /// </summary>
        public object Clear()
        {
            _sheet.Clear(_row1, _col1, _row2, _col2);
            return true;
        }

        /// <summary>
        /// Makes the range's columns as wide as their longest entry when the workbook is saved.
        /// </summary>
        public object AutoFit()
        {
            _sheet.AutoFit(_col1, _col2);
            return true;
        }

        internal bool Bold
        {
            get { return _sheet.IsBold(_row1, _col1); }
            set { _sheet.SetBold(_row1, _col1, _row2, _col2, value); }
        }
    }

    /// <summary>
    /// The font of a range. Only bold is kept.
    /// </summary>
    public class Font
    {
        private readonly Range _range;

        internal Font(Range range)
        {
            _range = range;
        }

        /// <summary>
        /// Whether the cells are bold (read from the top-left cell).
        /// </summary>
        public object Bold
        {
            get { return _range.Bold; }
            set { _range.Bold = Convert.ToBoolean(value); }
        }
    }

    /// <summary>
    /// Gives ranges by A1-style address, as the worksheet's <c>Range[...]</c> property does.
    /// </summary>
    public class RangeIndexer
    {
        private readonly Worksheet _sheet;

        internal RangeIndexer(Worksheet sheet)
        {
            _sheet = sheet;
        }

        /// <summary>
        /// The rectangle from Cell1 to Cell2 (for example "A1", "G1"), or the single cell Cell1.
        /// </summary>
        public Range this[object Cell1, object Cell2 = null]
        {
            get
            {
                var a = new CellReference(Convert.ToString(Cell1));
                var b = Workbook.IsMissing(Cell2) ? a : new CellReference(Convert.ToString(Cell2));
                return new Range(_sheet,
                    Math.Min(a.Row, b.Row) + 1, Math.Min(a.Col, b.Col) + 1,
                    Math.Max(a.Row, b.Row) + 1, Math.Max(a.Col, b.Col) + 1);
            }
        }
    }
}
