// A stand-in for SqlConnection, written for this project: only the members EF and TorriTra call.
using System;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// A connection that keeps its connection string as given and makes the Npgsql connection
    /// only when opened, so a SQL Server style string can be held without failing. Unqualified
    /// table names resolve in schema dbo.
    /// </summary>
    public sealed class PgConnection : DbConnection
    {
        private string connectionString = "";
        private NpgsqlConnection inner;

        /// <summary>
        /// The open Npgsql connection, or null before Open.
        /// </summary>
        internal NpgsqlConnection Inner
        {
            get { return inner; }
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                if (inner != null && inner.State != ConnectionState.Closed)
                {
                    throw new InvalidOperationException("The connection string cannot change while the connection is open.");
                }
                DropInner();
                connectionString = value ?? "";
            }
        }

        public override string Database
        {
            get { return ReadKey("Database", "Initial Catalog"); }
        }

        public override string DataSource
        {
            get { return ReadKey("Host", "Server", "Data Source"); }
        }

        public override string ServerVersion
        {
            get { return inner != null && inner.State == ConnectionState.Open ? inner.ServerVersion : ""; }
        }

        public override ConnectionState State
        {
            get { return inner == null ? ConnectionState.Closed : inner.State; }
        }

        protected override DbProviderFactory DbProviderFactory
        {
            get { return PgProviderFactory.Instance; }
        }

        public override void Open()
        {
            if (inner == null)
            {
                var builder = new NpgsqlConnectionStringBuilder(connectionString);
                if (string.IsNullOrEmpty(builder.SearchPath))
                {
                    builder.SearchPath = "dbo";
                }
                inner = new NpgsqlConnection(builder.ConnectionString);
                // EF watches the state of the connection it was given, so the inner changes are
                // passed on.
                inner.StateChange += (sender, e) => OnStateChange(e);
            }
            inner.Open();
        }

        public override void Close()
        {
            if (inner != null)
            {
                inner.Close();
            }
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (inner == null || inner.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("The connection is not open.");
            }
            var level = isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel;
            return new PgTransaction(this, inner.BeginTransaction(level));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new PgCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DropInner();
            }
            base.Dispose(disposing);
        }

        private void DropInner()
        {
            if (inner != null)
            {
                inner.Dispose();
                inner = null;
            }
        }

        /// <summary>
        /// The first of the given keys found in the connection string, or an empty string.
        /// </summary>
        private string ReadKey(params string[] keys)
        {
            try
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                foreach (var key in keys)
                {
                    object value;
                    if (builder.TryGetValue(key, out value) && value != null)
                    {
                        return value.ToString();
                    }
                }
            }
            catch (ArgumentException)
            {
            }
            return "";
        }
    }
}
