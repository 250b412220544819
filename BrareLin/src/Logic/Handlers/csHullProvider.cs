using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// The hull every calculation uses: the objects listed in <see cref="csAppConfig.HullIds"/>,
    /// read from the document and combined into one Brep. The result is built once and kept
    /// until <see cref="InvalidateCache"/> is called, the hull selection changes, or one of its
    /// objects is no longer in the document.
    /// </summary>
    internal static class csHullProvider
    {
        /// <summary>The combined hull as last built; callers get copies of it.</summary>
        private static Brep _cachedHull;

        /// <summary>The hull signature (<see cref="csAppConfig.HullSignature"/>) the cache was built for.</summary>
        private static string _cachedSignature;

        /// <summary>The ids the cache was built from, checked against the document on each read.</summary>
        private static List<Guid> _cachedIds = new List<Guid>();

        /// <summary>
        /// The hull objects joined into one Brep. Objects that join are joined; pieces that stay
        /// apart (for example the two demihulls of a catamaran) are appended into the same Brep,
        /// so the result holds every hull object. Returns a copy the caller may change, or null
        /// when there is no document, no hull selection, or none of the ids is a surface,
        /// polysurface or extrusion in the document.
        /// </summary>
        public static Brep GetCombinedHull(RhinoDoc doc)
        {
            if (doc == null)
                return null;

            string signature = csAppConfig.HullSignature;
            if (string.IsNullOrEmpty(signature))
                return null;

            if (_cachedHull != null && _cachedSignature == signature && AllIdsResolve(doc, _cachedIds))
                return _cachedHull.DuplicateBrep();

            Brep combined = BuildCombinedHull(doc);
            if (combined == null)
            {
                InvalidateCache();
                return null;
            }

            _cachedHull = combined;
            _cachedSignature = signature;
            _cachedIds = new List<Guid>(csAppConfig.HullIds);
            return _cachedHull.DuplicateBrep();
        }

        /// <summary>
        /// True when at least one id of the hull selection is a surface, polysurface or
        /// extrusion in the active document.
        /// </summary>
        public static bool HasHull()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return false;

            foreach (Guid id in csAppConfig.HullIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj != null && AsBrep(obj.Geometry) != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Drops the cached hull, so the next <see cref="GetCombinedHull"/> reads the objects from
        /// the document again. Called when the hull selection is replaced or cleared and when a
        /// hull object is changed or deleted.
        /// </summary>
        public static void InvalidateCache()
        {
            _cachedHull = null;
            _cachedSignature = null;
            _cachedIds = new List<Guid>();
        }

        /// <summary>
        /// Reads the hull objects, duplicates them and joins them at the model tolerance.
        /// </summary>
        private static Brep BuildCombinedHull(RhinoDoc doc)
        {
            var parts = new List<Brep>();
            foreach (Guid id in csAppConfig.HullIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null)
                    continue;
                Brep b = AsBrep(obj.Geometry);
                // An invalid object is left out here; the hull validation reports it.
                if (b != null && b.IsValid)
                    parts.Add(b.DuplicateBrep());
            }

            if (parts.Count == 0)
                return null;
            if (parts.Count == 1)
                return parts[0];

            Brep[] joined = null;
            try
            {
                joined = Brep.JoinBreps(parts, doc.ModelAbsoluteTolerance);
            }
            catch (Exception ex)
            {
                csLogger.debug("[Hull] Joining the hull objects failed: " + ex.Message);
            }
            if (joined == null || joined.Length == 0)
                joined = parts.ToArray();

            // Pieces that did not join are kept as further shells of one Brep.
            Brep combined = joined[0];
            for (int i = 1; i < joined.Length; i++)
            {
                if (joined[i] != null)
                    combined.Append(joined[i]);
            }
            csLogger.debug("[Hull] " + parts.Count + " hull object(s) combined into " + joined.Length + " shell(s).");
            return combined;
        }

        /// <summary>
        /// The geometry as a Brep: a Brep itself, or an extrusion or surface converted. Other
        /// geometry gives null.
        /// </summary>
        private static Brep AsBrep(GeometryBase geometry)
        {
            if (geometry is Brep brep)
                return brep;
            if (geometry is Extrusion extrusion)
                return extrusion.ToBrep();
            if (geometry is Surface surface)
                return surface.ToBrep();
            return null;
        }

        /// <summary>True when every id is still an object of the document.</summary>
        private static bool AllIdsResolve(RhinoDoc doc, List<Guid> ids)
        {
            foreach (Guid id in ids)
            {
                if (doc.Objects.FindId(id) == null)
                    return false;
            }
            return true;
        }
    }
}
