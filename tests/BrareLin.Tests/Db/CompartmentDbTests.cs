/*
 * Runs the repository code for rooms, load cases and load conditions against a real database and
 * checks the rows it leaves behind. Each test makes its own project through
 * ProjectDbTests.NewProject and works only on that project's id, so rows from other tests on the
 * shared fixture do not affect its counts. Repository calls make the changes, while db.Scalar and
 * db.Exec reach the tables directly, with PostgreSQL's quoted names, to read relation and link
 * rows or to seed data. Within each test the steps build on the state left by the ones before, so
 * their order matters.
 */
using System.Collections.Generic;
using System.Linq;
using TorriTra;
using TorriTra.DataAccessLayer;
using Xunit;

namespace BrareLin.Tests.Db
{
    /// <summary>
    /// Rooms, load cases with their items, and load conditions through the repositories on a
    /// real database (jobs T03, T04, T05).
    /// </summary>
    [Collection("Database")]
    public class CompartmentDbTests
    {
        private readonly DbFixture db;

        /// <summary>
        /// xUnit passes in the one DbFixture shared by every class of the "Database" collection;
        /// classes in one collection do not run in parallel with each other.
        /// </summary>
        public CompartmentDbTests(DbFixture db)
        {
            this.db = db;
        }

        /// <summary>
        /// Builds an unsaved fuel oil tank in which only the name and volume vary; with specific
        /// gravity 0.85 its mirrored weight is volume times 0.85, so a volume of 4 gives 3.4.
        /// </summary>
        private static Compartment Tank(int yachtId, string name, double volume)
        {
            return new Compartment
            {
                YachtID = yachtId, Name = name, Type = "Tank", FluidType = "Fuel Oil", IntactPermability = 0.98,
                DamagedPermability = 0.95, SpecificGravity = 0.85, Aft = 1, Fore = 3, Port = -1, Starboard = 1,
                Top = 2, Bottom = 0, Volume = volume, LCG = 2, TCG = 0, VCG = 1, TankGeometry = new byte[] { 1, 2, 3 }
            };
        }

        /// <summary>
        /// Three items: one tied to the tank, one custom item with no room, and a "Total Loadcase"
        /// summary row, which the load case test expects the save to drop.
        /// </summary>
        private static List<LoadCaseItem> Items(int tankId)
        {
            return new List<LoadCaseItem>
            {
                new LoadCaseItem { CompartmentID = tankId, Percentage = 50, UnitMassTonne = 3.4, TotalMassTonne = "1.7", LongitudinalArm = 2, VerticalArm = 0.5, FSMType = "Max" },
                new LoadCaseItem { CustomItemName = "Crew", Quantity = 4, UnitMassTonne = 0.08, TotalMassTonne = "0.32" },
                new LoadCaseItem { CustomItemName = "Total Loadcase", TotalMassTonne = "2.02" }
            };
        }

        [Fact]
        public void CompartmentsAddUpdateUsageAndDelete()
        {
            int yachtId = ProjectDbTests.NewProject(db, "Rooms");
            var fo = Tank(yachtId, "FO 2", 4);
            repoYacht.AddCompartment(fo);
            repoYacht.AddCompartment(Tank(yachtId, "FO 1", 2));
            // AddCompartment writes the new database id back into the object passed in.
            Assert.True(fo.ID > 0);

            // Each room is mirrored by a weight row (volume x specific gravity) and a relation.
            var mirror = repoWeightInfo.GetWeightInfoByYachtId(yachtId).Single(w => w.Item == "FO 2");
            Assert.Equal(4 * 0.85, mirror.Weight, 9);
            Assert.Equal("Consumables Vb", mirror.Category);
            Assert.Equal(1, db.Scalar("SELECT count(*) FROM dbo.\"TankInfoRelation\" WHERE \"CompartmentID\" = " + fo.ID + " AND \"WeightInfoID\" = " + mirror.ID));

            // FO 2 was added before FO 1, so this expects the records ordered by name rather than
            // by insertion.
            Assert.Equal(new[] { "FO 1", "FO 2" }, repoYacht.GetCompartmentRecordsByYachtId(yachtId).Select(c => c.Name));
            Assert.Equal(2, repoYacht.getCompartmentByYachtId(yachtId).Count);
            Assert.Equal(2, repoYacht.GetTanksByProjectId(yachtId).Count);
            Assert.Equal(new byte[] { 1, 2, 3 }, repoYacht.GetCompartmentByTankId(fo.ID).TankGeometry);

            // An update rewrites the room and its weight row.
            fo.Volume = 10;
            fo.Name = "FO 2 renamed";
            repoYacht.UpdateCompartment(fo);
            Assert.Equal(10, repoYacht.GetCompartmentByTankId(fo.ID).Volume);
            mirror = repoWeightInfo.GetWeightInfoByYachtId(yachtId).Single(w => w.ID == mirror.ID);
            Assert.Equal(8.5, mirror.Weight, 9);
            Assert.Equal("FO 2 renamed", mirror.Item);

            // A load case uses the room: both linked cases carry it, so the pair shows once.
            repoYacht.SaveLoadCaseItems(yachtId, Items(fo.ID), "Departure", 2.02, 2, 0, 0.5);
            var usage = repoYacht.GetCompartmentLoadCaseUsage(new List<int> { fo.ID });
            Assert.Equal(new[] { System.Tuple.Create("FO 2 renamed", "Departure") }, usage);

            // Without removal from the load cases the reference blocks the delete and nothing goes.
            string error;
            // The out error carries the failure text; the test requires only that it is not empty.
            Assert.NotEqual(csEnum.DatabaseResult.Success, repoYacht.DeleteCompartments(new List<int> { fo.ID }, out error));
            Assert.NotEqual("", error);
            Assert.NotNull(repoYacht.GetCompartmentByTankId(fo.ID));
            Assert.Contains(repoWeightInfo.GetWeightInfoByYachtId(yachtId), w => w.ID == mirror.ID);

            // With removal the items, the relation, the weight row and the room go together.
            Assert.Equal(csEnum.DatabaseResult.Success, repoYacht.DeleteCompartments(new List<int> { fo.ID }, out error, true));
            Assert.Null(repoYacht.GetCompartmentByTankId(fo.ID));
            Assert.DoesNotContain(repoWeightInfo.GetWeightInfoByYachtId(yachtId), w => w.ID == mirror.ID);
            Assert.Equal(0, db.Scalar("SELECT count(*) FROM dbo.\"TankInfoRelation\" WHERE \"CompartmentID\" = " + fo.ID));
            Assert.Equal(0, db.Scalar("SELECT count(*) FROM dbo.\"LoadCaseItem\" WHERE \"CompartmentID\" = " + fo.ID));
            Assert.Empty(repoYacht.GetCompartmentLoadCaseUsage(new List<int> { fo.ID }));
            // Of the two rooms only FO 1 remains.
            Assert.Single(repoYacht.getCompartmentByYachtId(yachtId));
        }

        [Fact]
        public void LoadCasesSaveUpdateAndDelete()
        {
            int yachtId = ProjectDbTests.NewProject(db, "Cases");
            var tank = Tank(yachtId, "FW", 3);
            repoYacht.AddCompartment(tank);

            repoYacht.SaveLoadCaseItems(yachtId, Items(tank.ID), "Arrival", 2.02, 2.5, 0.1, 0.6);
            var cases = repoYacht.getLoadCasesByYachtId(yachtId);
            // LightShip first, then the HydroStab case; the Weight twin is not listed.
            Assert.Equal(new[] { "LightShip", "HydroStab" }, cases.Select(c => c.Source));
            var hs = cases[1];
            Assert.Equal("Arrival", hs.Name);
            Assert.Equal(2.5, hs.Longitudinal_Arm);
            // The link table pairs each HydroStab case with its Weight twin; the twin's id is read
            // from it directly because no listed case gives it.
            int weightId = db.Scalar("SELECT \"WeightLoadCaseID\" FROM dbo.\"LoadCaseLink\" WHERE \"HydroStabLoadCaseID\" = " + hs.ID);
            Assert.Equal("Weight", repoLoadCase.GetById(weightId).Source);

            // The summary row is dropped; both twins carry the two real items.
            var items = repoLoadCase.GetLoadCaseItemsByLoadCaseId(hs.ID);
            // Three items were passed in: the summary row is gone and the other two keep their
            // order.
            Assert.Equal(new int?[] { tank.ID, null }, items.Select(i => i.CompartmentID));
            Assert.Equal("1.7", items[0].TotalMassTonne);
            // The Weight twin's items are read through a second repository, and the project-scoped
            // lookup by the Weight id returns both twins.
            Assert.Equal(2, repoLoadCaseItem.GetLoadCaseItemsByLoadCaseId(weightId).Count);
            Assert.Equal(2, repoYacht.getLoadCasesByLoadCaseId(yachtId, weightId).Count);

            // Updating through the Weight id renames and refills both twins.
            var newItems = new List<LoadCaseItem> { new LoadCaseItem { CustomItemName = "Stores", UnitMassTonne = 1, TotalMassTonne = "1" } };
            // The number after the name, 1, becomes TotalMassTonne on both cases, as the loop
            // below checks.
            repoYacht.UpdateLoadCaseItems(weightId, newItems, "Arrival 10%", 1, 3, 0, 1);
            foreach (int id in new[] { hs.ID, weightId })
            {
                var lc = repoLoadCase.GetById(id);
                Assert.Equal("Arrival 10%", lc.Name);
                Assert.Equal(1.0, lc.TotalMassTonne);
                Assert.Equal(new[] { "Stores" }, repoLoadCase.GetLoadCaseItemsByLoadCaseId(id).Select(i => i.CustomItemName));
            }

            // Light ship cases hold kilograms in TotalMassTonne.
            var light = repoLoadCase.GetLightShipById(yachtId);
            // Set only in memory and never saved: 250000 kg divided by 1000 gives 250 tonnes.
            light.TotalMassTonne = 250000;
            Assert.Equal(250.0, light.DisplacementTonnes(), 9);

            // Deleting one twin deletes the other, the link and all items.
            repoLoadCase.DeleteLoadCase(hs.ID);
            Assert.Null(repoLoadCase.GetById(hs.ID));
            Assert.Null(repoLoadCase.GetById(weightId));
            Assert.Empty(repoLoadCase.GetLoadCaseItemsByLoadCaseId(weightId));
            Assert.Equal(0, db.Scalar("SELECT count(*) FROM dbo.\"LoadCaseLink\" WHERE \"HydroStabLoadCaseID\" = " + hs.ID));
            // Only the light ship case is left, checked by Name here where the earlier check used
            // Source.
            Assert.Equal(new[] { "LightShip" }, repoYacht.getLoadCasesByYachtId(yachtId).Select(c => c.Name));
        }

        [Fact]
        public void LoadConditionsOfTheProject()
        {
            int yachtId = ProjectDbTests.NewProject(db, "Conditions");
            int other = ProjectDbTests.NewProject(db, "Conditions other");
            // Three rows, one of them for another project, which the project-scoped reads below
            // must skip.
            db.Exec("INSERT INTO dbo.\"LoadCondition\" (\"ProjectID\", \"Type\", \"Weight\", \"LCG\", \"TCG\", \"VCG\") VALUES "
                + "(" + yachtId + ", 'Departure', 120.5, 10, 0, 2), (" + other + ", 'Arrival', 1, 1, 1, 1), (" + yachtId + ", 'Arrival', 110, 9.5, 0.1, 2.1)");

            var conditions = repoLoadCondition.GetByYachtId(yachtId);
            // Expects the project's two conditions in the order in which they were inserted.
            Assert.Equal(new[] { "Departure", "Arrival" }, conditions.Select(c => c.Type));
            Assert.Equal(120.5, conditions[0].Weight);
            Assert.Equal(2, repoYacht.GetConditionTypeByYachtId(yachtId).Count);
            // conditions[1] is the Arrival row, whose TCG was inserted as 0.1.
            Assert.Equal(0.1, repoYacht.getLoadConditionById(conditions[1].ID).TCG);
        }
    }
}
