/*
 * Builds tank sounding tables. For each tank, a box rises from just below the tank's bottom to
 * successively higher levels; at each level the part of the tank inside the box is cut out and its
 * volume and centroid are recorded as one row, and a final row holds the whole tank. There are two
 * parallel pipelines: Breps go through Brep booleans with a split fallback, and meshes go through
 * mesh booleans. The picker entry point collects selected Breps and feeds the Brep pipeline. The
 * cut pieces are passed to an optional preview callback, which receives null to clear the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace BrareLin.View.Commands
{
    public partial class CmdTankCalibrationVolume
    {
        /// <summary>
        /// Stateless helpers. Every input arrives as a parameter, and every result comes back
        /// through a return value or an out list.
        /// </summary>
        public static class TankSoundingCalculator
        {
            /// <summary>
            /// The XY extent is padded only by tol. The Z range runs from just below the bbox
            /// bottom to the absolute height h.
            /// </summary>
            private static Brep MakeCutterBoxFromWorldZero(BoundingBox bbox, double h, double tol)
            {
                // Starting the cutter tol below the tank's lowest point keeps its bottom face from
                // coinciding with the tank's bottom. XY gets the same small padding.
                double z0 = bbox.Min.Z - tol;
                // The top is the absolute Z passed in, not a height above the bounding-box bottom.
                double z1 = h;

                var p0 = new Point3d(bbox.Min.X - tol, bbox.Min.Y - tol, z0);
                var p1 = new Point3d(bbox.Max.X + tol, bbox.Max.Y + tol, z1);

                var box = new BoundingBox(p0, p1);
                return box.ToBrep();
            }

            /// <summary>
            /// Builds the same box as the Brep cutter, then turns it into one cleaned mesh. It uses
            /// the same cleanup steps as the tank mesh, so both boolean operands are prepared
            /// alike. Returns null at any failed stage, and the caller records that as an empty
            /// row.
            /// </summary>
            private static Mesh MakeCutterMeshFromWorldZero(BoundingBox bbox, double h, double tol, RhinoDoc doc)
            {
                double z0 = bbox.Min.Z - tol;
                double z1 = h;

                var p0 = new Point3d(bbox.Min.X - tol, bbox.Min.Y - tol, z0);
                var p1 = new Point3d(bbox.Max.X + tol, bbox.Max.Y + tol, z1);

                var box = new BoundingBox(p0, p1);
                if (!box.IsValid) return null;

                var brepBox = box.ToBrep();
                if (brepBox == null) return null;

                // Meshing a box Brep can give several meshes. They are appended into a single mesh
                // below.
                var meshes = Mesh.CreateFromBrep(brepBox, MeshingParameters.FastRenderMesh);
                if (meshes == null || meshes.Length == 0) return null;

                Mesh m0 = new Mesh();
                foreach (var m in meshes)
                    if (m != null) m0.Append(m);

                // Cleanup order matters. Coincident vertices from separately meshed faces are
                // merged first. Welding with a π angle then leaves no edge as a crease. After
                // that, face orientation is made consistent, normals are recomputed, and unused
                // items are dropped.
                m0.Vertices.CombineIdentical(true, true);
                m0.Weld(Math.PI);
                m0.UnifyNormals();
                m0.Normals.ComputeNormals();
                m0.Compact();

                return m0;
            }

            /// <summary>
            /// Z·kladnÌ module: dostane uû p¯ipravenÈ Breps pro v˝poËet.
            /// Callback previewParts dost·v· party t·hnouciho C (kter˝ se p¯es kaûd˝ krok "p¯ekreslÌ").
            /// </summary>
            public static Result CalculateTankSoundingTablesFromBreps(
                RhinoDoc doc,
                List<(string name, Brep brep)> targets,
                double step,
                out List<TankResult> tankResults,
                Action<Brep[]> previewParts = null)
            {
                // The out list is assigned before any return, so callers get an empty list rather
                // than null when this method fails.
                tankResults = new List<TankResult>();

                // The model tolerance drives the minimum step, the cutter padding, the retry
                // offsets and every boolean.
                double tol = doc.ModelAbsoluteTolerance;

                bool docIsMM = doc.ModelUnitSystem == UnitSystem.Millimeters;
                // Only millimetre documents are converted; every other unit system keeps factors
                // of 1.0, so its tables stay in document units. Example: 1e9 mm³ × 1e-9 = 1 m³,
                // and 500 mm × 0.001 = 0.5 m.
                double volFactor = docIsMM ? 1e-9 : 1.0;  // doc^3 -> m^3 for mm
                double lenFactor = docIsMM ? 0.001 : 1.0; // doc -> m for mm

                // A step no larger than the tolerance fails the whole call before any tank is
                // processed.
                if (step <= tol)
                    return Result.Failure;

                foreach (var (name, brep) in targets)
                {
                    // Tanks that cannot be made into a closed solid are skipped silently; only
                    // invalid solids are logged below.
                    var solid = EnsureSolidBestEffort(brep, tol);
                    if (solid == null) continue;
                    if (!solid.IsSolid) continue;

                    // Shrinks each face's underlying surface to its trimmed extent and compacts
                    // the Brep before the validity check and the slicing.
                    solid.Faces.ShrinkFaces();
                    solid.Compact();

                    if (!solid.IsValid)
                    {
                        solid.IsValidWithLog(out string log);
                        RhinoApp.WriteLine("[" + name + "] Solid invalid: " + log);
                        continue;
                    }

                    // The accurate bounding box fixes minZ, the height range the rows cover, and
                    // the XY extent of every cutter.
                    var bbox = solid.GetBoundingBox(true);
                    double minZ = bbox.Min.Z;
                    double maxZ = bbox.Max.Z;
                    double totalH = maxZ - minZ;

                    // Whole-tank properties are computed once. They supply the final FULL row and
                    // the reference for the volume percentages.
                    var solidProps = VolumeMassProperties.Compute(solid);
                    if (solidProps == null) continue;

                    // Example: totalH = 1234 and step = 50 give floor(24.68) = 24 rows at 50 …
                    // 1200, and the last 34 units appear only in the FULL row. If the tank is
                    // shorter than one step, a single row at localH = step still runs.
                    int rows = (int)Math.Floor(totalH / step);
                    if (rows < 1) rows = 1;

                    var list = new List<TankRow>();

                    for (int i = 1; i <= rows; i++)
                    {
                        // localH is the row's height above the bounding-box bottom, and it is the
                        // value stored in the row. h converts it to the absolute Z used for the
                        // cutter top.
                        double localH = i * step;
                        // h is an absolute Z, and the cutter box runs from below the bbox bottom up to h.
                        double h = minZ + localH;

                        var cutter = MakeCutterBoxFromWorldZero(bbox, h, tol);
                        // Every failure path still adds a zero-volume row with no centroid. Each
                        // table therefore has exactly rows + 1 entries, and the preview is cleared
                        // so no stale pieces stay visible.
                        if (cutter == null || !cutter.IsValid || !cutter.IsSolid)
                        {
                            previewParts?.Invoke(null);
                            list.Add(new TankRow(localH, 0.0, null, false));
                            continue;
                        }

                        // A quick surface intersection test. If it finds neither curves nor
                        // points, the level is recorded as empty without attempting the more
                        // expensive booleans.
                        bool intersects = Rhino.Geometry.Intersect.Intersection.BrepBrep(solid, cutter, tol, out var ic, out var ip);
                        int nCurves = ic != null ? ic.Length : 0;
                        int nPts = ip != null ? ip.Length : 0;
                        if (!intersects || !(nCurves > 0 || nPts > 0))
                        {
                            previewParts?.Invoke(null);
                            list.Add(new TankRow(localH, 0.0, null, false));
                            continue;
                        }
                        Brep[] parts = null;

                        // The whole cutter is retried at vertical offsets of 0, +5·tol, −5·tol,
                        // +20·tol and −20·tol, and the first non-empty boolean result wins.
                        // Example: with tol = 0.01 the offsets are 0, 0.05, −0.05, 0.2 and −0.2. A
                        // shifted cutter measures up to h + dz, while the row still stores localH.
                        foreach (var dz in new[] { 0.0, tol * 5, -tol * 5, tol * 20, -tol * 20 })
                        {
                            var cut = cutter;
                            if (Math.Abs(dz) > 0)
                            {
                                var xform = Transform.Translation(0, 0, dz);
                                // The shift is applied to a copy. The original cutter stays at h
                                // for the later offsets, the split fallback and the centroid test.
                                cut = cutter.DuplicateBrep();
                                cut.Transform(xform);
                            }

                            parts = Brep.CreateBooleanIntersection(solid, cut, tol);
                            if (parts != null && parts.Length > 0) break;
                        }

                        if (parts == null || parts.Length == 0)
                        {
                            // Fallback when every intersection attempt is empty: split the solid
                            // with the unshifted cutter and keep only the pieces whose centroid
                            // lies inside the cutter, which is the part below h. If the split
                            // yields nothing, parts stays empty and the row is recorded as empty.
                            var split = Brep.CreateBooleanSplit(solid, cutter, tol);
                            if (split != null && split.Length > 0)
                            {
                                var bottom = new List<Brep>();
                                foreach (var p in split)
                                {
                                    if (p == null) continue;
                                    if (!p.IsValid) continue;

                                    var vmp = VolumeMassProperties.Compute(p);
                                    if (vmp == null) continue;

                                    // strictlyIn excludes a centroid lying within tol of the
                                    // cutter's surface, so such a piece is not counted.
                                    if (cutter.IsPointInside(vmp.Centroid, tol, strictlyIn: true))
                                        bottom.Add(p);
                                }
                                parts = bottom.ToArray();
                            }
                        }

                        if (parts == null || parts.Length == 0)
                        {
                            previewParts?.Invoke(null);
                            list.Add(new TankRow(localH, 0.0, null, false));
                            continue;
                        }

                        // The pieces are previewed before their volume is measured, so the preview
                        // also shows levels whose volume computation later fails.
                        previewParts?.Invoke(parts);

                        // Several disjoint pieces, for example from a tank with separate
                        // compartments, are merged into one volume and one volume-weighted
                        // centroid.
                        var bottomProps = ComputeTotalVolumeAndCentroid(parts, tol);
                        if (bottomProps == null)
                        {
                            list.Add(new TankRow(localH, 0.0, null, false));
                            continue;
                        }

                        // The centroid is in absolute document coordinates, not relative to the
                        // tank bottom.
                        list.Add(new TankRow(localH, bottomProps.Value.vol, bottomProps.Value.cen, false));
                    }

                    // smaz·nÌ n·ö grafu po v˝poËtu
                    previewParts?.Invoke(null);

                    // Every table ends with this row, flagged IsFull, at height totalH with the
                    // exact whole-tank volume and centroid. The display shows it as 100 %.
                    list.Add(new TankRow(totalH, solidProps.Volume, solidProps.Centroid, true));

                    // The unit factors travel with each tank, so the window can convert values
                    // without access to the document.
                    tankResults.Add(new TankResult(
                        name: name,
                        rows: list,
                        totalHeight: totalH,
                        fullVolumeDoc: solidProps.Volume,
                        bboxMinZ: minZ,
                        bboxMaxZ: maxZ,
                        docIsMM: docIsMM,
                        volFactor: volFactor,
                        lenFactor: lenFactor
                    ));
                }


                // Success means at least one tank produced a table; tanks skipped along the way
                // are not reported back.
                if (tankResults.Count <= 0) return Result.Failure;
                return Result.Success;
            }

            /// <summary>
            /// Mesh varianta: te čo pouzivame. Rhino mesh boolean intersection + Rhino povrchovÈ cap/join.
            /// previewParts dost·v· party t·hnouciho C (mesh) pro Rhino zobrazenÌ.
            /// </summary>
            public static Result CalculateTankSoundingTablesFromMeshes(
                RhinoDoc doc,
                List<(string name, Mesh mesh)> targets,
                double step,
                out List<TankResult> tankResults,
                Action<Mesh[]> previewParts = null)
            {
                tankResults = new List<TankResult>();
                // A null document, or a null or empty target list, fails immediately with an empty
                // result list.
                if (doc == null || targets == null || targets.Count == 0)
                    return Result.Failure;

                double tol = doc.ModelAbsoluteTolerance;

                bool docIsMM = doc.ModelUnitSystem == UnitSystem.Millimeters;
                double volFactor = docIsMM ? 1e-9 : 1.0;  // doc^3 -> m^3 for mm
                double lenFactor = docIsMM ? 0.001 : 1.0; // doc -> m for mm

                if (step <= tol)
                    return Result.Failure;

                foreach (var (name, meshIn) in targets)
                {
                    // Null, invalid and faceless meshes are skipped rather than failing the whole
                    // call.
                    if (meshIn == null || !meshIn.IsValid || meshIn.Faces.Count == 0)
                        continue;

                    // The tank mesh is cleaned on a duplicate, so the caller's mesh is left
                    // unchanged.
                    var mesh = meshIn.DuplicateMesh();
                    mesh.Vertices.CombineIdentical(true, true);
                    mesh.Weld(Math.PI);
                    mesh.UnifyNormals();
                    mesh.Normals.ComputeNormals();
                    mesh.Compact();

                    if (!mesh.IsValid) continue;

                    var bbox = mesh.GetBoundingBox(true);
                    double minZ = bbox.Min.Z;
                    double maxZ = bbox.Max.Z;
                    double totalH = maxZ - minZ;

                    // The whole-mesh volume is computed once and serves as the FULL row and the
                    // basis of the volume percentages. If it cannot be computed, the tank is
                    // skipped.
                    var meshProps = Rhino.Geometry.VolumeMassProperties.Compute(mesh);
                    if (meshProps == null) continue;

                    // Same row rule as the Brep pipeline: floor(totalH / step) rows, with a
                    // minimum of one.
                    int rows = (int)Math.Floor(totalH / step);
                    if (rows < 1) rows = 1;

                    var list = new List<TankRow>();

                    for (int i = 1; i <= rows; i++)
                    {
                        double localH = i * step;
                        double h = minZ + localH; // FULL bbox zakladna

                        // ---------------------------
                        // MESH CUTTER KRABICE (smooth, konzistentnÌ s meshem)
                        // ---------------------------
                        var cutter = MakeCutterMeshFromWorldZero(bbox, h, tol, doc);
                        // A failed cutter gives a zero-volume row, which keeps the row count
                        // fixed.
                        if (cutter == null || !cutter.IsValid || cutter.Faces.Count == 0)
                        {
                            previewParts?.Invoke(null);
                            list.Add(new TankRow(localH, 0.0, null, false));
                            continue;
                        }

                        // MESH === MESH intersection (Rhino Mesh Booleans)
                        Mesh[] parts = null;
                        // Any exception thrown by the mesh boolean is swallowed and treated like
                        // an empty result, so one bad level does not abort the tank.
                        try
                        {
                            parts = Mesh.CreateBooleanIntersection(new[] { mesh }, new[] { cutter });
                        }
                        catch
                        {
                            parts = null;
                        }

                        if (parts == null || parts.Length == 0)
                        {
                            previewParts?.Invoke(null);
                            list.Add(new TankRow(localH, 0.0, null, false));
                            continue;
                        }

                        // uprav vsechny parts pro dalsi pouziti (cap/join a VMP)
                        var preparedParts = new List<Mesh>();
                        // Each resulting piece is cleaned with the same steps as the tank mesh.
                        // Null, invalid or faceless pieces are dropped, and pieces that become
                        // invalid after cleanup are dropped too.
                        foreach (var pm in parts)
                        {
                            if (pm == null) continue;
                            if (!pm.IsValid) continue;
                            if (pm.Faces.Count == 0) continue;

                            var pp = pm.DuplicateMesh();
                            pp.Vertices.CombineIdentical(true, true);
                            pp.Weld(Math.PI);
                            pp.UnifyNormals();
                            pp.Normals.ComputeNormals();
                            pp.Compact();

                            if (pp.IsValid && pp.Faces.Count > 0)
                                preparedParts.Add(pp);
                        }

                        // pokud nemame nic validniho
                        if (preparedParts.Count == 0)
                        {
                            previewParts?.Invoke(null);
                            list.Add(new TankRow(localH, 0.0, null, false));
                            continue;
                        }

                        previewParts?.Invoke(preparedParts.ToArray());

                        // A total volume too small to divide by gives null, which is recorded as a
                        // zero-volume row without a centroid.
                        var sliceTotals = ComputeTotalVolumeAndCentroid(preparedParts);
                        if (sliceTotals == null)
                        {
                            list.Add(new TankRow(localH, 0.0, null, false));
                        }
                        else
                        {
                            list.Add(new TankRow(localH, sliceTotals.Value.vol, sliceTotals.Value.cen, false));
                        }
                    }

                    // smaz√°n√≠ n√°hledu
                    previewParts?.Invoke(null);

                    // Closing FULL row, built the same way as in the Brep pipeline.
                    list.Add(new TankRow(totalH, meshProps.Volume, meshProps.Centroid, true));

                    tankResults.Add(new TankResult(
                        name: name,
                        rows: list,
                        totalHeight: totalH,
                        fullVolumeDoc: meshProps.Volume,
                        bboxMinZ: minZ,
                        bboxMaxZ: maxZ,
                        docIsMM: docIsMM,
                        volFactor: volFactor,
                        lenFactor: lenFactor
                    ));
                }

                // Fails only when no tank produced a table.
                if (tankResults.Count <= 0) return Result.Failure;
                return Result.Success;
            }

            /// <summary>
            /// PÙvodnÌ modul p¯Ìjem·nÌ objektu p¯es picker (Brep).
            /// </summary>
            public static Result CalculateTankSoundingTables(
                RhinoDoc doc,
                RunMode mode,
                double step,
                out List<TankResult> tankResults)
            {
                // Fails before any prompt when the step is not larger than the tolerance. Unlike
                // the two pipelines, this path returns tankResults as null.
                if (step <= doc.ModelAbsoluteTolerance)
                {
                    tankResults = null;
                    return Result.Failure;
                }

                // Accepts only whole Brep objects, allows preselection, and requires at least one
                // object with no upper limit.
                var go = new GetObject();
                go.SetCommandPrompt("Select tanks (Brep / polysurface).");
                go.GeometryFilter = ObjectType.Brep;
                go.SubObjectSelect = false;
                go.EnablePreSelect(true, true);
                go.GetMultiple(1, 0);

                // Cancel and any other non-success result from the picker are passed back
                // unchanged.
                if (go.CommandResult() != Result.Success)
                {
                    tankResults = null;
                    return go.CommandResult();
                }

                var targets = new List<(string name, Brep brep)>();

                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var oref = go.Object(i);
                    var ro = oref.Object();
                    // Unnamed objects are named from their 1-based position in the selection. For
                    // example, the first unnamed pick becomes Tank_1.
                    var brep = oref.Brep();
                    if (ro == null || brep == null) continue;

                    string name = ro.Attributes?.Name;
                    if (string.IsNullOrWhiteSpace(name))
                        name = $"Tank_{i + 1}";

                    targets.Add((name, brep));
                }

                if (targets.Count == 0)
                {
                    tankResults = null;
                    return Result.Failure;
                }

                // Pro picker m˘ûeö p¯Ìpadnì p¯edat i callback pro preview (nebo null)
                return CalculateTankSoundingTablesFromBreps(doc, targets, step, out tankResults, null);
            }

            /// <summary>
            /// Works on a copy. An already-solid Brep is returned as is; otherwise planar openings
            /// are capped, and the capped result is returned only if it is now closed. Anything
            /// still open yields null, and the caller skips that tank.
            /// </summary>
            private static Brep EnsureSolidBestEffort(Brep brep, double tol)
            {
                if (brep == null) return null;

                var b = brep.DuplicateBrep();
                if (b.IsSolid) return b;

                var capped = b.CapPlanarHoles(tol);
                if (capped != null && capped.IsSolid)
                    return capped;

                if (b.IsSolid) return b;

                return null;
            }

            /// <summary>
            /// Sums the volumes of the pieces and returns the volume-weighted mean of their
            /// centroids. Example: volumes 2 and 6 with centroid Z values of 1 and 5 give a total
            /// of 8 and cz = (2·1 + 6·5) / 8 = 4. Null and invalid pieces, and pieces whose
            /// properties fail, are skipped.
            /// </summary>
            private static (double vol, Point3d cen)? ComputeTotalVolumeAndCentroid(Brep[] breps, double tol)
            {
                if (breps == null || breps.Length == 0) return null;

                double vTotal = 0.0;
                double cx = 0, cy = 0, cz = 0;

                foreach (var br in breps)
                {
                    if (br == null || !br.IsValid) continue;

                    var vmp = VolumeMassProperties.Compute(br);
                    if (vmp == null) continue;

                    double v = vmp.Volume;
                    var c = vmp.Centroid;

                    vTotal += v;
                    cx += c.X * v;
                    cy += c.Y * v;
                    cz += c.Z * v;
                }

                // A total at or below this tiny threshold returns null instead of dividing by
                // almost zero.
                const double EPS = 2.3283064365386963e-10;
                if (Math.Abs(vTotal) <= EPS) return null;

                var cen = new Point3d(cx / vTotal, cy / vTotal, cz / vTotal);
                return (vTotal, cen);
            }

            /// <summary>
            /// Mesh counterpart with the same weighted-centroid math. It needs no tolerance, and
            /// faceless meshes are skipped as well.
            /// </summary>
            private static (double vol, Point3d cen)? ComputeTotalVolumeAndCentroid(IEnumerable<Mesh> meshes)
            {
                if (meshes == null) return null;

                double vTotal = 0.0;
                double cx = 0, cy = 0, cz = 0;

                foreach (var m in meshes)
                {
                    if (m == null || !m.IsValid || m.Faces.Count == 0) continue;

                    var vmp = Rhino.Geometry.VolumeMassProperties.Compute(m);
                    if (vmp == null) continue;

                    double v = vmp.Volume;
                    var c = vmp.Centroid;

                    vTotal += v;
                    cx += c.X * v;
                    cy += c.Y * v;
                    cz += c.Z * v;
                }

                const double EPS = 2.3283064365386963e-10;
                if (Math.Abs(vTotal) <= EPS) return null;

                var cen = new Point3d(cx / vTotal, cy / vTotal, cz / vTotal);
                return (vTotal, cen);
            }
        }
    }
}
