/*
 * Re-measures all linked objects of the active project with one SyncLinkedObjects call and turns
 * its counts into a message. An exception becomes a Failure dialog, and no links or no updates
 * return Nothing. Only a sync that updated at least one record returns Success.
 */
using System;
using BrareLin.Logic.Handlers;
using Rhino;
using Rhino.Commands;

namespace BrareLin.View.Commands
{
    /// <summary>
    /// Manual re-measure for all linked objects of the current project:
    /// measures the linked objects and updates their weight records.
    /// </summary>
    public class CmdSyncWeightFromObjects : Command
    {
        public override string EnglishName { get { return "nhsSyncWeightFromObjects"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (csAppConfig.yachtId <= 0)
            {
                csLogger.msgBox("Please select a project first.");
                return Result.Nothing;
            }

            csWeightObjectLink.SyncResult res;
            try
            {
                // LinkCount, Updated and Measured are checked in that order.
                res = csWeightObjectLink.SyncLinkedObjects(doc, csAppConfig.yachtId);
            }
            catch (Exception ex)
            {
                csLogger.msgBox("Sync failed:\n" + ex.Message);
                return Result.Failure;
            }

            if (res.LinkCount == 0)
            {
                csLogger.msgBox("No linked objects found. Use nhsLinkWeightObject first.");
                return Result.Nothing;
            }

            if (res.Updated == 0)
            {
                // Example: 4 links measured but 0 records updated shows the read-only message,
                // while 0 measured shows the nothing-measurable one.
                csLogger.msgBox(res.Measured == 0
                    ? "Nothing measurable on the linked objects."
                    : "Nothing was updated (sample projects are read-only).");
                return Result.Nothing;
            }

            csLogger.msgBox($"Synced {res.Measured} linked object(s) → {res.Updated} weight record(s) updated.");
            return Result.Success;
        }
    }
}
