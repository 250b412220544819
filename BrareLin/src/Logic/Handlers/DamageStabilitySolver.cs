using System;
using System.Collections.Generic;
using BrareLin.Logic.Extensions;
using Rhino;
using Rhino.Geometry;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Damage stability by the lost-buoyancy method. The displacement and the centre of gravity
    /// stay those of the intact ship; each flooded room is open to the sea, so the part of it
    /// below the waterplane gives no buoyancy. The buoyant volume at a float is the hull volume
    /// below the waterplane less, for every room, its permeability times (room volume below the
    /// waterplane less the parts of other tanks inside it). With no rooms the results are the
    /// intact ones.
    ///
    /// All lengths are model millimetres, volumes mm³. A float turns the hull about the X axis
    /// (heel) and then about the Y axis (trim), both through a pivot at the middle of the hull
    /// box, and puts a horizontal waterplane at the height that gives the target volume, as the
    /// intact solver in <see cref="HydrostaticSolver"/> does. A positive heel angle takes the −Y
    /// side down (the side a +1 GZ sweep heels to); a positive trim angle takes the +X end down.
    /// </summary>
    internal sealed class DamageStabilitySolver
    {
        /// <summary>
        /// One closed body taking part in the buoyancy: the hull (weight 1), a flooded room
        /// (weight −permeability) or a tank part inside a room (weight +permeability).
        /// </summary>
        private sealed class Body
        {
            public HydrostaticSolver.GZMeshBuffers Buf;
            public double Weight;
            public BoundingBox Box;
        }

        /// <summary>
        /// One float: attitude, waterline and the centres in the floated frame.
        /// </summary>
        private struct Float
        {
            public bool Valid;
            public Transform Xform;
            public double Heel;
            public double Trim;
            public double Z;
            public double Volume;
            public double Wpa;
            public Point3d CB;
            public Point3d CG;
        }

        /// <summary>A trial of a 1-D search: the value at x and the float it came from.</summary>
        private delegate bool Probe(double x, out double f, out Float st);

        private readonly List<Body> _bodies = new List<Body>();
        private readonly bool _ok;
        private readonly double _tol;
        private readonly double _resTol;
        private readonly BoundingBox _hullBox;
        private readonly Point3d _pivot;
        private readonly Mesh _hullMesh;
        private readonly double _fullNetVolume;
        private double _lastZ = double.NaN;

        /// <param name="hullMesh">The closed, welded hull mesh (<see cref="HydrostaticSolver.BuildWeldedHullMesh"/>).</param>
        /// <param name="rooms">The flooded rooms; empty or null for the intact ship.</param>
        /// <param name="tol">Model absolute tolerance (mm).</param>
        public DamageStabilitySolver(Mesh hullMesh, List<DamagedRoom> rooms, double tol)
        {
            _tol = tol > 0.0 ? tol : 0.01;
            // Lever residuals are solved well inside the tolerance, so the heel and trim are
            // not limited by it.
            _resTol = Math.Max(_tol * 0.1, 1e-3);
            _hullMesh = hullMesh;

            HydrostaticSolver.GZMeshBuffers hull = HydrostaticSolver.CreateStaticMeshBuffers(hullMesh);
            if (hull == null) return;
            _hullBox = hull.ApplyTransform(Transform.Identity);
            _pivot = new Point3d(_hullBox.Center.X, 0.0, _hullBox.Center.Z);
            _bodies.Add(new Body { Buf = hull, Weight = 1.0, Box = _hullBox });

            foreach (DamagedRoom room in rooms ?? new List<DamagedRoom>())
            {
                // A room with no body or no permeability takes no buoyancy away.
                if (room == null || !room.IsUsable || room.Permeability <= 0.0) continue;
                double mu = Math.Min(room.Permeability, 1.0);
                _bodies.Add(new Body { Buf = room.Body, Weight = -mu });
                foreach (HydrostaticSolver.GZMeshBuffers d in room.Deductions)
                {
                    if (d != null) _bodies.Add(new Body { Buf = d, Weight = mu });
                }
            }

            // The largest buoyancy the damaged hull can give: everything below a plane over
            // the hull top.
            Place(Transform.Identity);
            NetBelow(_hullBox.Max.Z + Math.Max(1.0, _hullBox.Diagonal.Length * 0.01),
                     out _fullNetVolume, out _, out _);
            _ok = _fullNetVolume > 0.0;
        }

        /// <summary>
        /// The side the last GZ sweep went to: +1 or −1, after a direction of 0 was resolved.
        /// </summary>
        public double LastSweptDirectionSign { get; private set; } = 1.0;

        // ------------------------------------------------------------------
        //  Damaged equilibrium
        // ------------------------------------------------------------------

        /// <summary>
        /// Heel, trim and sinkage at which the damaged buoyancy equals <paramref name="targetVolume"/>
        /// (mm³) and its centre lies on the vertical through <paramref name="loadCentreMm"/>. Where
        /// the upright position is unstable the solve goes on to the angle of loll. The state is
        /// invalid when the damaged hull cannot give that much buoyancy (the ship would sink) or
        /// no equilibrium exists within 80° of heel.
        /// </summary>
        /// <param name="lastSectionFailed">Set when a trial float could not be solved.</param>
        public DamagedFloatState SolveEquilibrium(Point3d loadCentreMm, double targetVolume, ref bool lastSectionFailed)
        {
            DamagedFloatState result = new DamagedFloatState { Valid = false };
            if (!_ok || !loadCentreMm.IsValid || targetVolume <= 0.0) return result;
            if (targetVolume >= _fullNetVolume * (1.0 - 1e-9))
            {
                csLogger.debug("[Damage] Required buoyancy exceeds what the damaged hull encloses.");
                return result;
            }

            bool failed = false;
            double seedTrim = 0.0;
            Probe heelProbe = (double phi, out double f, out Float st) =>
            {
                st = FloatFreeTrim(phi, loadCentreMm, targetVolume, seedTrim);
                f = st.CB.Y - st.CG.Y;
                if (!st.Valid) { failed = true; return false; }
                seedTrim = st.Trim;
                return true;
            };

            // A heavy side (G towards +Y) lolls to the +Y side, which is a negative heel.
            double lollSide = loadCentreMm.Y > 0.0 ? -1.0 : 1.0;
            Float eq;
            bool found = StableRoot(heelProbe, 0.0, RhinoMath.ToRadians(2.0), RhinoMath.ToRadians(10.0),
                                    RhinoMath.ToRadians(80.0), true, lollSide, out eq);
            if (failed) lastSectionFailed = true;
            if (!found || !eq.Valid) return result;
            return ToState(eq);
        }

        /// <summary>
        /// Particulars of a solved float. GMt is that of the damaged ship at its equilibrium:
        /// the second moment of the intact part of the waterplane about its own centre line,
        /// over the buoyant volume, less the height of G over B.
        /// </summary>
        /// <param name="lppM">Length between perpendiculars (m), the aft one at x = 0; 0 = the hull length.</param>
        public Particulars ComputeParticulars(DamagedFloatState eq, double displacementTonnes, double density, double kgM, double lppM)
        {
            if (!_ok || !eq.Valid) return null;

            Place(eq.Xform);
            SectionProps net = SectionProps.Empty;
            SectionProps hullSection = SectionProps.Empty;
            for (int i = 0; i < _bodies.Count; i++)
            {
                SectionProps sp = Section(_bodies[i].Buf, eq.WaterlineZ);
                if (i == 0) hullSection = sp;
                net.Accumulate(sp, _bodies[i].Weight);
            }

            double gmt = double.NaN, bmt = double.NaN;
            if (net.Area > 0.0 && eq.Volume > 0.0)
            {
                // Transverse second moment about the centre line of the intact waterplane.
                double iT = net.Ixx - net.Mx * net.Mx / net.Area;
                bmt = iT / eq.Volume;
                gmt = (bmt - (eq.CGFull.Z - eq.CB.Z)) / 1000.0;
            }

            double hullVolume = 0.0;
            Body hull = _bodies[0];
            if (HydrostaticSolver.TryGetSubmergedVolumeAnalyticCore(hull.Buf, WaterPlane(eq.WaterlineZ), hull.Box, _tol,
                                                                    out double v, out _, out _))
                hullVolume = v;

            double xAft, xFwd;
            if (lppM > 0.0) { xAft = 0.0; xFwd = lppM * 1000.0; }
            else            { xAft = _hullBox.Min.X; xFwd = _hullBox.Max.X; }
            double draftAft = DraftAt(eq, xAft);
            double draftFwd = DraftAt(eq, xFwd);

            return new Particulars
            {
                HeelDeg           = RhinoMath.ToDegrees(eq.HeelRad),
                DraftAmidships    = DraftAt(eq, 0.5 * (xAft + xFwd)),
                TrimM             = draftAft - draftFwd,
                GMt               = gmt,
                DisplacementTonne = displacementTonnes,
                Density           = density,
                DraftAftM         = draftAft,
                DraftFwdM         = draftFwd,
                KgM               = kgM,
                BMtM              = bmt / 1000.0,
                VolumeM3          = eq.Volume / 1e9,
                WaterplaneAreaM2  = net.Area / 1e6,
                LostVolumeM3      = Math.Max(hullVolume - eq.Volume, 0.0) / 1e9,
                WaterlineLengthM  = hullSection.MaxX > hullSection.MinX ? (hullSection.MaxX - hullSection.MinX) / 1000.0 : 0.0,
                WaterlineBeamM    = hullSection.MaxY > hullSection.MinY ? (hullSection.MaxY - hullSection.MinY) / 1000.0 : 0.0,
                Flooded           = _bodies.Count > 1
            };
        }

        /// <summary>
        /// Height (m) of a model point above the waterplane of a float; negative when it is under
        /// water, NaN when the state or the point is not valid.
        /// </summary>
        public double FreeboardOf(DamagedFloatState st, Point3d pointModelMm)
        {
            if (!st.Valid || !pointModelMm.IsValid) return double.NaN;
            Point3d p = pointModelMm;
            p.Transform(st.Xform);
            return (p.Z - st.WaterlineZ) / 1000.0;
        }

        // ------------------------------------------------------------------
        //  Damaged GZ curve
        // ------------------------------------------------------------------

        /// <summary>
        /// Damaged GZ curve, starting from the damaged equilibrium <paramref name="startFrom"/>
        /// (its trim and waterline seed the first float). Angles are heel magnitudes from upright
        /// towards the swept side, GZ is the righting lever (m) with the flooded buoyancy, so a
        /// damaged ship heeled to that side shows negative GZ up to its equilibrium heel.
        /// Free trim solves the trim at every heel; fixed trim holds the trim of the damaged
        /// equilibrium, changed by <paramref name="fixedTrimM"/> (m, +ve by stern, over the hull
        /// length). A direction of 0 sweeps to the side the damaged ship heels to.
        /// </summary>
        /// <param name="eqHeelDegOut">The equilibrium heel on the swept side (deg); NaN when unknown.</param>
        /// <param name="previewHull">Hull shown at each float when previews are on; null = the mesh.</param>
        /// <param name="worldAngles">When given, receives the signed heel of each point (deg).</param>
        public void ComputeGZCurve(Point3d loadCentre, double tonnes, double density,
                                   double heelFromDeg, double heelToDeg, double heelStepDeg,
                                   double directionSign, GZTrimMode trimMode, double fixedTrimM,
                                   out List<double> anglesDeg, out List<double> gzM, out double eqHeelDegOut,
                                   Brep previewHull, IList<double> worldAngles, bool showPreview,
                                   DamagedFloatState startFrom)
        {
            anglesDeg = new List<double>();
            gzM = new List<double>();
            eqHeelDegOut = double.NaN;

            double s = directionSign > 0.0 ? 1.0 : directionSign < 0.0 ? -1.0
                     : (startFrom.Valid && Math.Abs(startFrom.HeelRad) > 1e-9 ? Math.Sign(startFrom.HeelRad) : 1.0);
            LastSweptDirectionSign = s;

            double target = TargetVolume(tonnes, density);
            if (!_ok || target <= 0.0 || !loadCentre.IsValid) return;
            if (heelStepDeg <= 0.0) heelStepDeg = 5.0;

            double seedTrim = startFrom.Valid ? startFrom.TrimRad : 0.0;
            if (startFrom.Valid) _lastZ = startFrom.WaterlineZ;
            double fixedTrimRad = seedTrim;
            if (trimMode == GZTrimMode.FixedTrim && Math.Abs(fixedTrimM) > 1e-9)
            {
                // By the stern is the +X end up, which is a negative trim angle here.
                fixedTrimRad -= Math.Atan2(fixedTrimM * 1000.0, _hullBox.Max.X - _hullBox.Min.X);
            }

            try
            {
                for (double heel = heelFromDeg; heel <= heelToDeg + 1e-9; heel += heelStepDeg)
                {
                    double world = s * RhinoMath.ToRadians(heel);
                    Float st;
                    if (trimMode == GZTrimMode.FreeToTrim)
                        st = FloatFreeTrim(world, loadCentre, target, seedTrim);
                    else
                        st = FloatAt(world, fixedTrimRad, loadCentre, target);

                    // A heel the hull cannot be floated at gives no point, as in the intact sweep.
                    if (!st.Valid) continue;
                    seedTrim = st.Trim;

                    if (showPreview)
                    {
                        if (previewHull != null)
                        {
                            Brep moved = previewHull.DuplicateBrep();
                            moved.Transform(st.Xform);
                            csHullConduitHandler.UpdateConduit(moved);
                        }
                        else if (_hullMesh != null)
                        {
                            Mesh moved = _hullMesh.DuplicateMesh();
                            moved.Transform(st.Xform);
                            csHullConduitHandler.UpdateConduit(moved);
                        }
                        HydrostaticSolver.PumpUiMessagesThrottled();
                    }

                    double gz = s * (st.CG.Y - st.CB.Y) / 1000.0;
                    anglesDeg.Add(heel);
                    gzM.Add(gz);
                    if (worldAngles != null) worldAngles.Add(s * heel);
                }
            }
            finally
            {
                if (showPreview) csHullConduitHandler.DisableConduit();
            }

            if (startFrom.Valid)
            {
                eqHeelDegOut = s * RhinoMath.ToDegrees(startFrom.HeelRad);
            }
            else
            {
                // Without a solved equilibrium, the first up-crossing of the curve stands for it.
                for (int i = 1; i < gzM.Count; i++)
                {
                    if (gzM[i - 1] < 0.0 && gzM[i] >= 0.0)
                    {
                        double frac = gzM[i - 1] / (gzM[i - 1] - gzM[i]);
                        eqHeelDegOut = anglesDeg[i - 1] + frac * (anglesDeg[i] - anglesDeg[i - 1]);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Smallest heel (deg) towards <paramref name="directionSign"/> at which one of the points
        /// reaches the damaged waterplane, with the trim free at every heel; 0 when a point is
        /// already under water upright, NaN when none is immersed up to <paramref name="maxHeelDeg"/>.
        /// </summary>
        /// <param name="lastSectionFailed">Set when a float on the way could not be solved.</param>
        public double FirstDownfloodingAngle(Point3d loadCentre, double tonnes, double density, List<Point3d> pointsMm,
                                             double maxHeelDeg, double stepDeg, double directionSign,
                                             ref bool lastSectionFailed)
        {
            double target = TargetVolume(tonnes, density);
            if (!_ok || target <= 0.0 || pointsMm == null || pointsMm.Count == 0) return double.NaN;
            if (stepDeg <= 0.0) stepDeg = 5.0;
            if (maxHeelDeg <= 0.0) maxHeelDeg = 90.0;
            double s = directionSign < 0.0 ? -1.0 : 1.0;

            List<double> heels = new List<double> { 0.0 };
            for (double a = stepDeg; a < maxHeelDeg - 1e-9; a += stepDeg) heels.Add(a);
            heels.Add(maxHeelDeg);

            double[] prev = null;
            double prevHeel = 0.0;
            double seedTrim = 0.0;
            int failures = 0;
            foreach (double heel in heels)
            {
                Float st = FloatFreeTrim(s * RhinoMath.ToRadians(heel), loadCentre, target, seedTrim);
                if (!st.Valid)
                {
                    lastSectionFailed = true;
                    // Up to two floats in a row may fail; the third ends the sweep.
                    if (++failures < 3) continue;
                    break;
                }
                failures = 0;
                seedTrim = st.Trim;

                double[] margins = Margins(st, pointsMm);
                double first = double.NaN;
                for (int i = 0; i < margins.Length; i++)
                {
                    if (double.IsNaN(margins[i]) || margins[i] > 0.0) continue;
                    double angle;
                    if (prev == null) angle = heel;
                    else if (prev[i] > 0.0)
                        angle = RefineImmersion(loadCentre, target, pointsMm[i], s, prevHeel, prev[i], heel, margins[i], seedTrim);
                    else continue;
                    if (double.IsNaN(first) || angle < first) first = angle;
                }
                if (!double.IsNaN(first)) return first;

                prev = margins;
                prevHeel = heel;
            }
            return double.NaN;
        }

        // ------------------------------------------------------------------
        //  Floats
        // ------------------------------------------------------------------

        private static double TargetVolume(double tonnes, double density)
        {
            if (density <= 0.0) density = 1025.0;
            // t × 1000 / ρ gives m³, × 1e9 gives mm³.
            return tonnes * 1000.0 / density * 1e9;
        }

        private static Plane WaterPlane(double z)
        {
            return new Plane(new Point3d(0.0, 0.0, z), Vector3d.ZAxis);
        }

        private Transform Attitude(double heel, double trim)
        {
            return Transform.Rotation(trim, Vector3d.YAxis, _pivot) * Transform.Rotation(heel, Vector3d.XAxis, _pivot);
        }

        /// <summary>Moves every body to the attitude and refreshes its box.</summary>
        private void Place(Transform xf)
        {
            foreach (Body b in _bodies) b.Box = b.Buf.ApplyTransform(xf);
        }

        /// <summary>
        /// Buoyant volume, its centre and the intact waterplane area below a horizontal plane at
        /// <paramref name="z"/>, for the bodies where <see cref="Place"/> left them.
        /// </summary>
        private void NetBelow(double z, out double volume, out Point3d centre, out double wpa)
        {
            double v = 0.0, mx = 0.0, my = 0.0, mz = 0.0, a = 0.0;
            Plane plane = WaterPlane(z);
            foreach (Body b in _bodies)
            {
                if (b.Box.Min.Z >= z) continue;
                if (!HydrostaticSolver.TryGetSubmergedVolumeAnalyticCore(b.Buf, plane, b.Box, _tol,
                        out double bv, out Point3d bc, out double ba))
                    continue;
                v  += b.Weight * bv;
                mx += b.Weight * bv * bc.X;
                my += b.Weight * bv * bc.Y;
                mz += b.Weight * bv * bc.Z;
                a  += b.Weight * ba;
            }
            volume = v;
            wpa = a;
            centre = v > 0.0 ? new Point3d(mx / v, my / v, mz / v) : Point3d.Unset;
        }

        /// <summary>
        /// Floats the ship at a fixed heel and trim: the waterplane height for the target volume
        /// by Newton steps on the intact waterplane area, inside a bisection bracket.
        /// </summary>
        private Float FloatAt(double heel, double trim, Point3d cgModel, double target)
        {
            Float st = new Float { Valid = false, Heel = heel, Trim = trim };
            if (target >= _fullNetVolume) return st;

            Transform xf = Attitude(heel, trim);
            Place(xf);
            double lo = _bodies[0].Box.Min.Z;
            double hi = _bodies[0].Box.Max.Z;
            double span = hi - lo;
            if (!(span > 0.0)) return st;

            double z = !double.IsNaN(_lastZ) && _lastZ > lo && _lastZ < hi ? _lastZ : lo + 0.5 * span;
            double bestErr = double.MaxValue, bestZ = double.NaN, bestV = 0.0, bestA = 0.0;
            Point3d bestC = Point3d.Unset;
            for (int iter = 0; iter < 80; iter++)
            {
                NetBelow(z, out double v, out Point3d c, out double a);
                double r = v - target;
                if (Math.Abs(r) < bestErr && c.IsValid)
                {
                    bestErr = Math.Abs(r); bestZ = z; bestV = v; bestC = c; bestA = a;
                }
                if (Math.Abs(r) <= target * 1e-11 || hi - lo <= span * 1e-12) break;

                // The buoyant volume never falls as the plane rises, so the bracket stays valid.
                if (r > 0.0) hi = z; else lo = z;
                double next = a > 0.0 ? z - r / a : double.NaN;
                if (double.IsNaN(next) || next <= lo || next >= hi) next = 0.5 * (lo + hi);
                if (Math.Abs(next - z) <= span * 1e-12) break;
                z = next;
            }

            // The float is accepted up to the intact solver's relative volume error.
            if (double.IsNaN(bestZ) || bestErr > target * 1e-3) return st;
            _lastZ = bestZ;

            Point3d cg = cgModel;
            cg.Transform(xf);
            st.Valid = true;
            st.Xform = xf;
            st.Z = bestZ;
            st.Volume = bestV;
            st.Wpa = bestA;
            st.CB = bestC;
            st.CG = cg;
            return st;
        }

        /// <summary>
        /// Floats the ship at a heel with the trim that puts B under G longitudinally, searched
        /// from <paramref name="seedTrim"/> within ±45°.
        /// </summary>
        private Float FloatFreeTrim(double heel, Point3d cgModel, double target, double seedTrim)
        {
            Probe trimProbe = (double theta, out double f, out Float st) =>
            {
                st = FloatAt(heel, theta, cgModel, target);
                // B forward of G trims the bow up (a smaller angle), so −(xB − xG) falls
                // through zero at a stable trim.
                f = st.Valid ? -(st.CB.X - st.CG.X) : 0.0;
                return st.Valid;
            };
            Float best;
            bool ok = StableRoot(trimProbe, seedTrim, RhinoMath.ToRadians(1.0), RhinoMath.ToRadians(5.0),
                                 RhinoMath.ToRadians(45.0), false, 1.0, out best);
            // A seed that leads nowhere is tried again from level trim.
            if (!ok && Math.Abs(seedTrim) > 1e-12)
                ok = StableRoot(trimProbe, 0.0, RhinoMath.ToRadians(1.0), RhinoMath.ToRadians(5.0),
                                RhinoMath.ToRadians(45.0), false, 1.0, out best);
            if (!ok) best.Valid = false;
            return best;
        }

        /// <summary>
        /// A zero of f at which f falls as x grows (a stable balance), from <paramref name="x0"/>:
        /// steps towards the zero (Newton steps once a falling slope is known, growing steps
        /// otherwise) until f changes sign, then secant steps inside the bracket. When f is
        /// already zero at x0 but rising there (unstable), the search leaves towards
        /// <paramref name="unstableSide"/>. Returns false when no zero is found within ±<paramref name="xLimit"/>.
        /// </summary>
        private bool StableRoot(Probe probe, double x0, double firstStep, double maxStep, double xLimit,
                                bool checkStability, double unstableSide, out Float best)
        {
            best = new Float { Valid = false };
            if (!probe(x0, out double fa, out Float sa)) return false;
            best = sa;
            double bestAbs = Math.Abs(fa);
            double loose = Math.Max(_resTol * 100.0, 0.5);
            double xa = x0;
            double dir = fa > 0.0 ? 1.0 : -1.0;
            double slope = double.NaN;

            if (bestAbs <= _resTol)
            {
                if (!checkStability) return true;
                double dx = 0.25 * firstStep;
                if (!probe(x0 + unstableSide * dx, out double fs, out Float ss)) return true;
                double ds = (fs - fa) / (unstableSide * dx);
                if (ds < 0.0) return true;
                // Unstable here: carry on from the trial towards the chosen side, and forget
                // the unstable balance as a result.
                xa = x0 + unstableSide * dx;
                fa = fs;
                dir = unstableSide;
                best = ss;
                bestAbs = double.MaxValue;
                if (Math.Abs(fa) <= _resTol) fa = dir * _resTol * 2.0;
            }

            double step = firstStep;
            double xb = xa, fb = fa;
            bool bracketed = false;
            for (int k = 0; k < 60; k++)
            {
                double dx = step;
                if (!double.IsNaN(slope) && slope < 0.0) dx = Math.Min(Math.Abs(fa / slope), maxStep);
                xb = xa + dir * dx;
                if (Math.Abs(xb) > xLimit) xb = dir * xLimit;
                if (Math.Abs(xb - xa) < 1e-12) return bestAbs <= loose;
                if (!probe(xb, out fb, out Float sb)) return bestAbs <= loose;
                if (Math.Abs(fb) < bestAbs) { bestAbs = Math.Abs(fb); best = sb; }
                if (Math.Abs(fb) <= _resTol) return true;
                if (Math.Sign(fb) != Math.Sign(fa)) { bracketed = true; break; }
                slope = (fb - fa) / (xb - xa);
                step = Math.Min(step * 2.0, maxStep);
                xa = xb;
                fa = fb;
            }
            if (!bracketed) return bestAbs <= loose;

            // Secant steps within the bracket, the midpoint when a step leaves it.
            double lo = xa, flo = fa, hi = xb;
            double xPrev = xa, fPrev = fa, xLast = xb, fLast = fb;
            for (int iter = 0; iter < 60; iter++)
            {
                double x = HydrostaticSolver.SecantOrMidpoint(lo, hi, xPrev, fPrev, xLast, fLast);
                if (!probe(x, out double f, out Float st)) break;
                if (Math.Abs(f) < bestAbs) { bestAbs = Math.Abs(f); best = st; }
                if (Math.Abs(f) <= _resTol || Math.Abs(hi - lo) <= 1e-10) break;
                if (Math.Sign(f) == Math.Sign(flo)) { lo = x; flo = f; }
                else hi = x;
                xPrev = xLast; fPrev = fLast;
                xLast = x; fLast = f;
            }
            return bestAbs <= loose;
        }

        private static DamagedFloatState ToState(Float f)
        {
            return new DamagedFloatState
            {
                Valid          = f.Valid,
                Xform          = f.Xform,
                HeelRad        = f.Heel,
                TrimRad        = f.Trim,
                WaterlineZ     = f.Z,
                CB             = f.CB,
                CGFull         = f.CG,
                Volume         = f.Volume,
                WaterplaneArea = f.Wpa,
                ResidualX      = f.CB.X - f.CG.X,
                ResidualY      = f.CB.Y - f.CG.Y
            };
        }

        private static double[] Margins(Float st, List<Point3d> points)
        {
            double[] m = new double[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                if (!points[i].IsValid) { m[i] = double.NaN; continue; }
                Point3d p = points[i];
                p.Transform(st.Xform);
                m[i] = p.Z - st.Z;
            }
            return m;
        }

        /// <summary>
        /// Narrows the heel at which a point reaches the waterplane by bisection (to 0.05°),
        /// then interpolates on its freeboard, as the intact downflooding search does.
        /// </summary>
        private double RefineImmersion(Point3d cg, double target, Point3d point, double side,
                                       double lo, double loMargin, double hi, double hiMargin, double seedTrim)
        {
            for (int iter = 0; iter < 6 && hi - lo > 0.05; iter++)
            {
                double mid = 0.5 * (lo + hi);
                Float st = FloatFreeTrim(side * RhinoMath.ToRadians(mid), cg, target, seedTrim);
                if (!st.Valid) break;
                Point3d p = point;
                p.Transform(st.Xform);
                double margin = p.Z - st.Z;
                if (margin > 0.0) { lo = mid; loMargin = margin; }
                else { hi = mid; hiMargin = margin; }
            }
            double span = loMargin - hiMargin;
            return lo + (hi - lo) * (span > 1e-12 ? loMargin / span : 0.0);
        }

        /// <summary>
        /// Draft (m) on the centre line at station <paramref name="x"/>: the height of the
        /// waterplane over the lowest point of the hull, measured in the hull's own frame.
        /// </summary>
        private double DraftAt(DamagedFloatState st, double x)
        {
            Transform t = st.Xform;
            if (Math.Abs(t.M22) < 1e-9) return double.NaN;
            double zBody = (st.WaterlineZ - t.M23 - t.M20 * x) / t.M22;
            return (zBody - _hullBox.Min.Z) / 1000.0;
        }

        /// <summary>
        /// The waterplane section of one body (its vertices as last placed) at height
        /// <paramref name="z"/>: area, first and second moments about the world X and Y axes
        /// (Mx = ∫y dA, My = ∫x dA, Ixx = ∫y² dA, Iyy = ∫x² dA) and the extent of the cut.
        /// Each face crossing the plane adds its cut segment to the boundary integrals; the
        /// face's winding orients the segment, so a consistently wound closed body gives the
        /// section of its solid. Not valid when the plane misses the body.
        /// </summary>
        private static SectionProps Section(HydrostaticSolver.GZMeshBuffers buf, double z)
        {
            SectionProps sp = SectionProps.Empty;
            sp.Valid = false;
            Point3d[] v = buf.Verts;
            double a = 0.0, mx = 0.0, my = 0.0, ixx = 0.0, iyy = 0.0;
            bool any = false;

            void Tri(int i0, int i1, int i2)
            {
                Point3d p0 = v[i0], p1 = v[i1], p2 = v[i2];
                double d0 = p0.Z - z, d1 = p1.Z - z, d2 = p2.Z - z;
                bool u0 = d0 > 0.0, u1 = d1 > 0.0, u2 = d2 > 0.0;
                if (u0 == u1 && u1 == u2) return;

                Point3d[] hit = new Point3d[2];
                int n = 0;
                void Edge(Point3d pa, double da, bool ua, Point3d pb, double db, bool ub)
                {
                    if (ua == ub || n >= 2) return;
                    double t = da / (da - db);
                    hit[n++] = new Point3d(pa.X + t * (pb.X - pa.X), pa.Y + t * (pb.Y - pa.Y), z);
                }
                Edge(p0, d0, u0, p1, d1, u1);
                Edge(p1, d1, u1, p2, d2, u2);
                Edge(p2, d2, u2, p0, d0, u0);
                if (n < 2) return;

                // With the section on the left of each segment, the segment runs along z × n.
                Vector3d nrm = Vector3d.CrossProduct(p1 - p0, p2 - p0);
                Point3d p = hit[0], q = hit[1];
                if ((q.X - p.X) * -nrm.Y + (q.Y - p.Y) * nrm.X < 0.0) { p = hit[1]; q = hit[0]; }

                double cross = p.X * q.Y - q.X * p.Y;
                a   += cross / 2.0;
                my  += (p.X + q.X) * cross / 6.0;
                mx  += (p.Y + q.Y) * cross / 6.0;
                iyy += (p.X * p.X + p.X * q.X + q.X * q.X) * cross / 12.0;
                ixx += (p.Y * p.Y + p.Y * q.Y + q.Y * q.Y) * cross / 12.0;
                foreach (Point3d h in hit)
                {
                    if (h.X < sp.MinX) sp.MinX = h.X;
                    if (h.X > sp.MaxX) sp.MaxX = h.X;
                    if (h.Y < sp.MinY) sp.MinY = h.Y;
                    if (h.Y > sp.MaxY) sp.MaxY = h.Y;
                }
                any = true;
            }

            for (int f = 0; f < buf.FA.Length; f++)
            {
                Tri(buf.FA[f], buf.FB[f], buf.FC[f]);
                if (buf.FD[f] != buf.FC[f]) Tri(buf.FA[f], buf.FC[f], buf.FD[f]);
            }
            if (!any) return sp;

            // An inward-wound body reverses every segment, and so every sign.
            double sign = a < 0.0 ? -1.0 : 1.0;
            sp.Valid = true;
            sp.Area = sign * a;
            sp.Mx = sign * mx;
            sp.My = sign * my;
            sp.Ixx = sign * ixx;
            sp.Iyy = sign * iyy;
            return sp;
        }

        // ------------------------------------------------------------------
        //  Particulars
        // ------------------------------------------------------------------

        /// <summary>
        /// Particulars of a damaged (or, with no rooms, intact) float, in metres, tonnes and degrees.
        /// </summary>
        internal sealed class Particulars
        {
            /// <summary>Heel (deg), +ve with the −Y side down (to starboard).</summary>
            public double HeelDeg;
            /// <summary>Draft (m) on the centre line midway between the perpendiculars.</summary>
            public double DraftAmidships;
            /// <summary>Draft aft less draft forward (m), +ve by the stern.</summary>
            public double TrimM;
            /// <summary>Transverse metacentric height (m) at the float; NaN when it cannot be found.</summary>
            public double GMt;
            public double DisplacementTonne;
            public double Density;

            internal double DraftAftM;
            internal double DraftFwdM;
            internal double KgM;
            internal double BMtM;
            internal double VolumeM3;
            internal double WaterplaneAreaM2;
            internal double LostVolumeM3;
            internal double WaterlineLengthM;
            internal double WaterlineBeamM;
            internal bool Flooded;

            /// <summary>The loading summary lines of the GZ report.</summary>
            public IEnumerable<string> ToLines()
            {
                List<string> lines = new List<string>
                {
                    "Displacement: " + DisplacementTonne.ToStr(3) + " t",
                    "Water density: " + Density.ToStr(1) + " kg/m^3",
                    "Volume (buoyant): " + VolumeM3.ToStr(3) + " m^3"
                };
                if (Flooded)
                {
                    lines.Add("Method: lost buoyancy");
                    lines.Add("Buoyancy lost to flooding: " + LostVolumeM3.ToStr(3) + " m^3");
                }
                lines.Add("Heel (+ve to starboard): " + HeelDeg.ToStr(2) + " deg");
                lines.Add("Draft amidships: " + DraftAmidships.ToStr(3) + " m");
                lines.Add("Draft at AP: " + DraftAftM.ToStr(3) + " m");
                lines.Add("Draft at FP: " + DraftFwdM.ToStr(3) + " m");
                lines.Add("Trim (+ve by stern): " + TrimM.ToStr(3) + " m");
                lines.Add("WL Length: " + WaterlineLengthM.ToStr(3) + " m");
                lines.Add("Beam max extents on WL: " + WaterlineBeamM.ToStr(3) + " m");
                lines.Add("Waterpl. Area (intact part): " + WaterplaneAreaM2.ToStr(3) + " m^2");
                lines.Add("KG: " + KgM.ToStr(3) + " m");
                lines.Add("BMt: " + (double.IsNaN(BMtM) ? "-" : BMtM.ToStr(3) + " m"));
                lines.Add("GMt: " + (double.IsNaN(GMt) ? "-" : GMt.ToStr(3) + " m"));
                return lines;
            }
        }
    }
}
