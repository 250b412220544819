// Stand-in for the Excel interop enums, written for this project: only the values BrareLin passes.

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// File formats for <see cref="_Workbook.SaveAs"/>. Only the Excel 97-2003 workbook (.xls).
    /// </summary>
    public enum XlFileFormat
    {
        xlWorkbookNormal = -4143
    }

    /// <summary>
    /// Access modes for <see cref="_Workbook.SaveAs"/>.
    /// </summary>
    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }
}
