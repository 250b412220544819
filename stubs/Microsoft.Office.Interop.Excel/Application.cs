// Stand-in for the Excel interop Application and Workbooks, written for this project: only the
// members BrareLin calls. No Excel runs; workbooks live in memory.

using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// The spreadsheet application. Creating one starts nothing; it only holds open workbooks.
    /// </summary>
    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks();
        }

        /// <summary>
        /// Whether Excel would ask before, say, overwriting a file. No prompt is ever shown here:
        /// SaveAs overwrites.
        /// </summary>
        public bool DisplayAlerts { get; set; } = true;

        /// <summary>
        /// The open workbooks.
        /// </summary>
        public Workbooks Workbooks { get; }

        /// <summary>
        /// Closes every open workbook without saving.
        /// </summary>
        public void Quit()
        {
            foreach (Workbook wb in new List<Workbook>(Workbooks.Open))
            {
                wb.Close(false);
            }
        }
    }

    /// <summary>
    /// The application's open workbooks.
    /// </summary>
    public class Workbooks
    {
        internal readonly List<Workbook> Open = new List<Workbook>();

        /// <summary>
        /// Opens a new blank workbook with one sheet, "Sheet1". Templates are not supported.
        /// </summary>
        public Workbook Add(object Template = null)
        {
            if (!Workbook.IsMissing(Template))
            {
                throw new System.NotSupportedException("Workbook templates are not supported.");
            }

            var wb = new Workbook(this);
            Open.Add(wb);
            return wb;
        }
    }
}
