/*
 * Unlinks one picked block, brep, mesh or extrusion from its weight point in the active project,
 * then brings that weight point up to date. After ClearLink it checks whether other objects still
 * point to the same weight id. If they do, the dot is re-placed on them, the baseline re-marked,
 * the quantity recomputed and their CG adopted. If none remain, the quantity is recomputed and the
 * dot reset to its record. Connector lines are removed in both cases.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrareLin.View.Commands
{
    /// <summary>
    /// Removes the weight-object link from a picked object. Its weight dot
    /// follows the remaining linked objects, or returns to its recorded
    /// position when none are left.
    /// </summary>
    public class CmdUnlinkWeightObject : Command
    {
        public override string EnglishName { get { return "nhsUnlinkWeightObject"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            int yachtId = csAppConfig.yachtId;

            GetObject go = new GetObject();
            go.SetCommandPrompt("Select the linked object to unlink");
            go.GeometryFilter = ObjectType.InstanceReference | ObjectType.Brep |
                                ObjectType.Mesh | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.Get();
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            RhinoObject obj = go.Object(0).Object();
            int? weightId = csWeightObjectLink.GetLinkedWeightId(obj, yachtId);
            // A null id is reported as not linked to this project, and nothing is changed.
            if (weightId == null)
            {
                csLogger.msgBox("That object is not linked to a weight point of this project.");
                return Result.Nothing;
            }

            csWeightObjectLink.ClearLink(doc, obj);

            // Checked after ClearLink, so the answer covers only the other objects.
            bool othersRemain = csWeightObjectLink.FindObjectsForWeight(doc, weightId.Value, yachtId).Any();
            if (othersRemain)
            {
                csWeightObjectLink.RepositionDotToObject(doc, null, weightId.Value, yachtId);
                csWeightObjectLink.MarkLinkBaseline(doc, weightId.Value, yachtId);
            }

            // Recompute the quantity of the weight point from its remaining links.
            csWeightObjectLink.QuantityResult qres =
                csWeightObjectLink.ApplyLinkedQuantity(doc, yachtId, weightId.Value);

            // CG is taken from objects only when some remain; otherwise ResetDotToRecord returns
            // the dot to its recorded location, after the quantity was already recomputed.
            if (othersRemain)
                csWeightObjectLink.AdoptCgFromObjects(doc, yachtId, weightId.Value);
            else
                csWeightObjectLink.ResetDotToRecord(doc, weightId.Value, yachtId);

            csWeightObjectLink.RemoveConnectors(doc, yachtId);

            doc.Views.Redraw();
            string msg = $"Unlinked object from weight point #{weightId.Value}.";
            // The quantity line is appended only when ApplyLinkedQuantity reports that it wrote
            // one.
            if (qres.Written)
                msg += string.Format(CultureInfo.InvariantCulture,
                    "\nQuantity is now {0} pc, weight {1:0.##} kg.", qres.Quantity, qres.Weight);
            csLogger.msgBox(msg);
            return Result.Success;
        }
    }
}
