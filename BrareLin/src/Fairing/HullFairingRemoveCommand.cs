/*
 * Stops the fairing display for those selected objects that are tracked and leaves their geometry
 * untouched. The conduit is switched off once nothing is left tracked.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.DocObjects;

namespace BrareLin.Fairing
{
    /// <summary>
    /// nhsHullFairingRemove
    ///
    /// Stop tracking surfaces for fairing without deleting them.
    /// Only the display overlay is removed — surfaces are unchanged.
    /// </summary>
    public class HullFairingRemoveCommand : Command
    {
        public override string EnglishName => "nhsHullFairingRemove";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var conduit = BrareLinPlugin.Instance.Conduit;

            if (conduit.TrackedCount == 0)
            {
                RhinoApp.WriteLine("No surfaces are currently being tracked.");
                return Result.Nothing;
            }

            var getObj = new GetObject();
            getObj.SetCommandPrompt("Select surfaces to remove from fairing display");
            getObj.GeometryFilter  = ObjectType.PolysrfFilter | ObjectType.Surface | ObjectType.Brep;
            getObj.SubObjectSelect = false;
            // The pick is not limited to tracked objects; untracked ones are passed over in the
            // loop below and are not counted.
            getObj.GetMultiple(1, 0);
            if (getObj.CommandResult() != Result.Success) return getObj.CommandResult();

            int removed = 0;
            for (int i = 0; i < getObj.ObjectCount; i++)
            {
                var objRef = getObj.Object(i);
                var guid   = objRef.ObjectId;
                if (conduit.IsTracking(guid))
                {
                    conduit.Untrack(guid);
                    removed++;
                }
            }

            // With no tracked objects left, the whole overlay is switched off.
            if (conduit.TrackedCount == 0)
                conduit.Enabled = false;

            // Lines are rebuilt after all the untrack calls, so the redraw works from the
            // remaining set.
            conduit.RebuildLines();
            doc.Views.Redraw();

            // removed counts only the picked objects that were tracked at pick time.
            RhinoApp.WriteLine($"Removed {removed} object(s). {conduit.TrackedCount} still tracked.");
            return Result.Success;
        }
    }
}
