using System.Globalization;
using System.Linq;
using BrareLin.Logic.Handlers;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace BrareLin.View.Commands
{
    /// <summary>
    /// Temporarily draws a line from each weight point (item) to the object it is
    /// linked to, so the coupling is easy to verify visually.
    /// 
    /// The command is a toggle: while the guides are shown (and the active project
    /// has them) running it again removes them instead.
    /// </summary>
    public class CmdShowWeightLinks : Command
    {
        public override string EnglishName { get { return "nhsShowWeightLinks"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (csAppConfig.yachtId <= 0)
            {
                csLogger.msgBox("Please select a project first.");
                return Result.Nothing;
            }

            int yachtId = csAppConfig.yachtId;

            // Guides are detected by their user strings and filtered by yacht, so guides of
            // another project do not make this a hide.
            bool shown = doc.Objects.Any(o =>
                o.Attributes.GetUserString("NHS_WeightLinkConnector") == "1" &&
                o.Attributes.GetUserString("NHS_LinkYachtID") ==
                yachtId.ToString(CultureInfo.InvariantCulture));

            if (shown)
            {
                int hidden = csWeightObjectLink.RemoveConnectors(doc, yachtId);
                doc.Views.Redraw();
                RhinoApp.WriteLine($"[NHS] Hid {hidden} weight-link connector(s).");
                return Result.Success;
            }

            // A zero count can mean no links or no visible dots, hence the combined hint.
            int connectors = csWeightObjectLink.ShowConnectors(doc, yachtId);
            if (connectors == 0)
                csLogger.msgBox("No links to show. Use nhsLinkWeightObject first, and make sure the weight points are visible.");
            else
                RhinoApp.WriteLine($"[NHS] Showing {connectors} weight-link connector(s).");

            return Result.Success;
        }
    }
}
