using DbEntities.Migrations;

namespace DbEntities.MsSql.Migrations
{
    /// <summary>
    /// Migrations are read from the MsSql\Migrations folder. The two constructors differ only in
    /// whether a SQL Server connection, through the System.Data.SqlClient provider, is supplied
    /// explicitly from a connection string.
    /// </summary>
    public class MsSqlMigrationsConfiguration
        : AbstractMigrationsConfiguration<MsSqlDbContext>
    {
        /// <summary>
        /// Directory of migrations.
        /// </summary>
        public const string MigrationDirectoryString = @"MsSql\Migrations";

        /// <summary>
        /// Create the MigrationsConfiguration with migration directory and ConnectionInfo with connection string.
        /// </summary>
        /// <param name="connectionString">Connection string to resolve.</param>
        public MsSqlMigrationsConfiguration(string connectionString)
            : base(new System.Data.Entity.Infrastructure.DbConnectionInfo(connectionString, "System.Data.SqlClient"), MigrationDirectoryString)
        {

        }

        /// <summary>
        /// Create the MigrationsConfiguration with migration directory.  The DbContext must be resolvable with a parameterless constructor.
        /// </summary>
        public MsSqlMigrationsConfiguration()
            : base(MigrationDirectoryString)
        {

        }
    }
}
