/*
 * Runs or scripts the explicit migrations in a given directory, either up to the latest migration
 * or down to an empty database. Each method builds its own DbMigrator from this configuration.
 * Scripting wraps the migrator in MigratorScriptingDecorator, so the SQL is returned instead of
 * executed.
 */
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;

namespace DbEntities
{
    public class AbstractMigrationsConfiguration<T> : DbMigrationsConfiguration<T> where T : AbstractDbContext
    {
        protected AbstractMigrationsConfiguration(string migrationsDirectory)
        {
            // Only migration classes in the directory are applied. Model changes without a
            // migration are not generated automatically.
            AutomaticMigrationsEnabled = false;
            MigrationsDirectory = migrationsDirectory;
        }

        protected AbstractMigrationsConfiguration(System.Data.Entity.Infrastructure.DbConnectionInfo connectionInfo, string migrationsDirectory) : this(migrationsDirectory)
        {
            TargetDatabase = connectionInfo;
        }
        
        public void ExecutePendingMigrations()
        {
            var migrator = new DbMigrator(this);
            migrator.Update();
        }

        public string ScriptPendingMigrations()
        {
            var migrator = new MigratorScriptingDecorator(new DbMigrator(this));
            return migrator.ScriptUpdate(null, null);
        }
        
        public void RevertAllMigrations()
        {
            var migrator = new DbMigrator(this);
            migrator.Configuration.AutomaticMigrationDataLossAllowed = true;
            // Target "0" means before the first migration, so every migration's Down runs. Data
            // loss is allowed on this configuration first.
            migrator.Update("0");
        }

        public string ScriptRevertAllMigrations()
        {
            var migrator = new MigratorScriptingDecorator(new DbMigrator(this));
            return migrator.ScriptUpdate(null, "0");
        }

        protected override void Seed(T context)
        {
            context.SaveChanges();
        }
    }
}
