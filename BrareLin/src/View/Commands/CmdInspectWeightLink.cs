/*
 * Prints a diagnostic report on one picked Rhino object to the command history: its id, type,
 * name, mode, visibility and every user string it carries, followed by a one-line verdict on its
 * weight link. The verdict comes from the NHS_LinkWeightInfoID and NHS_LinkYachtID user strings.
 * When the id parses as an integer, it is also looked up among the weight records the repository
 * returns for the active yachtId. The command writes nothing to the document or the database; it
 * only reads and prints.
 */
using System;
using System.Globalization;
using System.Linq;
using TorriTra.DataAccessLayer;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrareLin.View.Commands
{
    /// <summary>
    /// Diagnostic: dumps EVERY user-string of the picked object to the command
    /// history, followed by a verdict on its weight link:
    ///   - key missing        → never linked, or the link was cleared;
    ///   - other yacht        → the link belongs to a different project;
    ///   - key present        → checks that the bound weight record exists.
    /// </summary>
    public class CmdInspectWeightLink : Command
    {
        public override string EnglishName { get { return "nhsInspectWeightLink"; } }

        /// <summary>
        /// Returns Success whenever an object was reported, whatever the verdict. It returns
        /// Failure only for a null document, Nothing when the picked reference yields no object,
        /// and the getter's own result on cancel.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null)
                return Result.Failure;

            GetObject go = new GetObject();
            go.SetCommandPrompt("Select the object to inspect");
            go.SubObjectSelect = false;
            // Pre-selection accepted so any object type the user has selected
            // can be inspected.
            go.EnablePreSelect(true, true);
            go.Get();
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            RhinoObject obj = go.Object(0).Object();
            if (obj == null)
                return Result.Nothing;

            // Read once, so the header line and every comparison below use the same project id.
            int yachtId = csAppConfig.yachtId;
            RhinoApp.WriteLine("──────── nhsInspectWeightLink ────────");
            RhinoApp.WriteLine($"Object   : {obj.Id}  ({obj.ObjectType})");
            RhinoApp.WriteLine($"Name     : {(string.IsNullOrWhiteSpace(obj.Name) ? "(unnamed)" : obj.Name)}");
            RhinoApp.WriteLine($"Mode     : {obj.Attributes.Mode}   Visible: {obj.Attributes.Visible}");
            RhinoApp.WriteLine($"Active project yachtId: {yachtId}");

            // A null collection is treated like an empty one, and null or empty keys are neither
            // printed nor counted, so found can be zero even when the collection has entries.
            System.Collections.Specialized.NameValueCollection all = obj.Attributes.GetUserStrings();
            int found = 0;
            if (all != null)
            {
                foreach (string key in all.AllKeys)
                {
                    if (string.IsNullOrEmpty(key)) continue;
                    RhinoApp.WriteLine($"  {key} = {all[key]}");
                    found++;
                }
            }
            if (found == 0)
                RhinoApp.WriteLine("  (no user strings on this object at all)");

            // The verdicts are tested in order: a missing weight id wins over everything else. A
            // yacht mismatch is tested only when NHS_LinkYachtID is non-empty, so a link without a
            // yacht key falls through to the record lookup.
            string wIdStr = obj.Attributes.GetUserString("NHS_LinkWeightInfoID");
            string yIdStr = obj.Attributes.GetUserString("NHS_LinkYachtID");
            if (string.IsNullOrEmpty(wIdStr))
            {
                RhinoApp.WriteLine("VERDICT  : no link key on the object — it was never linked, or the link was cleared (Clear Weight / Unlink).");
            }
            else if (!string.IsNullOrEmpty(yIdStr) &&
                     yIdStr != yachtId.ToString(CultureInfo.InvariantCulture))
            {
                // Both sides are compared as text, with no parsing. With yachtId 12 and
                // NHS_LinkYachtID "7" this branch names yacht 7, and "012" also differs from the
                // invariant form "12".
                RhinoApp.WriteLine($"VERDICT  : link belongs to yacht {yIdStr}, but the active project is " +
                                   $"{yachtId} — that is why it reads as unlinked.");
            }
            else if (int.TryParse(wIdStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int wid))
            {
                // Stays false if the lookup throws; the failure is printed and the verdict below
                // then reads as a missing record.
                bool recordExists = false;
                try
                {
                    // Only records of the active project are searched, so an id that exists only
                    // under another yacht still counts as missing.
                    var recs = repoWeightInfo.GetWeightInfoByYachtId(yachtId);
                    recordExists = recs != null && recs.Any(r => r.ID == wid);
                }
                catch (Exception ex) { RhinoApp.WriteLine("  (DB check failed: " + ex.Message + ")"); }

                RhinoApp.WriteLine(recordExists
                    ? $"VERDICT  : link OK — bound to weight record #{wid}, which exists in this project."
                    : $"VERDICT  : bound to weight record #{wid}, but NO SUCH RECORD in this project. " +
                      $"The record was probably deleted and re-added (new id) — re-link the object.");
            }
            else
                RhinoApp.WriteLine($"VERDICT  : link id '{wIdStr}' is not a number — corrupt attribute.");

            RhinoApp.WriteLine("──────────────────────────────────────");
            return Result.Success;
        }
    }
}
