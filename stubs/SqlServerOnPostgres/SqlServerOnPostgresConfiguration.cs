// A stand-in for the host's SQL Server set-up, written for this project: only what TorriTra's
// contexts need. It serves the invariant name System.Data.SqlClient from PostgreSQL.
using System.Data.Entity;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// Registers, for System.Data.SqlClient, a provider factory whose connections and commands
    /// run on PostgreSQL, and provider services that build SQL as EF does for SQL Server. Set it
    /// once with DbConfiguration.SetConfiguration before the first context.
    /// </summary>
    public class SqlServerOnPostgresConfiguration : DbConfiguration
    {
        public const string InvariantName = "System.Data.SqlClient";

        public SqlServerOnPostgresConfiguration()
        {
            SetProviderFactory(InvariantName, PgProviderFactory.Instance);
            SetProviderServices(InvariantName, PgProviderServices.Instance);
        }
    }
}
