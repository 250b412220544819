/*
 * Entity Framework context for the general database, exposing licenses and versions. Like
 * analyticsEntities, it registers the retry strategy in its static constructor and reads its
 * connection string from csDbConfig.hydroStabBaseStr.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace TorriTra
{
    public class generalEntities : DbContext
    {
        static generalEntities()
        {
            csDbRetry.EnsureRegistered();
        }

        public generalEntities()
            : base(csDbConfig.hydroStabBaseStr)
        {
        }
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            throw new UnintentionalCodeFirstException();
        }
        public virtual DbSet<License> License { get; set; }
        public virtual DbSet<Version> Version { get; set; }
    }
}
