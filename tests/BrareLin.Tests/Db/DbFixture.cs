using System;
using System.Data.Entity;
using System.IO;
using Npgsql;
using SqlServerOnPostgres;
using TorriTra;
using Xunit;

namespace BrareLin.Tests.Db
{
    /// <summary>
    /// The database tests share one fresh database and run one after another.
    /// </summary>
    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DbFixture>
    {
    }

    /// <summary>
    /// Sets EF up as the host would, once per process: csDbRetry's resolver first (it must be in
    /// place before the configuration loads), then the PostgreSQL-backed configuration, then the
    /// early lock that csEfBootstrap does on plug-in load.
    /// </summary>
    public static class TestDatabase
    {
        private static readonly object Gate = new object();
        private static bool configured;

        public static void EnsureConfigured()
        {
            lock (Gate)
            {
                if (configured)
                {
                    return;
                }
                configured = true;
                csDbRetry.EnsureRegistered();
                DbConfiguration.SetConfiguration(new SqlServerOnPostgresConfiguration());
                csEfBootstrap.LockConfigurationEarly();
            }
        }

        /// <summary>
        /// An Npgsql connection string from PGHOST, PGPORT, PGUSER and PGPASSWORD, with the local
        /// test role brarelin/brarelin on 127.0.0.1 as the default.
        /// </summary>
        public static string ConnectionString(string database)
        {
            var b = new NpgsqlConnectionStringBuilder
            {
                Host = Env("PGHOST", "127.0.0.1"),
                Port = int.Parse(Env("PGPORT", "5432")),
                Username = Env("PGUSER", "brarelin"),
                Password = Env("PGPASSWORD", "brarelin"),
                Database = database
            };
            return b.ConnectionString;
        }

        /// <summary>
        /// The entity connection string a valid licence would give, for the named model.
        /// </summary>
        public static string EntityConnectionString(string model, string database)
        {
            return "metadata=res://*/" + model + ".csdl|res://*/" + model + ".ssdl|res://*/" + model + ".msl;"
                + "provider=System.Data.SqlClient;provider connection string=\"" + ConnectionString(database) + "\"";
        }

        private static string Env(string name, string fallback)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }
    }

    /// <summary>
    /// A fresh database made from stubs/SqlServerOnPostgres/schema.sql, with one company, two
    /// hull materials, three categories and two subcategories, and csDbConfig set as a valid
    /// licence sets it. The database is dropped at the end.
    /// </summary>
    public sealed class DbFixture : IDisposable
    {
        public DbFixture()
        {
            TestDatabase.EnsureConfigured();
            Database = "brarelin_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Exec("postgres", "CREATE DATABASE \"" + Database + "\"");
            Exec(Database, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));

            CompanyId = Scalar("INSERT INTO dbo.\"Company\" (\"Name\") VALUES ('Yard') RETURNING \"ID\"");
            OtherCompanyId = Scalar("INSERT INTO dbo.\"Company\" (\"Name\") VALUES ('Other') RETURNING \"ID\"");
            SteelId = Scalar("INSERT INTO dbo.\"naMaterial\" (\"Name\", \"CompanyID\") VALUES ('Steel', " + CompanyId + ") RETURNING \"ID\"");
            AluminiumId = Scalar("INSERT INTO dbo.\"naMaterial\" (\"Name\", \"CompanyID\") VALUES ('Aluminium', " + CompanyId + ") RETURNING \"ID\"");
            HullCategoryId = Scalar("INSERT INTO dbo.\"Category\" (\"Name\", \"CompanyID\", \"Order\") VALUES ('Hull', " + CompanyId + ", 2) RETURNING \"ID\"");
            Scalar("INSERT INTO dbo.\"Category\" (\"Name\", \"CompanyID\", \"Order\") VALUES ('Fuel Tank', " + CompanyId + ", 1) RETURNING \"ID\"");
            Scalar("INSERT INTO dbo.\"Category\" (\"Name\", \"CompanyID\", \"Order\") VALUES ('Deck', " + CompanyId + ", NULL) RETURNING \"ID\"");
            PlatingSubId = Scalar("INSERT INTO dbo.\"SubCategory\" (\"Name\", \"MainCategoryID\") VALUES ('Plating', " + HullCategoryId + ") RETURNING \"ID\"");
            Scalar("INSERT INTO dbo.\"SubCategory\" (\"Name\", \"MainCategoryID\") VALUES ('Frames', " + HullCategoryId + ") RETURNING \"ID\"");

            csDbConfig.analyticsBaseStr = TestDatabase.EntityConnectionString("ModelMHSAnalytics", Database);
            csDbConfig.hydroStabBaseStr = TestDatabase.EntityConnectionString("ModelHydroStabGeneral", Database);
            csDbConfig.companyId = CompanyId;
            csDbConfig.DatabaseDisabled = false;
        }

        public string Database { get; private set; }
        public int CompanyId { get; private set; }
        public int OtherCompanyId { get; private set; }
        public int SteelId { get; private set; }
        public int AluminiumId { get; private set; }
        public int HullCategoryId { get; private set; }
        public int PlatingSubId { get; private set; }

        /// <summary>
        /// Runs SQL on the test database directly, past EF, for set-up and checks.
        /// </summary>
        public void Exec(string sql)
        {
            Exec(Database, sql);
        }

        /// <summary>
        /// The first column of the first row as an int (0 for no row or NULL).
        /// </summary>
        public int Scalar(string sql)
        {
            using (var c = new NpgsqlConnection(TestDatabase.ConnectionString(Database)))
            {
                c.Open();
                using (var cmd = new NpgsqlCommand(sql, c))
                {
                    object v = cmd.ExecuteScalar();
                    return v == null || v is DBNull ? 0 : Convert.ToInt32(v);
                }
            }
        }

        public void Dispose()
        {
            NpgsqlConnection.ClearAllPools();
            try
            {
                Exec("postgres", "DROP DATABASE IF EXISTS \"" + Database + "\" WITH (FORCE)");
            }
            catch (NpgsqlException)
            {
                // A database left behind only costs disk space; the next run makes its own.
            }
        }

        private static void Exec(string database, string sql)
        {
            using (var c = new NpgsqlConnection(TestDatabase.ConnectionString(database)))
            {
                c.Open();
                using (var cmd = new NpgsqlCommand(sql, c))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
