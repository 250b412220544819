using TorriTra;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// The loading condition's margin line, as geometry rather than as myMargin elevations.
    ///
    /// It is stored as a curve object tagged with the loading condition: the case's own ID is its
    /// key, so two cases never fight over it, and a case without one (a fresh, unsaved yacht) is
    /// left alone entirely rather than treated as owning every untagged object in the document.
    /// </summary>
    public static class csMarginLine
    {
        /// <summary>
        /// UserText key holding the owning loading condition's ID.
        /// </summary>
        public const string TagKey = "NHS_MarginLine";

        /// <summary>
        /// The tagged curves of a loading condition still in the document. Tagging rides on an
        /// object rather than on its id being kept by the caller, so an object deleted out from
        /// under the command just no longer counts.
        /// </summary>
        public static List<RhinoObject> FindAll(int yachtId)
        {
            // Callers always get a list, empty when there is no document or no ID.
            var found = new List<RhinoObject>();
            var doc = RhinoDoc.ActiveDoc;
            // -1 marks an unsaved loading condition. Without this check, such a case would look
            // for curves tagged "-1".
            if (doc == null || yachtId == -1) return found;

            var tag = yachtId.ToString();
            var settings = new ObjectEnumeratorSettings
            {
                IncludeLights = false,
                IncludeGrips = false,
                HiddenObjects = true,
                LockedObjects = true
            };
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                if (obj == null || obj.IsDeleted) continue;
                // Matching is an exact string compare against the ID's decimal text.
                if (obj.Attributes?.GetUserString(TagKey) != tag) continue;
                if (obj.Geometry is Curve) found.Add(obj);
            }
            return found;
        }

        public static bool IsDefined(int yachtId)
        {
            return FindAll(yachtId).Count > 0;
        }

        /// <summary>
        /// Lets the user pick the curve(s) off the model and tags them. Re-defining REPLACES what
        /// was there rather than accumulating.
        /// </summary>
        public static int DefineByPick(int yachtId)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || yachtId == -1) return 0;

            var pick = new GetObject();
            pick.SetCommandPrompt("Select margin line curve(s) — deck edge at which downflooding is assumed");
            pick.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            pick.SubObjectSelect = false;
            // GetMultiple(1, 0) asks for at least one curve with no upper limit.
            pick.GetMultiple(1, 0);

            if (pick.CommandResult() != Rhino.Commands.Result.Success || pick.ObjectCount == 0)
                return 0;

            // Existing tags are cleared only after a successful pick, so cancelling keeps the old
            // margin line.
            Clear(yachtId);
            var tagged = 0;
            for (var i = 0; i < pick.ObjectCount; i++)
            {
                var obj = pick.Object(i).Object();
                // The filter already asks for curves, but the geometry is checked again before
                // tagging.
                if (obj == null || !(obj.Geometry is Curve)) continue;
                obj.Attributes.SetUserString(TagKey, yachtId.ToString());
                obj.CommitChanges();
                tagged++;
            }
            doc.Views.Redraw();
            return tagged;
        }

        /// <summary>Removes the tag from every curve of this loading condition.</summary>
        public static int Clear(int yachtId)
        {
            var existing = FindAll(yachtId);
            foreach (var obj in existing)
            {
                // A null value removes the key from the object's attributes.
                obj.Attributes.SetUserString(TagKey, null);
                obj.CommitChanges();
            }
            return existing.Count;
        }

        /// <summary>Selects the curve(s) so they can be seen at a glance.</summary>
        public static int Select(int yachtId)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return 0;
            doc.Objects.UnselectAll();
            var count = 0;
            foreach (var obj in FindAll(yachtId))
            {
                // When selection fails, for example on a locked object, the curve is highlighted
                // instead. It is still counted either way.
                if (obj.Select(true) == 0) obj.Highlight(true);
                count++;
            }
            doc.Views.Redraw();
            return count;
        }

        /// <summary>
        /// Points spread along the margin line, for myMargin.make_planes.
        /// </summary>
        public static List<Point3d> SamplePoints(int yachtId)
        {
            var points = new List<Point3d>();
            foreach (var obj in FindAll(yachtId))
            {
                var curve = obj.Geometry as Curve;
                if (curve == null || !curve.IsValid) continue;

                // One sample per ~250 units, at least 32 and at most 400 per curve, so a long
                // deck curve does not become thousands of points.
                var length = curve.GetLength();
                // Example: a 20000-unit curve gets 80 segments, a 2000-unit curve gets the minimum
                // of 32, and a 200000-unit curve is capped at 400.
                var count = (int)Math.Max(32, Math.Min(400, length / 250.0));
                // With ends included, an open curve yields count + 1 points.
                var parameters = curve.DivideByCount(count, true);
                if (parameters == null) continue;
                foreach (var t in parameters)
                    points.Add(curve.PointAt(t));
            }
            return points;
        }
    }
}
