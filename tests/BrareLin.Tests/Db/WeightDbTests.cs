/*
 * Exercises the weight repositories against a real database shared through the "Database"
 * collection's DbFixture. Weight items are inserted, moved, re-quantified, updated from objects
 * and geometry pushes, then deleted. Categories are read in their stored order. Revision snapshots
 * are taken and counted table by table. The facts that write create their own project through
 * ProjectDbTests.NewProject and read back only that yacht's rows, so rows written by another fact
 * stay out of their counts. Assertions read rows back through GetWeightInfoByYachtId or count them
 * with raw SQL, so they check what was stored rather than what a call returned.
 */
using System.Collections.Generic;
using System.Linq;
using TorriTra;
using TorriTra.DataAccessLayer;
using Xunit;

namespace BrareLin.Tests.Db
{
    /// <summary>
    /// Weight items, categories and revision snapshots through the repositories on a real
    /// database (jobs T06, T07, T08).
    /// </summary>
    [Collection("Database")]
    public class WeightDbTests
    {
        /// <summary>
        /// The shared fixture: HullCategoryId and PlatingSubId are the category and subcategory
        /// that the inserts use, and Scalar and Exec run raw SQL against its database.
        /// </summary>
        private readonly DbFixture db;

        public WeightDbTests(DbFixture db)
        {
            this.db = db;
        }

        /// <summary>
        /// Reads one row back by id from all of the yacht's rows; Single throws when the id is
        /// missing, so a row that was deleted or never written fails the test here.
        /// </summary>
        private WeightInfo Row(int yachtId, int id)
        {
            return repoWeightInfo.GetWeightInfoByYachtId(yachtId).Single(w => w.ID == id);
        }

        [Fact]
        public void WeightItemsInsertMoveQuantitiesUpsertAndDelete()
        {
            int yachtId = ProjectDbTests.NewProject(db, "Weights");
            // Taken before any insert, so that the NotEqual after the inserts shows that writing
            // rows changes the stamp.
            string stamp0 = repoWeightInfo.GetWeightStamp(yachtId);
            Assert.Equal("0|17", stamp0);

            // Insert: EF writes the row, raw SQL the category link and the material pair.
            int keel = repoWeightInfo.InsertWeightItem(yachtId, "Hull", db.HullCategoryId, db.PlatingSubId, "Keel", 1200, 5, 1, 0, -1.2, 7, 2.5);
            int mast = repoWeightInfo.InsertWeightItem(yachtId, "Hull", db.HullCategoryId, null, "Mast", 300, 0, 5, 0, 10);
            // The keel was written with weight 1200 and quantity 1, so its unit weight equals its
            // total; the material 7 and measure 2.5 given to the insert come back as
            // WeightMaterialID and MaterialMeasure.
            var k = Row(yachtId, keel);
            Assert.Equal(1200, k.Weight);
            Assert.Equal(1, k.Quantity);
            Assert.Equal(1200, k.UnitWeight);
            Assert.Equal(5, k.Margin);
            Assert.Equal("Accepted", k.Status);
            Assert.Equal(db.HullCategoryId, k.CategoryID);
            Assert.Equal(db.PlatingSubId, k.SubCategoryID);
            Assert.Equal(7, k.WeightMaterialID);
            Assert.Equal(2.5, k.MaterialMeasure);
            // The mast was inserted with a null subcategory and no material pair, so both read
            // back as null.
            Assert.Null(Row(yachtId, mast).SubCategoryID);
            Assert.Null(Row(yachtId, mast).WeightMaterialID);
            Assert.NotEqual(stamp0, repoWeightInfo.GetWeightStamp(yachtId));

            // Positions: one row absolute, a category as a delta on every row of it.
            Assert.Equal(1, repoWeightInfo.ApplyPositionChanges(yachtId, new List<WeightPositionChange>
            {
                new WeightPositionChange { WeightInfoID = keel, LCG = 2, TCG = 0.5, VCG = -1 }
            }));
            // The category change moves both Hull rows, hence 2. As a delta it adds to the keel's
            // absolute values set just before: LCG 2 + 1 = 3 and VCG −1 + 0.5 = −0.5, while the
            // mast's LCG goes from 5 to 6.
            Assert.Equal(2, repoWeightInfo.ApplyPositionChanges(yachtId, new List<WeightPositionChange>
            {
                new WeightPositionChange { IsCategory = true, Category = "Hull", LCG = 1, TCG = 0, VCG = 0.5 }
            }));
            Assert.Equal(3, Row(yachtId, keel).LCG);
            Assert.Equal(-0.5, Row(yachtId, keel).VCG);
            Assert.Equal(6, Row(yachtId, mast).LCG);

            // Linked quantities: the unit weight stays, the total follows the quantity.
            var q = repoWeightInfo.ApplyLinkedQuantities(yachtId, new List<WeightQuantityChange> { new WeightQuantityChange { WeightInfoID = mast, Quantity = 4 } });
            // The returned row holds the new total: the mast's 300 unit weight times the new
            // quantity 4 gives 1200.
            Assert.Equal(1200, q.Single().Weight);
            Assert.Equal(4, Row(yachtId, mast).Quantity);
            // An id that matches no row of the yacht changes nothing and gives an empty list
            // rather than an error.
            Assert.Empty(repoWeightInfo.ApplyLinkedQuantities(yachtId, new List<WeightQuantityChange> { new WeightQuantityChange { WeightInfoID = 999999, Quantity = 2 } }));

            // Object-derived changes: absolute position, total weight and density.
            Assert.Equal(1, repoWeightInfo.ApplyObjectDerivedChanges(yachtId, new List<WeightObjectChange>
            {
                new WeightObjectChange { WeightInfoID = mast, LCG = 7, TCG = 0, VCG = 11, UpdateWeight = true, Weight = 800, Quantity = 2, Density = 2700 }
            }));
            // Here the weight is a total: 800 over quantity 2 gives unit weight 400, and the
            // position and density are written as given.
            var m = Row(yachtId, mast);
            Assert.Equal(new[] { 7.0, 11.0, 800.0, 400.0, 2700.0 }, new[] { m.LCG, m.VCG, m.Weight, m.UnitWeight.Value, m.Density.Value });
            Assert.Equal(2, m.Quantity);

            // Geometry weights: a first push inserts, a second one (names matched) updates.
            var push = new List<GeometryWeightPushItem>
            {
                new GeometryWeightPushItem { Item = "Deck plate", WeightKg = 90, LCG = 1, VCG = 2, Quantity = 3, WeightMaterialId = 4, MeasurePerUnit = 1.5 },
                new GeometryWeightPushItem { Item = "Frame", WeightKg = 40, Quantity = 1, WeightBaseMaterialId = 9 }
            };
            // IdsByItem is keyed by the lower-cased item name, which the lookups below depend on.
            var first = repoWeightInfo.UpsertGeometryWeights(yachtId, "Hull", db.HullCategoryId, db.PlatingSubId, push);
            Assert.Equal(2, first.InsertedIds.Count);
            int plate = first.IdsByItem["deck plate"];
            var p = Row(yachtId, plate);
            // Deck plate: 90 kg over quantity 3 gives a 30 kg unit weight, and the per-unit
            // measure 1.5 is stored as MaterialMeasure.
            Assert.Equal(new double?[] { 90, 30, 1.5 }, new[] { (double?)p.Weight, p.UnitWeight, p.MaterialMeasure });
            Assert.Equal(3, p.Quantity);
            Assert.Equal(4, p.WeightMaterialID);
            var frame = Row(yachtId, first.IdsByItem["frame"]);
            // A link without a measure keeps its id and writes no measure.
            Assert.Equal(40, frame.UnitWeight);
            Assert.Null(frame.MaterialMeasure);
            Assert.Equal(new int?[] { null, 9 }, new[] { frame.WeightMaterialID, frame.WeightBaseMaterialID });

            // " DECK PLATE" still finds "Deck plate", so the names are matched trimmed and without
            // regard to case; "none" matches nothing, so only two entries come back.
            var byName = repoWeightInfo.FindExistingByItemNames(yachtId, new[] { " DECK PLATE", "Frame", "none" });
            Assert.Equal(2, byName.Count);
            push[0].WeightKg = 120;
            // Passing the found rows makes this push update rather than insert. The plate's new
            // 120 kg over its quantity 3 gives unit weight 40, and the yacht keeps four rows:
            // keel, mast, plate and frame.
            var second = repoWeightInfo.UpsertGeometryWeights(yachtId, "Hull", db.HullCategoryId, null, push, byName);
            Assert.Empty(second.InsertedIds);
            Assert.Equal(2, second.UpdatedIds.Count);
            Assert.Equal(120, Row(yachtId, plate).Weight);
            Assert.Equal(40, Row(yachtId, plate).UnitWeight);
            Assert.Equal(4, repoWeightInfo.GetWeightInfoByYachtId(yachtId).Count);

            // Id 0 matches no row and is left out, so only the keel's and the plate's names come
            // back.
            var names = repoWeightInfo.GetItemNamesByIds(yachtId, new[] { keel, plate, 0 });
            Assert.Equal("Keel", names[keel]);
            Assert.Equal(2, names.Count);

            // Delete removes the rows and the tank relations that point at them.
            var tank = new Compartment { YachtID = yachtId, Name = "Tank", Type = "Tank", SpecificGravity = 1, Volume = 2 };
            repoYacht.AddCompartment(tank);
            // Adding a tank compartment also creates a weight row whose Item is "Tank", found here
            // so it can be deleted below.
            int tankRow = repoWeightInfo.GetWeightInfoByYachtId(yachtId).Single(w => w.Item == "Tank").ID;
            // Deleting through another project's id removes nothing, so the delete touches only
            // the given yacht's rows.
            Assert.Equal(0, repoWeightInfo.DeleteWeightItems(ProjectDbTests.NewProject(db, "Weights other"), new[] { keel }));
            // The repeated tank id counts once: the keel and the tank row give 2, which leaves the
            // mast, the plate and the frame.
            Assert.Equal(2, repoWeightInfo.DeleteWeightItems(yachtId, new[] { keel, tankRow, tankRow }));
            Assert.Equal(0, db.Scalar("SELECT count(*) FROM dbo.\"TankInfoRelation\" WHERE \"WeightInfoID\" = " + tankRow));
            Assert.Equal(3, repoWeightInfo.GetWeightInfoByYachtId(yachtId).Count);
        }

        [Fact]
        public void CategoriesAndSubcategories()
        {
            // Read without a project; the expected order puts the categories that have an order
            // first and "Deck", which has none, last.
            var categories = repoCategory.GetCategoriesForCompany();
            // Order first, undefined order last.
            Assert.Equal(new[] { "Fuel Tank", "Hull", "Deck" }, categories.Select(c => c.Name));

            // Keys are upper-cased names without spaces ("Fuel Tank" becomes "FUELTANK"); a
            // category with no order maps to int.MaxValue, so it sorts after every ordered one.
            var order = repoCategory.GetCategoryOrderByYacht(1);
            Assert.Equal(1, order["FUELTANK"]);
            Assert.Equal(2, order["HULL"]);
            Assert.Equal(int.MaxValue, order["DECK"]);

            Assert.Equal(new[] { "Frames", "Plating" }, repoSubCategory.GetByMainCategory(db.HullCategoryId).Select(s => s.Name));
            Assert.All(repoSubCategory.GetByMainCategory(db.HullCategoryId), s => Assert.Equal(db.HullCategoryId, s.MainCategoryID));
            // An id that matches no main category gives an empty list, not an error.
            Assert.Empty(repoSubCategory.GetByMainCategory(-5));
        }

        [Fact]
        public void RevisionSnapshots()
        {
            int yachtId = ProjectDbTests.NewProject(db, "Revisions");
            // Returns 0 here, before any item, tank or load case exists; each later call returns
            // the number of the revision it opened.
            Assert.Equal(0, repoRevision.CreateWeightSnapshot(yachtId));

            int keel = repoWeightInfo.InsertWeightItem(yachtId, "Hull", db.HullCategoryId, null, "Keel", 1000, 0, 1, 0, -1);
            var tank = new Compartment { YachtID = yachtId, Name = "FO", Type = "Tank", SpecificGravity = 0.85, Volume = 2, LCG = 1 };
            repoYacht.AddCompartment(tank);
            repoYacht.SaveLoadCaseItems(yachtId, new List<LoadCaseItem> { new LoadCaseItem { CompartmentID = tank.ID, Percentage = 98 } }, "Full", 1.7, 1, 0, 0.5);

            // The keel, named in pushedPendingIds, is snapshotted with status PushedByHydroStab;
            // the tank's weight row is the second WeightInfoSnapshot row.
            Assert.Equal(1, repoRevision.CreateWeightSnapshot(yachtId, pushedPendingIds: new[] { keel }));
            // Revision numbers count per yacht, so the set's id is looked up by yacht id and
            // RevNumber 1.
            int set1 = db.Scalar("SELECT \"ID\" FROM dbo.\"RevisionSet\" WHERE \"YachtID\" = " + yachtId + " AND \"RevNumber\" = 1");
            Assert.Equal(2, db.Scalar("SELECT count(*) FROM dbo.\"WeightInfoSnapshot\" WHERE \"RevisionSetID\" = " + set1));
            Assert.Equal(1, db.Scalar("SELECT count(*) FROM dbo.\"WeightInfoSnapshot\" WHERE \"RevisionSetID\" = " + set1 + " AND \"Status\" = 'PushedByHydroStab'"));
            Assert.Equal(1, db.Scalar("SELECT count(*) FROM dbo.\"CompartmentSnapshot\" WHERE \"RevisionSetID\" = " + set1));
            Assert.Equal(1, db.Scalar("SELECT count(*) FROM dbo.\"TankInfoRelationSnapshot\" WHERE \"RevisionSetID\" = " + set1));
            Assert.Equal(3, db.Scalar("SELECT count(*) FROM dbo.\"LoadCaseSnapshot\" WHERE \"RevisionSetID\" = " + set1));
            Assert.Equal(2, db.Scalar("SELECT count(*) FROM dbo.\"LoadCaseItemSnapshot\" WHERE \"RevisionSetID\" = " + set1));
            Assert.Equal(1, db.Scalar("SELECT count(*) FROM dbo.\"LoadCaseLinkSnapshot\" WHERE \"RevisionSetID\" = " + set1));
            // Without isAutoSnapshot the set is stored with IsAutoSnapshot 0.
            Assert.Equal(0, db.Scalar("SELECT \"IsAutoSnapshot\" FROM dbo.\"RevisionSet\" WHERE \"ID\" = " + set1));

            // Unchanged data opens no revision; a change does.
            Assert.Equal(0, repoRevision.CreateWeightSnapshot(yachtId, skipIfUnchanged: true));
            repoWeightInfo.ApplyPositionChanges(yachtId, new List<WeightPositionChange> { new WeightPositionChange { WeightInfoID = keel, LCG = 4 } });
            // Revision 2 opens because the keel's LCG changed since revision 1, and it is stored
            // with the note and the auto flag.
            Assert.Equal(2, repoRevision.CreateWeightSnapshot(yachtId, repoRevision.HydroStabNoteBefore, isAutoSnapshot: true, skipIfUnchanged: true));
            Assert.Equal(1, db.Scalar("SELECT \"IsAutoSnapshot\" FROM dbo.\"RevisionSet\" WHERE \"YachtID\" = " + yachtId + " AND \"RevNumber\" = 2"));

            // The latest snapshot names the item of an old id.
            db.Exec("UPDATE dbo.\"WeightInfo\" SET \"Item\" = 'Lead keel' WHERE \"ID\" = " + keel);
            Assert.Equal(3, repoRevision.CreateWeightSnapshot(yachtId));
            Assert.Equal("Lead keel", repoRevision.GetLastKnownItemsByOldIds(yachtId, new[] { keel })[keel]);
        }
    }
}
