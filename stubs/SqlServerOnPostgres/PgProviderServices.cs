// A stand-in for SQL Server's provider services, written for this project: only what EF calls.
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.SqlServer;
using Npgsql;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// Hands EF the SQL Server 2012 manifest and the SQL that EF's own SqlProviderServices builds,
    /// with each command turned into a PgCommand so that it runs on the wrapping connection.
    /// </summary>
    public sealed class PgProviderServices : DbProviderServices
    {
        public static readonly PgProviderServices Instance = new PgProviderServices();

        private PgProviderServices()
        {
        }

        private static DbProviderServices Sql
        {
            get { return SqlProviderServices.Instance; }
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            return new PgCommandDefinition(Sql.CreateCommandDefinition(providerManifest, commandTree));
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return "2012";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return Sql.GetProviderManifest(manifestToken);
        }

        /// <summary>
        /// Copies each SQL Server command of the inner definition into a PgCommand: text, type
        /// and parameters with their names, types, directions and values.
        /// </summary>
        private sealed class PgCommandDefinition : DbCommandDefinition
        {
            private readonly DbCommandDefinition inner;

            public PgCommandDefinition(DbCommandDefinition inner)
            {
                this.inner = inner;
            }

            public override DbCommand CreateCommand()
            {
                using (DbCommand source = inner.CreateCommand())
                {
                    var command = new PgCommand { CommandText = source.CommandText, CommandType = source.CommandType };
                    foreach (DbParameter p in source.Parameters)
                    {
                        command.Parameters.Add(new NpgsqlParameter
                        {
                            ParameterName = p.ParameterName,
                            DbType = p.DbType,
                            Direction = p.Direction,
                            IsNullable = p.IsNullable,
                            Value = p.Value
                        });
                    }
                    return command;
                }
            }
        }
    }
}
