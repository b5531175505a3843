// Part of the SQL Server stand-in (see PostgresClient.cs): EF's provider services for it. Queries
// and migrations are written by EF's own SQL Server provider; databases are made and dropped on
// the PostgreSQL server.
using System;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.Entity.Migrations.Sql;
using System.Data.Entity.SqlServer;
using Npgsql;

namespace SqlServerStandIn
{
    public class PostgresProviderServices : DbProviderServices
    {
        public const string InvariantName = "System.Data.SqlClient";
        public static readonly PostgresProviderServices Instance = new PostgresProviderServices();

        private PostgresProviderServices()
        {
            AddDependencyResolver(new SingletonDependencyResolver<Func<MigrationSqlGenerator>>(() => new SqlServerMigrationSqlGenerator(), InvariantName));
        }

        /// <summary>
        /// A fixed token. EF's own SQL Server provider derives the token from the version of the
        /// server it connects to, while this stub always answers "2008" and never opens the
        /// connection.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection) => "2008";

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) =>
            SqlProviderServices.Instance.GetProviderManifest(manifestToken);

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree) =>
            new PostgresCommandDefinition(SqlProviderServices.Instance.CreateCommandDefinition(providerManifest, commandTree));

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            using (var maintenance = MaintenanceConnection(connection))
            using (var command = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", maintenance))
            {
                command.Parameters.AddWithValue("name", connection.Database);
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Sends "create database [name]" through EF's interception, as SQL Server's provider
        /// does, so interceptors can add to it; then adds the dbo schema.
        /// </summary>
        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            using (var maintenance = new PostgresConnection(MaintenanceConnectionString(connection)))
            using (var command = maintenance.CreateCommand())
            {
                maintenance.Open();
                command.CommandText = "create database " + TSqlTranslator.QuoteName(connection.Database);
                DbInterception.Dispatch.Command.NonQuery(command, new DbCommandInterceptionContext());
            }

            // SQL Server gives every new database a dbo schema, but a new PostgreSQL database has
            // none, so it is made here on a connection to the database just created.
            using (var created = new NpgsqlConnection(connection.ConnectionString))
            using (var command = new NpgsqlCommand("CREATE SCHEMA IF NOT EXISTS dbo", created))
            {
                created.Open();
                command.ExecuteNonQuery();
            }
        }

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            NpgsqlConnection.ClearAllPools();
            using (var maintenance = MaintenanceConnection(connection))
            using (var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{connection.Database.Replace("\"", "\"\"")}\" WITH (FORCE)", maintenance))
            {
                command.ExecuteNonQuery();
            }
        }

        private static string MaintenanceConnectionString(DbConnection connection) =>
            new NpgsqlConnectionStringBuilder(connection.ConnectionString) { Database = "postgres", Pooling = false }.ConnectionString;

        private static NpgsqlConnection MaintenanceConnection(DbConnection connection)
        {
            var maintenance = new NpgsqlConnection(MaintenanceConnectionString(connection));
            maintenance.Open();
            return maintenance;
        }
    }

    /// <summary>
    /// Registers the stand-in with EF under System.Data.SqlClient: its connection factory and its
    /// provider services. A configuration file names it in entityFramework/@codeConfigurationType.
    /// </summary>
    public class StandInConfiguration : DbConfiguration
    {
        public StandInConfiguration()
        {
            SetProviderFactory(PostgresProviderServices.InvariantName, PostgresClientFactory.Instance);
            SetProviderServices(PostgresProviderServices.InvariantName, PostgresProviderServices.Instance);
        }
    }

    /// <summary>
    /// Copies the text and parameters of the command that SQL Server's provider defines onto a
    /// stand-in command.
    /// </summary>
    public class PostgresCommandDefinition : DbCommandDefinition
    {
        private readonly DbCommandDefinition _sqlServerDefinition;

        public PostgresCommandDefinition(DbCommandDefinition sqlServerDefinition)
        {
            _sqlServerDefinition = sqlServerDefinition;
        }

        public override DbCommand CreateCommand()
        {
            var sqlCommand = _sqlServerDefinition.CreateCommand();
            var command = new PostgresCommand { CommandText = sqlCommand.CommandText, CommandType = sqlCommand.CommandType };
            foreach (DbParameter sqlParameter in sqlCommand.Parameters)
            {
                // Only name, DbType, direction, nullability and value are carried over. Any Size,
                // Precision or Scale on the SQL Server provider's parameters is not copied.
                command.Parameters.Add(new NpgsqlParameter
                {
                    ParameterName = sqlParameter.ParameterName,
                    DbType = sqlParameter.DbType,
                    Direction = sqlParameter.Direction,
                    IsNullable = sqlParameter.IsNullable,
                    Value = sqlParameter.Value
                });
            }
            return command;
        }
    }
}
