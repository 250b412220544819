// Stand-in for the Excel interop Workbook, _Workbook and Sheets, written for this project: only
// the members BrareLin calls. SaveAs writes a real Excel 97-2003 file (.xls) through NPOI HSSF.

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// The workbook members that code reaches through a cast to _Workbook.
    /// </summary>
    public interface _Workbook
    {
        Sheets Worksheets { get; }

        void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null, object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange, object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null);

        void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null);
    }

    /// <summary>
    /// A workbook held in memory: its worksheets and their cells.
    /// </summary>
    public class Workbook : _Workbook
    {
        private readonly Workbooks _owner;

        internal Workbook(Workbooks owner)
        {
            _owner = owner;
            Worksheets = new Sheets();
            Worksheets.Add();
        }

        /// <summary>
        /// The worksheets, in tab order.
        /// </summary>
        public Sheets Worksheets { get; }

        /// <summary>
        /// Writes the workbook to Filename as an Excel 97-2003 workbook (.xls), overwriting any
        /// file there. Only <see cref="XlFileFormat.xlWorkbookNormal"/> is written; passwords,
        /// backups and the other options are not supported and must be left missing.
        /// </summary>
        public void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null, object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange, object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            string path = Filename as string;
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("A file name is required.", nameof(Filename));
            }

            if (!IsMissing(FileFormat) && Convert.ToInt32(FileFormat) != (int)XlFileFormat.xlWorkbookNormal)
            {
                throw new NotSupportedException("Only the Excel 97-2003 workbook format (.xls) can be written.");
            }

            if (!IsMissing(Password) || !IsMissing(WriteResPassword))
            {
                throw new NotSupportedException("Passwords are not supported.");
            }

            var hssf = new HSSFWorkbook();
            ICellStyle bold = hssf.CreateCellStyle();
            IFont boldFont = hssf.CreateFont();
            boldFont.IsBold = true;
            bold.SetFont(boldFont);

            foreach (Worksheet ws in Worksheets.Items)
            {
                ws.WriteTo(hssf.CreateSheet(ws.Name), bold);
            }

            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                hssf.Write(fs);
            }
        }

        /// <summary>
        /// Closes the workbook, dropping what was not saved. Saving on close is not supported.
        /// </summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (!IsMissing(SaveChanges) && Convert.ToBoolean(SaveChanges))
            {
                throw new NotSupportedException("Saving on close is not supported; call SaveAs first.");
            }

            _owner.Open.Remove(this);
        }

        /// <summary>
        /// True for an optional argument that was left out (null or Type.Missing).
        /// </summary>
        internal static bool IsMissing(object value)
        {
            return value == null || value is Missing;
        }
    }

    /// <summary>
    /// The worksheets of a workbook. Indexes count from 1, as in Excel.
    /// </summary>
    public class Sheets
    {
        internal readonly List<Worksheet> Items = new List<Worksheet>();
        private int _created;

        /// <summary>
        /// Number of worksheets.
        /// </summary>
        public int Count
        {
            get { return Items.Count; }
        }

        /// <summary>
        /// The worksheet at a 1-based position, or the one with a given name.
        /// </summary>
        public object this[object Index]
        {
            get
            {
                string name = Index as string;
                if (name != null)
                {
                    Worksheet found = Items.Find(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (found == null)
                    {
                        throw new ArgumentException("No worksheet named " + name + ".", nameof(Index));
                    }

                    return found;
                }

                int i = Convert.ToInt32(Index);
                if (i < 1 || i > Items.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(Index));
                }

                return Items[i - 1];
            }
        }

        /// <summary>
        /// Adds a new worksheet named "SheetN" after the given sheet, before the given sheet, or,
        /// with neither, at the front. Returns the new sheet.
        /// </summary>
        public object Add(object Before = null, object After = null)
        {
            string name;
            do
            {
                _created++;
                name = "Sheet" + _created;
            }
            while (Items.Exists(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)));

            var ws = new Worksheet(this, name);
            if (!Workbook.IsMissing(After))
            {
                Items.Insert(IndexOf(After) + 1, ws);
            }
            else if (!Workbook.IsMissing(Before))
            {
                Items.Insert(IndexOf(Before), ws);
            }
            else
            {
                Items.Insert(0, ws);
            }

            return ws;
        }

        private int IndexOf(object sheet)
        {
            int i = Items.IndexOf(sheet as Worksheet);
            if (i < 0)
            {
                throw new ArgumentException("The sheet is not in this workbook.");
            }

            return i;
        }
    }
}
