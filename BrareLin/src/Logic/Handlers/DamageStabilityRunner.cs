using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using TorriTra;
using DataAccessLayer = TorriTra.DataAccessLayer;
using BrareLin.Logic.Handlers.Assumptions;
using BrareLin.Logic.UI.ViewModels;
using BrareLin.Logic.UI.Views;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// The result of one damage-case calculation — everything a "Calculate All"
    /// column or the detail window needs to show.
    /// </summary>
    internal sealed class DamageRunResult
    {
        public string LoadCaseName;
        public string DamageCaseName;
        public bool   IsIntact;
        public DamageStabilitySolver.Particulars Particulars;
        public double EquilibriumHeelDeg;
        public double LcgM;
        public double KgM;
        public List<Tuple<string, double>> FloodedRooms = new List<Tuple<string, double>>(); // name, permeability %
        public List<int>    FloodedRoomIds = new List<int>();                                  // room ids
        public List<double> Angles = new List<double>();
        public List<double> Gz     = new List<double>();
        public List<CriterionResult> Criteria = new List<CriterionResult>();
        public double FirstDownfloodingAngleDeg = double.NaN;
        public double InitialGMt = double.NaN;
        /// <summary>Direction the curve was actually swept in.</summary>
        public double SweptDirectionSign = 1.0;
        public List<Tuple<string, double>> KeyPointFreeboards = new List<Tuple<string, double>>();
        public DamageAssumptions Assumptions;
        public string Error;

        /// <summary>
        /// A result is usable only with no error and with particulars computed. An early return
        /// before step 2 leaves Particulars null.
        /// </summary>
        public bool Ok          { get { return Error == null && Particulars != null; } }
        public bool? OverallPass
        {
            get {
                // Returns null when there are no criteria or none could be decided. Any single
                // failure makes the whole result false.
                if (Criteria == null || Criteria.Count == 0) return null;
                if (Criteria.Any(c => c.Pass == false)) return false;
                if (Criteria.All(c => c.Pass == null)) return null;    // nothing decidable
                return true;
            }
        }

        /// <summary>Stamped on the GZ chart and the PDF table.</summary>
        public string Title
        {
            get { return IsIntact
                    ? "Loadcase - " + LoadCaseName + " / Damage Case - Intact"
                    : "Loadcase - " + LoadCaseName + " / Damage Case - " + DamageCaseName; }
        }
    }

    /// <summary>
    /// Damage stability: damaged equilibrium + damaged GZ curve. Each flooded room is
    /// taken with its permeability, less its overlap with every other tank, and the GZ
    /// curve is swept from the damaged equilibrium.
    /// </summary>
    internal sealed class DamageStabilityRunner : IDisposable
    {
        /// <param name="yachtId">Needed to look up the tanks and the per-tank permeability.</param>
        /// <param name="density">Water density (kg/m³).</param>
        /// <param name="lppM">Length between perpendiculars (m); <c>0</c> = unknown.</param>
        public DamageStabilityRunner(int yachtId, double density, double lppM)
        {
            _yachtId = yachtId;
            // A zero or negative density falls back to 1025 kg/m³, so the displacement-to-volume
            // division never divides by zero or turns negative.
            _density = density > 0.0 ? density : 1025.0;
            _lppM    = lppM;
        }

        private readonly int _yachtId;
        private readonly double _density;
        private readonly double _lppM;
        private readonly Dictionary<int, Mesh> _roomMeshes = new Dictionary<int, Mesh>();

        // Per-damage-case constants, resolved once on the UI thread.
        private Mesh  _hullMesh;
        private Brep  _previewHull;
        private List<Compartment>      _rooms;
        private List<DownfloodingPoint> _openings;

        /// <summary>Heel to each side of upright (deg).</summary>
        public double HeelFromDeg;
        /// <summary>Limit of heel towards the down-flooding side (deg).</summary>
        public double HeelToDeg = 60.0;
        /// <summary>Heel sample interval (deg).</summary>
        public double HeelStepDeg = 5.0;
        /// <summary>Fixed trim used by the GZ sweep.</summary>
        public double FixedTrimM;
        /// <summary>+1, −1, or 0 = let the heel sweep resolve the side from the flood.</summary>
        public double DirectionSign = 1.0;
        public GZTrimMode TrimMode = GZTrimMode.FreeToTrim;
        /// <summary>Whether to capture the per-angle attitude previews (a main-thread block).</summary>
        public bool ShowPreview = true;

        public List<Compartment> Rooms
        {
            get { return _rooms ?? (_rooms = csRoomTypes.FloodableRooms(DataAccessLayer.repoYacht.GetCompartmentRecordsByYachtId(_yachtId))); }
        }

        public List<DownfloodingPoint> Openings
        {
            get {
                if (_openings == null)
                {
                    try   { _openings = DataAccessLayer.repoDownfloodingPoint.GetByYachtId(_yachtId); }
                    catch (Exception ex) { _openings = new List<DownfloodingPoint>(); csLogger.log("[Damage] Could not read downflooding points: " + ex.Message); }
                }
                return _openings;
            }
        }

        /// <summary>Build (or fetch) the welded hull mesh. Must run on the Rhino UI thread.</summary>
        public bool PrepareHull(out string error)
        {
            error = null;
            // The hull is built only once per runner. Dispose clears it, so a rebuild is needed
            // after Dispose.
            if (_hullMesh != null) return true;
            _hullMesh = HydrostaticSolver.BuildWeldedHullMesh(out _previewHull, /*forceRebuild*/false);
            if (_hullMesh == null)
            {
                error = "The hull mesh could not be built. Check that the whole hull is selected "
                      + "and watertight on the Hydrostatics tab.";
                return false;
            }
            return true;
        }

        private Mesh RoomMesh(Compartment room)
        {
            if (room == null) return null;
            Mesh m;
            // Both hits and misses are cached by room id. A room whose geometry failed keeps
            // returning null without being rebuilt or logged again.
            if (_roomMeshes.TryGetValue(room.ID, out m)) return m;
            m = null;
            try   { m = TankVolumeCentroidHandler.GetRoomMeshSilent(room); }
            catch (Exception ex) { csLogger.log("[Damage] Room '" + room.Name + "' geometry failed: " + ex.Message); }
            _roomMeshes[room.ID] = m;
            return m;
        }

        /// <summary>
        /// Resolve a damage case's flooded rooms into <see cref="DamagedRoom"/>s: the
        /// room's own solid, its permeability, and the intersection of each OTHER tank
        /// with it (so water already deducted there is not deducted twice).
        /// </summary>
        private List<DamagedRoom> BuildRooms(DamageCase dc, out List<string> warnings)
        {
            warnings = new List<string>();
            List<DamagedRoom> result = new List<DamagedRoom>();
            if (dc == null || dc.IsIntact) return result;

            List<Compartment> all = Rooms;

            // A case can reference a room that no longer exists. Skip it, say exactly
            // which one, and carry on with the others.
            HashSet<int> wanted = new HashSet<int>(dc.FloodedRoomIds ?? new List<int>());
            foreach (int id in wanted)
            {
                Compartment room = all.FirstOrDefault(r => r.ID == id);
                if (room == null)
                {
                    warnings.Add(string.Format("Room #{0} referenced by '{1}' no longer exists.", id, dc.Name));
                    continue;
                }

                Mesh mesh = RoomMesh(room);
                if (mesh == null)
                {
                    warnings.Add("'" + room.Name + "' produced no geometry (its box may not intersect "
                               + "the hull) and was skipped.");
                    continue;
                }

                DamagedRoom dr = new DamagedRoom
                {
                    Name          = room.Name,
                    Permeability  = csRoomTypes.DamagedPermeabilityFraction(room),
                    Body          = HydrostaticSolver.CreateStaticMeshBuffers(mesh)
                };
                if (dr.Body == null)
                {
                    warnings.Add("'" + room.Name + "' geometry was unusable and was skipped.");
                    continue;
                }

                // Subtract the intersection with every OTHER tank.
                foreach (Compartment other in all)
                {
                    // Only tanks are deducted, and a room never deducts itself. Other non-tank
                    // rooms stay fully floodable inside this room.
                    if (!csRoomTypes.IsTank(other) || other.ID == room.ID) continue;

                    Mesh overlap = OverlapMesh(other, room, warnings);
                    if (overlap == null) continue;

                    HydrostaticSolver.GZMeshBuffers dedBuf = HydrostaticSolver.CreateStaticMeshBuffers(overlap);
                    if (dedBuf != null) dr.Deductions.Add(dedBuf);
                }
                result.Add(dr);
            }
            return result;
        }

        // Each overlap is only needed once per runner; keyed on the (tank, room) pair of ids.
        private readonly Dictionary<Tuple<int, int>, Mesh> _overlapMeshes =
            new Dictionary<Tuple<int, int>, Mesh>();

        /// <summary>
        /// The part of <paramref name="tank"/> that lies inside <paramref name="room"/>, as a
        /// mesh to DEDUCT, or null when the two are clear of each other. When the boolean
        /// intersection yields nothing, the whole tank is deducted only if its centroid lies
        /// inside the room, with a warning.
        /// </summary>
        private Mesh OverlapMesh(Compartment tank, Compartment room, List<string> warnings)
        {
            var key = new Tuple<int, int>(tank.ID, room.ID);
            Mesh cached;
            if (_overlapMeshes.TryGetValue(key, out cached)) return cached;

            Mesh computed = ComputeOverlapMesh(tank, room, warnings);
            // The null result is stored too. A pair that failed or does not overlap is answered
            // from the cache on later cases, and no boolean is attempted again.
            _overlapMeshes[key] = computed;   // null cached too, so a failure is not retried per case
            return computed;
        }

        private Mesh ComputeOverlapMesh(Compartment tank, Compartment room, List<string> warnings)
        {
            Mesh tankMesh = RoomMesh(tank);
            Mesh roomMesh = RoomMesh(room);
            if (tankMesh == null || roomMesh == null) return null;

            BoundingBox box = BoundingBox.Intersection(tankMesh.GetBoundingBox(true), roomMesh.GetBoundingBox(true));
            // Boxes that do not overlap, or that only touch with no volume, cannot intersect.
            // Returning null here skips the costly mesh boolean.
            if (!box.IsValid || box.Volume <= Rhino.RhinoMath.ZeroTolerance) return null;   // clear of this room — genuine

            Mesh[] parts = null;
            try   { parts = Mesh.CreateBooleanIntersection(new[] { tankMesh }, new[] { roomMesh }); }
            catch (Exception ex) { csLogger.log("[Damage] '" + tank.Name + "' n '" + room.Name + "' boolean failed: " + ex.Message); }

            if (parts != null && parts.Length > 0)
            {
                Mesh merged = new Mesh();
                foreach (Mesh m in parts)
                {
                    if (m != null && m.IsValid) merged.Append(m);
                }
                if (merged.Faces.Count > 0)
                {
                    // Welding at π merges every coincident vertex whatever the crease angle, so
                    // the appended fragments become one connected body before the volume is taken.
                    merged.Weld(Math.PI);
                    merged.RebuildNormals();
                    return merged;
                }
            }

            // The boolean could not say — only now is the property test asked.
            VolumeMassProperties vmp = VolumeMassProperties.Compute(tankMesh);
            if (vmp != null && vmp.Volume > 0.0 &&
                roomMesh.IsPointInside(vmp.Centroid, Rhino.RhinoMath.SqrtEpsilon, false))
            {
                warnings.Add("The overlap between '" + tank.Name + "' and '" + room.Name + "' could "
                           + "not be computed exactly; the whole tank was deducted. Check both "
                           + "room definitions.");
                return tankMesh;
            }
            return null;
        }

        // ------------------------------------------------------------------
        //  A single calculation
        // ------------------------------------------------------------------

        /// <summary>
        /// Calculate one damage case against one load case: damaged equilibrium, damaged
        /// particulars, then the damaged GZ curve from that equilibrium. <paramref name="dc"/>
        /// null/intact = the damaged engine run with no rooms (a "Calculate All" column).
        /// </summary>
        public DamageRunResult Run(LoadCase lc, DamageCase dc, Action<string> status = null)
        {
            DamageRunResult r = new DamageRunResult
            {
                LoadCaseName   = lc?.Name ?? "(no load case)",
                DamageCaseName = dc?.Name ?? "Intact",
                IsIntact       = dc == null || dc.IsIntact
            };

            if (lc == null) { r.Error = "No load case selected."; return r; }
            double tonnes = csLoadCaseUnits.DisplacementTonnes(lc);
            if (tonnes <= 0) { r.Error = "Load case '" + lc.Name + "' has no positive displacement."; return r; }

            string prepErr;
            if (!PrepareHull(out prepErr)) { r.Error = prepErr; return r; }

            // Arms are in METRES on the load case.
            double lcgM = lc.Longitudinal_Arm ?? 0.0;
            double tcgM = lc.Transversal_Arm  ?? 0.0;
            double kgM  = lc.Vertical_Arm     ?? 0.0;

            // The solver works in millimetres, so each arm in metres is scaled by 1000. For
            // example, an LCG of 12.5 m becomes 12500.
            Point3d loadCentre = new Point3d(lcgM * 1000.0, tcgM * 1000.0, kgM * 1000.0);

            List<string> roomWarnings;
            List<DamagedRoom> rooms = BuildRooms(dc, out roomWarnings);

            // Log every room that was skipped.
            foreach (string w in roomWarnings) csLogger.log("[Damage] " + w);

            // A damaged case with every room skipped would otherwise quietly give intact results
            // under a damage title. It fails instead, and the error lists the reasons each room
            // was skipped.
            if (!r.IsIntact && rooms.Count == 0)
            {
                r.Error = "Damage case '" + dc.Name + "' has no usable flooded rooms. "
                        + string.Join(" ", roomWarnings);
                return r;
            }

            foreach (DamagedRoom rm in rooms)
                r.FloodedRooms.Add(Tuple.Create(rm.Name, rm.Permeability * 100.0));
            if (dc != null && !dc.IsIntact && dc.FloodedRoomIds != null)
                r.FloodedRoomIds.AddRange(dc.FloodedRoomIds);

            r.Assumptions = DamageAssumptions.FromSettings(_density, _lppM, HeelFromDeg, HeelToDeg, HeelStepDeg, TrimMode);
            r.Assumptions.RoomStamp = DamageCaseStamp.For(r.FloodedRoomIds, Rooms);
            r.Assumptions.RoomLines = DamageCaseStamp.DescribeRooms(r.FloodedRoomIds, Rooms);

            // The tolerance is the document's absolute tolerance, never below 0.01. It is also
            // 0.01 when no document is open.
            double tolM = Math.Max(Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01, 0.01);
            DamageStabilitySolver solver = new DamageStabilitySolver(_hullMesh, rooms, tolM);

            // The same flag is passed by ref to both the equilibrium and the downflooding sweeps,
            // so either one can set it.
            bool lastSectionFailed = false;
            
            try
            {
                // 1. Damaged equilibrium.
                if (status != null) status(r.Title + ": solving damaged equilibrium…");
                // Displacement in tonnes to underwater volume in cm³: t × 1000 gives kg, ÷ density
                // gives m³, × 1e9 gives cm³. For example, 100 t at 1025 kg/m³ is about 97.56 m³,
                // or about 9.756e10 cm³.
                double targetBuoyCm3 = tonnes * 1000.0 / _density * 1e9;
                DamagedFloatState eq = solver.SolveEquilibrium(loadCentre, targetBuoyCm3, ref lastSectionFailed);

                if (!eq.Valid)
                {
                    r.Error = "No damaged equilibrium could be found — the flooded volume may leave "
                            + "too little buoyancy to support this displacement (the ship would sink).";
                    return r;
                }

                r.EquilibriumHeelDeg = Rhino.RhinoMath.ToDegrees(eq.HeelRad);
                r.LcgM = lcgM;
                r.KgM  = kgM;

                // 2. Damaged particulars.
                r.Particulars = solver.ComputeParticulars(eq, tonnes, _density, kgM, _lppM);

                // 2b. Freeboards AND the actual minimum. Keep the point WITH the value.
                List<Tuple<string, Point3d>> keyPoints =
                    Openings.Select(p => Tuple.Create(p.Name ?? ("Point " + p.ID),
                                                      new Point3d(p.LCG * 1000.0, p.TCG * 1000.0, p.VCG * 1000.0))).ToList();

                double    minFreeboard;
                string    minFreeboardPoint;
                foreach (Tuple<string, Point3d> kp in keyPoints)
                    r.KeyPointFreeboards.Add(Tuple.Create(kp.Item1, solver.FreeboardOf(eq, kp.Item2)));

                DamageStabilityCriteriaEvaluator.MinFreeboard(
                    solver, eq, keyPoints, out minFreeboard, out minFreeboardPoint);

                // 3. Damaged GZ curve from that equilibrium.
                if (status != null) status(r.Title + ": sweeping damaged GZ…");
                List<double> angles, gzs;
                double eqHeelOut;
                solver.ComputeGZCurve(loadCentre, tonnes, _density,
                                      HeelFromDeg, HeelToDeg, HeelStepDeg,
                                      DirectionSign, TrimMode, FixedTrimM,
                                      out angles, out gzs, out eqHeelOut,
                                      ShowPreview ? _previewHull : null, /*worldAngles*/null,
                                      ShowPreview, /*startFrom*/eq);

                r.SweptDirectionSign = solver.LastSweptDirectionSign;
                
                r.Angles = angles;
                r.Gz     = gzs;
                // The sweep's own equilibrium heel replaces the value from step 1, unless the
                // sweep returned NaN.
                if (!double.IsNaN(eqHeelOut)) r.EquilibriumHeelDeg = eqHeelOut;

                // 4. Criteria from the damaged curve + damaged particulars.
                if (angles.Count >= 2)
                {
                    r.InitialGMt = r.Particulars?.GMt ?? double.NaN;
                    
                    // The downflooding sweep uses the RESOLVED direction sign of the GZ curve.
                    if (keyPoints.Count > 0)
                    {
                        if (status != null) status(r.Title + ": finding first downflooding angle…");
                        r.FirstDownfloodingAngleDeg = solver.FirstDownfloodingAngle(
                            loadCentre, tonnes, _density, keyPoints.Select(k => k.Item2).ToList(),
                            HeelToDeg, HeelStepDeg, solver.LastSweptDirectionSign, ref lastSectionFailed);
                    }
                }

                if (r.IsIntact)
                {
                    r.Criteria = StabilityCriteriaEvaluator.Evaluate(r.Angles, r.Gz, r.InitialGMt, tonnes) ?? new List<CriterionResult>();
                }
                else
                {
                    r.Criteria = DamageStabilityCriteriaEvaluator.Evaluate(
                        r.Angles, r.Gz,
                        new DamageCriteriaInputs
                        {
                            EquilibriumHeelDeg       = r.EquilibriumHeelDeg,
                            MinFreeboard_m           = minFreeboard,
                            MinFreeboardPoint        = minFreeboardPoint,
                            FirstDownfloodingAngleDeg = r.FirstDownfloodingAngleDeg,
                            DamageCaseName           = r.DamageCaseName,
                            IsDamaged                = true
                        }) ?? new List<CriterionResult>();
                }

                // The rule sets in force, derived from the criteria actually graded.
                r.Assumptions.RuleSet = string.Join(" + ",
                    r.Criteria.Select(c => c.Section)
                              .Where(x => !string.IsNullOrWhiteSpace(x))
                              .Distinct());
            }
            catch (Exception ex)
            {
                // Any exception leaves whatever was already filled in, such as particulars or
                // angles, alongside Error. Ok is false because Error is set.
                r.Error = "Damage calculation failed: " + ex.Message;
                csLogger.log("[Damage] " + ex);
            }
            return r;
        }

        /// <summary>
        /// "Calculate All": every load case × every damage case. An intact case is run once
        /// per load case as the reference column. Sequential on the UI thread.
        /// </summary>
        public List<DamageRunResult> RunAll(IList<LoadCase> loadCases, IList<DamageCase> damageCases,
                                            bool includeIntactColumn, Action<string> status = null)
        {
            List<DamageRunResult> results = new List<DamageRunResult>();
            if (loadCases == null || loadCases.Count == 0) return results;

            foreach (LoadCase lc in loadCases)
            {
                if (includeIntactColumn)
                    results.Add(Run(lc, null, status));

                foreach (DamageCase dc in damageCases ?? new List<DamageCase>())
                {
                    // Intact entries in the damage list are skipped, so the intact column appears
                    // at most once per load case, and only when includeIntactColumn is set.
                    if (dc.IsIntact) continue;   // an intact case is the column above
                    results.Add(Run(lc, dc, status));
                }
            }
            return results;
        }

        public void Dispose()
        {
            // Cached overlap meshes are not cleared here, only the hull and the room meshes.
            _hullMesh    = null;
            _previewHull = null;
            _roomMeshes.Clear();
        }
    }

    /// <summary>
    /// A flooded tank ready for the solver: physical solid + permeability + any
    /// intersections with other tanks to deduct.
    /// </summary>
    internal sealed class DamagedRoom
    {
        public string Name = string.Empty;
        /// <summary>
        /// The default of 0.95 applies only until BuildRooms assigns the room's own damaged
        /// permeability.
        /// </summary>
        public double Permeability = 0.95;
        public HydrostaticSolver.GZMeshBuffers Body;
        public bool IsUsable { get { return Body != null; } }
        public readonly List<HydrostaticSolver.GZMeshBuffers> Deductions = new List<HydrostaticSolver.GZMeshBuffers>();
    }
}
