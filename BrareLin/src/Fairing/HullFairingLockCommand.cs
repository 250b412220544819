/*
 * Locks one control point row or column per selected surface in the plugin's shared fairing state,
 * or clears or lists the locks on every tracked object. One option prompt picks the action:
 * UnlockAll and ListLocked finish at once, while the lock actions ask for surfaces and then for an
 * index on each. Locks are stored by object id, and the conduit lines are rebuilt after any change
 * so the display shows it.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrareLin.Fairing
{
    /// <summary>
    /// nhsHullFairingLock
    ///
    /// Lock entire control point rows or columns so they cannot be
    /// accidentally moved during fairing adjustments.
    ///
    /// The user selects surfaces, then enters the row or column index to lock
    /// on each. All locks can also be cleared or listed.
    /// </summary>
    public class HullFairingLockCommand : Command
    {
        public override string EnglishName => "nhsHullFairingLock";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var plugin  = BrareLinPlugin.Instance;
            var conduit = plugin.Conduit;
            var state   = plugin.State;

            if (conduit.TrackedCount == 0)
            {
                RhinoApp.WriteLine("No surfaces tracked. Run nhsHullFairingToggle first.");
                return Result.Nothing;
            }

            // Mode selection
            var modeGO = new GetOption();
            modeGO.SetCommandPrompt("Hull Fairing Lock — choose action");
            int iRow    = modeGO.AddOption("LockRow");
            modeGO.AddOption("LockColumn");
            int iUnlock = modeGO.AddOption("UnlockAll");
            int iList   = modeGO.AddOption("ListLocked");
            modeGO.Get();
            if (modeGO.CommandResult() != Result.Success) return modeGO.CommandResult();

            // Only the row, unlock and list indices are kept, so any other choice falls through to
            // column locking.
            int idx = modeGO.Option().Index;

            if (idx == iUnlock)
            {
                // Clears locks only for the ids the conduit tracks at this moment.
                foreach (var id in conduit.TrackedIds)
                    state.UnlockAll(id);
                RhinoApp.WriteLine("All locks cleared.");
                conduit.RebuildLines();
                doc.Views.Redraw();
                return Result.Success;
            }

            if (idx == iList)
            {
                ListLocks(conduit, state, doc);
                return Result.Success;
            }

            // Lock row or column — pick surface then index
            bool lockRow = (idx == iRow);
            var getObj = new GetObject();
            getObj.SetCommandPrompt(lockRow
                ? "Select surface then enter V-row index (0 = bottom)"
                : "Select surface then enter U-column index (0 = left)");
            getObj.GeometryFilter  = ObjectType.PolysrfFilter | ObjectType.Surface | ObjectType.Brep;
            getObj.SubObjectSelect = false;
            // At least one object must be picked, with no upper limit on the count.
            getObj.GetMultiple(1, 0);
            if (getObj.CommandResult() != Result.Success) return getObj.CommandResult();

            for (int i = 0; i < getObj.ObjectCount; i++)
            {
                var objRef = getObj.Object(i);
                Guid objId = objRef.ObjectId;
                var rhObj  = doc.Objects.FindId(objId);
                if (rhObj == null) continue;

                var nurbsList = FairingConduit.ExtractNurbsSurfaces(rhObj);
                if (nurbsList.Count == 0) continue;
                // For an object with several faces, only the first extracted surface sets the
                // index range and is passed to the lock.
                var srf = nurbsList[0];

                // Rows run along V, so a row's limit comes from CountV. For example, 6 V points
                // allow indices 0 to 5.
                int maxIdx = lockRow ? srf.Points.CountV - 1 : srf.Points.CountU - 1;
                var getIdx = new GetInteger();
                getIdx.SetCommandPrompt(lockRow
                    ? $"V row index to lock (0 – {maxIdx})"
                    : $"U column index to lock (0 – {maxIdx})");
                // Passing false makes both limits inclusive, so 0 and maxIdx are both accepted.
                getIdx.SetLowerLimit(0, false);
                getIdx.SetUpperLimit(maxIdx, false);
                getIdx.Get();
                // A cancelled index prompt skips only this object; the remaining objects still get
                // their prompts, and the command still returns Success.
                if (getIdx.CommandResult() != Result.Success) continue;

                var index = getIdx.Number();
                if (lockRow)
                {
                    state.LockRow(objId, index, srf);
                    RhinoApp.WriteLine($"Locked V row {index} on object.");
                }
                else
                {
                    state.LockColumn(objId, index, srf);
                    RhinoApp.WriteLine($"Locked U column {index} on object.");
                }
            }

            // Lines are rebuilt once, after every selected object has been handled.
            conduit.RebuildLines();
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Prints a count of locked points for each tracked object that has any, or a single line
        /// when none do.
        /// </summary>
        private static void ListLocks(FairingConduit conduit, FairingState state, RhinoDoc doc)
        {
            bool any = false;
            foreach (var id in conduit.TrackedIds)
            {
                var locked = state.GetLocked(id);
                if (locked.Count == 0) continue;
                // Falls back to the first eight characters of the id text when the object is not
                // found or has no name.
                var name = doc.Objects.FindId(id)?.Attributes.Name ?? id.ToString().Substring(0, 8);
                RhinoApp.WriteLine($"  {name}: {locked.Count} locked point(s)");
                any = true;
            }
            if (!any) RhinoApp.WriteLine("No points currently locked.");
        }
    }
}
