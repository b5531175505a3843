using System.Data.Entity.Migrations;

namespace DbEntities.Migrations
{
    /// <summary>
    /// Default migrations configuration with automatic migrations disabled and no seeding.
    /// </summary>
    internal sealed class Configuration : DbMigrationsConfiguration<AbstractDbContext>
    {
        public Configuration()
        {
            // Schema changes must come from explicit migration classes and are never applied
            // automatically.
            AutomaticMigrationsEnabled = false;
        }

        protected override void Seed(AbstractDbContext dbContext)
        {

        }
    }
}
