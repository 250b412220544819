/*
 * Removes every weight-object link of the active project after a confirmation that names the
 * number of links EnumerateLinks finds, then reports the count UnlinkAllLinks returns.
 */
using System;
using System.Linq;
using BrareLin.Logic.Handlers;
using Rhino;
using Rhino.Commands;

namespace BrareLin.View.Commands
{
    /// <summary>
    /// Removes ALL weight-object links of the current project at once.
    /// </summary>
    public class CmdUnlinkAllWeightObjects : Command
    {
        public override string EnglishName { get { return "nhsUnlinkAllWeightObjects"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (csAppConfig.yachtId <= 0)
            {
                csLogger.msgBox("Please select a project first.");
                return Result.Nothing;
            }

            int yachtId = csAppConfig.yachtId;
            // Counted before the prompt, so an empty project returns Nothing without asking.
            int found = csWeightObjectLink.EnumerateLinks(doc, yachtId).Count();
            if (found == 0)
            {
                csLogger.msgBox("There are no weight-object links to remove.");
                return Result.Nothing;
            }

            // Declining returns Cancel with no links touched.
            if (!csLogger.confirm($"Remove all {found} weight-object link(s) for this project?"))
                return Result.Cancel;

            int unlinked = csWeightObjectLink.UnlinkAllLinks(doc, yachtId);
            doc.Views.Redraw();

            // Shows the value UnlinkAllLinks returned, not the count shown in the confirmation.
            csLogger.msgBox($"Removed {unlinked} weight-object link(s).");
            return Result.Success;
        }
    }
}
