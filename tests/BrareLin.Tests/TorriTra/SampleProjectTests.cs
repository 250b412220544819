/*
 * Registers a hand-built export as the sample project through csSampleProject, then reads it back
 * through the repository classes under SampleYachtId. BuildBundle takes five lists and a
 * per-load-case item map, and the result is serialized to JSON and registered with a small hull
 * byte array. Each test calls RegisterExport first, and Dispose restores the embedded sample
 * afterwards. The tests check that ids are reassigned on read, that values and nulls survive, that
 * writes leave the sample as it was, and that a failed Register keeps the previous registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrareLin.Tests.Jobs.Sample;
using TorriTra;
using TorriTra.DataAccessLayer;
using TorriTra.Objects;
using Xunit;

namespace BrareLin.Tests.TorriTra
{
    /// <summary>
    /// The sample project as the repositories serve it: exported rows come back through the
    /// repositories' own read paths for the sample id, and writes for it never reach a database.
    /// Each test puts the embedded sample back for the tests that follow.
    /// </summary>
    [Collection("Sample project")]
    public class SampleProjectTests : IDisposable
    {
        /// <summary>
        /// Only compared by value with what getObjectData returns.
        /// </summary>
        private static readonly byte[] Hull = { 1, 2, 3, 4 };

        public void Dispose()
        {
            // xUnit calls this after each test, even one that failed, so the export registered by
            // RegisterExport never carries into the next test.
            EmbeddedSample.Restore();
        }

        private static void RegisterExport()
        {
            // Rows carry the export's own ids 57 and 58 and yacht id 12, and the tests expect both
            // to be replaced on read. The second compartment leaves every measured field unset.
            var compartments = new List<Compartment>
            {
                new Compartment { ID = 57, YachtID = 12, Name = "FO 1", Type = "Tank", FluidType = "Fuel Oil", IntactPermability = 0.98,
                    DamagedPermability = 0.95, SpecificGravity = 0.85, Aft = 1000.5, Fore = 2500, Port = -2000, Starboard = 2000,
                    Top = 1500, Bottom = 200, Volume = 12.3, LCG = 1.75, TCG = null, VCG = 0.8, TankGeometry = new byte[] { 9, 8 } },
                new Compartment { ID = 58, YachtID = 12, Name = "Void", Type = "Void" }
            };
            // Three cases are exported, but only LightShip and Zeta are expected back, in that
            // order. The Weight-sourced Alpha is not listed.
            var loadCases = new List<LoadCase>
            {
                new LoadCase { ID = 900, YachtID = 12, Name = "Zeta", Source = "HydroStab", CreateDate = new DateTime(2026, 4, 10, 14, 33, 0) },
                new LoadCase { ID = 901, YachtID = 12, Name = "LightShip", Source = "LightShip", TotalMassTonne = 250000.0, Vertical_Arm = 2.9 },
                new LoadCase { ID = 902, YachtID = 12, Name = "Alpha", Source = "Weight" }
            };
            // Keyed by the exported load case id 900. Item 5002 points at compartment 77, which
            // the export lacks, and is expected back with a null CompartmentID. Item 5001's 57 is
            // expected to map to the new id of FO 1.
            var items = new Dictionary<int, List<LoadCaseItem>>
            {
                [900] = new List<LoadCaseItem>
                {
                    new LoadCaseItem { ID = 5001, LoadCaseID = 900, CompartmentID = 57, Percentage = 98, TotalMassTonne = "10.0" },
                    new LoadCaseItem { ID = 5002, LoadCaseID = 900, CompartmentID = 77, CustomItemName = "Crew", UnitMassTonne = 0.1 }
                }
            };
            var weights = new List<WeightInfo>
            {
                new WeightInfo { ID = 7001, YachtID = 12, Category = "Hull", Item = "Keel", Weight = 1200, VCG = -1.2, Quantity = 2, Margin = 5 }
            };
            var conditions = new List<LoadCondition> { new LoadCondition { ID = 3, ProjectID = 12, Type = "Departure", Weight = 1.5 } };

            string json = csSampleProject.SerializeBundle(csSampleProject.BuildBundle(compartments, loadCases, items, weights, conditions));
            csSampleProject.Register(json, Hull);
        }

        [Fact]
        public void ExportedRowsComeBackThroughTheRepositories()
        {
            RegisterExport();
            int id = csSampleProject.SampleYachtId;

            var tanks = repoYacht.getCompartmentByYachtId(id);
            Assert.Equal(new[] { "FO 1", "Void" }, tanks.Select(t => t.Name));
            var fo = tanks[0];
            // The stored id is newly assigned rather than the exported 57, yet
            // GetCompartmentByTankId must still find the row by it.
            Assert.True(fo.ID > 0 && fo.ID != 57);
            Assert.Equal(id, fo.YachtID);
            Assert.Equal(1000.5, fo.Aft);
            Assert.Equal(1.75, fo.LCG);
            Assert.Null(fo.TCG);
            Assert.Equal(new byte[] { 9, 8 }, fo.TankGeometry);
            Assert.Equal(fo.Name, repoYacht.GetCompartmentByTankId(fo.ID).Name);

            var cases = repoYacht.getLoadCasesByYachtId(id);
            Assert.Equal(new[] { "LightShip", "Zeta" }, cases.Select(c => c.Name));
            Assert.Equal(250000.0, repoLoadCase.GetLightShipById(id).TotalMassTonne);
            // cases[1] is Zeta, so this checks that the create date survives the JSON round trip.
            Assert.Equal(new DateTime(2026, 4, 10, 14, 33, 0), repoLoadCase.GetById(cases[1].ID).CreateDate);

            var lcItems = repoLoadCase.GetLoadCaseItemsByLoadCaseId(cases[1].ID);
            Assert.Equal(2, lcItems.Count);
            Assert.Equal(fo.ID, lcItems[0].CompartmentID);
            Assert.Equal("10.0", lcItems[0].TotalMassTonne);
            Assert.Null(lcItems[1].CompartmentID);
            Assert.All(lcItems, i => Assert.Equal(cases[1].ID, i.LoadCaseID));
            // cases[0] is LightShip, which had no items in the export.
            Assert.Empty(repoLoadCase.GetLoadCaseItemsByLoadCaseId(cases[0].ID));

            var w = repoWeightInfo.GetWeightInfoByYachtId(id).Single();
            // Quantity and Margin come back nullable, so Value confirms they were kept. Density
            // was never set and stays null.
            Assert.Equal(("Keel", 1200.0, -1.2, 2, 5.0), (w.Item, w.Weight, w.VCG, w.Quantity.Value, w.Margin.Value));
            Assert.Null(w.Density);
            Assert.Equal("Departure", repoLoadCondition.GetByYachtId(id).Single().Type);
            Assert.Equal(Hull, repoYacht.getObjectData(id));
            Assert.True(repoYacht.HasHullData(id));
        }

        [Fact]
        public void ReturnedRowsAreCopiesAndWritesAreRefused()
        {
            RegisterExport();
            int id = csSampleProject.SampleYachtId;
            var tank = repoYacht.getCompartmentByYachtId(id)[0];
            // Renaming the returned object must not change the stored sample, which the reads at
            // the end confirm.
            tank.Name = "Edited";
            // No database is configured here, so a write that went past the sample check would throw.
            repoYacht.UpdateCompartment(tank);
            repoYacht.saveObjectData(id, new byte[] { 7 });
            // The delete still reports Success and ApplyPositionChanges reports zero changes, yet
            // the rows stay in place.
            Assert.Equal(csEnum.DatabaseResult.Success, repoYacht.DeleteCompartments(new List<int> { tank.ID }, out _));
            Assert.Equal(0, repoWeightInfo.ApplyPositionChanges(id, new List<WeightPositionChange> { new WeightPositionChange { WeightInfoID = 1 } }));

            // Fresh reads show that neither the in-memory rename, the update, the delete nor
            // saveObjectData reached the sample.
            Assert.Equal("FO 1", repoYacht.getCompartmentByYachtId(id)[0].Name);
            Assert.Equal(Hull, repoYacht.getObjectData(id));
        }

        [Fact]
        public void MalformedJsonKeepsTheRegisteredSample()
        {
            RegisterExport();
            // The parse failure must throw before the current registration is replaced, so the two
            // compartments from RegisterExport remain.
            Assert.ThrowsAny<Exception>(() => csSampleProject.Register("{ not json", null));
            Assert.Equal(2, repoYacht.getCompartmentByYachtId(csSampleProject.SampleYachtId).Count);
        }
    }
}
