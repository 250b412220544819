/*
 * Makes Entity Framework retry SQL Server operations that fail for transient connection reasons,
 * and lets a thread switch that off for a while. EnsureRegistered hooks a resolver into EF's
 * configuration load once per process. The resolver hands out csSqlTransientRetryStrategy unless
 * the calling thread is inside a Suspend scope. analyticsEntities calls EnsureRegistered from its
 * static constructor, so the hook exists before first use.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.SqlClient;
using System.Threading;

namespace TorriTra
{
    public static class csDbRetry
    {
        /// <summary>
        /// Count of open Suspend scopes, kept per thread by ThreadStatic, so suspending affects
        /// only that thread.
        /// </summary>
        [ThreadStatic] private static int suspendDepth;
        private static int registered;

        public static bool Suspended
        {
            get { return suspendDepth > 0; }
        }

        public static void EnsureRegistered()
        {
            // Only the first caller gets past here; the flag stays 1 even if subscribing below
            // throws, so that subscription is never tried again.
            if (Interlocked.Exchange(ref registered, 1) != 0)
            {
                return;
            }
            try
            {
                // The factory runs each time EF resolves a strategy for the SqlClient provider on
                // any server, so it sees the current thread's Suspended value; false leaves config
                // file resolvers ahead of this one.
                DbConfiguration.Loaded += (s, e) => e.AddDependencyResolver(
                    new ExecutionStrategyResolver<IDbExecutionStrategy>(
                        "System.Data.SqlClient", null, () => Suspended ? (IDbExecutionStrategy)new DefaultExecutionStrategy() : new csSqlTransientRetryStrategy()),
                    false);
            }
            catch (InvalidOperationException)
            {
                // DbConfiguration already locked (a context was created first).
            }
        }

        /// <summary>
        /// EF6 retrying strategies reject user-started transactions, so wrap such work in a using
        /// on this scope. Scopes nest: with two open the depth is 2, and retrying resumes only
        /// after both are disposed.
        /// </summary>
        public static IDisposable Suspend()
        {
            suspendDepth++;
            return new Scope();
        }

        private sealed class Scope : IDisposable
        {
            /// <summary>
            /// Makes a second Dispose a no-op, so the depth drops only once.
            /// </summary>
            private bool disposed;

            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                suspendDepth--;
            }
        }
    }

    public class csSqlTransientRetryStrategy : DbExecutionStrategy
    {
        /// <summary>
        /// At most 3 retries, with delays between attempts capped at 5 seconds.
        /// </summary>
        public csSqlTransientRetryStrategy()
            : base(3, TimeSpan.FromSeconds(5))
        {
        }

        /// <summary>
        /// Walks the inner exception chain, so a SqlException wrapped by EF is still found. A
        /// TimeoutException anywhere retries, and unlisted error numbers fall through to the next
        /// error, then the next inner exception. Example: a wrapped SqlException with error 10054
        /// clears the pools and returns true.
        /// </summary>
        protected override bool ShouldRetryOn(Exception exception)
        {
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                if (e is TimeoutException)
                {
                    return true;
                }

                var sql = e as SqlException;
                if (sql == null)
                {
                    continue;
                }

                foreach (SqlError err in sql.Errors)
                {
                    switch (err.Number)
                    {
                        case -2:     // timeout
                        case -1:     // connection error
                        case 19:     // physical connection not usable
                        case 53:     // instance not found / network path
                        case 64:     // connection forcibly closed
                        case 121:    // semaphore timeout
                        case 233:    // no process on the other end of the pipe
                        case 1236:   // remote peer aborted the connection
                        case 10053:  // aborted by local software
                        case 10054:  // connection reset
                        case 10060:  // connection attempt timed out
                            FlushPools();
                            return true;
                        case 4060:   // cannot open database (failover / not ready)
                        case 10928: case 10929: // Azure resource limits
                        case 40197: case 40501: case 40613: // Azure transient
                            // No pool flush: the connection itself is still good.
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Drops pooled connections so the retry opens fresh ones; failures are swallowed so they
        /// cannot replace the retry decision.
        /// </summary>
        private static void FlushPools()
        {
            try { SqlConnection.ClearAllPools(); } catch { }
        }
    }

    public class analyticsEntities : DbContext
    {
        /// <summary>
        /// Runs before the first instance, so the hook is subscribed before EF loads its
        /// configuration.
        /// </summary>
        static analyticsEntities()
        {
            csDbRetry.EnsureRegistered();
        }

        public analyticsEntities()
            : base(csDbConfig.analyticsBaseStr)
        {
        }
        /// <summary>
        /// Throwing here stops EF building a Code First model, so the context needs a connection
        /// string that supplies its model.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            throw new UnintentionalCodeFirstException();
        }
        public virtual DbSet<Category> Category { get; set; }
        public virtual DbSet<Company> Company { get; set; }
        public virtual DbSet<Item> Item { get; set; }
        public virtual DbSet<Location> Location { get; set; }
        public virtual DbSet<MonitoringReport> MonitoringReport { get; set; }
        public virtual DbSet<MonitoringReportItem> MonitoringReportItem { get; set; }
        public virtual DbSet<naMaterial> naMaterial { get; set; }
        public virtual DbSet<Revision> Revision { get; set; }
        public virtual DbSet<SuperYachtData> SuperYachtData { get; set; }
        public virtual DbSet<WeightInfo> WeightInfo { get; set; }
        public virtual DbSet<Yacht> Yacht { get; set; }
        public virtual DbSet<LoadCondition> LoadCondition { get; set; }
        public virtual DbSet<Compartment> Compartment { get; set; }
        public virtual DbSet<Serialized> Serialized { get; set; }
        public virtual DbSet<LoadCase> LoadCase { get; set; }
        public virtual DbSet<LoadCaseItem> LoadCaseItem { get; set; }
        public virtual DbSet<TankInfoRelation> TankInfoRelation { get; set; }
        public virtual DbSet<LoadCaseLink> LoadCaseLink { get; set; }
        public virtual DbSet<CompartmentSnapshot> CompartmentSnapshot { get; set; }
        public virtual DbSet<LoadCaseItemSnapshot> LoadCaseItemSnapshot { get; set; }
        public virtual DbSet<LoadCaseLinkSnapshot> LoadCaseLinkSnapshot { get; set; }
        public virtual DbSet<LoadCaseRevision> LoadCaseRevision { get; set; }
        public virtual DbSet<LoadCaseSnapshot> LoadCaseSnapshot { get; set; }
        public virtual DbSet<RevisionSet> RevisionSet { get; set; }
        public virtual DbSet<TankInfoRelationSnapshot> TankInfoRelationSnapshot { get; set; }
        public virtual DbSet<WeightInfoSnapshot> WeightInfoSnapshot { get; set; }
        public virtual DbSet<SubCategory> SubCategory { get; set; }
        public virtual DbSet<WeightMaterial> WeightMaterial { get; set; }
        public virtual DbSet<WeightBaseMaterial> WeightBaseMaterial { get; set; }
    }
}
