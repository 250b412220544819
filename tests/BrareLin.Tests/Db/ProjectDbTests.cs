using System.Linq;
using TorriTra;
using TorriTra.DataAccessLayer;
using TorriTra.Objects;
using Xunit;

namespace BrareLin.Tests.Db
{
    /// <summary>
    /// Projects and their hull blob through repoYacht on a real database (jobs T01, T02).
    /// </summary>
    [Collection("Database")]
    public class ProjectDbTests
    {
        private readonly DbFixture db;

        public ProjectDbTests(DbFixture db)
        {
            this.db = db;
        }

        [Fact]
        public void CreateListAndCopyDefaults()
        {
            // A "Default" project carries the weight items new projects may copy.
            int defaultId = NewProject(db, "Default");
            db.Exec("INSERT INTO dbo.\"WeightInfo\" (\"YachtID\", \"Weight\", \"LCG\", \"TCG\", \"VCG\", \"Category\", \"Item\", \"CategoryID\", \"SubCategoryID\") VALUES ("
                + defaultId + ", 50, 1, 0, 1, 'Hull', 'Keel', " + db.HullCategoryId + ", " + db.PlatingSubId + ")");

            var yacht = new Yacht { Name = "  Project B ", HullMaterialID = 0, SSMaterialID = db.AluminiumId };
            int newId;
            string error;
            Assert.Equal(csEnum.DatabaseResult.Success, repoYacht.CreateProject(yacht, true, out newId, out error));
            Assert.True(newId > 0, error);

            // The trimmed name, the company, the fallback material (lowest id) and the default
            // types are stored.
            var stored = repoYacht.GetRecords().Single(y => y.ID == newId);
            Assert.Equal("Project B", stored.Name);
            Assert.Equal(db.CompanyId, stored.CompanyID);
            Assert.Equal(db.SteelId, stored.HullMaterialID);
            Assert.Equal(db.AluminiumId, stored.SSMaterialID);
            Assert.Equal("Motoryacht", stored.YachtType);
            Assert.Equal("Mono Hull", stored.HullType);

            // Defaults copied with their category links and zeroed weight; a LightShip case made.
            var copied = repoWeightInfo.GetWeightInfoByYachtId(newId).Single();
            Assert.Equal("Keel", copied.Item);
            Assert.Equal(db.HullCategoryId, copied.CategoryID);
            Assert.Equal(db.PlatingSubId, copied.SubCategoryID);
            Assert.Equal(0.0, copied.Weight);
            Assert.Equal("LightShip", repoLoadCase.GetLightShipById(newId).Name);

            // The same name again (any case, as SQL Server compares) is refused.
            int again;
            Assert.Equal(csEnum.DatabaseResult.AlreadyExists, repoYacht.CreateProject(new Yacht { Name = "project b" }, false, out again, out error));
            Assert.Equal(-1, again);

            // The list is sorted by name, with the registered sample first.
            if (!csSampleProject.IsRegistered)
            {
                csSampleProject.Register("", new byte[0]);
            }
            var list = repoYacht.GetRecordsToCsYacht();
            Assert.Equal(csSampleProject.SampleYachtId, list[0].Id);
            var names = list.Skip(1).Select(y => y.Name).ToList();
            Assert.Contains("Project B", names);
            Assert.Equal(names.OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase), names);

            Assert.Equal(new[] { "Aluminium", "Steel" }, repoYacht.GetMaterials().Select(m => m.Name));
            Assert.Equal(new[] { "Motoryacht", "Sailing Yacht" }, repoYacht.GetYachtTypes());
            Assert.Equal(new[] { "Mono Hull", "Catamaran" }, repoYacht.GetHullTypes());
        }

        [Fact]
        public void HullBlobSaveAndLoad()
        {
            int id = NewProject(db, "Hull blob");
            Assert.False(repoYacht.HasHullData(id));
            Assert.Null(repoYacht.getObjectData(id));

            var blob = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            repoYacht.saveObjectData(id, blob);
            Assert.True(repoYacht.HasHullData(id));
            Assert.Equal(blob, repoYacht.getObjectData(id));

            // Another company's project is neither read nor written.
            int foreign = db.Scalar("INSERT INTO dbo.\"Yacht\" (\"Name\", \"CompanyID\", \"HullMaterialID\", \"SSMaterialID\") VALUES ('Foreign', "
                + db.OtherCompanyId + ", " + db.SteelId + ", " + db.SteelId + ") RETURNING \"ID\"");
            repoYacht.saveObjectData(foreign, blob);
            Assert.False(repoYacht.HasHullData(foreign));
            Assert.Equal(0, db.Scalar("SELECT count(*) FROM dbo.\"Yacht\" WHERE \"ID\" = " + foreign + " AND \"HullData\" IS NOT NULL"));
        }

        /// <summary>
        /// Creates a project through the repository and returns its id.
        /// </summary>
        internal static int NewProject(DbFixture db, string name)
        {
            int id;
            string error;
            var result = repoYacht.CreateProject(new Yacht { Name = name, HullMaterialID = db.SteelId, SSMaterialID = db.SteelId }, false, out id, out error);
            Assert.True(result == csEnum.DatabaseResult.Success, result + ": " + error);
            return id;
        }
    }
}
