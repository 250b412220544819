using System;
using Rhino.DocObjects;
using BrareLin.Logic.Weight;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Document events the plug-in listens to that have no other home. Rhino also raises the
    /// delete event for the old copy of a replaced object, so nothing here assumes the object
    /// is gone for good.
    /// </summary>
    internal static class csEventHandler
    {
        /// <summary>
        /// An object left the document: weight links note it (the link cleanup runs later, on
        /// idle), its cached geometry measures are dropped, and the combined hull is rebuilt on
        /// next use when the object was part of the hull.
        /// </summary>
        public static void RhinoDoc_DeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            if (e == null)
                return;
            try
            {
                csWeightObjectLink.NoteObjectDeleted(e.TheObject);
                GeometryWeightCalculator.Invalidate(e.ObjectId);
                if (csAppConfig.HullIds.Contains(e.ObjectId))
                    csHullProvider.InvalidateCache();
            }
            catch (Exception ex)
            {
                csLogger.debug("[Events] Delete handling failed: " + ex.Message);
            }
        }
    }
}
