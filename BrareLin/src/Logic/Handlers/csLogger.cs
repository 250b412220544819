/*
 * Writes messages to the Rhino command line, either always or only when IsDebugMode is set, and
 * shows modal WinForms dialogs owned by Rhino's main window. These are a plain message box, yes/no
 * and yes/no/cancel prompts, and a box that offers to open a file just written or show it in
 * Explorer. That box hands its buttons to openFile and showFileInExplorer, which report their own
 * failures through msgBox. Every dialog takes its owner from csRhinoUi.RhinoOwner.
 */
using System;
using System.Windows.Forms;
using System.IO;  // StreamWriter
using System.Diagnostics;
using Rhino;

namespace BrareLin.Logic.Handlers
{
    class csLogger
    {
        /// <summary>
        /// Static and shared by every caller; while it is false, debug writes nothing.
        /// </summary>
        public static bool IsDebugMode = false;

        /// <summary>
        /// Protokolliert immer (log-level)
        /// </summary>
        public static void log(string message)
        {
            RhinoApp.WriteLine("[BrareLin] " + message);
        }

        /// <summary>
        /// Protokolliert only with IsDebugMode
        /// </summary>
        public static void debug(string message)
        {
            if (IsDebugMode)
                RhinoApp.WriteLine("[BrareLin][DBG] " + message);
        }

        /// <summary>
        /// The owner is null when Rhino has no main window handle, and MessageBox.Show then shows
        /// the box with no owner.
        /// </summary>
        internal static void msgBox(string msg)
        {
            MessageBox.Show(csRhinoUi.RhinoOwner, msg, "BrareLin");
        }

        /// <summary>
        /// Message box with actions for a file that has just been written.
        /// </summary>
        internal static void msgBoxFileWritten(string msg, string filePath)
        {
            // With no path there is nothing to open or show, so the plain message box is used
            // instead.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                msgBox(msg);
                return;
            }

            // A form shown with ShowDialog is hidden, not disposed, when it closes, so the using
            // block is what releases it.
            using (var box = new FileWrittenBox(msg, filePath))
            {
                box.ShowDialog(csRhinoUi.RhinoOwner);
            }
        }

        /// <summary>
        /// A modal form with the message in a wrapping label and Open, Open Folder and Close
        /// buttons right-aligned below it. The constructor computes the whole layout from the
        /// label's preferred size.
        /// </summary>
        private sealed class FileWrittenBox : Form
        {
            public FileWrittenBox(string msg, string filePath)
            {
                Text = "BrareLin";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = false;
                MaximizeBox = false;
                ShowInTaskbar = false;
                // Manual, because OnLoad sets the Location itself.
                StartPosition = FormStartPosition.Manual;
                AutoScaleMode = AutoScaleMode.Font;

                // A MaximumSize height of 0 caps only the width at 460, so AutoSize grows the
                // label downward and long messages wrap.
                var label = new Label
                {
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(460, 0),
                    Location = new System.Drawing.Point(14, 16),
                    Text = msg
                };
                Controls.Add(label);

                var cancel = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Width = 84 };
                var folder = new Button { Text = "Open Folder", Width = 96 };
                var open = new Button { Text = "Open", Width = 84 };

                // Close runs before the shell call, so the dialog is already gone when the file or
                // Explorer window opens. Any failure is then reported by msgBox.
                open.Click += delegate { DialogResult = DialogResult.OK; Close(); csLogger.openFile(filePath); };
                folder.Click += delegate { DialogResult = DialogResult.OK; Close(); csLogger.showFileInExplorer(filePath); };

                Controls.Add(open);
                Controls.Add(folder);
                Controls.Add(cancel);
                // Enter triggers Open and Escape triggers Close.
                AcceptButton = open;
                CancelButton = cancel;

                // Example: a label 200 wide and 30 high gives width max(200, 300) + 28 = 328 and
                // top 16 + 30 + 20 = 66. Close then sits at 328 - 14 - 84 = 230, Open Folder at
                // 230 - 8 - 96 = 126, and Open at 126 - 8 - 84 = 34.
                var preferred = label.PreferredSize;
                var width = Math.Max(preferred.Width, 300) + 28;
                var top = label.Top + preferred.Height + 20;
                cancel.Location = new System.Drawing.Point(width - 14 - cancel.Width, top);
                folder.Location = new System.Drawing.Point(cancel.Left - 8 - folder.Width, top);
                open.Location = new System.Drawing.Point(folder.Left - 8 - open.Width, top);
                if (open.Left < 14)
                {
                    var shift = 14 - open.Left;
                    width += shift;
                    cancel.Left += shift;
                    folder.Left += shift;
                    open.Left += shift;
                }
                // The client height adds the button row and a 14 px bottom margin below it.
                ClientSize = new System.Drawing.Size(width, top + cancel.Height + 14);
            }

            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                try
                {
                    // Centres the box on the working area of the monitor that shows Rhino's main
                    // window, so it opens where Rhino is and not necessarily on the primary
                    // screen.
                    var area = Screen.FromHandle(Rhino.RhinoApp.MainWindowHandle()).WorkingArea;
                    Location = new System.Drawing.Point(
                        area.Left + (area.Width - Width) / 2,
                        area.Top + (area.Height - Height) / 2);
                }
                catch
                {
                    StartPosition = FormStartPosition.CenterScreen;
                }
            }
        }

        /// <summary>
        /// Open a file with the Windows shell association.
        /// </summary>
        internal static void openFile(string filePath)
        {
            try
            {
                // UseShellExecute lets Windows pick the program associated with the file's
                // extension instead of starting the file as an executable.
                System.Diagnostics.Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                msgBox("The file could not be opened:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Open Explorer with the file selected.
        /// </summary>
        internal static void showFileInExplorer(string filePath)
        {
            try
            {
                // With /select, Explorer opens the containing folder with the file highlighted.
                // The quotes keep a path with spaces as one argument.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + filePath + "\"");
            }
            catch (Exception ex)
            {
                msgBox("The folder could not be opened:\n" + ex.Message);
            }
        }

        // Ja/Nein-Dialog. Gibt true zurück wenn der Nutzer „Ja“ wählt.
        internal static bool confirm(string msg)
        {
            // Any answer other than Yes returns false.
            var result = MessageBox.Show(csRhinoUi.RhinoOwner, msg, "BrareLin",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return result == DialogResult.Yes;
        }

        // Ja/Nein/Abbrechen-Dialog.
        internal static DialogResult confirmCancel(string msg)
        {
            // Returns the raw DialogResult, so callers can tell No apart from Cancel.
            return MessageBox.Show(csRhinoUi.RhinoOwner, msg, "BrareLin",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        }
    }
}
