// Stand-in for SQL Server, which can't be had here: an ADO.NET provider that is registered under
// the invariant name System.Data.SqlClient and runs the T-SQL that EF's SQL Server provider
// writes on PostgreSQL, translated by TSqlTranslator. Connection strings are Npgsql's.
using System;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace SqlServerStandIn
{
    public class PostgresClientFactory : DbProviderFactory
    {
        public static readonly PostgresClientFactory Instance = new PostgresClientFactory();

        public override DbConnection CreateConnection() => new PostgresConnection();
        public override DbCommand CreateCommand() => new PostgresCommand();
        public override DbParameter CreateParameter() => new NpgsqlParameter();
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new NpgsqlConnectionStringBuilder();
    }

    public class PostgresConnection : DbConnection
    {
        internal readonly NpgsqlConnection Inner = new NpgsqlConnection();

        public PostgresConnection()
        {
            Inner.StateChange += (sender, e) => OnStateChange(e);
        }

        public PostgresConnection(string connectionString) : this()
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => Inner.ConnectionString;
            set => Inner.ConnectionString = value;
        }

        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        /// <summary>
        /// Reports the PostgreSQL server's version, where SqlConnection reports SQL Server's.
        /// </summary>
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        protected override DbProviderFactory DbProviderFactory => PostgresClientFactory.Instance;

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        public override void Open() => Inner.Open();
        public override void Close() => Inner.Close();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            new PostgresTransaction(this, Inner.BeginTransaction(isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel));

        protected override DbCommand CreateDbCommand() => new PostgresCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class PostgresTransaction : DbTransaction
    {
        internal readonly NpgsqlTransaction Inner;
        private readonly PostgresConnection _connection;

        internal PostgresTransaction(PostgresConnection connection, NpgsqlTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        protected override DbConnection DbConnection => _connection;
        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Holds the T-SQL it was given and runs its PostgreSQL translation.
    /// </summary>
    public class PostgresCommand : DbCommand
    {
        internal readonly NpgsqlCommand Inner = new NpgsqlCommand();
        private PostgresConnection _connection;
        private PostgresTransaction _transaction;

        public override string CommandText { get; set; }

        public override int CommandTimeout
        {
            get => Inner.CommandTimeout;
            set => Inner.CommandTimeout = value;
        }

        public override CommandType CommandType
        {
            get => Inner.CommandType;
            set => Inner.CommandType = value;
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get => Inner.UpdatedRowSource;
            set => Inner.UpdatedRowSource = value;
        }

        protected override DbConnection DbConnection
        {
            get => _connection;
            set
            {
                _connection = (PostgresConnection) value;
                Inner.Connection = _connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => _transaction;
            set
            {
                _transaction = (PostgresTransaction) value;
                Inner.Transaction = _transaction?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => Inner.Parameters;

        protected override DbParameter CreateDbParameter() => new NpgsqlParameter();

        public override void Cancel() => Inner.Cancel();

        /// <summary>
        /// Empty body: nothing is prepared on the server, whereas SqlCommand.Prepare creates a
        /// prepared version of the command on SQL Server.
        /// </summary>
        public override void Prepare()
        {
        }

        private NpgsqlCommand Translated()
        {
            // Unlike SqlCommand, which sends CommandText as it is, this sends TSqlTranslator's
            // PostgreSQL version to the server. CommandText still reads back the T-SQL that was
            // set, and the translation is redone on every execution.
            Inner.CommandText = TSqlTranslator.Translate(CommandText);
            return Inner;
        }

        public override int ExecuteNonQuery() => Translated().ExecuteNonQuery();
        public override object ExecuteScalar() => Translated().ExecuteScalar();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Translated().ExecuteReader(behavior);

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
