/*
 * Checks the general model's licence and version tables through generalEntities, then the EF
 * set-up the shared fixture put in place: which connection the analytics context runs on, which
 * execution strategy EF resolves with and without csDbRetry.Suspend, and how explicit transactions
 * behave while suspended. Each step opens its own short-lived context, so every read after a save
 * goes back to the database instead of to a context's tracked entities. The fixture's constructor
 * has already configured EF and set csDbConfig before any test here runs.
 */
using System;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
using System.Linq;
using SqlServerOnPostgres;
using TorriTra;
using Xunit;

namespace BrareLin.Tests.Db
{
    /// <summary>
    /// The licence and version tables of the general model, and the EF set-up itself: the early
    /// configuration lock, csDbRetry's strategy and user transactions under Suspend (jobs T12,
    /// T13).
    /// </summary>
    [Collection("Database")]
    public class InfrastructureDbTests
    {
        private readonly DbFixture db;

        public InfrastructureDbTests(DbFixture db)
        {
            this.db = db;
        }

        [Fact]
        public void LicenceAndVersionTables()
        {
            using (var g = new generalEntities())
            {
                // Two licences, one active and one not, so the isActive reads below can tell a
                // stored true from a stored false, and the active count sees exactly one row.
                g.License.Add(new License { UID = "u1", DurationInDays = 365, Email = "a@b.c", GenerateDate = new DateTime(2026, 1, 2), Product = "BrareLin", LicBase64 = "QUJD", isActive = true });
                g.License.Add(new License { UID = "u2", DurationInDays = 30, Product = "BrareLin", LicBase64 = "REVG", isActive = false });
                g.Version.Add(new global::TorriTra.Version { Plugin = "BrareLin", Number = "26.04.10.1433", Info = "first", Data = new byte[] { 1, 2, 3 } });
                // This row has a padded, lower-case plugin name and a 300000-byte payload, so the
                // lookup below must trim and ignore case, and the payload read must return a large
                // array intact.
                g.Version.Add(new global::TorriTra.Version { Plugin = " brarelin ", Number = "26.05.01.0900", Info = "second", Data = new byte[300000] });
                g.SaveChanges();
            }
            // A second context, so the reads come from the database and not from the entities the
            // first context still tracks.
            using (var g = new generalEntities())
            {
                Assert.True(g.License.FirstOrDefault(r => r.LicBase64 == "QUJD").isActive);
                // The Where-then-FirstOrDefault shape is checked alongside the predicate form
                // above.
                Assert.False(g.License.Where(r => r.LicBase64 == "REVG").FirstOrDefault().isActive);
                // No match gives null rather than an exception.
                Assert.Null(g.License.FirstOrDefault(r => r.LicBase64 == "none"));
                Assert.Equal(1, g.License.Count(r => r.isActive));

                // The update check reads the small columns, then the payload by id.
                var rows = g.Version.Select(v => new { v.ID, v.Plugin, v.Number, v.Info }).ToList();
                // Trim and the case-insensitive compare run in memory on the listed rows; Number
                // is ordered as a string, and "26.05.01.0900" sorts above "26.04.10.1433", so the
                // second row wins.
                var newest = rows.Where(v => v.Plugin.Trim().Equals("BrareLin", StringComparison.OrdinalIgnoreCase)).OrderByDescending(v => v.Number).First();
                Assert.Equal("second", newest.Info);
                // Set before the payload read, so the large-column query runs under a 300-second
                // limit.
                g.Database.CommandTimeout = 300;
                // Only Data is selected for the chosen id, and its length must match the 300000
                // bytes written.
                Assert.Equal(300000, g.Version.Where(v => v.ID == newest.ID).Select(v => v.Data).FirstOrDefault().Length);
            }
        }

        /// <summary>
        /// Unwraps the EF entity connection to the provider connection beneath it, which is what
        /// EF's provider services resolve a strategy against.
        /// </summary>
        private static System.Data.Common.DbConnection StoreConnection(analyticsEntities ctx)
        {
            return ((EntityConnection)((IObjectContextAdapter)ctx).ObjectContext.Connection).StoreConnection;
        }

        /// <summary>
        /// Asks EF which execution strategy applies to the analytics store connection at the moment
        /// of the call, so the result follows whether Suspend is active.
        /// </summary>
        private static IDbExecutionStrategy Strategy()
        {
            using (var ctx = new analyticsEntities())
            {
                return DbProviderServices.GetExecutionStrategy(StoreConnection(ctx));
            }
        }

        [Fact]
        public void ConfigurationRetryStrategyAndUserTransactions()
        {
            // The early lock found no foreign configuration and the contexts run on the stand-in.
            Assert.Null(csEfBootstrap.ConflictInfo);
            using (var ctx = new analyticsEntities())
            {
                // The store connection type shows that the configuration from
                // TestDatabase.EnsureConfigured reached analyticsEntities.
                Assert.IsType<PgConnection>(StoreConnection(ctx));
            }

            // csDbRetry's retrying strategy is in force for System.Data.SqlClient, and Suspend
            // switches it off.
            Assert.IsType<csSqlTransientRetryStrategy>(Strategy());
            using (csDbRetry.Suspend())
            {
                Assert.IsType<DefaultExecutionStrategy>(Strategy());
            }

            // The transactions below are started inside Suspend, so they run under the default
            // strategy; Suspended is true inside the block and false again once it is disposed.
            using (csDbRetry.Suspend())
            {
                Assert.True(csDbRetry.Suspended);
                using (var ctx = new analyticsEntities())
                using (var tx = ctx.Database.BeginTransaction())
                {
                    ctx.Company.Add(new Company { Name = "Committed" });
                    ctx.SaveChanges();
                    tx.Commit();
                }
                using (var ctx = new analyticsEntities())
                using (var tx = ctx.Database.BeginTransaction())
                {
                    ctx.Company.Add(new Company { Name = "Rolled back" });
                    ctx.SaveChanges();
                    // Raw SQL in the same transaction renames the committed row, so the rollback
                    // must undo both this update and the insert before it.
                    ctx.Database.ExecuteSqlCommand("UPDATE Company SET Name = {0} WHERE Name = {1}", "Committed too", "Committed");
                    tx.Rollback();
                }
            }
            Assert.False(csDbRetry.Suspended);
            using (var ctx = new analyticsEntities())
            {
                // Exactly one Committed row survives, and neither the rolled-back insert nor the
                // rename is visible.
                Assert.Equal(1, ctx.Company.Count(c => c.Name == "Committed"));
                Assert.Equal(0, ctx.Company.Count(c => c.Name == "Rolled back" || c.Name == "Committed too"));
            }
        }
    }
}
