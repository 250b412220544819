using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using BrareLin.Logic.Handlers;
using BrareLin.View.UserControls;
using TorriTra.DataAccessLayer;
using BrareLin.View.Forms;

namespace BrareLin.View.Commands
{
    /// <summary>
    /// Opens the HydroStab panel and checks that it hosts the Auto Float control.
    /// </summary>
    public class CmdAutoFloat : Rhino.Commands.Command
    {
        public CmdAutoFloat()
        {
            // Keeps the instance Rhino creates reachable through Instance; Rhino constructs each
            // command once, so the latest construction wins.
            Instance = this;
        }

        public static CmdAutoFloat Instance { get; private set; }

        public override string EnglishName => "nhsAutoFloat";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            RhinoPanelManager.EnsurePanelOpen();

            // Opening the panel is not enough on its own: if the panel hosts any other control than
            // the tab host, the command reports Failure rather than Success.
            if (!(Panels.GetPanel(RhinoPanelManager.PanelId) is ucAutoFloatTabControl))
                return Rhino.Commands.Result.Failure;

            return Rhino.Commands.Result.Success;
        }
    }
}
