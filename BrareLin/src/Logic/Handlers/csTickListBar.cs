using System;
using System.Windows.Forms;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// The bottom bar of the dialogs that list rows with a tick column: OK and Cancel at the
    /// right, All and None beside them to tick or untick every row.
    /// </summary>
    internal static class csTickListBar
    {
        /// <summary>
        /// Builds the bar and makes its buttons the form's accept and cancel buttons. The caller
        /// adds the returned panel to the form.
        /// </summary>
        public static Panel Create(Form form, DataGridView grid, string pickColumn,
                                   string okText, string cancelText, EventHandler onOk)
        {
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 46 };
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 8, 10, 0)
            };
            var btnCancel = new Button { Text = cancelText, Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
            var btnOk = new Button { Text = okText, Width = 90, Height = 30, DialogResult = DialogResult.OK };
            btnOk.Click += onOk;
            var btnAll = new Button { Text = "All", Width = 60, Height = 30 };
            btnAll.Click += (s, e) => SetAll(grid, pickColumn, true);
            var btnNone = new Button { Text = "None", Width = 60, Height = 30 };
            btnNone.Click += (s, e) => SetAll(grid, pickColumn, false);
            // Right to left: Cancel at the far right, then OK, then the tick helpers.
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOk);
            buttons.Controls.Add(btnNone);
            buttons.Controls.Add(btnAll);
            bottom.Controls.Add(buttons);

            form.AcceptButton = btnOk;
            form.CancelButton = btnCancel;
            return bottom;
        }

        private static void SetAll(DataGridView grid, string pickColumn, bool pick)
        {
            grid.EndEdit();
            foreach (DataGridViewRow r in grid.Rows)
                r.Cells[pickColumn].Value = pick;
        }
    }
}
