/*
 * Rhino commands that drive a fairing display held by the plugin's shared conduit, with per-object
 * data kept in the plugin's shared state. The toggle command adds picked surfaces and polysurfaces
 * to the conduit's tracked set and turns their grips on. Smooth, Snapshot and Sections refuse to
 * run while nothing is tracked, and Sections also needs the display enabled. Smooth and snapshot
 * restore duplicate each tracked object's geometry, edit NURBS control points and swap the result
 * in with Replace; snapshots are saved and looked up in the shared state by object id and name.
 * Sections changes the conduit's flags and counts, or bakes planar cuts onto layers. After a
 * change, RebuildLines then Redraw refresh the display.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using BrareLin;

namespace BrareLin.Fairing
{
    // ── Toggle fairing display on/off and pick surfaces ───────────────────────
    public class HullFairingToggleCommand : Command
    {
        public override string EnglishName => "nhsHullFairingToggle";

        /// <summary>
        /// Three paths: display on with tracked objects shows a menu; display off with tracked
        /// objects just turns it back on; no tracked objects, or choosing Add, goes on to picking.
        /// With the display on but nothing tracked, the command also goes straight to picking.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var conduit = BrareLinPlugin.Instance.Conduit;

            // If already on, offer to add more surfaces or turn off
            if (conduit.Enabled && conduit.TrackedCount > 0)
            {
                var go = new GetOption();
                go.SetCommandPrompt("Fairing display is ON. Choose action");
                go.AddOption("Add");
                // The indices returned by AddOption are compared with the picked option's Index.
                // The index for Add is not kept, because any choice other than ClearAll or TurnOff
                // falls through to picking.
                int clear = go.AddOption("ClearAll");
                int off   = go.AddOption("TurnOff");
                go.Get();
                // A cancel or any other non-success returns that result as it is, leaving tracking
                // and Enabled unchanged.
                if (go.CommandResult() != Result.Success)
                    return go.CommandResult();

                int idx = go.Option().Index;
                if (idx == clear)
                {
                    // The tracked set is emptied, so the next run sees zero tracked objects and
                    // goes straight to picking.
                    conduit.ClearTracked();
                    conduit.Enabled = false;
                    doc.Views.Redraw();
                    RhinoApp.WriteLine("Hull fairing display cleared and turned off.");
                    return Result.Success;
                }
                if (idx == off)
                {
                    // Tracked ids are kept, so the next run takes the re-enable branch instead of
                    // asking for surfaces again.
                    conduit.Enabled = false;
                    doc.Views.Redraw();
                    RhinoApp.WriteLine("Hull fairing display turned off (surfaces still tracked).");
                    return Result.Success;
                }
                // "Add" falls through to pick surfaces
            }
            else if (!conduit.Enabled && conduit.TrackedCount > 0)
            {
                // Re-enable without re-picking
                conduit.Enabled = true;
                // Lines are rebuilt because tracked geometry may have been edited while the
                // display was off.
                conduit.RebuildLines();
                doc.Views.Redraw();
                RhinoApp.WriteLine("Hull fairing display turned back on.");
                return Result.Success;
            }

            // Pick surfaces / polysurfaces
            var getSrf = new GetObject();
            getSrf.SetCommandPrompt("Select surfaces or polysurfaces for fairing display");
            getSrf.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter;
            getSrf.SubObjectSelect = false;
            // At least one object must be picked, with no upper limit (0).
            getSrf.GetMultiple(1, 0);
            if (getSrf.CommandResult() != Result.Success)
                return getSrf.CommandResult();

            int added = 0;
            for (int i = 0; i < getSrf.ObjectCount; i++)
            {
                var id = getSrf.Object(i).ObjectId;
                // An id that is already tracked is not added twice, but its grips are still turned
                // on. Example: 3 picked, 1 already tracked → added = 2 and TrackedCount grows by
                // 2.
                if (!conduit.IsTracking(id))
                {
                    conduit.Track(id);
                    added++;
                }
                // Grips on for control point interaction
                var obj = doc.Objects.FindId(id);
                // FindId can return null for an id that is no longer in the document, so the null
                // check skips it.
                if (obj != null) obj.GripsOn = true;
            }

            conduit.Enabled = true;
            conduit.RebuildLines();
            doc.Views.Redraw();

            RhinoApp.WriteLine($"Tracking {conduit.TrackedCount} object(s) — {added} newly added.");
            return Result.Success;
        }
    }

    // ── Smooth command — applied after manual control point edits ────────────
    public class HullFairingSmoothCommand : Command
    {
        public override string EnglishName => "nhsHullFairingSmooth";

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

            var gs = new GetOption();
            gs.SetCommandPrompt("Smoothing options — press Enter to apply");

            var optStrength = new OptionDouble(0.5, 0.0, 1.0);
            var optPasses   = new OptionInteger(1, 1, 20);
            // The toggle starts as true, which shows "UandV", and only sets doV; the U direction
            // is always smoothed because doU is fixed to true.
            var optDir      = new OptionToggle(true, "UOnly", "UandV");

            gs.AddOptionDouble("Strength", ref optStrength, "0 = no change, 1 = full average");
            gs.AddOptionInteger("Passes",   ref optPasses);
            gs.AddOptionToggle("Direction", ref optDir);
            gs.AcceptNothing(true);
            // Option edits are consumed until the prompt ends. Only Cancel aborts, so Enter
            // applies the current values.
            while (gs.Get() == GetResult.Option) { }
            if (gs.CommandResult() == Result.Cancel) return Result.Cancel;

            double strength = optStrength.CurrentValue;
            int    passes   = optPasses.CurrentValue;
            bool   doU      = true;
            bool   doV      = optDir.CurrentValue;

            doc.Objects.UnselectAll();
            int smoothed = 0;

            foreach (var id in conduit.TrackedIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null) continue;

                // The geometry is duplicated and edited, then swapped in with Replace; the
                // document object is not modified in place.
                var geo = obj.Geometry.Duplicate();
                if (geo is Surface s)
                {
                    var ns = s.ToNurbsSurface();
                    if (ns == null) continue;
                    // Each pass reads the control points left by the previous pass, so 3 passes at
                    // strength 0.5 relax the surface further than one pass.
                    for (int pass = 0; pass < passes; pass++)
                        SmoothSurface(ns, id, state, strength, doU, doV);
                    doc.Objects.Replace(id, ns);
                    smoothed++;
                }
                else if (geo is Brep brep)
                {
                    // Faces whose surface can't be converted keep their old surface. The brep is
                    // replaced only if at least one face was smoothed.
                    bool any = false;
                    foreach (var face in brep.Faces)
                    {
                        // Each face's underlying surface is converted and smoothed separately, then
                        // put back on the face; RebuildEdges moves the face's edges onto it.
                        var ns = face.UnderlyingSurface()?.ToNurbsSurface();
                        if (ns == null) continue;
                        for (int pass = 0; pass < passes; pass++)
                            SmoothSurface(ns, id, state, strength, doU, doV);
                        face.ChangeSurface(brep.AddSurface(ns));
                        face.RebuildEdges(doc.ModelAbsoluteTolerance, false, true);
                        any = true;
                    }
                    if (any) { doc.Objects.Replace(id, brep); smoothed++; }
                }
            }

            // Display lines are recomputed from the replaced geometry before the redraw.
            conduit.RebuildLines();
            doc.Views.Redraw();
            RhinoApp.WriteLine($"Smooth applied to {smoothed} object(s) — " +
                $"strength {strength:F2}, {passes} pass(es).");
            return Result.Success;
        }

        // Pull each knot's control point toward the average of its neighbours.
        // Skips boundary rows/columns and any locked control points.
        private static void SmoothSurface(NurbsSurface ns, Guid id,
                                          FairingState state,
                                          double strength, bool doU, bool doV)
        {
            // If a direction has fewer than 3 control points, its loop below has no interior index
            // and that direction is left unchanged.
            int cu = ns.Points.CountU;
            int cv = ns.Points.CountV;

            // Work on a snapshot so neighbour lookups use pre-smoothed values
            var orig = new Point3d[cu, cv];
            for (int u = 0; u < cu; u++)
                for (int v = 0; v < cv; v++)
                    orig[u, v] = ns.Points.GetControlPoint(u, v).Location;

            // The result starts as a copy, so boundary rows and columns that the loops never visit
            // keep their original positions.
            var result = (Point3d[,])orig.Clone();

            if (doU)
            {
                // Each interior point moves toward the midpoint of its u-neighbours by the
                // strength fraction. Example: strength 0.5, neighbours at x=0 and x=2, point at
                // x=1.6 → avg 1.0, result 1.6·0.5 + 1.0·0.5 = 1.3. Strength 0 keeps the point;
                // strength 1 sets it to the midpoint.
                for (int v = 0; v < cv; v++)
                    for (int u = 1; u < cu - 1; u++)
                    {
                        if (state.IsLocked(id, u, v)) continue;
                        Point3d avg = (orig[u - 1, v] + orig[u + 1, v]) * 0.5;
                        result[u, v] = orig[u, v] * (1.0 - strength) + avg * strength;
                    }
            }

            if (doV)
            {
                // The V pass reads from a copy of the U-pass output, so it builds on the U result.
                // Reading from result directly would let an updated v feed into v+1 in the same
                // sweep.
                var afterU = (Point3d[,])result.Clone();
                for (int u = 0; u < cu; u++)
                    for (int v = 1; v < cv - 1; v++)
                    {
                        if (state.IsLocked(id, u, v)) continue;
                        Point3d avg = (afterU[u, v - 1] + afterU[u, v + 1]) * 0.5;
                        result[u, v] = afterU[u, v] * (1.0 - strength) + avg * strength;
                    }
            }

            // Write results back, preserving weights
            for (int u = 0; u < cu; u++)
                for (int v = 0; v < cv; v++)
                {
                    // Locked points are never written, so they keep both their location and their
                    // weight.
                    if (state.IsLocked(id, u, v)) continue;
                    var cp = ns.Points.GetControlPoint(u, v);
                    // Only the position comes from the smoothing result; each point's existing
                    // weight is reused.
                    ns.Points.SetControlPoint(u, v,
                        new ControlPoint(result[u, v], cp.Weight));
                }
        }
    }

    // ── Snapshot: save / restore control point state ──────────────────────────
    public class HullFairingSnapshotCommand : Command
    {
        public override string EnglishName => "nhsHullFairingSnapshot";

        /// <summary>
        /// Dispatches to one of four actions. List prints and returns Success; an unrecognised
        /// option returns Nothing.
        /// </summary>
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

            var go = new GetOption();
            go.SetCommandPrompt("Snapshot — choose action");
            int save    = go.AddOption("Save");
            int restore = go.AddOption("Restore");
            int delete  = go.AddOption("Delete");
            int list    = go.AddOption("List");
            go.Get();
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            int idx = go.Option().Index;
            if (idx == save)    return SaveSnapshot(doc, conduit, state);
            if (idx == restore) return RestoreSnapshot(doc, conduit, state);
            if (idx == delete)  return DeleteSnapshot(conduit, state);
            if (idx == list)    { ListSnapshots(conduit, state, doc); return Result.Success; }
            return Result.Nothing;
        }

        /// <summary>
        /// Saves every NURBS surface extracted from each tracked object under that object's id and
        /// the given name. The saved count is of surfaces, not objects.
        /// </summary>
        private static Result SaveSnapshot(RhinoDoc doc,
                                           FairingConduit conduit, FairingState state)
        {
            var gs = new GetString();
            gs.SetCommandPrompt("Snapshot name (e.g. 'baseline', 'attempt1')");
            gs.SetDefaultString("baseline");
            gs.Get();
            if (gs.CommandResult() != Result.Success) return gs.CommandResult();

            string name = gs.StringResult().Trim();
            // Input is trimmed first, so whitespace-only input also falls back to "snapshot".
            if (string.IsNullOrEmpty(name)) name = "snapshot";

            int saved = 0;
            foreach (var id in conduit.TrackedIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null) continue;
                foreach (var ns in FairingConduit.ExtractNurbsSurfaces(obj))
                {
                    state.SaveSnapshot(id, name, ns);
                    saved++;
                }
            }

            RhinoApp.WriteLine($"Saved snapshot '{name}' for {saved} surface(s).");
            return Result.Success;
        }

        private static Result RestoreSnapshot(RhinoDoc doc,
                                              FairingConduit conduit, FairingState state)
        {
            // Names are gathered from every tracked object into a case-insensitive set, so a name
            // saved on several objects appears once in the prompt, and "Base" and "base" merge.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in conduit.TrackedIds)
                foreach (var n in state.GetSnapshotNames(id))
                    names.Add(n);

            if (names.Count == 0)
            {
                RhinoApp.WriteLine("No snapshots saved. Use nhsHullFairingSnapshot > Save first.");
                return Result.Nothing;
            }

            var gs = new GetString();
            gs.SetCommandPrompt($"Snapshot to restore ({string.Join(", ", names)})");
            // The default is whichever name the set enumerates first.
            gs.SetDefaultString(names.First());
            gs.Get();
            if (gs.CommandResult() != Result.Success) return gs.CommandResult();

            string chosen = gs.StringResult().Trim();
            int restored = 0;

            foreach (var id in conduit.TrackedIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null) continue;
                // Objects with no snapshot under the chosen name are skipped without a message.
                if (!state.TryGetSnapshot(id, chosen, out var saved)) continue;

                var geo = obj.Geometry.Duplicate();
                NurbsSurface ns = null;

                if (geo is Surface s)
                    ns = s.ToNurbsSurface();
                // A polysurface with several faces is skipped: replacing it with one face would
                // drop the others.
                else if (geo is Brep b && b.Faces.Count == 1)
                    ns = b.Faces[0].UnderlyingSurface()?.ToNurbsSurface();

                if (ns == null) continue;

                int cu = ns.Points.CountU, cv = ns.Points.CountV;
                // The saved grid must match the surface's current control point counts. Example: a
                // 6×4 snapshot against a surface rebuilt to 8×4 is skipped with a warning.
                if (saved.GetLength(0) != cu || saved.GetLength(1) != cv)
                {
                    RhinoApp.WriteLine($"  Warning: snapshot '{chosen}' has different point count — skipping one object.");
                    continue;
                }

                // Every control point is overwritten, including points that Smooth treats as
                // locked.
                for (int u = 0; u < cu; u++)
                    for (int v = 0; v < cv; v++)
                        ns.Points.SetControlPoint(u, v, saved[u, v]);

                // The object is replaced by a NURBS surface, so a single-face polysurface comes
                // back as a plain surface.
                doc.Objects.Replace(id, ns);
                restored++;
            }

            BrareLinPlugin.Instance.Conduit.RebuildLines();
            doc.Views.Redraw();
            RhinoApp.WriteLine($"Restored snapshot '{chosen}' to {restored} object(s).");
            return Result.Success;
        }

        /// <summary>
        /// Removes the chosen name from every tracked object. The confirmation prints even if no
        /// object had that name.
        /// </summary>
        private static Result DeleteSnapshot(FairingConduit conduit, FairingState state)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in conduit.TrackedIds)
                foreach (var n in state.GetSnapshotNames(id))
                    names.Add(n);

            if (names.Count == 0)
            {
                RhinoApp.WriteLine("No snapshots to delete.");
                return Result.Nothing;
            }

            var gs = new GetString();
            gs.SetCommandPrompt($"Snapshot to delete ({string.Join(", ", names)})");
            gs.Get();
            if (gs.CommandResult() != Result.Success) return gs.CommandResult();

            string chosen = gs.StringResult().Trim();
            foreach (var id in conduit.TrackedIds)
                state.DeleteSnapshot(id, chosen);

            RhinoApp.WriteLine($"Deleted snapshot '{chosen}'.");
            return Result.Success;
        }

        private static void ListSnapshots(FairingConduit conduit,
                                          FairingState state, RhinoDoc doc)
        {
            bool anyFound = false;
            foreach (var id in conduit.TrackedIds)
            {
                var names = state.GetSnapshotNames(id).ToList();
                if (names.Count == 0) continue;
                var obj  = doc.Objects.FindId(id);
                // Objects without a name are labelled with the first 8 characters of their id.
                string n = obj?.Attributes.Name ?? id.ToString().Substring(0, 8);
                RhinoApp.WriteLine($"  {n}: {string.Join(", ", names)}");
                anyFound = true;
            }
            if (!anyFound) RhinoApp.WriteLine("No snapshots saved.");
        }
    }

    // ── Cut sections from tracked surfaces ───────────────────────────────────
    public class HullFairingSectionsCommand : Command
    {
        public override string EnglishName => "nhsHullFairingSections";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var conduit = BrareLinPlugin.Instance.Conduit;
            // Unlike Smooth and Snapshot, this also requires the display to be enabled.
            if (!conduit.Enabled || conduit.TrackedCount == 0)
            {
                RhinoApp.WriteLine("No surfaces tracked. Run nhsHullFairingToggle first.");
                return Result.Nothing;
            }

            var go = new GetOption();
            go.SetCommandPrompt("Hull Fairing Sections");

            // Each label shows the opposite of the current state, so picking it flips that flag.
            int optSections  = go.AddOption(conduit.ShowSections   ? "HideSections" : "ShowSections");
            int optWaterline = go.AddOption(conduit.ShowWaterlines ? "WaterlinesOff" : "WaterlinesOn");
            int optStation   = go.AddOption(conduit.ShowStations   ? "StationsOff"  : "StationsOn");
            int optButtock   = go.AddOption(conduit.ShowButtocks   ? "ButtocksOff"  : "ButtocksOn");
            int optBake      = go.AddOption("BakeToDoc");

            var optWL = new OptionInteger(conduit.WaterlineCount, 1, 100);
            var optSt = new OptionInteger(conduit.StationCount,   1, 100);
            // Buttocks may be 0, which makes CutSections produce nothing for that axis.
            var optBk = new OptionInteger(conduit.ButtockCount,   0, 100);
            go.AddOptionInteger("Waterlines", ref optWL);
            go.AddOptionInteger("Stations",   ref optSt);
            go.AddOptionInteger("Buttocks",   ref optBk);
            go.AcceptNothing(true);

            while (go.Get() == GetResult.Option)
            {
                int idx = go.Option().Index;

                // Toggling sections ends the command at once. The count options are not copied to
                // the conduit on this path.
                if (idx == optSections)
                {
                    conduit.ShowSections = !conduit.ShowSections;
                    RhinoApp.WriteLine($"Sections: {(conduit.ShowSections ? "ON" : "OFF")}");
                    conduit.RebuildLines();
                    doc.Views.Redraw();
                    return Result.Success;
                }
                if (idx == optWaterline)
                {
                    conduit.ShowWaterlines = !conduit.ShowWaterlines;
                    RhinoApp.WriteLine($"Waterlines: {(conduit.ShowWaterlines ? "ON" : "OFF")}");
                }
                else if (idx == optStation)
                {
                    conduit.ShowStations = !conduit.ShowStations;
                    RhinoApp.WriteLine($"Stations: {(conduit.ShowStations ? "ON" : "OFF")}");
                }
                else if (idx == optButtock)
                {
                    conduit.ShowButtocks = !conduit.ShowButtocks;
                    RhinoApp.WriteLine($"Buttocks: {(conduit.ShowButtocks ? "ON" : "OFF")}");
                }
                else if (idx == optBake)
                {
                    // Baking uses the counts already stored in the conduit, then ends the command.
                    BakeCurrentSections(doc, conduit);
                    return Result.Success;
                }

                // After any toggle or count edit, the counts are copied over and the display is
                // rebuilt, so the change shows while the prompt stays open.
                conduit.WaterlineCount = optWL.CurrentValue;
                conduit.StationCount   = optSt.CurrentValue;
                conduit.ButtockCount   = optBk.CurrentValue;
                conduit.RebuildLines();
                doc.Views.Redraw();

                // Options are cleared and re-added so the toggle labels match the new flags. The
                // indices are reassigned for the next comparison, and the same OptionInteger
                // objects keep their typed values.
                go.ClearCommandOptions();
                optSections  = go.AddOption(conduit.ShowSections   ? "HideSections" : "ShowSections");
                optWaterline = go.AddOption(conduit.ShowWaterlines ? "WaterlinesOff" : "WaterlinesOn");
                optStation   = go.AddOption(conduit.ShowStations   ? "StationsOff"  : "StationsOn");
                optButtock   = go.AddOption(conduit.ShowButtocks   ? "ButtocksOff"  : "ButtocksOn");
                optBake      = go.AddOption("BakeToDoc");
                go.AddOptionInteger("Waterlines", ref optWL);
                go.AddOptionInteger("Stations",   ref optSt);
                go.AddOptionInteger("Buttocks",   ref optBk);
            }

            // Enter or any other non-option result applies the final counts, then rebuilds.
            conduit.WaterlineCount = optWL.CurrentValue;
            conduit.StationCount   = optSt.CurrentValue;
            conduit.ButtockCount   = optBk.CurrentValue;
            conduit.RebuildLines();
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// All tracked NURBS surfaces share one bounding box, so every waterline, station and
        /// buttock is spaced across the whole set, not per object.
        /// </summary>
        private static void BakeCurrentSections(RhinoDoc doc, FairingConduit conduit)
        {
            var surfaces = new List<NurbsSurface>();
            foreach (var id in conduit.TrackedIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj != null)
                    surfaces.AddRange(FairingConduit.ExtractNurbsSurfaces(obj));
            }
            if (surfaces.Count == 0) return;

            double tol = doc.ModelAbsoluteTolerance;
            var bbox = BoundingBox.Empty;
            // Starting from BoundingBox.Empty, Union grows the box to cover each surface.
            // GetBoundingBox(false) asks for a quick, possibly looser box.
            foreach (var ns in surfaces) bbox.Union(ns.GetBoundingBox(false));

            var waterlines = new List<Curve>();
            var stations   = new List<Curve>();
            var buttocks   = new List<Curve>();

            // Axis codes: 0 = X (stations), 1 = Y (buttocks), 2 = Z (waterlines).
            CutSections(surfaces, bbox, conduit.WaterlineCount, 2, tol, waterlines);
            CutSections(surfaces, bbox, conduit.StationCount,   0, tol, stations);
            CutSections(surfaces, bbox, conduit.ButtockCount,   1, tol, buttocks);

            AddToLayer(doc, waterlines, "Sections::Waterlines", Color.Cyan);
            AddToLayer(doc, stations,   "Sections::Stations",   Color.Orange);
            AddToLayer(doc, buttocks,   "Sections::Buttocks",   Color.LimeGreen);

            doc.Views.Redraw();
            RhinoApp.WriteLine($"Baked {waterlines.Count} waterlines, {stations.Count} stations, {buttocks.Count} buttocks.");
        }

        private static void CutSections(List<NurbsSurface> surfaces,
                                        BoundingBox bbox, int count, int axis,
                                        double tol, List<Curve> result)
        {
            if (count <= 0) return;
            double min = axis == 0 ? bbox.Min.X : axis == 1 ? bbox.Min.Y : bbox.Min.Z;
            double max = axis == 0 ? bbox.Max.X : axis == 1 ? bbox.Max.Y : bbox.Max.Z;

            // The planes split the box span into count equal slices, leaving out both ends, so
            // there are count − 1 planes. Example: count 4, Z from 0 to 8 → planes at z = 2, 4, 6.
            // A count of 1 gives no planes.
            for (int i = 1; i < count; i++)
            {
                double pos = min + (max - min) * i / count;
                // The origin lies on the cutting axis, with the normal along that axis, so the
                // plane crosses it at pos.
                Point3d origin = axis == 1 ? new Point3d(0,pos,0)
                               : axis == 2 ? new Point3d(0,0,pos)
                               :             new Point3d(pos,0,0);
                Vector3d normal = axis == 1 ? Vector3d.YAxis
                                : axis == 2 ? Vector3d.ZAxis
                                :             Vector3d.XAxis;
                var plane = new Plane(origin, normal);

                foreach (var ns in surfaces)
                {
                    // Each surface is converted to a brep for every plane. Intersection points are
                    // discarded and only curves are kept.
                    var brep = ns.ToBrep();
                    if (brep == null) continue;
                    Intersection.BrepPlane(brep, plane, tol, out Curve[] crvs, out _);
                    if (crvs != null) result.AddRange(crvs);
                }
            }
        }

        private static void AddToLayer(RhinoDoc doc, List<Curve> curves,
                                       string layerPath, Color color)
        {
            // An empty list returns early, so no layer is created for a set with no curves.
            if (curves.Count == 0) return;
            int layerIdx = EnsureLayer(doc, layerPath, color);
            var attr = new ObjectAttributes { LayerIndex = layerIdx };
            foreach (var crv in curves) doc.Objects.AddCurve(crv, attr);
        }

        /// <summary>
        /// Looks up the full path first; otherwise it walks the "::" segments, reusing existing
        /// layers and creating missing ones under their parent. Example: neither "Sections" nor
        /// "Sections::Waterlines" exists → "Sections" is created in cyan, then "Waterlines" under
        /// it; a later "Sections::Stations" reuses "Sections" and creates only "Stations" in
        /// orange. Returns the index of the last segment.
        /// </summary>
        private static int EnsureLayer(RhinoDoc doc, string layerPath, Color color)
        {
            int existing = doc.Layers.FindByFullPath(layerPath, RhinoMath.UnsetIntIndex);
            if (existing != RhinoMath.UnsetIntIndex) return existing;

            string[] segments = layerPath.Split(new[] { "::" }, StringSplitOptions.None);
            int parentIdx = -1;

            foreach (string seg in segments)
            {
                // A child's full path is built from its parent layer's FullPath.
                string full = parentIdx < 0 ? seg : doc.Layers[parentIdx].FullPath + "::" + seg;
                int found = doc.Layers.FindByFullPath(full, RhinoMath.UnsetIntIndex);
                if (found != RhinoMath.UnsetIntIndex) { parentIdx = found; continue; }

                var layer = new Layer { Name = seg, Color = color };
                if (parentIdx >= 0) layer.ParentLayerId = doc.Layers[parentIdx].Id;
                parentIdx = doc.Layers.Add(layer);
            }
            return parentIdx;
        }
    }
}
