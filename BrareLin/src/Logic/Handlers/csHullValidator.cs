using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.Geometry;
using BrareLin.View.Forms;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Checks the hull surfaces before they are used: each must be valid geometry, free of
    /// non-manifold edges, and the hull as a whole must be closed. The user reviews the findings
    /// once per hull selection; after that the same hull is not questioned again.
    /// </summary>
    internal static class csHullValidator
    {
        /// <summary>Hull signatures whose findings the user has seen and accepted.</summary>
        private static readonly HashSet<string> _acknowledged = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>One picked hull object: its document id and its geometry.</summary>
        public sealed class Surface
        {
            public Surface(Guid id, Brep brep)
            {
                Id = id;
                Brep = brep;
            }

            /// <summary>The object id in the document.</summary>
            public Guid Id { get; }

            /// <summary>The object's geometry; null when the id is not a Brep.</summary>
            public Brep Brep { get; }
        }

        /// <summary>What was found on one surface.</summary>
        public sealed class SurfaceResult
        {
            public SurfaceResult(Guid id)
            {
                Id = id;
            }

            /// <summary>The object id in the document.</summary>
            public Guid Id { get; }

            /// <summary>One plain sentence per problem; empty when the surface is fine.</summary>
            public List<string> Issues { get; } = new List<string>();

            /// <summary>True when the surface has at least one problem.</summary>
            public bool IsFlagged => Issues.Count > 0;
        }

        /// <summary>The outcome of <see cref="Validate"/>.</summary>
        public sealed class Report
        {
            /// <summary>One entry per validated surface, in the order given.</summary>
            public List<SurfaceResult> Surfaces { get; } = new List<SurfaceResult>();

            /// <summary>Ids of the surfaces with at least one problem.</summary>
            public HashSet<Guid> FlaggedIds { get; } = new HashSet<Guid>();

            /// <summary>True when any surface was flagged.</summary>
            public bool HasIssues => FlaggedIds.Count > 0;
        }

        /// <summary>
        /// Checks every surface. A surface is flagged when its geometry is invalid, when it has
        /// edges shared by more than two faces (non-manifold), or when it is open and the hull
        /// stays open after all surfaces are joined at <paramref name="tol"/>: surfaces that close
        /// each other off, such as a hull shell and a separate deck, are not flagged.
        /// </summary>
        /// <param name="surfaces">The picked hull objects.</param>
        /// <param name="tol">The model tolerance, used for joining.</param>
        /// <param name="log">Receives one line per finding; null logs at debug level.</param>
        public static Report Validate(IEnumerable<Surface> surfaces, double tol, Action<string> log)
        {
            if (log == null)
                log = csLogger.debug;

            var report = new Report();
            var valid = new List<KeyValuePair<SurfaceResult, Brep>>();

            foreach (Surface s in surfaces ?? Enumerable.Empty<Surface>())
            {
                if (s == null)
                    continue;
                var result = new SurfaceResult(s.Id);
                report.Surfaces.Add(result);

                if (s.Brep == null)
                {
                    result.Issues.Add("The object is not a surface or polysurface.");
                    continue;
                }
                if (!s.Brep.IsValid)
                {
                    result.Issues.Add("The geometry is invalid (see Rhino's Check command).");
                    continue;
                }

                valid.Add(new KeyValuePair<SurfaceResult, Brep>(result, s.Brep));

                Mesh mesh = TankVolumeCentroidHandler.BrepToWeldedMesh(s.Brep);
                int nonManifold = CountNonManifoldEdges(mesh);
                if (nonManifold > 0)
                    result.Issues.Add(nonManifold + " non-manifold edge(s): an edge is shared by more than two faces.");
            }

            // Openness is judged on the joined hull, the way the calculations use it.
            if (valid.Count > 0 && !JoinsToClosedHull(valid.Select(v => v.Value), tol))
            {
                foreach (var v in valid)
                {
                    if (v.Value.IsSolid)
                        continue;
                    Mesh mesh = TankVolumeCentroidHandler.BrepToWeldedMesh(v.Value);
                    int loops = mesh == null ? 0 : (mesh.GetNakedEdges() ?? new Polyline[0]).Length;
                    v.Key.Issues.Add(loops > 0
                        ? "The surface is open: " + loops + " naked edge loop(s); the hull is not watertight."
                        : "The surface is open; the hull is not watertight.");
                }
            }

            foreach (SurfaceResult r in report.Surfaces)
            {
                if (!r.IsFlagged)
                    continue;
                report.FlaggedIds.Add(r.Id);
                foreach (string issue in r.Issues)
                    log("[Hull check] " + r.Id + ": " + issue);
            }
            return report;
        }

        /// <summary>
        /// Records that the user has reviewed the hull with this signature, so
        /// <see cref="ConfirmBeforeCalc"/> does not ask about it again.
        /// </summary>
        public static void Acknowledge(string hullSignature)
        {
            if (!string.IsNullOrEmpty(hullSignature))
                _acknowledged.Add(hullSignature);
        }

        /// <summary>
        /// The gate before a calculation. A hull already reviewed passes at once. Otherwise the
        /// current hull is validated; a clean hull passes and is remembered, and a hull with
        /// findings is shown to the user, who may cancel (returns false), drop the flagged
        /// surfaces from the hull selection of this session, or go on with all of them.
        /// </summary>
        public static bool ConfirmBeforeCalc(IWin32Window owner = null)
        {
            string signature = csAppConfig.HullSignature;
            // Without a hull the callers' own checks speak; there is nothing to validate here.
            if (string.IsNullOrEmpty(signature) || _acknowledged.Contains(signature))
                return true;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return true;

            var surfaces = csAppConfig.HullIds
                .Select(id => new Surface(id, doc.Objects.FindId(id)?.Geometry as Brep))
                .ToList();
            Report report = Validate(surfaces, doc.ModelAbsoluteTolerance, null);
            if (!report.HasIssues)
            {
                Acknowledge(signature);
                return true;
            }

            FormHullValidation.Choice choice;
            using (var dlg = new FormHullValidation(report))
            {
                dlg.ShowDialog(owner ?? csRhinoUi.RhinoOwner);
                choice = dlg.Result;
            }

            if (choice == FormHullValidation.Choice.Cancel)
            {
                csLogger.debug("[Hull check] Calculation cancelled at the hull review.");
                return false;
            }

            if (choice == FormHullValidation.Choice.ExcludeFlagged)
            {
                List<Guid> kept = csAppConfig.HullIds.Where(id => !report.FlaggedIds.Contains(id)).ToList();
                if (kept.Count == 0)
                {
                    csLogger.msgBox("All hull surfaces were flagged — nothing is left to calculate with.");
                    return false;
                }
                csAppConfig.HullIds = kept;
                csHullProvider.InvalidateCache();
                csLogger.log("[Hull check] " + report.FlaggedIds.Count + " flagged surface(s) left out of the hull for this session.");
            }

            Acknowledge(csAppConfig.HullSignature);
            return true;
        }

        /// <summary>
        /// Counts mesh edges with more than two faces. The mesh comes from the Brep with welded
        /// seams, so a Brep edge shared by three or more faces shows up here.
        /// </summary>
        private static int CountNonManifoldEdges(Mesh mesh)
        {
            if (mesh == null)
                return 0;
            int count = 0;
            var edges = mesh.TopologyEdges;
            for (int i = 0; i < edges.Count; i++)
            {
                int[] faces = edges.GetConnectedFaces(i);
                if (faces != null && faces.Length > 2)
                    count++;
            }
            return count;
        }

        /// <summary>True when the surfaces, joined at the tolerance, leave only closed pieces.</summary>
        private static bool JoinsToClosedHull(IEnumerable<Brep> breps, double tol)
        {
            List<Brep> list = breps.Select(b => b.DuplicateBrep()).ToList();
            if (list.Count == 1)
                return list[0].IsSolid;

            Brep[] joined = null;
            try
            {
                joined = Brep.JoinBreps(list, tol);
            }
            catch
            {
                joined = null;
            }
            if (joined == null || joined.Length == 0)
                return list.All(b => b.IsSolid);
            return joined.All(b => b != null && b.IsSolid);
        }
    }
}
