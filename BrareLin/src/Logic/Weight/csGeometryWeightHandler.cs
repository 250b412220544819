/*
 * Provides the Rhino command bodies for tagging document objects with weight definitions,
 * reporting total weight and centre of gravity, and previewing or baking beam solids swept from
 * profile curves. Definitions are written and read through WeightData, and the handler itself
 * tests for a definition through the "NSH_Type" user string. GeometryWeightCalculator turns each
 * tagged object into weight results, which the report, the CG marker and the per-name geometry
 * points all combine into weight-weighted centroid averages. Marker objects are found again by a
 * user string set to "1" under fixed keys, so placing, updating and hiding them depend on those
 * keys matching. Beam previews live in one static display conduit that later calls refill or
 * clear, while baking adds the solids to the document instead.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using BrareLin.Logic.Handlers;
using BrareLin.View.EtoDialogs;

namespace BrareLin.Logic.Weight
{
    public static class csGeometryWeightHandler
    {
        /// <summary>
        /// Parent layer for baked beam solids; EnsureProfileLayer creates it on demand, and its
        /// name is also printed in the bake summary.
        /// </summary>
        private const string RootLayer = "BrareLin";
        /// <summary>
        /// Marks the CG point and text dot. PlaceCgMarker deletes every object carrying it before
        /// adding new ones, UpdateCgMarker works only while one exists, and HideGeometryPoints
        /// removes them.
        /// </summary>
        private const string CgMarkerKey = "NSH_CGMarker";
        /// <summary>
        /// Only ClearLegacyPreview reads this key; current previews are drawn by the conduit and
        /// never added to the document.
        /// </summary>
        private const string LegacyPreviewKey = "NSH_Preview";
        /// <summary>
        /// Set on the per-name text dots from ShowGeometryPoints so RemoveGeomPointDots can find
        /// and delete them.
        /// </summary>
        private const string GeomPointKey = "NSH_GeomPointDot";

        /// <summary>
        /// Picks objects, suggests a weight type from their geometry mix, opens the dialog
        /// prefilled with an existing definition, then writes the chosen entries to every object
        /// that is valid for all entry types.
        /// </summary>
        public static void DefineWeight(RhinoDoc doc)
        {
            if (doc == null) return;

            BeamProfileStore.EnsurePresets();

            var go = new GetObject();
            go.SetCommandPrompt("Select objects to assign weight");
            go.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Mesh;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            // At least one object, with no upper limit.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return;

            var objects = new List<RhinoObject>();
            foreach (var objRef in go.Objects())
            {
                var obj = objRef.Object();
                if (obj != null) objects.Add(obj);
            }
            if (objects.Count == 0) return;

            // Each object falls into exactly one bucket: curves, closed solids (solid Brep, solid
            // Extrusion, closed Mesh), or everything else.
            int nCurves = 0, nClosed = 0, nOther = 0;
            foreach (var obj in objects)
            {
                var g = obj.Geometry;
                if (g is Curve) nCurves++;
                else if (IsClosedSolid(g)) nClosed++;
                else nOther++;
            }
            // Largest bucket wins, with ties going to Length, then Volume, then Area. Example: 2
            // curves, 2 solids, 1 other gives Length; 1 curve, 3 solids, 3 others gives Volume; 0,
            // 1, 2 gives Area.
            var suggestedType = WeightType.Area;
            if (nCurves >= nClosed && nCurves >= nOther) suggestedType = WeightType.Length;
            else if (nClosed >= nOther) suggestedType = WeightType.Volume;

            // Only the first object that already has entries prefills the dialog; definitions on
            // the other selected objects are not shown to the user.
            List<WeightEntry> existing = null;
            foreach (var obj in objects)
            {
                if (WeightData.TryReadMany(obj, out var list) && list.Count > 0)
                {
                    existing = list;
                    break;
                }
            }

            var dlg = new DefineWeightDialog(suggestedType, objects.Count, existing);
            if (!dlg.ShowModal(RhinoEtoApp.MainWindow)) return;

            var entries = dlg.Entries;

            // An empty entry list is passed to AssignMany for every selected object, skipping the
            // validity check, and is reported as a clear.
            if (entries.Count == 0)
            {
                foreach (var obj in objects) WeightData.AssignMany(obj, entries);
                RhinoApp.WriteLine("Weight definition cleared from {0} object(s).", objects.Count);
                doc.Views.Redraw();
                return;
            }

            // Each object must suit every distinct type. Mixing Length with Area or Volume
            // therefore skips every object, because only curves suit Length and curves suit
            // nothing else.
            var uniqueTypes = new List<WeightType>(System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Select(entries, e => e.Type)));

            var valid = new List<RhinoObject>();
            int skipped = 0;
            foreach (var obj in objects)
            {
                bool ok = System.Linq.Enumerable.All(uniqueTypes, t => IsValidFor(obj.Geometry, t));
                if (ok) valid.Add(obj); else skipped++;
            }
            if (skipped > 0)
                RhinoApp.WriteLine("{0} object(s) skipped (not valid for the chosen weight type).", skipped);
            if (valid.Count == 0)
            {
                RhinoApp.WriteLine("No valid objects to tag for the chosen weight type.");
                return;
            }

            // The whole entry list goes to each valid object as one set; MatchWeight, by contrast,
            // filters entries per object.
            foreach (var obj in valid) WeightData.AssignMany(obj, entries);
            RhinoApp.WriteLine("Assigned {0} layer(s) to {1} object(s):", entries.Count, valid.Count);
            foreach (var en in entries)
                RhinoApp.WriteLine("  - {0} = {1} {2}", en.Name, en.UnitWeight, WeightData.UnitLabel(en.Type));
            doc.Views.Redraw();
        }

        /// <summary>
        /// Breaks weight-point links and removes weight strings from the picked objects, then
        /// refreshes each affected weight record once from the objects still linked to it.
        /// </summary>
        public static void ClearWeight(RhinoDoc doc)
        {
            if (doc == null) return;

            var go = new GetObject();
            go.SetCommandPrompt("Select objects to clear (weight definition + weight point link)");
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return;

            // When the configured id is -1, no links are looked up and only the object strings are
            // cleared.
            int yachtId = csAppConfig.yachtId;
            // A set, so a record linked from several picked objects is refreshed once, while
            // linksBroken still counts every object.
            var affectedEntryIds = new HashSet<int>();
            int count = 0, stringsRemoved = 0, linksBroken = 0;

            foreach (var objRef in go.Objects())
            {
                var obj = objRef.Object();
                if (obj == null) continue;

                if (yachtId != -1)
                {
                    // Looked up before ClearAll, so the link is captured from the object as it was
                    // before clearing.
                    var entryId = csWeightObjectLink.GetLinkedWeightId(obj, yachtId);
                    if (entryId != null)
                    {
                        affectedEntryIds.Add(entryId.Value);
                        linksBroken++;
                    }
                }

                // An object counts as cleared only if at least one string was actually removed.
                int removed = WeightData.ClearAll(obj);
                if (removed > 0)
                {
                    count++;
                    stringsRemoved += removed;
                }
            }

            if (affectedEntryIds.Count > 0)
            {
                // Runs after the loop so each record is recomputed from its remaining linked
                // objects, not once per cleared object.
                csWeightObjectLink.ApplyLinkedQuantities(doc, yachtId, affectedEntryIds);

                var gone = new List<int>();
                foreach (int id in affectedEntryIds)
                {
                    // A record with objects still linked gets its dot moved and its baseline
                    // reset; a record with none left is collected for the delete offer.
                    if (System.Linq.Enumerable.Any(csWeightObjectLink.FindObjectsForWeight(doc, id, yachtId)))
                    {
                        csWeightObjectLink.RepositionDotToObject(doc, null, id, yachtId);
                        csWeightObjectLink.MarkLinkBaseline(doc, id, yachtId);
                    }
                    else
                    {
                        gone.Add(id);
                    }
                }

                // Runs once for the whole yacht, whether or not any record became empty.
                csWeightObjectLink.RemoveConnectors(doc, yachtId);

                if (gone.Count > 0)
                {
                    csWeightObjectLink.OfferDeleteClearedFromValvivelWeight(doc, yachtId, gone);
                }
            }

            doc.Views.Redraw();
            // Example output: "Cleared 3 object(s), 6 user string(s) removed — 3 weight point
            // link(s) broken on 2 record(s)."
            RhinoApp.WriteLine("Cleared {0} object(s), {1} user string(s) removed{2}.",
                count, stringsRemoved,
                linksBroken > 0 ? " — " + linksBroken + " weight point link(s) broken on " + affectedEntryIds.Count + " record(s)" : "");
        }

        /// <summary>
        /// Copies a source object's entries to targets, keeping for each target only the entries
        /// its geometry suits. A source with Area and Volume entries gives an open surface only the
        /// Area entry, a closed solid both, and a curve neither, so the curve is skipped.
        /// </summary>
        public static void MatchWeight(RhinoDoc doc)
        {
            if (doc == null) return;

            var goSrc = new GetObject();
            goSrc.SetCommandPrompt("Select source object with a weight definition");
            goSrc.SubObjectSelect = false;
            // Exactly one source object.
            goSrc.GetMultiple(1, 1);
            if (goSrc.CommandResult() != Result.Success) return;

            var srcRefs = goSrc.Objects();
            var source = srcRefs != null && srcRefs.Length > 0 ? srcRefs[0].Object() : null;
            if (source == null) return;

            if (!WeightData.TryReadMany(source, out List<WeightEntry> sourceEntries) || sourceEntries.Count == 0)
            {
                RhinoApp.WriteLine("Source object has no weight definition. Use Define Weight first.");
                return;
            }

            // Only the first entry's name is echoed, even when several layers are copied.
            RhinoApp.WriteLine("Matching {0} layer(s) from '{1}'.", sourceEntries.Count, sourceEntries[0].Name);

            var goTgt = new GetObject();
            goTgt.SetCommandPrompt("Select objects to match the weight definition to");
            goTgt.SubObjectSelect = false;
            goTgt.GroupSelect = true;
            // Clears the source selection so the source is not matched to itself. The id check
            // below also guards this when it is picked again. The source is still selected from
            // the first prompt, so preselection is off: it would answer this prompt with it.
            goTgt.EnablePreSelect(false, true);
            goTgt.DeselectAllBeforePostSelect = true;
            goTgt.GetMultiple(1, 0);
            if (goTgt.CommandResult() != Result.Success) return;

            int count = 0;
            int skipped = 0;
            foreach (var objRef in goTgt.Objects())
            {
                var ro = objRef.Object();
                // Skips the source itself if it was picked again among the targets.
                if (ro == null || ro.Id == source.Id) continue;
                var geom = ro.Geometry;

                var valid = new List<WeightEntry>();
                foreach (var e in sourceEntries)
                    if (IsValidFor(geom, e.Type)) valid.Add(e);

                if (valid.Count == 0)
                {
                    skipped++;
                    continue;
                }

                WeightData.AssignMany(ro, valid);
                count++;
            }

            if (skipped > 0)
                RhinoApp.WriteLine("{0} object(s) skipped (geometry not valid for any source layer).", skipped);
            RhinoApp.WriteLine("Weight definition matched to {0} object(s).", count);
            doc.Views.Redraw();
        }

        public static void SelectUnassigned(RhinoDoc doc)
        {
            SelectUnassigned(doc, true);
        }

        /// <summary>
        /// Selects objects of the listed geometry kinds, including block instances, that have no
        /// "NSH_Type" string, and returns how many became selected.
        /// </summary>
        public static int SelectUnassigned(RhinoDoc doc, bool unselectFirst)
        {
            if (doc == null) return 0;
            // With unselectFirst false, matches are added to whatever is already selected.
            if (unselectFirst) doc.Objects.UnselectAll();

            int n = 0;
            // The using statement's body is the whole foreach, so the busy scope covers the entire
            // loop.
            using (csRhinoUi.Busy())
            foreach (var obj in doc.Objects)
            {
                if (obj == null) continue;

                var g = obj.Geometry;
                if (!(g is Brep || g is Surface || g is Extrusion || g is Mesh || g is Curve || g is InstanceReferenceGeometry))
                    continue;

                // Link connector objects are never reported as unassigned.
                if (obj.Attributes.GetUserString("NHS_WeightLinkConnector") == "1") continue;
                bool hasWeight = !string.IsNullOrEmpty(obj.Attributes.GetUserString("NSH_Type"));
                if (hasWeight) continue;

                // Counts only objects the call reports as selected; objects it cannot select are
                // skipped.
                if (obj.Select(true) > 0) n++;
            }

            RhinoApp.WriteLine("{0} object(s) without weight definition selected.", n);
            doc.Views.Redraw();
            return n;
        }

        /// <summary>
        /// Runs the plate dialog, then assigns the new preset as an Area weight in kg/m2 to
        /// surface-like objects that were already selected. Curves are ignored, and there is no
        /// pick prompt.
        /// </summary>
        public static void CreatePlate(RhinoDoc doc)
        {
            if (doc == null) return;

            var dlg = new CreatePlateDialog();
            if (!dlg.ShowModal(RhinoEtoApp.MainWindow)) return;

            RhinoApp.WriteLine("Plate preset saved: {0} = {1} kg/m2.", dlg.PresetName, dlg.KgPerM2);

            var selected = new List<RhinoObject>();
            // The two false arguments leave lights and grips out of the selection list.
            foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
            {
                if (obj == null) continue;
                var g = obj.Geometry;
                if (g is Brep || g is Surface || g is Extrusion || g is Mesh)
                    selected.Add(obj);
            }

            if (selected.Count > 0)
            {
                foreach (var obj in selected)
                    WeightData.Assign(obj, dlg.PresetName, WeightType.Area, dlg.KgPerM2, dlg.PresetMaterialId);
                RhinoApp.WriteLine("Assigned to {0} selected object(s).", selected.Count);
                doc.Views.Redraw();
            }
            else
            {
                RhinoApp.WriteLine("No surfaces selected - use Define Weight to assign it, or select " +
                                   "surfaces before Create Plate.");
            }
        }

        public static bool ShowMaterials()
        {
            BeamProfileStore.EnsurePresets();
            var dlg = new MaterialsDialog();
            dlg.ShowModal(RhinoEtoApp.MainWindow);
            // Returns the dialog's flag so callers can tell whether weights were reapplied while
            // it was open.
            return dlg.WeightsReapplied;
        }

        public static void ShowBeamProfiles()
        {
            BeamProfileStore.EnsurePresets();
            new BeamProfilesDialog(null).ShowModal(RhinoEtoApp.MainWindow);
        }

        /// <summary>
        /// Refreshes entry names from the database, gathers objects (Enter means all tagged
        /// objects), computes each object's results, then prints the total and CG and opens the
        /// report dialog.
        /// </summary>
        public static void CalculateWeight(RhinoDoc doc)
        {
            if (doc == null) return;

            SyncEntryNamesFromValvivelWeight(doc);

            var go = new GetObject();
            go.SetCommandPrompt("Select objects for weight report (Enter = all tagged objects)");
            go.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Mesh;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.AcceptNothing(true);
            var includeHidden = new OptionToggle(false, "No", "Yes");
            go.AddOptionToggle("IncludeHidden", ref includeHidden);

            // Clicking the IncludeHidden toggle returns Option, so the prompt repeats until the
            // user picks objects, presses Enter or cancels.
            GetResult res;
            do
            {
                res = go.GetMultiple(1, 0);
            }
            while (res == GetResult.Option);
            bool hiddenToo = includeHidden.CurrentValue;

            var objects = new List<RhinoObject>();
            int hiddenSkipped = 0;
            // Enter collects every tagged object, leaving out hidden ones unless the toggle is
            // Yes. Objects picked explicitly are used as they are, and untagged ones are later
            // counted in noWeight.
            if (res == GetResult.Nothing)
            {
                foreach (var obj in csWeightObjectLink.AllObjects(doc))
                {
                    if (obj == null) continue;
                    if (string.IsNullOrEmpty(obj.Attributes.GetUserString("NSH_Type"))) continue;
                    if (!hiddenToo && !obj.Attributes.Visible) { hiddenSkipped++; continue; }
                    objects.Add(obj);
                }
            }
            else if (go.CommandResult() == Result.Success)
            {
                foreach (var objRef in go.Objects())
                {
                    var obj = objRef.Object();
                    if (obj != null) objects.Add(obj);
                }
            }
            else return;

            var results = new List<WeightResult>();
            int noWeight = 0;
            int fail = 0;
            // The progress meter appears only for more than 50 objects.
            bool big = objects.Count > 50;
            if (big) StatusBar.ShowProgressMeter(0, objects.Count, "Calculating weights…", true, true);
            try
            {
            using (csRhinoUi.Busy())
            {
                int i = 0;
                foreach (var obj in objects)
                {
                    if (string.IsNullOrEmpty(obj.Attributes.GetUserString("NSH_Type")))
                        noWeight++;
                    else
                    {
                        // A tagged object whose calculation adds no results is counted as a
                        // failure.
                        int before = results.Count;
                        results.AddRange(GeometryWeightCalculator.ComputeAll(doc, obj));
                        if (results.Count == before) fail++;
                    }
                    if (big) StatusBar.UpdateProgressMeter(++i, true);
                }
            }
            }
            finally
            {
                // Runs in finally, so the meter is hidden even if a calculation throws.
                if (big) StatusBar.HideProgressMeter();
            }
            if (hiddenSkipped > 0)
                RhinoApp.WriteLine("{0} hidden tagged object(s) EXCLUDED from the report (run again with IncludeHidden=Yes to count them).", hiddenSkipped);
            if (noWeight > 0) RhinoApp.WriteLine("{0} object(s) had no weight definition (use Define Weight first).", noWeight);
            if (fail > 0) RhinoApp.WriteLine("{0} object(s) could not be evaluated.", fail);
            if (results.Count == 0) { RhinoApp.WriteLine("Nothing to report."); return; }

            // The CG is the weight-weighted mean of the result centroids. Example: 100 kg at x=0
            // and 300 kg at x=4 give total 400, mx 1200, so CG x = 3.
            double total = 0, mx = 0, my = 0, mz = 0;
            foreach (var r in results)
            {
                total += r.WeightKg;
                mx += r.Centroid.X * r.WeightKg;
                my += r.Centroid.Y * r.WeightKg;
                mz += r.Centroid.Z * r.WeightKg;
            }
            // With no weight, the origin is used to avoid dividing by zero.
            var cg = total > 1e-12
                ? new Point3d(mx / total, my / total, mz / total)
                : Point3d.Origin;
            RhinoApp.WriteLine(string.Format("Total weight: {0:0.00} kg | CG: {1:0.00}, {2:0.00}, {3:0.00} (model units)",
                total, cg.X, cg.Y, cg.Z));

            // Scale from model units to meters, for example 0.001 when the model is in
            // millimeters; passed on for the report's conversions.
            double toMeters = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            // The callback lets the report place the marker later, using this run's CG and total.
            ReportDialog.ShowReport(results, total, cg, toMeters, () => PlaceCgMarker(doc, cg, total));
        }

        /// <summary>
        /// Refreshes stored weight names from the database rows for the current yacht. It does
        /// nothing without a positive yacht id or when the database is disabled.
        /// </summary>
        private static void SyncEntryNamesFromValvivelWeight(RhinoDoc doc)
        {
            if (doc == null) return;
            if (csAppConfig.yachtId <= 0) return;
            if (TorriTra.csDbConfig.DatabaseDisabled) return;

            try
            {
                var rows = TorriTra.DataAccessLayer.repoWeightInfo
                    .GetWeightInfoByYachtId(csAppConfig.yachtId);
                int renamed = csWeightObjectLink.SyncNamesFromWeights(doc, csAppConfig.yachtId, rows);
                if (renamed > 0)
                    Rhino.RhinoApp.WriteLine("[NHS] {0} weight name(s) refreshed from ValvivelWeight before the report.", renamed);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the weight report still runs.
                csLogger.log("Name sync before Calculate Weight failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Recomputes and replaces the CG marker, but only if one already exists. Returns false and
        /// leaves any old marker in place when none exists or the total weight is zero.
        /// </summary>
        public static bool UpdateCgMarker(RhinoDoc doc)
        {
            if (doc == null) return false;

            bool exists = false;
            foreach (var obj in csWeightObjectLink.AllObjects(doc))
                if (obj != null && obj.Attributes.GetUserString(CgMarkerKey) == "1") { exists = true; break; }
            if (!exists) return false;

            double total = 0, mx = 0, my = 0, mz = 0;
            foreach (var obj in csWeightObjectLink.AllObjects(doc))
            {
                if (obj == null) continue;
                if (obj.Attributes.GetUserString(CgMarkerKey) == "1") continue;
                // Hidden objects are left out, like the report's default, and marker objects are
                // skipped so they never add to their own CG.
                if (!obj.Attributes.Visible) continue;

                foreach (var r in GeometryWeightCalculator.ComputeAll(doc, obj))
                {
                    total += r.WeightKg;
                    mx += r.Centroid.X * r.WeightKg;
                    my += r.Centroid.Y * r.WeightKg;
                    mz += r.Centroid.Z * r.WeightKg;
                }
            }
            if (total <= 1e-12) return false;

            PlaceCgMarker(doc, new Point3d(mx / total, my / total, mz / total), total);
            return true;
        }

        /// <summary>
        /// Replaces every existing CG marker with one point and one text dot, both tagged with the
        /// marker key so later calls can find them.
        /// </summary>
        private static void PlaceCgMarker(RhinoDoc doc, Point3d cg, double totalKg)
        {
            var toDelete = new List<RhinoObject>();
            foreach (var obj in csWeightObjectLink.AllObjects(doc))
                if (obj != null && obj.Attributes.GetUserString(CgMarkerKey) == "1")
                    toDelete.Add(obj);
            // Markers are collected first and deleted after the enumeration, so the object table
            // is not changed while it is being walked.
            foreach (var obj in toDelete) doc.Objects.Delete(obj, true);

            int layerIndex = EnsureCgLayer(doc);
            var attrs = new ObjectAttributes { LayerIndex = layerIndex };
            attrs.SetUserString(CgMarkerKey, "1");

            doc.Objects.AddPoint(cg, attrs);
            // No culture is passed, so the kg figure uses the current culture's decimal separator,
            // unlike the geometry dots.
            doc.Objects.AddTextDot(string.Format("CG  {0:0.0} kg", totalKg), cg, attrs);
            doc.Views.Redraw();
        }

        /// <summary>
        /// Finds the top-level CG layer, creating it in red if it is missing; CG markers and
        /// geometry dots share it.
        /// </summary>
        private static int EnsureCgLayer(RhinoDoc doc)
        {
            int idx = doc.Layers.FindByFullPath("NSH_CG", -1);
            if (idx < 0)
            {
                var layer = new Layer { Name = "NSH_CG", Color = System.Drawing.Color.Red };
                idx = doc.Layers.Add(layer);
            }
            return idx;
        }

        public static void ShowGeometryPoints(RhinoDoc doc)
        {
            if (doc == null) return;

            // 1. Clear any dots we already placed (so a re-run doesn't pile up)
            RemoveGeomPointDots(doc);

            // 2. Gather a weight result per tagged object
            var results = new List<WeightResult>();
            // Unlike the report, this includes hidden tagged objects.
            using (csRhinoUi.Busy())
            foreach (var obj in csWeightObjectLink.AllObjects(doc))
            {
                if (obj == null) continue;
                if (string.IsNullOrEmpty(obj.Attributes.GetUserString("NSH_Type"))) continue;
                results.AddRange(GeometryWeightCalculator.ComputeAll(doc, obj));
            }
            if (results.Count == 0)
            {
                RhinoApp.WriteLine("No geometry weights found (use Define Weight first).");
                return;
            }

            // 3. One dot per weight name and type: composite CG + combined quantity
            int layerIndex = EnsureCgLayer(doc);
            int created = 0;
            // Results sharing both name and type form one group and get one dot, even when they
            // come from different objects.
            foreach (var grp in System.Linq.Enumerable.GroupBy(results, r => new { r.Name, r.Type }))
            {
                double totalKg = System.Linq.Enumerable.Sum(grp, r => r.WeightKg);
                Point3d pos;
                // Each group's dot sits at its weight-weighted centroid. A zero-weight group uses
                // the plain mean instead, for example centroids at x=2 and x=6 give x=4.
                if (totalKg > 1e-12)
                {
                    pos = new Point3d(
                        System.Linq.Enumerable.Sum(grp, r => r.Centroid.X * r.WeightKg) / totalKg,
                        System.Linq.Enumerable.Sum(grp, r => r.Centroid.Y * r.WeightKg) / totalKg,
                        System.Linq.Enumerable.Sum(grp, r => r.Centroid.Z * r.WeightKg) / totalKg);
                }
                else
                {
                    int n = System.Linq.Enumerable.Count(grp);
                    pos = new Point3d(
                        System.Linq.Enumerable.Sum(grp, r => r.Centroid.X) / n,
                        System.Linq.Enumerable.Sum(grp, r => r.Centroid.Y) / n,
                        System.Linq.Enumerable.Sum(grp, r => r.Centroid.Z) / n);
                }

                string name = string.IsNullOrWhiteSpace(grp.Key.Name) ? "(unnamed)" : grp.Key.Name.Trim();
                var attrs = new ObjectAttributes { LayerIndex = layerIndex };
                attrs.SetUserString(GeomPointKey, "1");
                doc.Objects.AddTextDot(
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0}\nCG  {1:0.0} kg", name, totalKg),
                    pos, attrs);
                created++;
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine("{0} geometry weight point(s) shown.", created);
        }

        /// <summary>
        /// Removes the per-name geometry dots and the CG markers together, and reports the combined
        /// count.
        /// </summary>
        public static void HideGeometryPoints(RhinoDoc doc)
        {
            if (doc == null) return;
            int removed = RemoveGeomPointDots(doc);

            // ToList materialises the matches before any deletion, so the object table is not
            // changed during the Where enumeration.
            var marks = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(doc.Objects,
                ro => ro != null && ro.Attributes.GetUserString(CgMarkerKey) == "1"));
            foreach (var ro in marks) doc.Objects.Delete(ro, true);
            removed += marks.Count;

            doc.Views.Redraw();
            RhinoApp.WriteLine("{0} geometry point(s) removed.", removed);
        }

        private static int RemoveGeomPointDots(RhinoDoc doc)
        {
            var dots = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(doc.Objects,
                ro => ro != null && ro.Attributes.GetUserString(GeomPointKey) == "1"));
            foreach (var ro in dots) doc.Objects.Delete(ro, true);
            return dots.Count;
        }

        /// <summary>
        /// Clear mode empties the conduit and deletes legacy preview objects. Any other mode sweeps
        /// beam solids for the chosen curves; Bake adds them to the document, and preview draws
        /// them through the conduit.
        /// </summary>
        public static void PreviewBeams(RhinoDoc doc, BeamPreviewMode mode)
        {
            if (doc == null) return;

            if (mode == BeamPreviewMode.Clear)
            {
                int removedDocs = ClearLegacyPreview(doc);
                Conduit.Clear();
                doc.Views.Redraw();
                RhinoApp.WriteLine("Preview cleared.{0}",
                    removedDocs > 0 ? " " + removedDocs + " legacy preview object(s) removed." : "");
                return;
            }

            bool bake = mode == BeamPreviewMode.Bake;

            var go = new GetObject();
            go.SetCommandPrompt("Select profile curves (Enter = all curves with a beam profile)");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.AcceptNothing(true);
            var res = go.GetMultiple(1, 0);

            var curves = new List<RhinoObject>();
            // Enter takes every curve that has a profile. Picked curves are used even without one
            // and are counted later as skipped.
            if (res == GetResult.Nothing)
            {
                foreach (var obj in doc.Objects)
                {
                    if (obj == null) continue;
                    if (!(obj.Geometry is Curve)) continue;
                    if (string.IsNullOrEmpty(WeightData.ReadProfile(obj))) continue;
                    curves.Add(obj);
                }
            }
            else if (go.CommandResult() == Result.Success)
            {
                foreach (var objRef in go.Objects())
                {
                    var obj = objRef.Object();
                    if (obj != null) curves.Add(obj);
                }
            }
            else return;

            if (curves.Count == 0)
            {
                RhinoApp.WriteLine("No curves to process.");
                return;
            }

            // The optional inside point only sets which way the profile faces; Enter leaves the
            // frame as computed.
            var getPt = new GetPoint();
            getPt.SetCommandPrompt("Pick a point on the inside (Enter to skip orientation)");
            getPt.AcceptNothing(true);
            var ptRes = getPt.Get();
            bool hasInside = ptRes == GetResult.Point;
            Point3d inside = hasInside ? getPt.Point() : Point3d.Unset;
            // Cancelling the point prompt stops the command before anything is swept.
            if (ptRes != GetResult.Point && ptRes != GetResult.Nothing) return;

            // Profile sizes are in millimeters; in a meter model the factor is 0.001, so
            // T200x10+100x12 gives h = 0.2.
            double mmToModel = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            double tol = doc.ModelAbsoluteTolerance;

            // A new preview replaces the conduit's contents; baking leaves any current preview as
            // it is.
            if (!bake)
                Conduit.Clear();

            int ok = 0, skippedCheck = 0, failed = 0;
            foreach (var obj in curves)
            {
                var curve = obj.Geometry as Curve;
                if (curve == null) continue;

                var profile = WeightData.ReadProfile(obj);
                if (string.IsNullOrEmpty(profile) ||
                    !TryParseDims(profile, out double h, out double tw, out double bf, out double tf))
                {
                    skippedCheck++;
                    continue;
                }

                var solids = SweepProfile(curve,
                    h * mmToModel, tw * mmToModel, bf * mmToModel, tf * mmToModel,
                    hasInside, inside, tol);
                if (solids == null || solids.Count == 0) { failed++; continue; }

                if (bake)
                {
                    int layerIndex = EnsureProfileLayer(doc, profile);
                    foreach (var s in solids)
                    {
                        var attrs = new ObjectAttributes { LayerIndex = layerIndex };
                        // Stores -1 as the object's isocurve density.
                        attrs.WireDensity = -1;
                        doc.Objects.AddBrep(s, attrs);
                        ok++;
                    }
                }
                else
                {
                    foreach (var s in solids) { Conduit.Add(s); ok++; }
                }
            }

            if (skippedCheck > 0) RhinoApp.WriteLine("{0} curve(s) skipped (no T/FB beam profile assigned).", skippedCheck);
            if (failed > 0) RhinoApp.WriteLine("{0} curve(s) could not be swept.", failed);
            if (bake)
                RhinoApp.WriteLine("{0} beam solid(s) baked under layer {1}.", ok, RootLayer);
            else
            {
                // The conduit is switched on only when at least one solid was added.
                Conduit.Enabled = ok > 0;
                RhinoApp.WriteLine("{0} beam(s) previewed.", ok);
                if (ok > 0) RhinoApp.WriteLine("Use \"Bake Beams\" to keep them, or \"Clear Preview\" to remove the preview.");
            }
            doc.Views.Redraw();
        }

        /// <summary>
        /// True for solid Breps, Extrusions whose Brep form is solid, and closed meshes. Every
        /// other geometry type, curves and surfaces included, gives false.
        /// </summary>
        internal static bool IsClosedSolid(GeometryBase geom)
        {
            if (geom is Brep b) return b.IsSolid;
            if (geom is Extrusion)
            {
                var br = Brep.TryConvertBrep(geom);
                return br != null && br.IsSolid;
            }
            if (geom is Mesh m) return m.IsClosed;
            return false;
        }

        /// <summary>
        /// Length suits curves only. Area suits any Brep, Surface, Extrusion or Mesh, open or
        /// closed, and Volume only the closed ones. Block instances suit no type.
        /// </summary>
        private static bool IsValidFor(GeometryBase geom, WeightType type)
        {
            if (type == WeightType.Length)
                return geom is Curve;

            if (geom is Curve) return false;

            bool isSurf = geom is Brep || geom is Surface || geom is Extrusion || geom is Mesh;
            if (!isSurf) return false;

            if (type == WeightType.Volume)
                return IsClosedSolid(geom);

            return true;
        }

        /// <summary>
        /// One conduit shared by all preview calls; Clear and each new preview reset it.
        /// </summary>
        private static readonly BeamPreviewConduit Conduit = new BeamPreviewConduit();
        #region Preview / sweep helpers

        /// <summary>
        /// Deletes leftover document objects tagged with the legacy preview key, counting only
        /// deletions that succeed.
        /// </summary>
        private static int ClearLegacyPreview(RhinoDoc doc)
        {
            var toRemove = new List<RhinoObject>();
            foreach (var obj in csWeightObjectLink.AllObjects(doc))
                if (obj != null && obj.Attributes.GetUserString(LegacyPreviewKey) == "1")
                    toRemove.Add(obj);
            int removed = 0;
            foreach (var obj in toRemove)
                if (doc.Objects.Delete(obj, true)) removed++;
            return removed;
        }

        /// <summary>
        /// Returns the layer index for a profile beneath the root layer, creating the root and the
        /// child if needed. Example: with the "::" separator, profile T200x10+100x12 maps to
        /// BrareLin::T200x10+100x12.
        /// </summary>
        private static int EnsureProfileLayer(RhinoDoc doc, string profile)
        {
            string sep = Rhino.DocObjects.Layer.PathSeparator;

            int rootIdx = doc.Layers.FindByFullPath(RootLayer, -1);
            if (rootIdx < 0)
                rootIdx = doc.Layers.Add(new Layer { Name = RootLayer });
            var root = doc.Layers[rootIdx];

            string safeName = SafeLayerName(profile);
            string fullPath = RootLayer + sep + safeName;
            int idx = doc.Layers.FindByFullPath(fullPath, -1);
            if (idx >= 0) return idx;

            var child = new Layer { Name = safeName, ParentLayerId = root.Id };
            return doc.Layers.Add(child);
        }

        private static string SafeLayerName(string name)
        {
            string sep = Rhino.DocObjects.Layer.PathSeparator;
            // The separator is replaced so a profile name cannot create deeper sub-layers.
            return string.IsNullOrEmpty(name) ? "Unnamed" : name.Replace(sep, "_");
        }

        /// <summary>
        /// Accepts exactly "T&lt;h&gt;x&lt;tw&gt;+&lt;bf&gt;x&lt;tf&gt;" or
        /// "FB&lt;h&gt;x&lt;tw&gt;", case-sensitive, with no spaces and dot decimals.
        /// T200x10+100x12 gives 200, 10, 100, 12; FB80x8 gives 80, 8, 0, 0.
        /// </summary>
        internal static bool TryParseDims(string profile,
            out double h, out double tw, out double bf, out double tf)
        {
            // Outputs start at zero, so an unmatched profile returns false with all four at zero.
            h = tw = bf = tf = 0;

            var m = System.Text.RegularExpressions.Regex.Match(profile,
                @"^T(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)\+(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)$");
            if (m.Success)
            {
                h  = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                tw = double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                bf = double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                tf = double.Parse(m.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
                // Only h and tw must be positive; a T profile with a zero flange value passes and
                // is swept as a flat bar.
                return h > 0 && tw > 0;
            }

            var m2 = System.Text.RegularExpressions.Regex.Match(profile,
                @"^FB(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)$");
            if (m2.Success)
            {
                h  = double.Parse(m2.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                tw = double.Parse(m2.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                return h > 0 && tw > 0;
            }

            return false;
        }

        /// <summary>
        /// Builds the section in the rail's perpendicular frame at its start, with frame X across
        /// the web and frame Y along the height, then sweeps it along the rail. The flange spans
        /// from h to h + tf and is centred on the web.
        /// </summary>
        private static List<Brep> SweepProfile(Curve rail, double h, double tw, double bf, double tf,
                                               bool hasInside, Point3d inside, double tol)
        {
            // Normalised parameter 0 is the start of the rail's domain.
            double t = rail.Domain.ParameterAt(0);
            if (!rail.PerpendicularFrameAt(t, out Plane frame))
                return null;

            if (hasInside)
            {
                Vector3d toInside = inside - frame.Origin;
                // If the inside point lies on the negative frame Y side, the frame is turned 180
                // degrees about its Z axis so the section grows toward that point.
                if (toInside.IsValid && toInside.Length > RhinoMath.ZeroTolerance &&
                    (toInside * frame.YAxis) < 0)
                    frame.Rotate(Math.PI, frame.ZAxis, frame.Origin);
            }

            var pts = new List<Point3d>();
            // T section when both flange values are positive; otherwise a rectangle tw wide and h
            // high. Both point lists repeat the first point, closing the polyline.
            if (bf > 0 && tf > 0)
            {
                pts.Add(frame.PointAt(-tw / 2,  0));
                pts.Add(frame.PointAt( tw / 2,  0));
                pts.Add(frame.PointAt( tw / 2,  h));
                pts.Add(frame.PointAt( bf / 2,  h));
                pts.Add(frame.PointAt( bf / 2,  h + tf));
                pts.Add(frame.PointAt(-bf / 2,  h + tf));
                pts.Add(frame.PointAt(-bf / 2,  h));
                pts.Add(frame.PointAt(-tw / 2,  h));
                pts.Add(frame.PointAt(-tw / 2,  0));
            }
            else
            {
                pts.Add(frame.PointAt(-tw / 2, 0));
                pts.Add(frame.PointAt( tw / 2, 0));
                pts.Add(frame.PointAt( tw / 2, h));
                pts.Add(frame.PointAt(-tw / 2, h));
                pts.Add(frame.PointAt(-tw / 2, 0));
            }

            var profileCurve = new PolylineCurve(pts);
            var breps = Brep.CreateFromSweep(rail, profileCurve, rail.IsClosed, tol);
            if (breps == null) return null;

            var solids = new List<Brep>();
            foreach (var b in breps)
            {
                if (b == null) continue;
                // Open rails get planar caps, and if capping returns null the open sweep is kept.
                // Sweeps along closed rails are not capped.
                var capped = rail.IsClosed ? b : (b.CapPlanarHoles(tol) ?? b);
                solids.Add(capped);
            }
            return solids;
        }
        #endregion
    }
}
