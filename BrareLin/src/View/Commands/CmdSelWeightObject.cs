/*
 * Selects every object EnumerateLinks returns for the active project, together with the weight dot
 * FindWeightDot finds for each link's weight id. The current selection is cleared first. The
 * numbers of successful object and dot selections are printed to the command history.
 */
using System.Collections.Generic;
using System.Linq;
using BrareLin.Logic.Handlers;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace BrareLin.View.Commands
{
    /// <summary>
    /// Selects the linked block geometry AND the linked weight dots of the
    /// current project in one shot - e.g. before moving a group of blocks
    /// together with their dots.
    /// </summary>
    public class CmdSelWeightObject : Command
    {
        public override string EnglishName { get { return "nhsSelWeightObject"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (csAppConfig.yachtId <= 0)
            {
                csLogger.msgBox("Please select a project first.");
                return Result.Nothing;
            }

            int yachtId = csAppConfig.yachtId;
            // Materialized once, so the empty case is reported before anything is unselected.
            List<KeyValuePair<RhinoObject, int>> links =
                csWeightObjectLink.EnumerateLinks(doc, yachtId).ToList();
            if (links.Count == 0)
            {
                csLogger.msgBox("No linked objects found. Use nhsLinkWeightObject (or the " +
                                "\"Link Object to Weight Point\" button) first.");
                return Result.Nothing;
            }

            // Clearing first leaves the final selection made of linked objects and their dots
            // only.
            doc.Objects.UnselectAll();
            int selectedObjects = 0;
            int selectedDots = 0;
            foreach (KeyValuePair<RhinoObject, int> link in links)
            {
                // A selection is counted only when Select returns true.
                if (doc.Objects.Select(link.Key.Id, true))
                    selectedObjects++;

                // When several objects link to the same weight, its dot is looked up and selected
                // once per link.
                RhinoObject dot = csWeightObjectLink.FindWeightDot(doc, link.Value, yachtId);
                if (dot != null && doc.Objects.Select(dot.Id, true))
                    selectedDots++;
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine($"[NHS] Selected {selectedObjects} linked object(s) " +
                               $"and {selectedDots} weight dot(s).");
            return Result.Success;
        }
    }
}
