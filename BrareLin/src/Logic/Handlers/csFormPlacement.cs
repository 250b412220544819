using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrareLin.Logic.Handlers
{
    /// <summary>Places plug-in windows on the screen the user is working on.</summary>
    internal static class csFormPlacement
    {
        /// <summary>
        /// Centres the form on the screen holding Rhino's main window (or the mouse, when there
        /// is no main window), inside its working area. Call it before the form is shown.
        /// </summary>
        public static void CenterOnActiveScreen(Form f)
        {
            if (f == null)
                return;

            Screen screen;
            try
            {
                IntPtr handle = Rhino.RhinoApp.MainWindowHandle();
                screen = handle != IntPtr.Zero ? Screen.FromHandle(handle) : Screen.FromPoint(Cursor.Position);
            }
            catch
            {
                screen = Screen.FromPoint(Cursor.Position);
            }

            Rectangle area = screen.WorkingArea;
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(
                area.Left + Math.Max(0, (area.Width - f.Width) / 2),
                area.Top + Math.Max(0, (area.Height - f.Height) / 2));
        }
    }
}
