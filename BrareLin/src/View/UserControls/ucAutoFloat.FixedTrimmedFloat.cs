/*
 * Handles hull selection and floating-position calculations for the auto-float panel. The
 * hull-select handler lets the user pick Breps in Rhino, repairs invalid ones where it can, runs
 * the hull validator and asks before replacing an existing hull. It then stores the accepted ids
 * in csAppConfig.HullIds and serializes duplicated geometry to the yacht record. The trimmed-float
 * handler checks the text box inputs, delegates to CalculateTrimmedFloat and shows the result
 * lines. CalculateFixedTrimmedFloat works from a given draft and trim, draws waterlines tagged
 * "nstb"/"wl" and LCG/LCB/LCF text dots, and returns hydrostatic lines. The clearing helpers find
 * those drawings by the same tags and dot texts, so the keys must stay in step.
 */
using Eto;
using BrareLin.Logic.Handlers;
using static BrareLin.Logic.Handlers.HydrostaticSolver;
using BrareLin.Logic.Extensions;
using BrareLin.View.Forms;
using TorriTra.DataAccessLayer;
using TorriTra.Objects;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using QLicense;
using System.Diagnostics;

namespace BrareLin.View.UserControls
{
    public partial class ucAutoFloat : UserControl
    {
        /// <summary>
        /// Picks hull Breps in Rhino and filters them in stages: repair, validity check, validator
        /// review, then replace confirmation. Any cancel or empty stage returns through
        /// RefreshHullButtons, leaving csAppConfig.HullIds and the stored hull unchanged. Only a
        /// selection that passes every stage is written to config and to the database.
        /// </summary>
        private void btnSelectHull_Click(object sender, EventArgs e)
        {
            // The sample yacht is read-only built-in sample data —
            // no hull selection / replacement.
            if (TorriTra.Objects.csSampleProject.IsSampleYacht(
                    csAppConfig.yachtId))
            {
                // This return happens before the try block, so the window was never sent back and
                // needs no BringToFront.
                return;
            }

            // The finally block brings the window forward again on every early return below,
            // including the dialog-driven aborts.
            try
            {
                // Only this plugin window goes behind Rhino; the Rhino viewport (command line,
                // selection highlight) stays visible above.
                this.SendToBack();

                // This flag only chooses the button caption; it does not restrict who can replace
                // the hull.
                bool isAdmin = csAppConfig.cBoxWeight; // the admin flag is the 'Upload' flag
                // hasHull later decides whether the "replace the hull" confirmation is shown. It
                // is false for a new yacht (yachtId <= 0) unless it is the sample yacht.
                bool hasHull = (csAppConfig.yachtId > 0 ||
                                TorriTra.Objects.csSampleProject.IsSampleYacht(
                                    csAppConfig.yachtId)) &&
                               TorriTra.DataAccessLayer.repoYacht.HasHullData(
                                   csAppConfig.yachtId);

                // The caption and colour set here are provisional; RefreshHullButtons recomputes
                // them from state on every exit path.
                btnSelectHull.BackColor = Color.LightSkyBlue;
                if (!isAdmin)
                {
                    btnSelectHull.Text = "Select Hull";
                }
                else
                {
                    btnSelectHull.Text = hasHull ? "Update Hull" : "Upload Hull";
                }

                var go = new Rhino.Input.Custom.GetObject();
                go.SetCommandPrompt("Select hull surface(s) - press Enter when done");
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Brep;
                go.GroupSelect = true;
                go.SubObjectSelect = false;
                // Objects already selected before the click count as picks, so the user can select
                // first and click afterwards.
                go.EnablePreSelect(true, true);
                // Keeps those preselected objects when the user adds more by clicking in the
                // viewport.
                go.DeselectAllBeforePostSelect = false;

                // Needs at least one object and has no upper limit; Esc or Enter with nothing
                // picked gives a result that falls to the else branch.
                Rhino.Input.GetResult res = go.GetMultiple(1, 0); // 0 = unlimited (Enter finishes)

                if (res == Rhino.Input.GetResult.Object && go.ObjectCount > 0)
                {
                    RhinoDoc doc = RhinoDoc.ActiveDoc;
                    csLogger.debug($"Update Hull: {go.ObjectCount} polysurface(s) picked, checking...");

                    // Validate any newly selected polysurface BEFORE accepting
                    // it as hull; open/invalid ones are skipped so they can't enter panel
                    // counting / station / hydrostatics / stability.
                    var validIds = new List<Guid>();
                    // Keyed by a duplicated Brep so each entry owns geometry detached from the
                    // document object. This dictionary, not the document, is what gets serialized
                    // and saved.
                    var validObjects = new Dictionary<GeometryBase, ObjectAttributes>();
                    int rejectedCount = 0;
                    int repairedCount = 0;
                    // Holds only the log of the first repair that failed, used to explain the
                    // abort message if nothing valid remains.
                    string repairReport = null;
                    for (int i = 0; i < go.ObjectCount; i++)
                    {
                        Rhino.DocObjects.ObjRef objref = go.Object(i);
                        Rhino.DocObjects.RhinoObject rhObj = objref.Object();
                        if (rhObj == null)
                        {
                            rejectedCount++;
                            csLogger.log($"  ❌ Surface #{i + 1} skipped: object reference is null.");
                            continue;
                        }

                        // Null for a picked object that is not a Brep; that case is counted as
                        // rejected below.
                        Rhino.Geometry.Brep brep = objref.Brep();

                        // Every downstream use (DuplicateBrep, serialization, validation)
                        // is gated on a valid Brep; invalid ones get a repair attempt first.
                        if (brep != null && !brep.IsValid)
                        {
                            var repaired = csBrepRepair.TryRepair(
                                brep, doc.ModelAbsoluteTolerance, out string repairLog);
                            csLogger.debug($"  Surface #{i + 1} is invalid, attempting repair...\n{repairLog}");
                            // A repair counts only if the document object was also replaced. Later
                            // validation reads geometry back from the document by id, so an
                            // unreplaced repair would not be what gets validated.
                            if (repaired != null && doc.Objects.Replace(objref.ObjectId, repaired))
                            {
                                // The in-memory repaired Brep is what flows to the
                                // validator and the upload below.
                                brep = repaired;
                                repairedCount++;
                                csLogger.debug($"  ✔ Surface #{i + 1} auto-repaired and replaced in the document.");
                            }
                            else if (repairReport == null)
                            {
                                // Later failures do not overwrite this; the message shows only the
                                // first reason.
                                repairReport = repairLog; // why it stayed invalid
                            }
                        }

                        if (brep != null && brep.IsValid)
                        {
                            // Ids are what HullIds stores; geometry for validation and for the
                            // excluded-rebuild is looked up again through these ids.
                            validIds.Add(objref.ObjectId);
                            var attributes = rhObj.Attributes.Duplicate();
                            validObjects[brep.DuplicateBrep()] = attributes;
                            csLogger.debug($"  ✔ Surface #{i + 1} accepted ({brep.Faces.Count} face(s)), id {objref.ObjectId}.");
                        }
                        else
                        {
                            rejectedCount++;
                            string reason = brep == null ? "not a Brep/polysurface" : "Brep is invalid";
                            csLogger.log($"  ❌ Surface #{i + 1} skipped: {reason}.");
                        }
                    }

                    csLogger.debug($"Update Hull: {validIds.Count} of {go.ObjectCount} polysurface(s) accepted, {rejectedCount} skipped.");

                    // Every pick was rejected. The abort happens before HullIds is touched, so the
                    // previous hull stays active.
                    if (validIds.Count == 0)
                    {
                        csLogger.debug("Update Hull: no valid hull surfaces - selection aborted.");
                        string message = "No valid hull surfaces were selected.";
                        if (repairReport != null)
                        {
                            message = "The selected polysurface is reported as invalid by this Rhino version and automatic " +
                                      "repair did not succeed.\n\nYou can try Rhino's own tools on the object " +
                                      "(e.g. the Check command to see the problem, then RebuildEdges or " +
                                      "ExtractBadSurfaces + retrim) and select it again.\n\n" + repairReport;
                        }
                        // Passing the Rhino owner keeps the box modal above Rhino while this
                        // plugin window is behind it.
                        System.Windows.Forms.MessageBox.Show(
                            csRhinoUi.RhinoOwner,
                            message,
                            "Warning",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                        RefreshHullButtons();
                        return;
                    }

                    // Shown only when at least one repair succeeded; a mixed outcome with some
                    // rejected surfaces still continues here.
                    if (repairedCount > 0)
                    {
                        csLogger.debug($"Update Hull: {repairedCount} surface(s) were invalid and auto-repaired.");
                        // Informational, not blocking — repair succeeded, selection continues.
                        System.Windows.Forms.MessageBox.Show(
                            csRhinoUi.RhinoOwner,
                            repairedCount == 1
                                ? "The selected surface was reported as invalid by this Rhino version and has been " +
                                  "repaired automatically. The repaired geometry replaced the original object."
                                : $"{repairedCount} selected surfaces were reported as invalid by this Rhino version and " +
                                  "have been repaired automatically. The repaired geometry replaced the original objects.",
                            "Hull repaired",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Information);
                    }

                    // Validate the hull surface(s) and give the user a chance to
                    // review before HullIds is replaced.
                    var validationSurfaces = validIds
                        .Select(gid =>
                        {
                            // Reads the current document object, so a surface repaired above is
                            // validated in its replaced form; ids no longer found are dropped by
                            // the Where filter.
                            var found = doc.Objects.FindId(gid);
                            return new csHullValidator.Surface(gid, found?.Geometry as Rhino.Geometry.Brep);
                        })
                        .Where(sfc => sfc.Brep != null)
                        .ToList();
                    var report = csHullValidator.Validate(validationSurfaces, doc.ModelAbsoluteTolerance, null);
                    // With no issues the review dialog is skipped entirely and every valid surface
                    // is kept.
                    if (report.HasIssues)
                    {
                        using (var dlg = new FormHullValidation(report))
                        {
                            dlg.ShowDialog(csRhinoUi.RhinoOwner);
                            if (dlg.Result == FormHullValidation.Choice.Cancel)
                            {
                                // Keep running HullIds/hydrostatics untouched.
                                csLogger.debug("Update Hull: cancelled at validation review.");
                                RefreshHullButtons();
                                return;
                            }
                            // Rebuilds both the id list and the geometry dictionary from the
                            // document so that excluded surfaces are neither stored nor
                            // serialized.
                            if (dlg.Result == FormHullValidation.Choice.ExcludeFlagged)
                            {
                                var drop = report.FlaggedIds;
                                validIds = validIds.Where(gid => !drop.Contains(gid)).ToList();
                                var rebuilt = new Dictionary<GeometryBase, ObjectAttributes>();
                                foreach (var gid in validIds)
                                {
                                    var found = doc.Objects.FindId(gid);
                                    if (found?.Geometry is Rhino.Geometry.Brep bg && bg.IsValid)
                                    {
                                        rebuilt[bg.DuplicateBrep()] = found.Attributes.Duplicate();
                                    }
                                }
                                validObjects = rebuilt;
                                csLogger.debug($"Update Hull: excluded {drop.Count} flagged surface(s); {validIds.Count} kept.");
                                // Exclusion can remove every surface; aborting here keeps the old
                                // hull rather than storing an empty selection.
                                if (validIds.Count == 0)
                                {
                                    System.Windows.Forms.MessageBox.Show(
                                        "All selected surfaces were excluded — nothing left to use as the hull.",
                                        "Warning",
                                        System.Windows.Forms.MessageBoxButtons.OK,
                                        System.Windows.Forms.MessageBoxIcon.Warning);
                                    RefreshHullButtons();
                                    return;
                                }
                            }
                            else
                            {
                                // Any other dialog result keeps the full selection, flagged
                                // surfaces included.
                                csLogger.debug("Update Hull: user kept all surfaces despite warnings.");
                            }
                        }
                    }

                    // Only asked when hull data already existed; the default button is No
                    // (Button2), so pressing Enter declines.
                    if (hasHull)
                    {
                        var confirmReplace = System.Windows.Forms.MessageBox.Show(
                            "This will replace the hull used for ALL calculations.\n\n" +
                            "Any hydrostatics, stability (GZ) and other results already computed " +
                            "will no longer match this hull and should be recalculated.\n\n" +
                            "Are you sure you want to update the hull?",
                            "Update hull?",
                            System.Windows.Forms.MessageBoxButtons.YesNo,
                            System.Windows.Forms.MessageBoxIcon.Question,
                            System.Windows.Forms.MessageBoxDefaultButton.Button2);
                        if (confirmReplace != System.Windows.Forms.DialogResult.Yes)
                        {
                            csLogger.debug("Update Hull: user declined the replace confirmation.");
                            RefreshHullButtons();
                            return;
                        }
                    }

                    // Warnings acknowledged above must not re-prompt on the next
                    // calculation with this same hull.
                    csAppConfig.HullIds = validIds;
                    // The cached combined hull is dropped after the ids change, so the next
                    // GetCombinedHull call builds from the new selection.
                    csHullProvider.InvalidateCache();
                    csHullValidator.Acknowledge(csAppConfig.HullSignature);
                    // Selection/reselection is the view-reset event.
                    lastHullId = csAppConfig.HullId;
                    csAppConfig.hullSelected = true;

                    // Serializes the detached Brep copies with their attributes, not the document
                    // objects.
                    byte[] bytes = csSerializeHandler.SerializeToBytes(validObjects);
                    // Without a positive yachtId the new hull is active in memory for this session
                    // only.
                    if (csAppConfig.yachtId > 0)
                    {
                        repoYacht.saveObjectData(csAppConfig.yachtId, bytes);
                        csLogger.debug($"Update Hull: {validObjects.Count} polysurface(s) saved to database (yachtId {csAppConfig.yachtId}, {bytes?.Length ?? 0} bytes).");
                    }
                    else
                    {
                        csLogger.log("Update Hull: no active yacht (yachtId <= 0) - selection kept in memory but NOT saved to database.");
                    }

                    // Redraw makes document replacements from the repair step visible.
                    doc.Views.Redraw();

                    RefreshHullButtons();
                }
                else
                {
                    // Nothing selected (Esc/Enter): update button colors from current state.
                    RefreshHullButtons();
                }
            }
            finally
            {
                // Bring the plugin window back above Rhino.
                this.BringToFront();
            }
        }
        /// <summary>
        /// Removes every drawing a float calculation leaves in the document: objects tagged "nstb"
        /// with value "wl" or "submerged_mesh", plus the LCF/LCG/LCB dots. The tags must match the
        /// ones the calculation sets on its objects.
        /// </summary>
        private void ClearCalculationDrawings(RhinoDoc doc)
        {
            // Null doc is a no-op, with no redraw.
            if (doc == null) return;

            // 1) ucAutoFloat'ın eklediği su hattı curve'lerini sil (UserString ile)
            foreach (var obj in doc.Objects.FindByUserString("nstb", "wl", true))
            {
                doc.Objects.Delete(obj);
            }

            // 2) Immersed hull mesh'i (tavsiye edilen UserString bloğu)
            foreach (var obj in doc.Objects.FindByUserString("nstb", "submerged_mesh", true))
            {
                doc.Objects.Delete(obj, true);
            }

            // 3) Eski LCF/LCG/LCB noktalarını da temizle (TextDot ile)
            DeleteOldDots(doc);

            // 4) Ekranı güncelle
            doc.Views.Redraw();
        }
        /// <summary>
        /// Matches dots by exact text only, so any TextDot in the document labelled LCF, LCG or LCB
        /// is deleted, whoever created it.
        /// </summary>
        private void DeleteOldDots(RhinoDoc doc)
        {
            foreach (var obj in doc.Objects.FindByObjectType(ObjectType.TextDot))
            {
                if (obj.Geometry is TextDot dot)
                {
                    string txt = dot.Text;
                    if (txt == "LCF" || txt == "LCG" || txt == "LCB")
                    {
                        doc.Objects.Delete(obj.Id, true);
                    }
                }
            }
        }
        /// <summary>
        /// Free trimmed float, where draft, trim and heel are unknowns. It checks the inputs, then
        /// fills the labels and list from CalculateTrimmedFloat and publishes the results.
        /// </summary>
        private void btnTrimmedFloat_Click(object sender, EventArgs e)
        {
            // The warning is shown before any input checks, so it appears even when the click then
            // aborts.
            WarnForInchMetric();

            // Normal (serbest) trimmed float: draft + heel + trim are unknowns, so this is Rhino-gated.
            if (csAppConfig.HullId == Guid.Empty)
            {
                MessageBox.Show("Please select a hull surface first.");
                return;
            }
            // The validator can stop the run here, for example when warnings for the current hull
            // are still unacknowledged.
            if (!csHullValidator.ConfirmBeforeCalc(null)) return;

            double disp, kg, lcg, density;
            // Parsing stops at the first text box that fails. Displacement, KG and LCG are not
            // range-checked; only density is.
            if (!tbDisplacement.Text.TryToNumber(out disp) ||
                !tbKG.Text.TryToNumber(out kg) ||
                !tbLCG.Text.TryToNumber(out lcg) ||
                !tbDensity.Text.TryToNumber(out density))
            {
                MessageBox.Show("Please enter valid numeric values.");
                return;
            }
            if (density <= 0)
            {
                MessageBox.Show("Density must be greater than zero.");
                return;
            }

            // Filled through out parameters; the labels show them only after a non-empty result.
            double finalDraft = 0.0, finalTrim = 0.0;

            try
            {
                // Clearing before the call means a failed calculation leaves empty outputs rather
                // than stale ones.
                lstHydrostatics.Items.Clear();
                lblResultDraft.Text = "";
                lblResultTrim.Text = "";

                // The last argument is false, so the non-upright output variant is requested.
                string[] results = CalculateTrimmedFloat(disp, density, kg, lcg, csAppConfig.HullId, out finalDraft, out finalTrim, false);

                if (results == null || results.Length == 0)
                {
                    MessageBox.Show("Trimmed float calculation failed.");
                    return;
                }

                lblResultDraft.Text = finalDraft.ToStr(3);
                lblResultTrim.Text = finalTrim.ToStr(3);

                foreach (var line in results)
                    lstHydrostatics.Items.Add(line);
                // Publishing happens only after a successful result has been displayed.
                PublishToDocument();
            }
            catch (Exception ex)
            {
                // Exceptions from the calculation or publishing surface as a message box; the
                // outputs cleared above stay empty.
                MessageBox.Show("Error: " + ex.Message);
            }
        }
        /// <summary>
        /// Hydrostatics at a given draft (in the units the waterplane uses) and trim in degrees. It
        /// cuts the hull at that waterplane, draws waterlines and LCG/LCB/LCF dots into the
        /// document, and returns formatted lines. On invalid geometry, a failed submerged
        /// calculation or an exception it returns null. uprightFlag only drops the displacement
        /// line.
        /// </summary>
        public string[] CalculateFixedTrimmedFloat(double KG, double density, Guid hullId, double inputDraft, double inputTrimDeg, bool uprightFlag = false)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;

            // 🔧 Combine all duplicate hull breps into one
            Brep combinedHull = csHullProvider.GetCombinedHull(doc);
            // Exits before the wait cursor is set, so the finally block is not needed for this
            // return.
            if (combinedHull == null || !combinedHull.IsValid)
            {
                csLogger.log("❌ Invalid hull geometry.");
                return null;
            }


            // The finally block restores the cursor on every return inside the try, including the
            // null ones.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // === Kgmeter Unit conversion & model tolerance
                double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                // The tolerance has a floor of 0.01 even when the model tolerance is smaller.
                double tol = Math.Max(doc.ModelAbsoluteTolerance, 0.01);

                // === Prepare hull bounding box and transforms ===
                var hullBB = combinedHull.GetBoundingBox(true);
                Point3d hullCenter = hullBB.Center;

                csLogger.debug("Calculating fixed draft/trim (Brep volume)..");

                // === Step 2: Boolean Intersection by function===
                if (_boolCache == null)
                {
                    _boolCache = new SubmergedBooleanCache();
                }

                // === Prepare hull mesh for display
                Mesh hullMesh = CreateDisplayHullMesh(combinedHull);
                if (hullMesh == null || !hullMesh.IsValid || hullMesh.Faces.Count == 0)
                {
                    csLogger.log("❌ Hull mesh oluşturulamadı.");
                    return null;
                }
                // Normals are computed before Compact, and the mesh is passed to the submerged
                // calculation and the waterline fallback below.
                hullMesh.Normals.ComputeNormals();
                hullMesh.Compact();

                double trimRad = RhinoMath.ToRadians(inputTrimDeg);
                Plane waterPlane = CreateWaterplane(inputDraft, trimRad, hullCenter);

                // On success this gives the submerged volume, its centroid and the boolean mesh
                // that serves as the last waterline fallback.
                if (!TrySubmergedVolumeFull(
                        combinedHull,
                        hullMesh,
                        waterPlane,
                        hullBB,
                        tol,
                        out double vol,
                        out Point3d centroid,
                        out Mesh boolMesh))
                {
                    csLogger.log("❌ Submerged geometry hesaplanamadı.");
                    return null;
                }

                // The 1e-9 factor treats vol as cubic millimetres. Example: vol 5e9 gives 5 m^3;
                // with density 1025, 5 × 1025 / 1000 = 5.125 tons.
                double m3 = vol * 1e-9;
                double displacementTons = (m3 * density) / 1000.0;

                // === Clean old waterlines and meshes
                // 1) UnderWater mesh'i sil
                foreach (var obj in doc.Objects.FindByUserString("nstb", "submerged_mesh", true))
                    doc.Objects.Delete(obj, true);

                // 2) Su hattı curve'lerini sil (su hattı üreten HER yolun shared key'i: wl)
                foreach (var obj in doc.Objects.FindByUserString("nstb", "wl", true)) doc.Objects.Delete(obj);

                // === Curve (red) with a "wl" key so it can be cleared later (standard behavior).
                var waterlineAttr = new ObjectAttributes
                {
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = Color.Red,
                    Name = "wl"
                };
                // This user string is the key ClearCalculationDrawings and the deletion above
                // search for; the Name alone is not used for lookup.
                waterlineAttr.SetUserString("nstb", "wl");

                // Sections are tried on the exact Brep first, then on the display mesh, then on
                // the submerged mesh, stopping at the first that yields curves.
                var curves = GetWaterlineCurves(combinedHull, waterPlane, doc);

                // Fallback: if the Brep∩plane section yields nothing, try the display mesh,
                // then the submerged mesh.
                if (curves == null || curves.Count == 0)
                {
                    curves = GetWaterlineCurves(hullMesh, waterPlane, doc);
                }
                if (curves == null || curves.Count == 0)
                {
                    curves = GetWaterlineCurves(boolMesh, waterPlane, doc);
                }

                Curve[] joined = Array.Empty<Curve>();

                if (curves != null && curves.Count > 0)
                {
                    // Joining uses ten times the tolerance. With tol 0.01 the gap limit is 0.1
                    // model units; invalid joined curves are not added.
                    joined = Curve.JoinCurves(curves, tol * 10);
                    foreach (var c in joined)
                        if (c != null && c.IsValid)
                            doc.Objects.AddCurve(c, waterlineAttr);
                }

                doc.Views.Redraw();

                // === Centre of buoyancy (model units → m)
                double vcb = centroid.Z / unitScale;
                double lcb = centroid.X / unitScale;

                // ===== Hydrostatik: waterline contour based =====
                double IL = 0.0;       // second moment used for BML (mm^4)
                double IT = 0.0;       // second moment used for BMt (mm^4)
                double awater = 0.0;   // waterplane area (mm^2)

                // Without joined curves IL, IT and awater stay zero, so BM, BML and Tcp are
                // reported as 0.
                if (joined != null && joined.Length > 0)
                    CalculateSecondMomentOfArea(joined.ToList(), out IL, out IT, out awater);

                // Second moments mm^4 → m^4, divided by the displaced volume (m^3).
                double IL_m4 = IL * 1e-12;
                // The volume threshold prevents division by a near-zero volume. Example: IT 2e12
                // mm^4 is 2 m^4; with 4 m^3 displaced, BMt is 0.5 m.
                double BMt_calc = (m3 > 2.3283064365386963e-10) ? (IT * 1e-12 / m3) : 0.0;
                double BML_calc = (m3 > 2.3283064365386963e-10) ? (IL_m4 / m3) : 0.0;
                // Example: awater 1e7 mm^2 (10 m^2) with density 1025 gives 1e7 × 1025 × 1e-11 =
                // 0.1025 ton/cm, matching 10 m^2 × 0.01 m × 1.025 t/m^3.
                double tcp = awater * density * 1e-11;

                // GMt = BMt + KB − KG. Example: 0.5 + 0.8 − 1.0 = 0.3 m.
                double GMt = BMt_calc + vcb - KG;

                // === Waterline centroid → LCF ===
                double lcf = 0.0;
                double lcfZ = 0.0;
                if (joined != null && joined.Length > 0)
                {
                    // LCF stays in model coordinates here; the output line divides it by 1000.
                    // Without curves the LCF dot sits at the origin.
                    Point3d wlc = ComputeCentroidFromClosedCurves(joined.ToList());
                    lcf = wlc.X;
                    lcfZ = wlc.Z;
                }

                // Forward and aft drafts come from the waterplane together with the joined curves,
                // in millimetres as the output division shows.
                ComputeDraftFpAp(waterPlane, joined, out double fpMm, out double apMm);

                // Calculation draft for amidships is simply the input
                double draftAtAmidshipsMm = inputDraft;

                // === Debug dots: LCG/LCB at the submerged centroid, LCF at the waterline centroid ===
                Point3d lcgPt = new Point3d(centroid.X, 0, KG * unitScale);
                Point3d lcbPt = new Point3d(centroid.X, 0, centroid.Z);
                Point3d lcfPt = new Point3d(lcf, 0, lcfZ);

                // Old dots are removed first, so only one LCG/LCB/LCF set exists after each run.
                DeleteOldDots(doc);
                doc.Objects.AddTextDot(new TextDot("LCG", lcgPt));
                doc.Objects.AddTextDot(new TextDot("LCB", lcbPt));
                doc.Objects.AddTextDot(new TextDot("LCF", lcfPt));
                doc.Views.Redraw();


                // === Console Output (use DoubleExtensions.ToStr) ===
                if (!uprightFlag)
                {

                    return new string[]
                    {
                 "Displacement: " + displacementTons.ToStr(2) + " tons",
                 "Volume (displaced): " + m3.ToStr(2) + " m^3",
                 "Draft FP: " + (fpMm / 1000.0).ToStr(2) + " m",
                 "Draft AP: " + (apMm / 1000.0).ToStr(2) + " m",
                 "Draft Amidships: " + (draftAtAmidshipsMm / 1000.0).ToStr(2) + " m",
                 "Heel: 0.00 deg",
                 "LCB: " + lcb.ToStr(2) + " m",
                 "LCF: " + (lcf / 1000.0).ToStr(2) + " m",
                 "VCB (KB): " + vcb.ToStr(2) + " m",
                 "KG: " + KG.ToStr(2) + " m",
                 "BM: " + BMt_calc.ToStr(2) + " m",
                 "BML: " + BML_calc.ToStr(2) + " m",
                 "GMt: " + GMt.ToStr(2) + " m",
                 "Waterplane Area: " + ((awater) / 1e6).ToStr(2) + " m^2",
                 "Immersion Tcp: " + tcp.ToStr(2) + " ton/cm"
                    };
                }
                else
                {
                    return new string[]
                    {
                 "Volume (displaced): " + m3.ToStr(2) + " m^3",
                 "Draft FP: " + (fpMm / 1000.0).ToStr(2) + " m",
                 "Draft AP: " + (apMm / 1000.0).ToStr(2) + " m",
                 "Draft Amidships: " + (draftAtAmidshipsMm / 1000.0).ToStr(2) + " m",
                 "Heel: 0.00 deg",
                 "LCB: " + lcb.ToStr(2) + " m",
                 "LCF: " + (lcf / 1000.0).ToStr(2) + " m",
                 "VCB (KB): " + vcb.ToStr(2) + " m",
                 "KG: " + KG.ToStr(2) + " m",
                 "BM: " + BMt_calc.ToStr(2) + " m",
                 "BML: " + BML_calc.ToStr(2) + " m",
                 "GMt: " + GMt.ToStr(2) + " m",
                 "Waterplane Area: " + ((awater) / 1e6).ToStr(2) + " m^2",
                 "Immersion Tcp: " + (tcp).ToStr(2) + " ton/cm"
                    };
                }
            }
            catch (Exception ex)
            {
                // Returns null so callers treat it like a geometry failure; the drawings added
                // before the exception remain in the document.
                csLogger.log("❌ CalculateFixedTrimmedFloat error: " + ex);
                return null;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
    }
}
