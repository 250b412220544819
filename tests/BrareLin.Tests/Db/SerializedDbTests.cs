/*
 * Exercises repoDamageCase and repoDownfloodingPoint on fresh projects made through
 * ProjectDbTests.NewProject, each test running its steps in order. Insert returns the new id,
 * which starts at 1 within each project, and later calls address rows by that id together with the
 * project id. Damage cases of one project are checked to share a single Serialized record named
 * after the project id, which the direct counts confirm is created and removed.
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
    /// Damage cases and downflooding points, kept as records in the Serialized table (jobs T09,
    /// T10).
    /// </summary>
    [Collection("Database")]
    public class SerializedDbTests
    {
        private readonly DbFixture db;

        public SerializedDbTests(DbFixture db)
        {
            this.db = db;
        }

        [Fact]
        public void DamageCases()
        {
            int yachtId = ProjectDbTests.NewProject(db, "Damage");
            // A new project starts with no damage cases.
            Assert.Empty(repoDamageCase.GetByYachtId(yachtId));

            // The unnamed first case gets id 1 and, as the read below shows, the default name
            // "DCase 1".
            Assert.Equal(1, repoDamageCase.Insert(new DamageCase { YachtID = yachtId, FloodedRoomIds = new List<int> { 3, 4 } }));
            Assert.Equal(2, repoDamageCase.Insert(new DamageCase { YachtID = yachtId, Name = "Engine room", Notes = "a; b", FloodedRoomIds = new List<int> { 4 } }));
            // Both cases live in one record for the project.
            Assert.Equal(1, db.Scalar("SELECT count(*) FROM dbo.\"Serialized\" WHERE \"Name\" = 'NHS_DamageCases_" + yachtId + "'"));

            var cases = repoDamageCase.GetByYachtId(yachtId);
            Assert.Equal(new[] { "DCase 1", "Engine room" }, cases.Select(c => c.Name));
            Assert.Equal("a; b", cases[1].Notes);
            // With DCase 1 in use and Engine room not a default name, the next default is DCase 2.
            Assert.Equal("DCase 2", repoDamageCase.NextDefaultName(cases));
            // Both cases flood room 4, so both names come back, in case order.
            Assert.Equal(new[] { "DCase 1", "Engine room" }, repoDamageCase.CasesUsingRoom(yachtId, 4));

            var runAt = new DateTime(2026, 4, 10, 14, 33, 0);
            // StampRun sets the run time and stamp on case 2 only.
            Assert.Equal(1, repoDamageCase.StampRun(yachtId, 2, runAt, "stamp", "assumed"));
            var stamped = repoDamageCase.GetByYachtId(yachtId)[1];
            Assert.Equal(runAt, stamped.LastRunAt);
            Assert.Equal("stamp", stamped.LastRunStamp);

            // Room 4 is removed from both cases, hence 2; Engine room flooded only room 4, so it
            // is left intact.
            Assert.Equal(2, repoDamageCase.RemoveRoomFromAllCases(yachtId, 4));
            Assert.True(repoDamageCase.GetByYachtId(yachtId)[1].IsIntact);

            cases = repoDamageCase.GetByYachtId(yachtId);
            cases[0].Name = "Bow";
            cases.Add(new DamageCase { Name = "Stern", FloodedRoomIds = new List<int> { 9 } });
            // SaveAll writes the whole list: the renamed first case, Engine room and the new
            // Stern, which has no id and is numbered 3.
            Assert.Equal(3, repoDamageCase.SaveAll(yachtId, cases));
            Assert.Equal(new[] { 1, 2, 3 }, repoDamageCase.GetByYachtId(yachtId).Select(c => c.ID));
            Assert.Equal(1, repoDamageCase.Update(new DamageCase { ID = 3, YachtID = yachtId, Name = "Aft peak" }));
            // Delete takes the case id, then the project id.
            Assert.Equal(1, repoDamageCase.Delete(1, yachtId));
            Assert.Equal(new[] { "Engine room", "Aft peak" }, repoDamageCase.GetByYachtId(yachtId).Select(c => c.Name));

            // DeleteAll removes the project's single record, so it returns 1 rather than the
            // number of cases.
            Assert.Equal(1, repoDamageCase.DeleteAll(yachtId));
            Assert.Empty(repoDamageCase.GetByYachtId(yachtId));
            Assert.Equal(0, db.Scalar("SELECT count(*) FROM dbo.\"Serialized\" WHERE \"Name\" = 'NHS_DamageCases_" + yachtId + "'"));
        }

        [Fact]
        public void DownfloodingPoints()
        {
            int yachtId = ProjectDbTests.NewProject(db, "Downflooding");
            // EnsureTable runs before any point is written or read.
            repoDownfloodingPoint.EnsureTable();
            Assert.Equal(1, repoDownfloodingPoint.Insert(new DownfloodingPoint { YachtID = yachtId, Name = "DF1", LCG = 1.25, TCG = -0.5, VCG = 2, OpeningArea_cm2 = 40 }));
            // DF2 leaves TCG and the opening area unset.
            Assert.Equal(2, repoDownfloodingPoint.Insert(new DownfloodingPoint { YachtID = yachtId, Name = "DF2", LCG = 3, VCG = 2.5 }));

            Assert.Equal(1, repoDownfloodingPoint.UpdatePosition(1, yachtId, "Vent", 1.5, -0.25, 2.1));
            // The values are opening area, recess volume and the quick-draining flag, as the
            // comparison below pairs them.
            Assert.Equal(1, repoDownfloodingPoint.UpdateIsoData(1, yachtId, 55.5, 0.2, true));
            Assert.Equal(1, repoDownfloodingPoint.UpdateAngle(1, yachtId, 38.5, "Port"));
            // A null angle is accepted and read back as null.
            Assert.Equal(1, repoDownfloodingPoint.UpdateAngle(2, yachtId, null, "Starboard"));
            // An id the project does not have changes nothing and returns 0.
            Assert.Equal(0, repoDownfloodingPoint.UpdatePosition(7, yachtId, "none", 0, 0, 0));

            var points = repoDownfloodingPoint.GetByYachtId(yachtId);
            var vent = points[0];
            // All nine fields are compared at once, in the order they were set.
            Assert.Equal(new object[] { "Vent", 1.5, -0.25, 2.1, 55.5, 0.2, true, 38.5, "Port" },
                new object[] { vent.Name, vent.LCG, vent.TCG, vent.VCG, vent.OpeningArea_cm2, vent.RecessVolume_m3, vent.QuickDrainingRecess, vent.DownfloodingAngle, vent.Side });
            Assert.Null(points[1].DownfloodingAngle);

            Assert.Equal(1, repoDownfloodingPoint.Delete(1, yachtId));
            Assert.Equal(new[] { "DF2" }, repoDownfloodingPoint.GetByYachtId(yachtId).Select(p => p.Name));
            // Numbering goes on at 3 instead of refilling the deleted id 1.
            Assert.Equal(3, repoDownfloodingPoint.Insert(new DownfloodingPoint { YachtID = yachtId, Name = "DF3" }));
            // DeleteAll returns 1 with two points present, so the count is not the number of
            // points.
            Assert.Equal(1, repoDownfloodingPoint.DeleteAll(yachtId));
            Assert.Empty(repoDownfloodingPoint.GetByYachtId(yachtId));
        }
    }
}
