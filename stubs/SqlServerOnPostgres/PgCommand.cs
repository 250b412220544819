// A stand-in for SqlCommand, written for this project: only the members EF and TorriTra call.
using System;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// A command that takes T-SQL, rewrites it for PostgreSQL when it runs (TSqlRewriter) and runs
    /// it through Npgsql. Boolean parameters go as 0 and 1, since bit columns are numbers here.
    /// </summary>
    public sealed class PgCommand : DbCommand
    {
        private readonly NpgsqlCommand inner = new NpgsqlCommand();
        private PgConnection connection;
        private PgTransaction transaction;
        private string commandText = "";

        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value ?? ""; }
        }

        public override int CommandTimeout
        {
            get { return inner.CommandTimeout; }
            set { inner.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return inner.CommandType; }
            set { inner.CommandType = value; }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return inner.UpdatedRowSource; }
            set { inner.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (PgConnection)value; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set { transaction = (PgTransaction)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return inner.Parameters; }
        }

        public override void Cancel()
        {
            inner.Cancel();
        }

        /// <summary>
        /// Prepare does nothing in this stub. SqlCommand.Prepare creates a prepared version of the
        /// command on the server.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return inner.CreateParameter();
        }

        public override int ExecuteNonQuery()
        {
            PrepareInner();
            return inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            PrepareInner();
            return inner.ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            PrepareInner();
            return new PgDataReader(inner.ExecuteReader(behavior));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Binds the Npgsql command to the open connection and transaction, rewrites the text and
        /// turns boolean parameter values into 0 and 1.
        /// </summary>
        private void PrepareInner()
        {
            if (connection == null || connection.Inner == null || connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("The command needs an open connection.");
            }
            inner.Connection = connection.Inner;
            // Nothing checks that the transaction belongs to this connection. SqlCommand throws
            // InvalidOperationException when it does not, or when the connection has a pending
            // local transaction and none is set.
            inner.Transaction = transaction == null ? null : transaction.Inner;
            inner.CommandText = CommandType == CommandType.Text ? TSqlRewriter.Rewrite(commandText) : commandText;
            // Unlike SqlCommand, which sends a bool as bit, a parameter whose value is true goes
            // as smallint 1 and false as 0. A parameter typed Boolean whose value is not a bool
            // only has its type changed to Int16.
            foreach (NpgsqlParameter p in inner.Parameters)
            {
                if (p.Value is bool)
                {
                    p.Value = (short)((bool)p.Value ? 1 : 0);
                    p.DbType = DbType.Int16;
                }
                else if (p.DbType == DbType.Boolean)
                {
                    p.DbType = DbType.Int16;
                }
            }
        }
    }
}
