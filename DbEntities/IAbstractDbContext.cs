/*
 * Declares what callers get from a database context: saving or discarding tracked changes, a
 * connection check, a script of pending migrations, and generic or named access to entity sets.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Data.Entity.Validation;
using DbEntities.Migrations;
using log4net;

namespace DbEntities {

    /// <summary>
    /// Extends IDisposable, so whoever holds a context should dispose it when done, for example in
    /// a using block.
    /// </summary>
    public interface IAbstractDbContext : IDisposable {
        // standard
        int SaveChanges();
        void RejectChanges();
        bool CheckConnection();
        string ScriptPendingMigrations();

        // expose
        Database Database { get; }
        string GetTableName(Type type);
        DbSet<T> Set<T>() where T : class;
        void Detach(object entity);
        bool IsDetached<T>(T entity) where T : class;
        /// <summary>
        /// Exposes a concrete AbstractDbContext for callers that need more than this interface
        /// offers.
        /// </summary>
        AbstractDbContext Context { get; }

        // data
        DbSet<DbFile> Files { get; set; }
        DbSet<DbFileSet> FileSets { get; set; }
        DbSet<DbAccessToken> AccessTokens { get; set; }
        DbSet<DbDownload> Downloads { get; set; }
    }
}
