using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TorriTra;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// The solid of a tank or compartment and what is measured on it: the centroid of the
    /// liquid at a fill fraction, the free-surface inertia over the fill range, and the room as
    /// an object in the model.
    ///
    /// A room is either a picked solid stored with the room (<see cref="csTankGeometryStore"/>)
    /// or the box between its six planes (Aft/Fore, Port/Starboard, Bottom/Top, in model units)
    /// cut out of the combined hull. Coordinates stay in model units; inertias are in m⁴.
    /// </summary>
    internal static class TankVolumeCentroidHandler
    {
        /// <summary>Object user-string key that holds the room id on a room drawn into the model.</summary>
        public const string TankIdUserString = "NHS_TankID";

        private const string TanksLayerName = "Tanks";
        private const string CompartmentsLayerName = "Compartments";

        /// <summary>
        /// Tolerance for Boolean operations and capping: five times the model tolerance (0.01
        /// gives 0.05), the factor the tank tab uses for capping.
        /// </summary>
        public static double GetBooleanTolerance(RhinoDoc doc)
        {
            double abs = doc != null ? doc.ModelAbsoluteTolerance : 0.01;
            if (!(abs > 0.0))
                abs = 0.01;
            return abs * 5.0;
        }

        /// <summary>
        /// The room's closed solid. A room with a picked geometry returns that geometry. A box
        /// room is its box intersected with the combined hull: as a Brep when the Brep Boolean
        /// succeeds, otherwise as a mesh from the mesh Boolean. Exactly one of
        /// <paramref name="brep"/> and <paramref name="mesh"/> is set on success.
        /// </summary>
        /// <param name="room">The tank or compartment.</param>
        /// <param name="includeSafetyRoof">
        /// What to do when the hull is not closed (no deck, or openings that are not planar).
        /// True puts a flat roof on the hull just above the room's Top plane before the box is
        /// cut out, so the room still comes out closed; the hull above the room does not matter
        /// to it. False uses the hull as it is, and an open hull gives no solid.
        /// </param>
        public static bool TryGetRoomSolid(Compartment room, bool includeSafetyRoof, out Brep brep, out Mesh mesh)
        {
            brep = null;
            mesh = null;
            if (room == null)
                return false;

            if (csRoomTypes.HasCustomGeometry(room))
                return csTankGeometryStore.TryGetSolid(room.TankGeometry, out brep, out mesh);

            if (!TryGetRoomBox(room, out BoundingBox box))
                return false;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            Brep hull = csHullProvider.GetCombinedHull(doc);
            if (hull == null || !hull.IsValid)
                return false;

            // A box clear of the hull holds nothing.
            BoundingBox overlap = BoundingBox.Intersection(box, hull.GetBoundingBox(true));
            if (!overlap.IsValid)
                return false;

            double tol = GetBooleanTolerance(doc);
            Brep closedHull = CloseHullBrep(hull, tol);
            if (closedHull != null)
            {
                brep = IntersectBoxBrep(box, closedHull, tol);
                if (brep != null)
                    return true;
            }

            mesh = IntersectBoxMesh(box, closedHull ?? hull, includeSafetyRoof, tol, doc);
            if (mesh == null)
                csLogger.debug("[Tanks] Room '" + room.Name + "' could not be cut out of the hull.");
            return mesh != null;
        }

        /// <summary>
        /// The room solid as a closed, outward mesh (the safety roof applies), for the damage
        /// solver. Shows nothing to the user; any failure returns null.
        /// </summary>
        public static Mesh GetRoomMeshSilent(Compartment room)
        {
            try
            {
                if (!TryGetRoomSolid(room, true, out Brep brep, out Mesh mesh))
                    return null;
                Mesh m = brep != null ? BrepToWeldedMesh(brep) : mesh?.DuplicateMesh();
                if (m != null && !m.IsClosed)
                    m = ForceCloseMesh(m, AbsoluteTolerance(), false);
                return m != null && m.IsValid && m.IsClosed ? m : null;
            }
            catch (Exception ex)
            {
                csLogger.debug("[Tanks] Room mesh failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The centroid of the room's liquid at a fill fraction (by volume), from the room solid.
        /// The Brep is tried first and the mesh when the Brep gives no point.
        /// </summary>
        public static bool TryGetFillCentroid(Compartment room, double fillFraction, out Point3d centroid, bool includeSafetyRoof = true)
        {
            centroid = Point3d.Unset;
            if (!TryGetRoomSolid(room, includeSafetyRoof, out Brep brep, out Mesh mesh))
                return false;
            if (brep != null)
                centroid = GetFillCentroid(brep, fillFraction);
            if (!centroid.IsValid && mesh != null)
                centroid = GetFillCentroid(mesh, fillFraction);
            return centroid.IsValid;
        }

        /// <summary>
        /// Centroid of the part of a closed solid below the level that holds
        /// <paramref name="fillFraction"/> of its volume. The Brep is meshed with welded seams
        /// first, which is exact for flat faces. Point3d.Unset when the solid is not closed.
        /// </summary>
        public static Point3d GetFillCentroid(Brep solid, double fillFraction)
        {
            return GetFillCentroid(BrepToWeldedMesh(solid), fillFraction);
        }

        /// <summary>
        /// Centroid of the part of a closed mesh below the level that holds
        /// <paramref name="fillFraction"/> of its volume. The level is found by bisection; the
        /// volume and centroid below a level are integrated exactly over the clipped faces.
        /// A fraction of 1 or more gives the centroid of the whole solid; 0 or less gives the
        /// limit at the bottom. Point3d.Unset when the mesh is not a closed solid.
        /// </summary>
        public static Point3d GetFillCentroid(Mesh solid, double fillFraction)
        {
            SolidSlicer slicer = SolidSlicer.FromMesh(solid);
            if (slicer == null || double.IsNaN(fillFraction))
                return Point3d.Unset;

            double q = Math.Min(Math.Max(fillFraction, 1e-6), 1.0);
            double level = q >= 1.0 ? slicer.ZMax : slicer.LevelForFraction(q);
            return slicer.CentroidBelow(level);
        }

        /// <summary>
        /// The free-surface inertia profile of a room solid (either argument may be null; the
        /// Brep is preferred). Null when neither gives a closed solid; callers then fall back to
        /// the box l·b³/12.
        /// </summary>
        public static FreeSurfaceProfile GetFreeSurfaceProfile(Brep brep, Mesh mesh)
        {
            SolidSlicer slicer = null;
            if (brep != null)
                slicer = SolidSlicer.FromMesh(BrepToWeldedMesh(brep));
            if (slicer == null && mesh != null)
                slicer = SolidSlicer.FromMesh(mesh);
            if (slicer == null)
                return null;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // The project works in millimetres; without a document that is assumed.
            double toMetres = doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters) : 0.001;
            return new FreeSurfaceProfile(slicer, toMetres);
        }

        /// <summary>
        /// The transverse inertia of a room's free surface as the fill changes: at each level,
        /// the second moment of the liquid surface about its own longitudinal centroid axis,
        /// Σ l·b³/12 for a rectangle, in m⁴.
        /// </summary>
        public sealed class FreeSurfaceProfile
        {
            /// <summary>Mid-slice levels sampled between bottom and top to find the largest inertia.</summary>
            private const int Samples = 64;

            private readonly SolidSlicer _solid;
            private readonly double _toMetres4;

            internal FreeSurfaceProfile(SolidSlicer solid, double toMetres)
            {
                _solid = solid;
                _toMetres4 = Math.Pow(toMetres, 4);

                // Mid-slice levels keep clear of level faces between bottom and top; the two end
                // levels sit just inside, where a room widening or narrowing to its top or
                // bottom has its widest surface.
                double height = solid.ZMax - solid.ZMin;
                double edge = 1e-6 * height;
                double max = Math.Max(solid.FreeSurfaceInertia(solid.ZMin + edge), solid.FreeSurfaceInertia(solid.ZMax - edge));
                for (int k = 0; k < Samples; k++)
                {
                    double level = solid.ZMin + (k + 0.5) / Samples * height;
                    max = Math.Max(max, solid.FreeSurfaceInertia(level));
                }
                MaxInertia = max * _toMetres4;
            }

            /// <summary>The largest free-surface inertia over the fill range, in m⁴.</summary>
            public double MaxInertia { get; }

            /// <summary>
            /// The free-surface inertia at a fill fraction (by volume), in m⁴. An empty or full
            /// room has no free surface and gives 0.
            /// </summary>
            public double InertiaAtFill(double fillFraction)
            {
                if (!(fillFraction > 0.0) || fillFraction >= 1.0)
                    return 0.0;
                double level = _solid.LevelForFraction(fillFraction);
                return _solid.FreeSurfaceInertia(level) * _toMetres4;
            }
        }

        /// <summary>
        /// Draws the room solid into the model on the "Tanks" or "Compartments" layer, named
        /// after the room and tagged with its id under <see cref="TankIdUserString"/>. Objects
        /// already drawn for the room are replaced.
        /// </summary>
        /// <param name="room">The room to draw.</param>
        /// <param name="createIfMissing">False only updates a room already drawn; a room without
        /// an object in the model is left out.</param>
        /// <param name="logResult">Writes the outcome to the command line.</param>
        /// <param name="includeSafetyRoof">As in <see cref="TryGetRoomSolid"/>.</param>
        /// <returns>True when an object was drawn.</returns>
        public static bool PersistTankObject(Compartment room, bool createIfMissing = true, bool logResult = false, bool includeSafetyRoof = false)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null || room == null)
                return false;

            RhinoObject[] existing = FindTankObjects(doc, room.ID);
            if (existing.Length == 0 && !createIfMissing)
                return false;

            if (!TryGetRoomSolid(room, includeSafetyRoof, out Brep brep, out Mesh mesh))
            {
                if (logResult)
                    csLogger.log("Room '" + room.Name + "' has no solid (check its planes and the hull); nothing drawn.");
                return false;
            }

            foreach (RhinoObject obj in existing)
                doc.Objects.Delete(obj, true);

            bool isCompartment = csRoomTypes.IsCompartment(room);
            string layerName = isCompartment ? CompartmentsLayerName : TanksLayerName;
            int layerIndex = doc.Layers.FindByFullPath(layerName, -1);
            if (layerIndex < 0)
                layerIndex = doc.Layers.Add(layerName, isCompartment ? System.Drawing.Color.DarkOrange : System.Drawing.Color.SteelBlue);

            var attributes = new ObjectAttributes { LayerIndex = layerIndex, Name = room.Name };
            attributes.SetUserString(TankIdUserString, room.ID.ToString(CultureInfo.InvariantCulture));

            Guid id = brep != null
                ? doc.Objects.AddBrep(brep, attributes)
                : doc.Objects.Add(mesh, attributes);

            if (logResult)
            {
                csLogger.log(id != Guid.Empty
                    ? "Room '" + room.Name + "' drawn on the " + layerName + " layer."
                    : "Room '" + room.Name + "' could not be added to the model.");
            }
            return id != Guid.Empty;
        }

        /// <summary>Deletes every model object drawn for the room with this id.</summary>
        public static void DeleteTankObjects(int tankId)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;
            foreach (RhinoObject obj in FindTankObjects(doc, tankId))
                doc.Objects.Delete(obj, true);
        }

        /// <summary>
        /// Meshes a Brep with matching seams, welds it into one connected mesh and turns a
        /// closed result outward. Null when the Brep does not mesh.
        /// </summary>
        public static Mesh BrepToWeldedMesh(Brep b)
        {
            if (b == null || !b.IsValid)
                return null;

            Mesh[] parts = null;
            try
            {
                MeshingParameters mp = MeshingParameters.DefaultAnalysisMesh;
                mp.JaggedSeams = false;
                mp.SimplePlanes = true;
                parts = Mesh.CreateFromBrep(b, mp);
            }
            catch
            {
                parts = null;
            }
            if (parts == null || parts.Length == 0)
            {
                try
                {
                    MeshingParameters fast = MeshingParameters.FastRenderMesh;
                    fast.JaggedSeams = false;
                    fast.SimplePlanes = true;
                    parts = Mesh.CreateFromBrep(b, fast);
                }
                catch
                {
                    parts = null;
                }
            }
            if (parts == null || parts.Length == 0)
                return null;

            var mesh = new Mesh();
            foreach (Mesh part in parts)
            {
                if (part != null && part.IsValid && part.Faces.Count > 0)
                    mesh.Append(part);
            }
            if (mesh.Faces.Count == 0)
                return null;

            CleanMesh(mesh);
            return mesh;
        }

        /// <summary>
        /// Returns a closed copy of the mesh where possible: vertices closer than
        /// <paramref name="absTol"/> are merged, then holes are filled and remaining naked loops
        /// closed with triangle fans. The result may still be open; callers check IsClosed.
        /// </summary>
        /// <param name="m">The mesh; it is not changed.</param>
        /// <param name="absTol">Distance under which vertices count as one.</param>
        /// <param name="verbose">Writes each closing step to the debug log.</param>
        public static Mesh ForceCloseMesh(Mesh m, double absTol, bool verbose)
        {
            if (m == null || !m.IsValid || m.Faces.Count == 0)
                return null;

            Mesh work = MergeNearVertices(m, Math.Max(absTol, 0.0));
            CleanMesh(work);
            if (work.IsClosed)
                return work;

            if (verbose)
                csLogger.debug("[Tanks] Mesh open after welding; filling holes.");
            try
            {
                work.FillHoles();
            }
            catch
            {
            }
            CleanMesh(work);
            if (work.IsClosed)
                return work;

            if (verbose)
                csLogger.debug("[Tanks] Mesh still open; closing naked loops with fans.");
            work = HydrostaticSolver.CloseMeshByNakedEdgeFans(work);
            CleanMesh(work);
            if (verbose && !work.IsClosed)
                csLogger.debug("[Tanks] Mesh could not be closed.");
            return work;
        }

        /// <summary>
        /// Tidies a mesh in place: merges identical vertices, drops unused vertices and
        /// degenerate faces, welds every edge, unifies the face directions and turns a closed
        /// mesh outward.
        /// </summary>
        public static void CleanMesh(Mesh m)
        {
            if (m == null)
                return;
            m.Vertices.CombineIdentical(true, true);
            m.Vertices.CullUnused();
            m.Faces.CullDegenerateFaces();
            m.Weld(Math.PI);
            m.UnifyNormals();
            m.Normals.ComputeNormals();
            m.Compact();
            if (m.IsClosed && SignedVolume(m) < 0.0)
            {
                m.Flip(true, true, true);
                m.Normals.ComputeNormals();
            }
        }

        /// <summary>
        /// The room's box from its six planes. Each pair may be given in either order. False
        /// when the room has no box or the box has no extent in one direction.
        /// </summary>
        private static bool TryGetRoomBox(Compartment room, out BoundingBox box)
        {
            box = BoundingBox.Empty;
            if (!csRoomTypes.HasBoxDefinition(room))
                return false;
            var min = new Point3d(Math.Min(room.Aft, room.Fore), Math.Min(room.Port, room.Starboard), Math.Min(room.Bottom, room.Top));
            var max = new Point3d(Math.Max(room.Aft, room.Fore), Math.Max(room.Port, room.Starboard), Math.Max(room.Bottom, room.Top));
            if (!(max.X > min.X && max.Y > min.Y && max.Z > min.Z))
                return false;
            box = new BoundingBox(min, max);
            return true;
        }

        /// <summary>
        /// The hull as a closed Brep: itself when solid, or with its planar openings capped.
        /// Null when it stays open.
        /// </summary>
        private static Brep CloseHullBrep(Brep hull, double tol)
        {
            if (hull.IsSolid)
                return hull;
            try
            {
                Brep capped = hull.CapPlanarHoles(tol);
                if (capped != null && capped.IsValid && capped.IsSolid)
                    return capped;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Box ∩ closed hull as one outward Brep. Disjoint pieces (a box across both hulls of a
        /// catamaran) become shells of the same Brep. Null when the Boolean fails.
        /// </summary>
        private static Brep IntersectBoxBrep(BoundingBox box, Brep closedHull, double tol)
        {
            Brep[] pieces = null;
            try
            {
                pieces = Brep.CreateBooleanIntersection(new Box(box).ToBrep(), closedHull, tol);
            }
            catch (Exception ex)
            {
                csLogger.debug("[Tanks] Brep intersection failed: " + ex.Message);
            }
            if (pieces == null)
                return null;

            Brep result = null;
            foreach (Brep piece in pieces)
            {
                if (piece == null || !piece.IsValid)
                    continue;
                Brep p = piece;
                if (!p.IsSolid)
                {
                    p = CloseHullBrep(p, tol);
                    if (p == null)
                        continue;
                }
                if (p.SolidOrientation == BrepSolidOrientation.Inward)
                    p.Flip();
                if (result == null)
                    result = p;
                else
                    result.Append(p);
            }
            return result;
        }

        /// <summary>
        /// Box ∩ hull through meshes, for when the Brep Boolean fails or the hull is open. An
        /// open hull is closed by a roof just above the box top when
        /// <paramref name="includeSafetyRoof"/> is set, and refused otherwise.
        /// </summary>
        private static Mesh IntersectBoxMesh(BoundingBox box, Brep hull, bool includeSafetyRoof, double tol, RhinoDoc doc)
        {
            if (doc == null)
                return null;
            Mesh hullMesh = HydrostaticSolver.CreateClosedHullMesh(hull, doc);
            if (hullMesh == null)
                return null;

            if (!hullMesh.IsClosed)
            {
                if (!includeSafetyRoof)
                {
                    csLogger.debug("[Tanks] The hull is not closed; no room solid without a safety roof.");
                    return null;
                }
                // The roof sits a little above the box top, so the box face and the roof never
                // coincide in the Boolean below.
                double margin = Math.Max(tol * 10.0, (box.Max.Z - box.Min.Z) * 0.01);
                var roof = new Plane(new Point3d(0.0, 0.0, box.Max.Z + margin), Vector3d.ZAxis);
                hullMesh = HydrostaticSolver.CreateSubmergedMeshFromPlaneFast(hullMesh, roof, hullMesh.GetBoundingBox(true), tol);
                if (hullMesh == null || !hullMesh.IsClosed)
                    return null;
            }

            Mesh[] parts = null;
            try
            {
                parts = Mesh.CreateBooleanIntersection(new[] { hullMesh }, new[] { CreateBoxMesh(box) });
            }
            catch (Exception ex)
            {
                csLogger.debug("[Tanks] Mesh intersection failed: " + ex.Message);
            }
            if (parts == null || parts.Length == 0)
                return null;

            var joined = new Mesh();
            foreach (Mesh part in parts)
            {
                if (part != null && part.IsValid && part.Faces.Count > 0)
                    joined.Append(part);
            }
            if (joined.Faces.Count == 0)
                return null;

            CleanMesh(joined);
            if (!joined.IsClosed)
                joined = ForceCloseMesh(joined, AbsoluteTolerance(), false);
            return joined != null && joined.IsValid && joined.IsClosed ? joined : null;
        }

        /// <summary>The box as a closed, outward triangle mesh (two triangles per side).</summary>
        private static Mesh CreateBoxMesh(BoundingBox box)
        {
            var mesh = new Mesh();
            double x0 = box.Min.X, y0 = box.Min.Y, z0 = box.Min.Z;
            double x1 = box.Max.X, y1 = box.Max.Y, z1 = box.Max.Z;
            mesh.Vertices.Add(new Point3d(x0, y0, z0));
            mesh.Vertices.Add(new Point3d(x1, y0, z0));
            mesh.Vertices.Add(new Point3d(x1, y1, z0));
            mesh.Vertices.Add(new Point3d(x0, y1, z0));
            mesh.Vertices.Add(new Point3d(x0, y0, z1));
            mesh.Vertices.Add(new Point3d(x1, y0, z1));
            mesh.Vertices.Add(new Point3d(x1, y1, z1));
            mesh.Vertices.Add(new Point3d(x0, y1, z1));
            // Counter-clockwise seen from outside: bottom, top, front, back, left, right.
            int[] tris =
            {
                0, 3, 2, 0, 2, 1,
                4, 5, 6, 4, 6, 7,
                0, 1, 5, 0, 5, 4,
                3, 7, 6, 3, 6, 2,
                0, 4, 7, 0, 7, 3,
                1, 2, 6, 1, 6, 5
            };
            for (int i = 0; i < tris.Length; i += 3)
                mesh.Faces.AddFace(tris[i], tris[i + 1], tris[i + 2]);
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        /// <summary>Objects in the model tagged with this room id.</summary>
        private static RhinoObject[] FindTankObjects(RhinoDoc doc, int tankId)
        {
            return doc.Objects.FindByUserString(TankIdUserString, tankId.ToString(CultureInfo.InvariantCulture), true)
                ?? new RhinoObject[0];
        }

        /// <summary>The model tolerance of the active document, 0.01 without one.</summary>
        private static double AbsoluteTolerance()
        {
            return GetBooleanTolerance(RhinoDoc.ActiveDoc) / 5.0;
        }

        /// <summary>Signed volume by the divergence theorem; negative for an inward mesh.</summary>
        private static double SignedVolume(Mesh m)
        {
            Point3d[] v = m.Vertices.ToPoint3dArray();
            double sum = 0.0;
            for (int i = 0; i < m.Faces.Count; i++)
            {
                MeshFace f = m.Faces[i];
                sum += TetraVolume6(v[f.A], v[f.B], v[f.C]);
                if (f.IsQuad)
                    sum += TetraVolume6(v[f.A], v[f.C], v[f.D]);
            }
            return sum / 6.0;
        }

        private static double TetraVolume6(Point3d a, Point3d b, Point3d c)
        {
            return a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);
        }

        /// <summary>
        /// A copy of the mesh in which vertices within <paramref name="tol"/> of each other are
        /// one vertex. Faces that collapse are dropped; quads become two triangles.
        /// </summary>
        private static Mesh MergeNearVertices(Mesh m, double tol)
        {
            Point3d[] pts = m.Vertices.ToPoint3dArray();
            var map = new int[pts.Length];
            var kept = new List<Point3d>();
            double cell = tol > 0.0 ? tol : 1e-9;
            var grid = new Dictionary<Tuple<long, long, long>, List<int>>();

            for (int i = 0; i < pts.Length; i++)
            {
                long cx = (long)Math.Floor(pts[i].X / cell);
                long cy = (long)Math.Floor(pts[i].Y / cell);
                long cz = (long)Math.Floor(pts[i].Z / cell);
                int found = -1;
                for (long dx = -1; dx <= 1 && found < 0; dx++)
                    for (long dy = -1; dy <= 1 && found < 0; dy++)
                        for (long dz = -1; dz <= 1 && found < 0; dz++)
                        {
                            if (!grid.TryGetValue(Tuple.Create(cx + dx, cy + dy, cz + dz), out List<int> bucket))
                                continue;
                            foreach (int k in bucket)
                            {
                                if (kept[k].DistanceTo(pts[i]) <= tol)
                                {
                                    found = k;
                                    break;
                                }
                            }
                        }
                if (found < 0)
                {
                    found = kept.Count;
                    kept.Add(pts[i]);
                    var key = Tuple.Create(cx, cy, cz);
                    if (!grid.TryGetValue(key, out List<int> list))
                        grid[key] = list = new List<int>();
                    list.Add(found);
                }
                map[i] = found;
            }

            var result = new Mesh();
            foreach (Point3d p in kept)
                result.Vertices.Add(p);
            for (int i = 0; i < m.Faces.Count; i++)
            {
                MeshFace f = m.Faces[i];
                AddTriangleIfProper(result, map[f.A], map[f.B], map[f.C]);
                if (f.IsQuad)
                    AddTriangleIfProper(result, map[f.A], map[f.C], map[f.D]);
            }
            return result;
        }

        private static void AddTriangleIfProper(Mesh mesh, int a, int b, int c)
        {
            if (a != b && b != c && a != c)
                mesh.Faces.AddFace(a, b, c);
        }

        /// <summary>
        /// A closed triangle mesh held as plain coordinates, for exact integrals over the part
        /// below a horizontal level. The faces below the level are clipped there; the flat lid at
        /// the level (the free surface) is never built, because its contributions follow from
        /// the divergence theorem: with fields that vanish at the level, the volume and first
        /// moments come from the clipped faces alone, and any area integral over the lid equals
        /// minus the same integral over the clipped faces projected on the horizontal plane.
        /// </summary>
        internal sealed class SolidSlicer
        {
            /// <summary>Triangle corners, three per triangle, relative to (_cx, _cy, 0).</summary>
            private readonly Point3d[] _corners;
            /// <summary>+1 for an outward mesh, −1 for an inward one.</summary>
            private readonly double _sign;
            private readonly double _cx;
            private readonly double _cy;

            public double ZMin { get; }
            public double ZMax { get; }
            public double Volume { get; }

            private SolidSlicer(Point3d[] corners, double cx, double cy, double zMin, double zMax)
            {
                _corners = corners;
                _cx = cx;
                _cy = cy;
                ZMin = zMin;
                ZMax = zMax;
                _sign = 1.0;
                double v = Below(zMax).Volume;
                _sign = v < 0.0 ? -1.0 : 1.0;
                Volume = Math.Abs(v);
            }

            /// <summary>
            /// Reads a mesh; an open mesh is closed first where possible. Null when there is no
            /// closed solid with volume.
            /// </summary>
            public static SolidSlicer FromMesh(Mesh mesh)
            {
                if (mesh == null || !mesh.IsValid || mesh.Faces.Count == 0)
                    return null;
                if (!mesh.IsClosed)
                {
                    mesh = ForceCloseMesh(mesh, AbsoluteTolerance(), false);
                    if (mesh == null || !mesh.IsClosed)
                        return null;
                }

                Point3d[] v = mesh.Vertices.ToPoint3dArray();
                if (v.Length == 0)
                    return null;
                double xMin = double.MaxValue, xMax = double.MinValue;
                double yMin = double.MaxValue, yMax = double.MinValue;
                double zMin = double.MaxValue, zMax = double.MinValue;
                foreach (Point3d p in v)
                {
                    xMin = Math.Min(xMin, p.X); xMax = Math.Max(xMax, p.X);
                    yMin = Math.Min(yMin, p.Y); yMax = Math.Max(yMax, p.Y);
                    zMin = Math.Min(zMin, p.Z); zMax = Math.Max(zMax, p.Z);
                }
                // Coordinates are taken relative to the plan centre for better conditioning.
                double cx = 0.5 * (xMin + xMax);
                double cy = 0.5 * (yMin + yMax);

                var corners = new List<Point3d>(mesh.Faces.Count * 3);
                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    MeshFace f = mesh.Faces[i];
                    AddCorners(corners, v[f.A], v[f.B], v[f.C], cx, cy);
                    if (f.IsQuad)
                        AddCorners(corners, v[f.A], v[f.C], v[f.D], cx, cy);
                }
                if (!(zMax > zMin))
                    return null;

                var slicer = new SolidSlicer(corners.ToArray(), cx, cy, zMin, zMax);
                return slicer.Volume > 1e-12 * Math.Pow(Math.Max(xMax - xMin, Math.Max(yMax - yMin, zMax - zMin)), 3)
                    ? slicer
                    : null;
            }

            private static void AddCorners(List<Point3d> corners, Point3d a, Point3d b, Point3d c, double cx, double cy)
            {
                corners.Add(new Point3d(a.X - cx, a.Y - cy, a.Z));
                corners.Add(new Point3d(b.X - cx, b.Y - cy, b.Z));
                corners.Add(new Point3d(c.X - cx, c.Y - cy, c.Z));
            }

            /// <summary>The level below which the given fraction of the volume lies, by bisection.</summary>
            public double LevelForFraction(double fraction)
            {
                double target = fraction * Volume;
                double lo = ZMin, hi = ZMax;
                double stop = 1e-10 * (ZMax - ZMin);
                for (int i = 0; i < 80 && hi - lo > stop; i++)
                {
                    double mid = 0.5 * (lo + hi);
                    if (Below(mid).Volume < target)
                        lo = mid;
                    else
                        hi = mid;
                }
                return 0.5 * (lo + hi);
            }

            /// <summary>Centroid of the part below the level, in model coordinates.</summary>
            public Point3d CentroidBelow(double level)
            {
                Integrals s = Below(level);
                if (!(s.Volume > 0.0))
                    return Point3d.Unset;
                return new Point3d(s.Mx / s.Volume + _cx, s.My / s.Volume + _cy, s.Mz / s.Volume + level);
            }

            /// <summary>
            /// Second moment of the section at the level about the longitudinal axis through the
            /// section's own centroid, in model units⁴. 0 where the level cuts nothing.
            /// </summary>
            public double FreeSurfaceInertia(double level)
            {
                Integrals s = Below(level);
                if (!(s.CapArea > 0.0))
                    return 0.0;
                return Math.Max(0.0, s.CapYY - s.CapY * s.CapY / s.CapArea);
            }

            /// <summary>Integrals over the solid below the level (z measured from the level).</summary>
            private struct Integrals
            {
                public double Volume;
                public double Mx, My, Mz;
                public double CapArea, CapY, CapYY;
            }

            private Integrals Below(double level)
            {
                var s = new Integrals();
                var poly = new Point3d[4];
                for (int t = 0; t < _corners.Length; t += 3)
                {
                    int n = ClipBelow(_corners, t, level, poly);
                    for (int k = 1; k + 1 < n; k++)
                        Accumulate(ref s, poly[0], poly[k], poly[k + 1], level);
                }
                return s;
            }

            /// <summary>
            /// Clips the triangle starting at <paramref name="first"/> to z ≤ level
            /// (Sutherland–Hodgman); writes up to four corners and returns their count.
            /// </summary>
            private static int ClipBelow(Point3d[] corners, int first, double level, Point3d[] output)
            {
                int n = 0;
                Point3d prev = corners[first + 2];
                for (int i = 0; i < 3; i++)
                {
                    Point3d cur = corners[first + i];
                    bool curIn = cur.Z <= level;
                    bool prevIn = prev.Z <= level;
                    if (curIn)
                    {
                        if (!prevIn)
                            output[n++] = Crossing(prev, cur, level);
                        output[n++] = cur;
                    }
                    else if (prevIn)
                    {
                        output[n++] = Crossing(prev, cur, level);
                    }
                    prev = cur;
                }
                return n;
            }

            private static Point3d Crossing(Point3d p, Point3d q, double level)
            {
                double t = (level - p.Z) / (q.Z - p.Z);
                return new Point3d(p.X + t * (q.X - p.X), p.Y + t * (q.Y - p.Y), level);
            }

            /// <summary>
            /// Adds one clipped triangle. Its signed plan area times the mean of a linear or
            /// quadratic integrand gives the integral exactly (mean of u·v over a triangle =
            /// (Σuᵢvᵢ + Σu·Σv)/12).
            /// </summary>
            private void Accumulate(ref Integrals s, Point3d a, Point3d b, Point3d c, double level)
            {
                double plan = 0.5 * ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) * _sign;
                if (plan == 0.0)
                    return;
                double za = a.Z - level, zb = b.Z - level, zc = c.Z - level;
                double sz = za + zb + zc;
                double sx = a.X + b.X + c.X;
                double sy = a.Y + b.Y + c.Y;

                s.Volume += plan * sz / 3.0;
                s.Mx += plan * (a.X * za + b.X * zb + c.X * zc + sx * sz) / 12.0;
                s.My += plan * (a.Y * za + b.Y * zb + c.Y * zc + sy * sz) / 12.0;
                s.Mz += plan * 0.5 * (za * za + zb * zb + zc * zc + sz * sz) / 12.0;

                s.CapArea -= plan;
                s.CapY -= plan * sy / 3.0;
                s.CapYY -= plan * (a.Y * a.Y + b.Y * b.Y + c.Y * c.Y + sy * sy) / 12.0;
            }
        }
    }
}
