using System;
using System.Collections.Generic;
using BrareLin.Logic.Handlers;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TorriTra;
using Xunit;

namespace BrareLin.Tests.Logic
{
    /// <summary>
    /// A box tank inside a box hull, worked through the tank handler as the tank tab and the
    /// load cases use it. The hull runs 0–10 m long, ±2 m wide and 0–3 m high (model in mm);
    /// the tank's planes reach outside it on the port side and below the bottom, so the room
    /// is the box clipped by the hull: x 1–3 m, y −2–1 m, z 0–1 m, 6 m³.
    /// </summary>
    [Collection("Rhino document")]
    public class TankVolumeCentroidHandlerTests
    {
        private static readonly Compartment Tank = new Compartment
        {
            ID = 41,
            Name = "FO 1",
            Type = "Tank",
            Aft = 1000,
            Fore = 3000,
            Port = -3000,
            Starboard = 1000,
            Bottom = -500,
            Top = 1000
        };

        public TankVolumeCentroidHandlerTests()
        {
            RhinoDoc doc = RhinoDoc.New();
            Brep hull = new Box(new BoundingBox(new Point3d(0, -2000, 0), new Point3d(10000, 2000, 3000))).ToBrep();
            Guid id = doc.Objects.AddBrep(hull, new ObjectAttributes());
            csAppConfig.HullIds = new List<Guid> { id };
            csHullProvider.InvalidateCache();
        }

        [Fact]
        public void RoomSolidIsTheBoxClippedByTheHull()
        {
            Assert.True(TankVolumeCentroidHandler.TryGetRoomSolid(Tank, includeSafetyRoof: true, out Brep brep, out Mesh mesh));

            BoundingBox bb = brep != null ? brep.GetBoundingBox(true) : mesh.GetBoundingBox(true);
            AssertClose(new Point3d(1000, -2000, 0), bb.Min, 1e-6);
            AssertClose(new Point3d(3000, 1000, 1000), bb.Max, 1e-6);

            double volume = brep != null
                ? VolumeMassProperties.Compute(brep).Volume
                : VolumeMassProperties.Compute(mesh).Volume;
            Assert.Equal(6.0e9, volume, 0);
        }

        [Fact]
        public void FillCentroidIsTheCentroidOfTheLiquidBelowItsLevel()
        {
            // A quarter of 1 m depth fills to 250 mm; the liquid's centroid is half of that up.
            Assert.True(TankVolumeCentroidHandler.TryGetFillCentroid(Tank, 0.25, out Point3d centroid, includeSafetyRoof: true));
            AssertClose(new Point3d(2000, -500, 125), centroid, 1e-6);
        }

        [Fact]
        public void FreeSurfaceInertiaOfABoxIsLengthTimesBreadthCubedOverTwelve()
        {
            Assert.True(TankVolumeCentroidHandler.TryGetRoomSolid(Tank, includeSafetyRoof: true, out Brep brep, out Mesh mesh));
            TankVolumeCentroidHandler.FreeSurfaceProfile profile = TankVolumeCentroidHandler.GetFreeSurfaceProfile(brep, mesh);

            // l = 2 m, b = 3 m: 2 · 27 / 12 = 4.5 m⁴ at any level between bottom and top.
            Assert.NotNull(profile);
            Assert.Equal(4.5, profile.InertiaAtFill(0.5), 9);
            Assert.Equal(4.5, profile.MaxInertia, 9);
            Assert.Equal(0.0, profile.InertiaAtFill(1.0));
        }

        private static void AssertClose(Point3d expected, Point3d actual, double tol)
        {
            Assert.True(expected.DistanceTo(actual) <= tol, "expected " + expected + ", got " + actual);
        }
    }
}
