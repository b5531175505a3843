using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.Entity.Infrastructure.Interception;

namespace DbEntities.MsSql
{
    public class MsSqlDbContext : AbstractDbContext
    {
        private readonly CreateDatabaseCollationInterceptor _collationInterceptor;

        static MsSqlDbContext()
        {
            // A null initializer means EF never creates or checks the database, so the schema
            // comes only from migrations.
            Database.SetInitializer<MsSqlDbContext>(null);
        }

        public MsSqlDbContext(string connectionString, string collation) : base(GetDbConnection(connectionString))
        {
            if (!string.IsNullOrWhiteSpace(collation))
            {
                // Registration is process-wide; the interceptor is removed again when this context
                // is disposed.
                _collationInterceptor = new CreateDatabaseCollationInterceptor(collation);
                DbInterception.Add(_collationInterceptor);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (_collationInterceptor != null)
            {
                DbInterception.Remove(_collationInterceptor);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Without a connection, EF finds the connection string by its naming convention.
        /// </summary>
        public MsSqlDbContext()
        {

        }

        public static DbConnection GetDbConnection(string connectionString)
        {
            // The connection is returned unopened, and the context that receives it takes
            // ownership. The provider is the one registered as System.Data.SqlClient, which is
            // SqlClient unless EF's configuration names another.
            var con = DbConfiguration.DependencyResolver.GetService<DbProviderFactory>("System.Data.SqlClient").CreateConnection();
            con.ConnectionString = connectionString;
            return con;
        }
    }
}
