/*
 * Tests DamageStabilitySolver on a box barge built as a triangle mesh. Every flooded room is a
 * full-depth box with permeability Mu, turned into solver buffers by
 * HydrostaticSolver.CreateStaticMeshBuffers. Each test solves the equilibrium for the intact
 * barge's displacement at a chosen draft, then compares the particulars, GZ values, freeboard or
 * downflooding angle with closed-form box results. Geometry is in millimetres and displacement in
 * tonnes; particulars and GZ come back in metres and degrees.
 */
using System;
using System.Collections.Generic;
using BrareLin.Logic.Handlers;
using Rhino.Geometry;
using Xunit;

namespace BrareLin.Tests.Logic
{
    /// <summary>
    /// The lost-buoyancy solver against closed forms on a box barge L × B × D (mm, keel at z = 0,
    /// aft end at x = 0, centre line at y = 0) floating at draft T, with box compartments.
    /// </summary>
    public class DamageStabilitySolverTests
    {
        /// <summary>
        /// The barge is 20 m long, 6 m broad and 3 m deep, in millimetres.
        /// </summary>
        private const double L = 20000.0, B = 6000.0, D = 3000.0;
        /// <summary>
        /// Water density in kg/m³, used both to convert tonnes to volume and as the density handed
        /// to the solver.
        /// </summary>
        private const double Rho = 1025.0;
        /// <summary>
        /// Height of the load centre above the keel, 2 m, in mm.
        /// </summary>
        private const double Kg = 2000.0;
        /// <summary>
        /// Permeability of every flooded room: 95 % of its volume takes in water.
        /// </summary>
        private const double Mu = 0.95;
        /// <summary>
        /// Tolerance handed to every solver's constructor.
        /// </summary>
        private const double Tol = 0.01;

        /// <summary>A closed box of triangles wound outwards.</summary>
        private static Mesh Box(double x0, double x1, double y0, double y1, double z0, double z1)
        {
            Mesh m = new Mesh();
            // Vertices 0–3 are the bottom corners, anticlockwise seen from +Z, and vertices 4–7
            // are the same corners at the top.
            m.Vertices.Add(new Point3d(x0, y0, z0));
            m.Vertices.Add(new Point3d(x1, y0, z0));
            m.Vertices.Add(new Point3d(x1, y1, z0));
            m.Vertices.Add(new Point3d(x0, y1, z0));
            m.Vertices.Add(new Point3d(x0, y0, z1));
            m.Vertices.Add(new Point3d(x1, y0, z1));
            m.Vertices.Add(new Point3d(x1, y1, z1));
            m.Vertices.Add(new Point3d(x0, y1, z1));
            // Each quad is ordered so that its right-hand normal points out of the box; the bottom
            // quad is therefore reversed against the top one.
            int[][] quads =
            {
                new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
                new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 }, new[] { 1, 2, 6, 5 }
            };
            foreach (int[] q in quads)
            {
                // Splitting each quad along its diagonal q0–q2 keeps the winding, which gives 12
                // outward triangles.
                m.Faces.AddFace(q[0], q[1], q[2]);
                m.Faces.AddFace(q[0], q[2], q[3]);
            }
            return m;
        }

        private static Mesh Barge()
        {
            // Keel at z = 0, deck at D, symmetric about the centre line.
            return Box(0.0, L, -B / 2.0, B / 2.0, 0.0, D);
        }

        private static DamagedRoom Room(double x0, double x1, double y0, double y1)
        {
            // Only Permeability and Body feed the solver's results; the name is a placeholder.
            return new DamagedRoom
            {
                Name = "R",
                Permeability = Mu,
                Body = HydrostaticSolver.CreateStaticMeshBuffers(Box(x0, x1, y0, y1, 0.0, D))
            };
        }

        /// <summary>Displacement (t) of the intact barge at draft t (mm).</summary>
        private static double Tonnes(double t)
        {
            // mm³ / 1e9 gives m³, and × Rho / 1000 gives tonnes. For t = 1000 mm: 20·6·1 = 120 m³,
            // so 123 t.
            return L * B * t / 1e9 * Rho / 1000.0;
        }

        private static double TargetVolume(double tonnes)
        {
            // The inverse of Tonnes, in mm³: 123 t → 120 m³ → 1.2e11 mm³.
            return tonnes * 1000.0 / Rho * 1e9;
        }

        /// <summary>
        /// The load sits midships on the centre line, so the intact barge floats level.
        /// </summary>
        private static readonly Point3d LoadCentre = new Point3d(L / 2.0, 0.0, Kg);

        private static DamagedFloatState Solve(DamageStabilitySolver solver, double tonnes)
        {
            // Only eq.Valid is checked; the failed flag is not read.
            bool failed = false;
            DamagedFloatState eq = solver.SolveEquilibrium(LoadCentre, TargetVolume(tonnes), ref failed);
            Assert.True(eq.Valid);
            return eq;
        }

        [Fact]
        public void NoRooms_ParticularsAreTheIntactOnes()
        {
            const double t = 1000.0;
            var solver = new DamageStabilitySolver(Barge(), new List<DamagedRoom>(), Tol);
            DamagedFloatState eq = Solve(solver, Tonnes(t));
            DamageStabilitySolver.Particulars p = solver.ComputeParticulars(eq, Tonnes(t), Rho, Kg / 1000.0, L / 1000.0);

            // Box barge: KB = T/2, BMt = B²/12T.
            double gmt = (t / 2.0 + B * B / (12.0 * t) - Kg) / 1000.0;
            // A 1000 mm draft reads 1.0 m.
            Assert.Equal(t / 1000.0, p.DraftAmidships, 1e-4);
            Assert.Equal(0.0, p.HeelDeg, 1e-3);
            Assert.Equal(0.0, p.TrimM, 1e-4);
            // KB 0.5 m, BMt 6000²/(12·1000) = 3000 mm, KG 2 m, so GMt is 1.5 m.
            Assert.Equal(gmt, p.GMt, 1e-3);
            Assert.Equal(Tonnes(t), p.DisplacementTonne, 1e-9);
            Assert.Equal(Rho, p.Density, 1e-9);
        }

        [Fact]
        public void NoRooms_GZFollowsTheWallSidedFormula()
        {
            const double t = 1000.0;
            // A null room list is handled like an empty one.
            var solver = new DamageStabilitySolver(Barge(), null, Tol);
            DamagedFloatState eq = Solve(solver, Tonnes(t));
            // Angles 0 to 15 with a 5-degree step give the four angles asserted below.
            solver.ComputeGZCurve(LoadCentre, Tonnes(t), Rho, 0.0, 15.0, 5.0, 1.0, GZTrimMode.FreeToTrim, 0.0,
                                  out List<double> angles, out List<double> gz, out double eqHeel, null, null, false, eq);

            double gm = (t / 2.0 + B * B / (12.0 * t) - Kg) / 1000.0;
            double bm = B * B / (12.0 * t) / 1000.0;
            Assert.Equal(new[] { 0.0, 5.0, 10.0, 15.0 }, angles);
            for (int i = 0; i < angles.Count; i++)
            {
                double phi = angles[i] * Math.PI / 180.0;
                // Wall-sided until the bilge emerges at atan(2T/B) = 18.4°.
                double expected = Math.Sin(phi) * (gm + 0.5 * bm * Math.Tan(phi) * Math.Tan(phi));
                // At 10°: sin 0.1736 × (1.5 + 0.5·3·0.0311) ≈ 0.2685 m.
                Assert.Equal(expected, gz[i], 1e-4);
            }
            Assert.Equal(0.0, eqHeel, 1e-3);
            // With no flooding the sweep runs toward positive heel.
            Assert.Equal(1.0, solver.LastSweptDirectionSign);
        }

        [Fact]
        public void CentralCompartment_SinksBodilyWithoutTrim()
        {
            // A full-breadth room 4 m long, centred midships, so the barge sinks with no trim and
            // no heel.
            const double t = 1000.0, l = 4000.0;
            var rooms = new List<DamagedRoom> { Room(L / 2.0 - l / 2.0, L / 2.0 + l / 2.0, -B / 2.0, B / 2.0) };
            var solver = new DamageStabilitySolver(Barge(), rooms, Tol);
            DamagedFloatState eq = Solve(solver, Tonnes(t));
            DamageStabilitySolver.Particulars p = solver.ComputeParticulars(eq, Tonnes(t), Rho, Kg / 1000.0, L / 1000.0);

            // The lost volume μ·l·B·T is made up by the intact waterplane B(L − μl):
            // 3800·1000/16200 ≈ 234.6 mm, so t2 ≈ 1234.6 mm.
            double sinkage = Mu * l * B * t / (B * (L - Mu * l));
            double t2 = t + sinkage;
            Assert.Equal(t2 / 1000.0, p.DraftAmidships, 1e-4);
            Assert.Equal(0.0, p.TrimM, 1e-4);
            Assert.Equal(0.0, p.HeelDeg, 1e-3);

            // Lost buoyancy: the volume stays L·B·T, the waterplane loses μ·l·B.
            double bm = B * B * (L - Mu * l) / (12.0 * L * t);
            // BMt = 36e6·16200/2.4e8 = 2430 mm; GMt = (617.3 + 2430 − 2000)/1000 ≈ 1.047 m.
            double gmt = (t2 / 2.0 + bm - Kg) / 1000.0;
            Assert.Equal(gmt, p.GMt, 1e-3);

            // Fixed trim from 0 to 10 degrees in one step, so gz[1] is the value at 10°.
            solver.ComputeGZCurve(LoadCentre, Tonnes(t), Rho, 0.0, 10.0, 10.0, 1.0, GZTrimMode.FixedTrim, 0.0,
                                  out List<double> angles, out List<double> gz, out _, null, null, false, eq);
            double phi = 10.0 * Math.PI / 180.0;
            // bm is in mm here, hence the division by 1000.
            Assert.Equal(Math.Sin(phi) * (gmt + 0.5 * bm / 1000.0 * Math.Tan(phi) * Math.Tan(phi)), gz[1], 1e-4);
        }

        [Fact]
        public void NegativeDamagedGM_LollsToTheWallSidedAngle()
        {
            // The load centre is 3.4 m up, above the 3 m deck, which makes the damaged GM
            // negative.
            const double t = 1000.0, l = 2000.0, kg = 3400.0;
            var rooms = new List<DamagedRoom> { Room(L / 2.0 - l / 2.0, L / 2.0 + l / 2.0, -B / 2.0, B / 2.0) };
            var solver = new DamageStabilitySolver(Barge(), rooms, Tol);
            bool failed = false;
            DamagedFloatState eq = solver.SolveEquilibrium(new Point3d(L / 2.0, 0.0, kg), TargetVolume(Tonnes(t)), ref failed);
            Assert.True(eq.Valid);

            // Upright GM < 0; a wall-sided section balances where tan²φ = −2 GM / BM.
            double t2 = t + Mu * l * t / (L - Mu * l);
            double bm = B * B * (L - Mu * l) / (12.0 * L * t);
            double gm = t2 / 2.0 + bm - kg;
            Assert.True(gm < 0.0);
            // Only the size of the heel is checked; the barge may loll to either side.
            Assert.Equal(Math.Atan(Math.Sqrt(-2.0 * gm / bm)), Math.Abs(eq.HeelRad), 1e-4);
        }

        [Fact]
        public void WingCompartment_HeelsToItsSide()
        {
            const double t = 1000.0;
            foreach (double side in new[] { 1.0, -1.0 })
            {
                // side +1 floods the starboard half (y 0 to B/2) and −1 the port half, over x 8–12
                // m.
                double y0 = side > 0 ? 0.0 : -B / 2.0;
                double y1 = side > 0 ? B / 2.0 : 0.0;
                var rooms = new List<DamagedRoom> { Room(8000.0, 12000.0, y0, y1) };
                var solver = new DamageStabilitySolver(Barge(), rooms, Tol);
                DamagedFloatState eq = Solve(solver, Tonnes(t));

                // A positive heel takes the −Y side down, so the flooded side's sign is opposite.
                Assert.True(-side * eq.HeelRad > 1e-3);
                // A small transverse residual shows the heeled equilibrium was actually reached.
                Assert.True(Math.Abs(eq.ResidualY) < 0.1);
                // The deck edges midships on the two sides: the flooded side sits lower.
                double fbFlooded = solver.FreeboardOf(eq, new Point3d(L / 2.0, side * B / 2.0, D));
                double fbOther = solver.FreeboardOf(eq, new Point3d(L / 2.0, -side * B / 2.0, D));
                Assert.True(fbFlooded < fbOther);

                solver.ComputeGZCurve(LoadCentre, Tonnes(t), Rho, 0.0, 30.0, 5.0, 0.0, GZTrimMode.FreeToTrim, 0.0,
                                      out List<double> angles, out List<double> gz, out double eqHeel, null, null, false, eq);
                // The sweep follows the heel toward the flooded side, which has the opposite sign
                // to side.
                Assert.Equal(-side, solver.LastSweptDirectionSign);
                // Upright, the flooding already gives a negative righting arm.
                Assert.True(gz[0] < 0.0);
                // eqHeel is the equilibrium heel in degrees, without sign.
                Assert.Equal(Math.Abs(eq.HeelRad) * 180.0 / Math.PI, eqHeel, 1e-6);
            }
        }

        [Fact]
        public void Freeboard_OfDeckEdge_IsDepthLessDamagedDraft()
        {
            const double t = 1000.0, l = 4000.0;
            var rooms = new List<DamagedRoom> { Room(L / 2.0 - l / 2.0, L / 2.0 + l / 2.0, -B / 2.0, B / 2.0) };
            var solver = new DamageStabilitySolver(Barge(), rooms, Tol);
            DamagedFloatState eq = Solve(solver, Tonnes(t));

            // t2 ≈ 1234.6 mm gives a freeboard of about 1.765 m; with no trim or heel, the point 3
            // m aft gives the same value as midships.
            double t2 = t + Mu * l * t / (L - Mu * l);
            Assert.Equal((D - t2) / 1000.0, solver.FreeboardOf(eq, new Point3d(3000.0, B / 2.0, D)), 1e-4);
            // A default DamagedFloatState has no waterplane, so the freeboard is NaN.
            Assert.True(double.IsNaN(solver.FreeboardOf(new DamagedFloatState(), new Point3d(0, 0, 0))));
        }

        [Fact]
        public void DownfloodingAngle_OfDeckEdge_AtHalfDepth()
        {
            // At T = D/2 every waterline of the box section passes through its centre, so the
            // deck edge goes under at atan(D/B).
            double tonnes = Tonnes(D / 2.0);
            var solver = new DamageStabilitySolver(Barge(), new List<DamagedRoom>(), Tol);
            bool failed = false;
            double angle = solver.FirstDownfloodingAngle(LoadCentre, tonnes, Rho,
                new List<Point3d> { new Point3d(L / 2.0, -B / 2.0, D) }, 60.0, 5.0, 1.0, ref failed);
            // atan(3000/6000) ≈ 26.57°, checked to within 0.05°.
            Assert.Equal(Math.Atan(D / B) * 180.0 / Math.PI, angle, 0.05);
        }

        [Fact]
        public void TooMuchFlooding_GivesNoEquilibrium()
        {
            // Flooding the whole barge leaves 5 % of its volume: it cannot carry half of it.
            var rooms = new List<DamagedRoom> { Room(0.0, L, -B / 2.0, B / 2.0) };
            var solver = new DamageStabilitySolver(Barge(), rooms, Tol);
            bool failed = false;
            // The target is the displacement at half depth, 180 m³, while only about 18 m³ of
            // buoyancy is left.
            DamagedFloatState eq = solver.SolveEquilibrium(LoadCentre, TargetVolume(Tonnes(D / 2.0)), ref failed);
            Assert.False(eq.Valid);
        }
    }
}
