// A stand-in for the host's Eto platform, written for this project: the user's actions that Eto
// has no public call for (editing or clicking a grid cell, pressing a key), for tests and runs
// that drive the dialogs on the headless platform.
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>
    /// Plays a user's actions on controls of the headless platform. Clicks, text, checks and
    /// drop-down choices need nothing here: Button.PerformClick(), MenuItem.PerformClick() and
    /// setting Text, Checked or SelectedIndex raise the same events.
    /// </summary>
    public static class HeadlessActions
    {
        /// <summary>
        /// Edits a grid cell: a string for a text box cell, a bool? for a check box cell. False when
        /// the column is not editable.
        /// </summary>
        public static bool EditCell(this GridView grid, int row, int column, object value)
        {
            return Grid(grid).EditCell(row, column, value);
        }

        /// <summary>Clicks a grid cell: selects its row, raises CellClick and MouseUp.</summary>
        public static void ClickCell(this GridView grid, int row, int column)
        {
            Grid(grid).ClickCell(row, column);
        }

        /// <summary>Double-clicks a grid cell.</summary>
        public static void DoubleClickCell(this GridView grid, int row, int column)
        {
            Grid(grid).DoubleClickCell(row, column);
        }

        /// <summary>The value a grid cell shows, read through its binding.</summary>
        public static object GetCellValue(this GridView grid, int row, int column)
        {
            return Grid(grid).GetCellValue(row, column);
        }

        /// <summary>
        /// Presses a key on a control: KeyDown goes to the control and up its parents until one
        /// handles it; in a dialog an unhandled Enter clicks the default button and Escape the
        /// abort button, when enabled. True when a KeyDown handler handled the key.
        /// </summary>
        public static bool PressKey(this Control control, Keys key)
        {
            bool handled = false;
            HeadlessPlatform.Drive(() =>
            {
                for (Control c = control; c != null && !handled; c = c.Parent)
                    handled = ((IHeadlessControl)c.Handler).RaiseKeyDown(key);
                if (!handled)
                {
                    Dialog dialog = control as Dialog ?? control.ParentWindow as Dialog;
                    Button button = key == Keys.Enter ? dialog?.DefaultButton : key == Keys.Escape ? dialog?.AbortButton : null;
                    if (button != null && button.Enabled)
                        button.PerformClick();
                }
                ((IHeadlessControl)control.Handler).RaiseKeyUp(key);
            });
            return handled;
        }

        private static GridViewHandler Grid(GridView grid)
        {
            return (GridViewHandler)grid.Handler;
        }
    }
}
