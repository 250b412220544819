/*
 * Shows FormCalculationSettings modally over the Rhino window. When the user confirms with OK, it
 * echoes NhsCalculationSettings.Mode to the command line, and the using block disposes the dialog
 * on exit.
 */
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using BrareLin.Logic;
using BrareLin.Logic.Handlers;
using BrareLin.View.Forms;

namespace BrareLin.View.Commands
{
    /// <summary>
    /// Opens the HydroStab Settings dialog from the Rhino command line, for anyone who
    /// prefers command-line controls.
    /// </summary>
    public class CmdNhsSettings : Rhino.Commands.Command
    {
        public CmdNhsSettings()
        {
            Instance = this;
        }

        public static CmdNhsSettings Instance { get; private set; }

        public override string EnglishName => "nhsSettings";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            using (var dialog = new FormCalculationSettings())
            {
                if (dialog.ShowDialog(csRhinoUi.RhinoOwner) == DialogResult.OK)
                {
                    RhinoApp.WriteLine(string.Format("[NHS] Calculation mode set to: {0}",
                        NhsCalculationSettings.Mode));
                }
            }
            // Success is returned whether or not the dialog ended with OK; only the command-line
            // echo depends on that result.
            return Rhino.Commands.Result.Success;
        }
    }
}
