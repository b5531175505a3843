/*
 * Entity Framework context base that exposes the file, file set, access token and download tables
 * and routes provider-specific work to MsSqlDbContext. Callers normally get an instance through
 * CreateDbContext. It picks the subclass by connection type and records the connection string. The
 * migration methods later hand that string to a fresh MsSqlMigrationsConfiguration. On top of the
 * standard DbContext it adds a connection check, logging of validation errors on save, in-memory
 * rollback and detaching, and a table-name lookup whose results are cached in a static dictionary
 * shared by all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Linq;
using DbEntities.MsSql;
using DbEntities.MsSql.Migrations;
using log4net;

namespace DbEntities
{
    public abstract class AbstractDbContext : DbContext, IAbstractDbContext
    {
        private static readonly ILog SLog;

        /// <summary>
        /// Cache for GetTableName, keyed by CLR entity type. It is static, so it is filled once per
        /// process and reused by every context and subclass.
        /// </summary>
        public static ConcurrentDictionary<Type, string> TableNames;

        protected AbstractDbContext(DbConnection dbConnection)
            : base(dbConnection, contextOwnsConnection: true)
        {
            _Id = Guid.NewGuid();
        }

        protected AbstractDbContext()
        {
            _Id = Guid.NewGuid();
        }

        static AbstractDbContext()
        {
            SLog = LogManager.GetLogger(nameof(AbstractDbContext));
            TableNames = new ConcurrentDictionary<Type, string>();
        }

        #region Fields

        private Guid _Id;

        public DbSet<DbFile> Files { get; set; }
        public DbSet<DbFileSet> FileSets { get; set; }
        public DbSet<DbAccessToken> AccessTokens { get; set; }
        public DbSet<DbDownload> Downloads { get; set; }

        Database IAbstractDbContext.Database => base.Database;

        AbstractDbContext IAbstractDbContext.Context => this;

        private string _connectionString;

        #endregion

        /// <summary>
        /// Connects to database trying to open connection
        /// </summary>
        /// <returns>True: Connection works sucessfully</returns>
        public bool CheckConnection()
        {
            SLog.Debug("Try checking database connection");
            // Never returns false. A failed open is logged and the original exception is rethrown
            // to the caller.
            try
            {
                Database.Connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                SLog.Error("Error while checking connection:", ex);
                throw;
            }
        }



        /// <summary>
        /// Dynamically creates an object instance of <see cref="AbstractDbContext"/> which represents the given connectionType.
        /// </summary>
        /// <param name="connectionType">
        /// The connection type of the target database. Use i.e. "MsSql"
        /// NOTE: Case doesn't matter
        /// </param>
        /// <param name="connectionString">The connection string of the target database</param>
        /// <param name="additionalDbParameter">Additional database core parameters. Depend on the specific database provider.</param>
        /// <returns></returns>
        public static AbstractDbContext CreateDbContext(string connectionType, string connectionString, object additionalDbParameter = null)
        {
            AbstractDbContext dbContext = null;
            // Matching ignores case, so "mssql" and "MSSQL" both select the SQL Server context.
            // The optional parameter is cast to string and passed on as the collation, so a
            // non-string value throws InvalidCastException, while null passes through as null.
            if (connectionType.Equals("MsSql", StringComparison.InvariantCultureIgnoreCase)) {
                dbContext = new MsSqlDbContext(connectionString, (string) additionalDbParameter);
            }

            if ( dbContext == null )
            {
                throw new NotSupportedException($"connectionType '{connectionType}' is not supported.");
            }

            // Set only on this path. The migration methods read this field to build their
            // configuration.
            dbContext._connectionString = connectionString;

            return dbContext;
        }

        public static DbConnection GetDbConnection(string connectionType, string connectionString)
        {
            // Unlike CreateDbContext, an unknown type here ends in NotImplementedException rather
            // than NotSupportedException.
            if (connectionType.Equals("MsSql", StringComparison.InvariantCultureIgnoreCase))
            {
                return MsSqlDbContext.GetDbConnection(connectionString);
            }

            throw new NotImplementedException();
        }

        public void SeedConfiguration()
        {
        }

        #region Migrations

        public void RunPendingMigrations()
        {
            // Each migration method builds a new MsSqlMigrationsConfiguration from the stored
            // connection string. Any other subclass falls through to NotImplementedException.
            if (this is MsSqlDbContext)
            {
                new MsSqlMigrationsConfiguration(_connectionString).ExecutePendingMigrations();
                return;
            }

            throw new NotImplementedException();
        }

        public string ScriptPendingMigrations()
        {
            if (this is MsSqlDbContext)
            {
                return new MsSqlMigrationsConfiguration(_connectionString).ScriptPendingMigrations();
            }

            throw new NotImplementedException();
        }

        public void RevertAllMigrations()
        {
            if (this is MsSqlDbContext)
            {
                new MsSqlMigrationsConfiguration(_connectionString).RevertAllMigrations();
                return;
            }

            throw new NotImplementedException();
        }

        public string ScriptRevertAllMigrations()
        {
            if (this is MsSqlDbContext)
            {
                return new MsSqlMigrationsConfiguration(_connectionString).ScriptRevertAllMigrations();
            }

            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// Prior to calling this, all entities must be queried with tracking enabled (By default)
        /// This will detach persisted entities which cannot be erased automatically,
        /// due to cascade deletion relations in the database.
        /// </summary>
        public void Detach(object entity)
        {
            // Goes through the underlying ObjectContext. The entity then stops being tracked, so
            // SaveChanges neither updates nor deletes it.
            var ctx = ((IObjectContextAdapter) this).ObjectContext;
            ctx.Detach(entity);
        }

        /// <summary>
        /// Drops every tracked entity, so later queries read them again from the database.
        /// </summary>
        public void Invalidate()
        {
            // ToList copies the entries first, because detaching removes them from the tracker
            // that is being enumerated.
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                entry.State = EntityState.Detached;
            }
        }

        public bool IsDetached<T>(T entity) where T : class
        {
            // An instance this context does not track simply reports Detached.
            return Entry(entity).State == EntityState.Detached;
        }

        public override int SaveChanges()
        {
            try
            {
                // Only validation failures are caught here. They are logged with the per-property
                // breakdown from GetExceptionMessage and rethrown unchanged, and any other
                // exception passes straight through.
                return base.SaveChanges();
            }
            catch (DbEntityValidationException ex)
            {
                SLog.Error("Error while validating entity:" + Environment.NewLine+ex.GetExceptionMessage(), ex );
                throw;
            }
        }

        public void RejectChanges()
        {
            // Reverts in memory only, with no database call. Edited entities get their original
            // values back, new ones are dropped from tracking and pending deletions are cancelled.
            // Unchanged and Detached entries are left as they are.
            foreach (var entry in ChangeTracker.Entries())
            {
                switch (entry.State)
                {
                    case EntityState.Modified:
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                        break;
                    case EntityState.Added:
                        entry.State = EntityState.Detached;
                        break;
                    case EntityState.Deleted:
                        entry.State = EntityState.Unchanged;
                        break;
                }
            }
        }

        /// <summary>
        /// Gets the physical table name behind the entity
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public String GetTableName(Type type)
        {
            // A hit in the shared cache skips the metadata walk entirely.
            if ( TableNames.ContainsKey( type )) {
                return TableNames[type];
            }

            // Walks three metadata spaces: first the object-space entity type whose CLR type
            // matches, then the conceptual entity set with the same type name, then that set's
            // store mapping. Each Single throws if the type is unmapped or maps to more than one
            // set, type mapping or fragment.
            var metadata = ((IObjectContextAdapter)this).ObjectContext.MetadataWorkspace;
            var objectItemCollection = (ObjectItemCollection)metadata.GetItemCollection(DataSpace.OSpace);
            //Get entity type from mapping
            var entityType = metadata.GetItems<EntityType>(DataSpace.OSpace)
                .Single(e => objectItemCollection.GetClrType(e) == type);
            //Get entityset from   
            var entitySet = metadata.GetItems<EntityContainer>(DataSpace.CSpace)
                .Single()
                .EntitySets
                .Single(s => s.ElementType.Name == entityType.Name);

            //Get table name from store mapping
            var entitySetMapping =
                 metadata.GetItems<EntityContainerMapping>(DataSpace.CSSpace).Single().EntitySetMappings.Single(s => s.EntitySet == entitySet);
            // Prefers the store set's "Table" metadata value and falls back to the store set's own
            // name when that value is null.
            var table = (string) entitySetMapping.EntityTypeMappings.Single().Fragments.Single().StoreEntitySet.MetadataProperties["Table"].Value ?? entitySetMapping.EntityTypeMappings.Single().Fragments.Single().StoreEntitySet.Name;

            TableNames[type] = table;
            return table;
        }
    }
}
