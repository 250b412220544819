/*
 * Links one or more Rhino block instances to a single weight record of the active project, then
 * recomputes what depends on that link. The weight record is chosen either by clicking its text
 * dot or through the List option's picker dialog. A clicked dot must carry matching WeightPoint,
 * YachtID, PointMode and WeightInfoID user strings, while a list pick still requires the dot to be
 * found in the document. Blocks come from the pre-selection or from a second prompt. Blocks
 * already linked elsewhere move only after confirmation, and each weight point they leave gets its
 * quantity and CG recomputed after the target's.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.View.Forms;
using TorriTra;
using TorriTra.DataAccessLayer;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrareLin.View.Commands
{
    /// <summary>
    /// Binds Rhino block objects to an Item-mode weight point (WeightInfo row)
    /// so its quantity and CG are derived from the objects instead of being
    /// hand-entered.
    ///
    /// Flow: 1) Select the weight point — either its dot in the viewport or
    /// by picking it from the dialog's weight list; 2) pick the block object(s);
    /// 3) the objects are linked, the dot is moved onto them and the link
    /// baseline is stored; 4) the quantity and CG of the weight point are
    /// recomputed from the linked objects.
    /// </summary>
    public class CmdLinkWeightObject : Command
    {  
        public override string EnglishName { get { return "nhsLinkWeightObject"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A non-positive yachtId means no project is active, so nothing is prompted.
            if (csAppConfig.yachtId <= 0)
            {
                csLogger.msgBox("Please select a project first.");
                return Result.Nothing;
            }

            int yachtId = csAppConfig.yachtId;

            // Pre-selected blocks are used in step 2 without a prompt.
            List<RhinoObject> selected = doc.Objects.GetSelectedObjects(false, false)
                                            .Where(o => o != null && o.ObjectType == ObjectType.InstanceReference)
                                            .ToList();

            // Step 1 — weight point.
            GetObject goWeight = new GetObject();
            goWeight.SetCommandPrompt("Select the weight point (Item dot) to link");
            // Only text dots can be clicked; the user-string checks below decide whether the dot
            // is a weight point.
            goWeight.GeometryFilter = ObjectType.TextDot;
            goWeight.SubObjectSelect = false;
            // The option index is kept so that a List result can be told apart from any other
            // option result.
            int optList = goWeight.AddOption("List");

            int weightInfoId = 0;
            bool fromList = false;
            RhinoObject selectedDot = null;
            // Loops only to skip option results other than List; every other path breaks out or
            // returns. After the loop, either weightInfoId is set (fromList) or selectedDot holds
            // the clicked object.
            while (true)
            {
                GetResult res = goWeight.Get();

                // "List" option — pick the weight point from a dialog instead
                // of clicking its dot in the viewport.
                if (res == GetResult.Option)
                {
                    if (goWeight.Option().Index != optList) continue;

                    List<WeightInfo> weights = repoWeightInfo.GetWeightInfoByYachtId(yachtId);
                    Dictionary<string, int> catOrder = repoCategory.GetCategoryOrderByYacht(yachtId);

                    using (FormWeightPointPicker picker = new FormWeightPointPicker(weights, catOrder, yachtId))
                    {
                        // Closing the dialog with anything but OK, or with OK and no selection,
                        // cancels the whole command rather than returning to the prompt.
                        bool picked = picker.ShowDialog(csRhinoUi.RhinoOwner) == DialogResult.OK
                                      && picker.SelectedWeightInfoId != null;
                        if (!picked)
                            return Result.Cancel;
                        weightInfoId = picker.SelectedWeightInfoId.Value;
                    }
                    fromList = true;
                    break;
                }

                // Any result other than an object, including cancel, ends the command as Cancel.
                if (res != GetResult.Object)
                    return Result.Cancel;

                selectedDot = goWeight.Object(0).Object();
                break;
            }

            if (!fromList)
            {
                if (selectedDot == null)
                    return Result.Failure;
                // User strings are compared as exact text; YachtID must equal the
                // invariant-culture form of yachtId, for example "12" for 12.
                if (selectedDot.Attributes.GetUserString("WeightPoint") != "1" ||
                    selectedDot.Attributes.GetUserString("YachtID") != yachtId.ToString(CultureInfo.InvariantCulture))
                {
                    csLogger.msgBox("That dot is not a weight point of the current project.");
                    return Result.Nothing;
                }
                // Only dots whose PointMode is exactly "Item" pass; any other value, including a
                // missing one, is rejected.
                if (selectedDot.Attributes.GetUserString("PointMode") != "Item")
                {
                    csLogger.msgBox("Only Item-based weight points can be linked. " +
                                    "Switch to \"Item\" mode and show points first.");
                    return Result.Nothing;
                }
                // A missing or non-integer WeightInfoID stops the command here.
                if (!int.TryParse(selectedDot.Attributes.GetUserString("WeightInfoID"),
                                  NumberStyles.Integer, CultureInfo.InvariantCulture, out weightInfoId))
                {
                    csLogger.msgBox("This dot has no WeightInfo id and cannot be linked.");
                    return Result.Nothing;
                }
            }
            else if (csWeightObjectLink.FindWeightDot(doc, weightInfoId, yachtId) == null)
            {
                // Reached only for a list pick whose dot FindWeightDot cannot find in the
                // document; the command stops with a hint instead of linking.
                csLogger.msgBox("That weight point isn't shown yet.\n" +
                                "Switch to \"Item\" mode and click \"Show Points\" first, then link.");
                return Result.Nothing;
            }

            // Step 2 — block object(s): pre-selected blocks are used as-is.
            List<RhinoObject> pickedBlocks = selected;
            // pickedBlocks is the same list object as selected, so blocks picked at this prompt
            // are appended to it.
            if (pickedBlocks.Count == 0)
            {
                GetObject goObj = new GetObject();
                goObj.SetCommandPrompt("Select block object(s) to bind to this weight point");
                goObj.GeometryFilter = ObjectType.InstanceReference;
                goObj.SubObjectSelect = false;
                // GetMultiple(1, 0) asks for at least one block with no upper limit.
                goObj.GetMultiple(1, 0);
                if (goObj.CommandResult() != Result.Success)
                    return goObj.CommandResult();

                for (int i = 0; i < goObj.ObjectCount; i++)
                {
                    RhinoObject o = goObj.Object(i).Object();
                    if (o != null) pickedBlocks.Add(o);
                }
            }
            // Density of the weight row, stored with the link.
            double? weightDensity = csWeightObjectLink.GetWeightRowDensity(yachtId, weightInfoId);

            // objects collects the blocks that will be linked, and previousWeights collects the
            // ids of other weight points that lost a block here.
            List<RhinoObject> objects = new List<RhinoObject>();
            HashSet<int> previousWeights = new HashSet<int>();
            foreach (RhinoObject o in pickedBlocks)
            {
                if (o == null) continue;

                // A block already linked to this same weight point skips the prompt and is added
                // to objects again.
                int? prev = csWeightObjectLink.GetLinkedWeightId(o, yachtId);
                if (prev != null && prev.Value != weightInfoId)
                {
                    bool move = csLogger.confirm(
                        $"This object is already linked to weight point #{prev.Value}.\n" +
                        $"Move it to weight point #{weightInfoId}?");
                    // Declining skips only this block; the remaining blocks are still processed.
                    if (!move) continue;

                    // ClearLink runs before FindObjectsForWeight, so the check for remaining
                    // objects on the old weight point is made after this block has been unlinked
                    // from it.
                    csWeightObjectLink.ClearLink(doc, o);
                    bool moveFromHasObjects = csWeightObjectLink
                        .FindObjectsForWeight(doc, prev.Value, yachtId).Any();
                    if (moveFromHasObjects)
                    {
                        // Same reposition-then-baseline pair that is applied to the target weight
                        // point further down.
                        csWeightObjectLink.RepositionDotToObject(doc, null, prev.Value, yachtId);
                        csWeightObjectLink.MarkLinkBaseline(doc, prev.Value, yachtId);
                    }
                    else
                    {
                        // Last linked object moved away — put the source point
                        // back to its recorded location.
                        csWeightObjectLink.ResetDotToRecord(doc, prev.Value, yachtId);
                    }
                    // its quantity/weight must be recomputed
                    previousWeights.Add(prev.Value);
                }

                objects.Add(o);
            }

            // Cancel when every picked block was null or the user declined every move.
            if (objects.Count == 0)
                return Result.Cancel;

            // bound is the count returned by LinkObjectsToWeight; zero is reported as a failure.
            int bound = csWeightObjectLink.LinkObjectsToWeight(doc, objects, weightInfoId, yachtId, weightDensity);
            if (bound == 0)
            {
                csLogger.msgBox("Linking failed.");
                return Result.Failure;
            }

            // The dot is placed on the newly linked objects before MarkLinkBaseline records the
            // baseline, and the project's connector lines are removed afterwards.
            csWeightObjectLink.RepositionDotToObject(doc, null, weightInfoId, yachtId);
            csWeightObjectLink.MarkLinkBaseline(doc, weightInfoId, yachtId);
            csWeightObjectLink.RemoveConnectors(doc, yachtId);

            // dotQty says whether a quantity was written and, if one was, carries the quantity,
            // total weight and unit weight shown in the final message.
            csWeightObjectLink.QuantityResult dotQty =
                csWeightObjectLink.ApplyLinkedQuantity(doc, yachtId, weightInfoId);

            // Weight points whose objects just moved to this one must be
            // recomputed as well.
            previousWeights.Remove(weightInfoId);
            // ApplyLinkedQuantities is called only when at least one other weight point lost a
            // block.
            if (previousWeights.Count > 0)
                csWeightObjectLink.ApplyLinkedQuantities(doc, yachtId, previousWeights);

            // Apply the objects' CG to the linked item immediately.
            bool cgUpdated = csWeightObjectLink.AdoptCgFromObjects(doc, yachtId, weightInfoId);
            foreach (int prevWeight in previousWeights)
                csWeightObjectLink.AdoptCgFromObjects(doc, yachtId, prevWeight);

            doc.Views.Redraw();

            string msg = $"Matched {bound} object(s) with weight point #{weightInfoId}.\n" +
                         "The dot now sits on their combined centre and follows them when moved.";
            if (cgUpdated)
                msg += "\nLCG/TCG/VCG updated to the objects' combined centre.";
            // Example: Quantity 3, Weight 37.5 and UnitWeight 12.5 print "Quantity set to 3 pc,
            // weight 37.5 kg (12.5 kg x 3)."
            if (dotQty.Written)
                msg += string.Format(CultureInfo.InvariantCulture,
                    "\n\nQuantity set to {0} pc, weight {1:0.##} kg ({2:0.##} kg x {0}).",
                    dotQty.Quantity, dotQty.Weight, dotQty.UnitWeight);
            csLogger.msgBox(msg);

            return Result.Success;
        }
    }
}
