/*
 * Drives repoWeightMaterial against the fixture database: seeding, saving, linking weight rows to
 * presets and base materials, recalculating weights, soft deleting and reviving, with
 * repoWeightInfo reads checking the resulting weights. Each test makes its own project through
 * ProjectDbTests.NewProject, and its steps build on one another, so ids, weights and counts carry
 * forward from earlier asserts. Preset calls pass no company id, while base-material reads pass
 * db.CompanyId, the company csDbConfig was set to. Direct SQL through the fixture makes rows the
 * repository does not, or changes values behind its back so recalculation can be tested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorriTra;
using TorriTra.DataAccessLayer;
using Xunit;

namespace BrareLin.Tests.Db
{
    /// <summary>
    /// The company material library through repoWeightMaterial's own T-SQL (job T11).
    /// </summary>
    [Collection("Database")]
    public class MaterialDbTests
    {
        private readonly DbFixture db;

        public MaterialDbTests(DbFixture db)
        {
            this.db = db;
        }

        /// <summary>
        /// Re-reads one weight row of a project from the database; Single throws if the id is
        /// missing, so a vanished row fails the test at once.
        /// </summary>
        private WeightInfo Row(int yachtId, int id)
        {
            return repoWeightInfo.GetWeightInfoByYachtId(yachtId).Single(w => w.ID == id);
        }

        [Fact]
        public void PresetsSeedSaveLinkRecalculateDeleteAndRevive()
        {
            // Four rows go in but only Oak and Rope are added: Water has the Volume type, which
            // Save refuses below, and "oak " matches Oak once trimmed and compared without case.
            Assert.Equal(2, repoWeightMaterial.SeedFromLocal(new[]
            {
                new WeightMaterialRow { Name = "Oak", Type = "area", UnitWeight = 12, LegacyId = "L1" },
                new WeightMaterialRow { Name = "Rope", Type = "Length", UnitWeight = 0.5 },
                new WeightMaterialRow { Name = "Water", Type = "Volume", UnitWeight = 1000 },
                new WeightMaterialRow { Name = "oak ", Type = "Area", UnitWeight = 99 }
            }));
            var presets = repoWeightMaterial.GetByCompany();
            Assert.Null(repoWeightMaterial.LastReadError);
            Assert.Equal(new[] { "Oak", "Rope" }, presets.Select(p => p.Name));
            // The lower-case "area" type still gets the kg/m2 unit, so the type is matched without
            // case.
            Assert.Equal("kg/m2", presets[0].Unit);
            Assert.Equal("L1", presets[0].LegacyId);
            Assert.False(presets[0].IsDeleted);
            // The same name in another case adds nothing, so seeding can be repeated without
            // making duplicates.
            Assert.Equal(0, repoWeightMaterial.SeedFromLocal(new[] { new WeightMaterialRow { Name = "OAK", Type = "Area", UnitWeight = 1 } }));

            // Save trims the name and reports whether it inserted a new row.
            var saved = repoWeightMaterial.Save(new WeightMaterialRow { Name = " Teak ", Type = "area", UnitWeight = 20 });
            Assert.True(saved.Inserted);
            int teak = saved.MaterialID;
            Assert.Equal("Teak", repoWeightMaterial.GetById(teak).Name);
            Assert.Equal("kg/m2", repoWeightMaterial.GetById(teak).Unit);
            // A Volume preset is refused with ArgumentException rather than saved.
            Assert.Throws<ArgumentException>(() => repoWeightMaterial.Save(new WeightMaterialRow { Name = "Water", Type = "Volume", UnitWeight = 1 }));

            // Two rows of a project link to teak, one with a measure; a sample row never changes.
            int yachtId = ProjectDbTests.NewProject(db, "Materials");
            int measured = repoWeightInfo.InsertWeightItem(yachtId, "Hull", db.HullCategoryId, null, "Deck", 1, 0, 0, 0, 0);
            int bare = repoWeightInfo.InsertWeightItem(yachtId, "Hull", db.HullCategoryId, null, "Hatch", 7, 0, 0, 0, 0);
            db.Exec("UPDATE dbo.\"WeightInfo\" SET \"Quantity\" = 2 WHERE \"ID\" = " + measured);
            // ON CONFLICT DO NOTHING keeps this insert from failing when a yacht with id -777
            // already exists in the shared database.
            db.Exec("INSERT INTO dbo.\"Yacht\" (\"ID\", \"Name\", \"CompanyID\", \"HullMaterialID\", \"SSMaterialID\") VALUES (-777, 'Samples', "
                + db.CompanyId + ", " + db.SteelId + ", " + db.SteelId + ") ON CONFLICT DO NOTHING");
            // The sample row is linked to teak directly in SQL with weight 5 and measure 1, so its
            // weight shows whether later saves and recalculations touch it.
            int sample = db.Scalar("INSERT INTO dbo.\"WeightInfo\" (\"YachtID\", \"Weight\", \"LCG\", \"TCG\", \"VCG\", \"WeightMaterialID\", \"MaterialMeasure\") VALUES (-777, 5, 0, 0, 0, "
                + teak + ", 1) RETURNING \"ID\"");

            // SetMaterialLink returns the rows it changed: 1 for each project row, and 0 for the
            // sample row, which it leaves alone.
            Assert.Equal(1, repoWeightMaterial.SetMaterialLink(measured, teak, 1.5));
            Assert.Equal(1, repoWeightMaterial.SetMaterialLink(bare, teak, null));
            Assert.Equal(0, repoWeightMaterial.SetMaterialLink(sample, teak, 2));
            // 1.5 m2 x 20 kg/m2 per unit, two units.
            Assert.Equal(30, Row(yachtId, measured).UnitWeight);
            // Weight is unit weight times the quantity of 2 set above: 30 x 2 = 60.
            Assert.Equal(60, Row(yachtId, measured).Weight);
            // With no measure there is no unit weight to derive, so the bare row keeps the weight
            // of 7 it was inserted with.
            Assert.Equal(7, Row(yachtId, bare).Weight);
            // The three linked rows include the sample row; only the bare row lacks a measure.
            Assert.Equal(3, repoWeightMaterial.CountLinkedRows(teak));
            Assert.Equal(1, repoWeightMaterial.CountUnmeasuredRows(teak));

            // A new unit weight recalculates the measured row in the same save.
            string stamp = repoWeightMaterial.GetStamp();
            // Saving with an id updates the preset; the result carries the old unit weight, the
            // ids of the rows recalculated and how many linked rows were skipped.
            var update = repoWeightMaterial.Save(new WeightMaterialRow { ID = teak, Name = "Teak", Type = "Area", UnitWeight = 25 });
            Assert.True(update.UnitWeightChanged);
            Assert.Equal(20, update.OldUnitWeight);
            Assert.Equal(new[] { measured }, update.UpdatedRowIds);
            Assert.Equal(1, update.WeightRowsSkipped);
            // 1.5 x 25 x 2 = 75.
            Assert.Equal(75, Row(yachtId, measured).Weight);
            // The sample row keeps its 5 even though it is linked with a measure.
            Assert.Equal(5, db.Scalar("SELECT \"Weight\" FROM dbo.\"WeightInfo\" WHERE \"ID\" = " + sample));
            Assert.NotEqual(stamp, repoWeightMaterial.GetStamp());

            // Soft delete hides it; saving the name again revives the same row and relinks.
            Assert.Equal(1, repoWeightMaterial.SoftDelete(teak));
            Assert.DoesNotContain(repoWeightMaterial.GetByCompany(), p => p.ID == teak);
            // GetById still returns a soft-deleted preset, flagged IsDeleted, while the company
            // list hides it.
            Assert.True(repoWeightMaterial.GetById(teak).IsDeleted);
            // No id is given, so the name match finds the deleted row and revives it with unit
            // weight 30.
            var revived = repoWeightMaterial.Save(new WeightMaterialRow { Name = "Teak", Type = "Area", UnitWeight = 30 });
            Assert.False(revived.Inserted);
            Assert.Equal(teak, revived.MaterialID);
            // The still-linked measured row is recalculated on revival: 1.5 x 30 x 2 = 90.
            Assert.Equal(90, Row(yachtId, measured).Weight);
            Assert.Contains(repoWeightMaterial.GetByCompany(), p => p.ID == teak);

            // The unit weight is changed directly, so the row stays at 90 until Recalculate brings
            // it in line.
            db.Exec("UPDATE dbo.\"WeightMaterial\" SET \"UnitWeight\" = 10 WHERE \"ID\" = " + teak);
            Assert.Equal(1, repoWeightMaterial.Recalculate(teak));
            // 1.5 x 10 x 2 = 30.
            Assert.Equal(30, Row(yachtId, measured).Weight);

            // Unlinking clears the link and the measure.
            Assert.Equal(1, repoWeightMaterial.SetMaterialLink(measured, null, null));
            Assert.Null(Row(yachtId, measured).WeightMaterialID);
            Assert.Null(Row(yachtId, measured).MaterialMeasure);
            // The bare row and the sample row remain linked, hence two.
            Assert.Equal(2, repoWeightMaterial.CountLinkedRows(teak));
        }

        [Fact]
        public void BaseMaterialsSaveLinkDeleteReviveAndMovedVolumes()
        {
            // Base materials carry a density instead of a unit weight; both seed rows are new, and
            // Cork keeps its legacy id.
            Assert.Equal(2, repoWeightMaterial.SeedBaseFromLocal(new[]
            {
                new WeightBaseMaterialRow { Name = "Bronze", Density = 8800 },
                new WeightBaseMaterialRow { Name = "Cork", Density = 240, LegacyId = "B7" }
            }));
            // A name that matches an existing base material in another case adds nothing.
            Assert.Equal(0, repoWeightMaterial.SeedBaseFromLocal(new[] { new WeightBaseMaterialRow { Name = "bronze", Density = 1 } }));
            // false leaves soft-deleted base materials out and true includes them, as the reads
            // further down show.
            var bases = repoWeightMaterial.GetBaseByCompany(db.CompanyId, false);
            Assert.Equal("B7", bases.Single(b => b.Name == "Cork").LegacyId);

            // Base ids start past every preset id, so the moved-volume preset below can take one.
            db.Exec("SELECT setval(pg_get_serial_sequence('dbo.\"WeightBaseMaterial\"', 'ID'), "
                + "(SELECT COALESCE(max(\"ID\"), 0) + 1000 FROM dbo.\"WeightMaterial\"))");
            // After the sequence move above, Lead's id lies past every preset id, so the preset
            // inserted with that id later cannot clash with an existing one.
            var lead = repoWeightMaterial.SaveBase(new WeightBaseMaterialRow { Name = "Lead", Density = 11000 });
            Assert.True(lead.Inserted);
            int yachtId = ProjectDbTests.NewProject(db, "Base materials");
            int ballast = repoWeightInfo.InsertWeightItem(yachtId, "Hull", db.HullCategoryId, null, "Ballast", 1, 0, 0, 0, 0);
            // The trailing true links a base material; weight is density times measure: 11000 x
            // 0.5 = 5500.
            Assert.Equal(1, repoWeightMaterial.SetMaterialLink(ballast, lead.MaterialID, 0.5, true));
            Assert.Equal(5500, Row(yachtId, ballast).Weight);
            Assert.Equal(lead.MaterialID, Row(yachtId, ballast).WeightBaseMaterialID);
            Assert.Equal(1, repoWeightMaterial.CountLinkedBaseRows(lead.MaterialID));

            // A new density recalculates the linked row in the same save: 11340 x 0.5 = 5670.
            var denser = repoWeightMaterial.SaveBase(new WeightBaseMaterialRow { ID = lead.MaterialID, Name = "Lead", Density = 11340 });
            Assert.True(denser.UnitWeightChanged);
            Assert.Equal(1, denser.WeightRowsUpdated);
            Assert.Equal(5670, Row(yachtId, ballast).Weight);

            Assert.Equal(1, repoWeightMaterial.SoftDeleteBase(lead.MaterialID));
            Assert.DoesNotContain(repoWeightMaterial.GetBaseByCompany(db.CompanyId, false), b => b.ID == lead.MaterialID);
            Assert.Contains(repoWeightMaterial.GetBaseByCompany(db.CompanyId, true), b => b.ID == lead.MaterialID && b.IsDeleted);
            // Saving the same name without an id revives the deleted row, and 11000 x 0.5 brings
            // ballast back to 5500.
            var revived = repoWeightMaterial.SaveBase(new WeightBaseMaterialRow { Name = "Lead", Density = 11000 });
            Assert.Equal(lead.MaterialID, revived.MaterialID);
            Assert.False(revived.Inserted);
            Assert.Equal(5500, Row(yachtId, ballast).Weight);

            db.Exec("UPDATE dbo.\"WeightBaseMaterial\" SET \"Density\" = 10000 WHERE \"ID\" = " + lead.MaterialID);
            // RecalculateAll is only asserted as at least one row because it may also touch rows
            // other tests left in the shared database; ballast becomes 10000 x 0.5 = 5000.
            Assert.True(repoWeightMaterial.RecalculateAll() >= 1);
            Assert.Equal(5000, Row(yachtId, ballast).Weight);

            // A volume preset sharing its id with a base material is a moved volume.
            db.Exec("INSERT INTO dbo.\"WeightMaterial\" (\"ID\", \"Name\", \"Type\", \"UnitWeight\", \"Unit\", \"CompanyID\") VALUES ("
                + lead.MaterialID + ", 'Lead', 'Volume', 11000, 'kg/m3', " + db.CompanyId + ")");
            // An explicit id moves SQL Server's identity on; PostgreSQL's sequence is moved here.
            db.Exec("SELECT setval(pg_get_serial_sequence('dbo.\"WeightMaterial\"', 'ID'), (SELECT max(\"ID\") FROM dbo.\"WeightMaterial\"))");
            // Lead's id, now held by both a volume preset and a base material, is the only
            // moved-volume id.
            Assert.Equal(new HashSet<int> { lead.MaterialID }, repoWeightMaterial.GetMovedVolumeIds(db.CompanyId));
            // The company preset list leaves out volume presets, this moved one included.
            Assert.DoesNotContain(repoWeightMaterial.GetByCompany(), p => p.Type == "Volume");
        }
    }
}
