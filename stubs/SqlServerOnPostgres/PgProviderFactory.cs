// A stand-in for SqlClientFactory, written for this project: only the members EF calls.
using System.Data.Common;
using Npgsql;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// Makes the wrapping connections and commands, and plain Npgsql parameters.
    /// </summary>
    public sealed class PgProviderFactory : DbProviderFactory
    {
        public static readonly PgProviderFactory Instance = new PgProviderFactory();

        private PgProviderFactory()
        {
        }

        public override DbConnection CreateConnection()
        {
            return new PgConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new PgCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new NpgsqlParameter();
        }
    }
}
