/*
 * Registers the nhsHelp command, which hands off to csHelp.Show with a null argument and reports
 * Success in every case; the constructor stores the instance in the static Instance property.
 */
using Rhino;
using Rhino.Commands;
using BrareLin.Logic.Handlers;

namespace BrareLin.View.Commands
{
    /// <summary>
    /// Opens the NHS Help from the Rhino command line.
    /// </summary>
    public class CmdHelp : Rhino.Commands.Command
    {
        public CmdHelp()
        {
            Instance = this;
        }

        public static CmdHelp Instance { get; private set; }

        public override string EnglishName => "nhsHelp";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            csHelp.Show(null);
            return Rhino.Commands.Result.Success;
        }
    }
}
