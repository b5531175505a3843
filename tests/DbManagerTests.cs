using System.IO;
using Xunit;

namespace Tests
{
    public class DbManagerTests
    {
        /// <summary>
        /// Joins the dbo.File column names alphabetically with commas, so the schema check is one
        /// string comparison that does not depend on column order.
        /// </summary>
        private const string FileColumns = "SELECT string_agg(column_name, ',' ORDER BY column_name) FROM information_schema.columns WHERE table_schema = 'dbo' AND table_name = 'File'";

        [Fact]
        public void UpdateCreatesTheEntitySchemaAndHasNothingLeftToDoAfterwards()
        {
            var database = Database.NewDatabaseName();
            try
            {
                Assert.Equal(0, Database.RunDbManager("-op=update", "-cm=MsSql", "-cs=" + Database.ConnectionString(database)));
                Assert.Equal("ApplicationId,EncryptionIdentifier,FileSetId,Id,Length,MimeType,Name,Path", Database.Scalar(database, FileColumns));

                // A repeated update must also succeed. The history table then holds 3 rows, the
                // count the test relies on.
                Assert.Equal(0, Database.RunDbManager("-op=update", "-cm=MsSql", "-cs=" + Database.ConnectionString(database)));
                Assert.Equal(3L, Database.Scalar(database, "SELECT count(*) FROM dbo.\"__MigrationHistory\""));
            }
            finally
            {
                Database.Drop(database);
            }
        }

        [Fact]
        public void UpdateWithOutputFileWritesTheScriptAndLeavesTheDatabaseAlone()
        {
            var database = Database.NewDatabaseName();
            using (var temp = new TempFolder())
            {
                // With -outputFile the script goes to the file. The database is not created, as
                // the Exists check below confirms.
                Assert.Equal(0, Database.RunDbManager("-op=update", "-cm=MsSql", "-cs=" + Database.ConnectionString(database), "-outputFile=" + temp.File("update.sql")));

                Assert.Contains("CREATE TABLE [dbo].[FileSet]", File.ReadAllText(temp.File("update.sql")));
                Assert.Contains("[MaximumDownloads] [int]", File.ReadAllText(temp.File("update.sql")));
                Assert.False(Database.Exists(database));
            }
        }

        [Fact]
        public void RevertDeletesTheDatabase()
        {
            var database = Database.NewDatabaseName();
            // There is no finally here because the revert itself must delete the database.
            Assert.Equal(0, Database.RunDbManager("-op=update", "-cm=MsSql", "-cs=" + Database.ConnectionString(database)));

            Assert.Equal(0, Database.RunDbManager("-op=revert", "-cm=MsSql", "-cs=" + Database.ConnectionString(database)));
            Assert.False(Database.Exists(database));
        }

        [Fact]
        public void CollationIsGivenToTheCreatedDatabase()
        {
            var database = Database.NewDatabaseName();
            try
            {
                // The collation given as -sqlServerCollation must show up as the PostgreSQL
                // database's datcollate.
                Assert.Equal(0, Database.RunDbManager("-op=update", "-cm=MsSql", "-cs=" + Database.ConnectionString(database), "-sqlServerCollation=C"));
                Assert.Equal("C", Database.Scalar("postgres", "SELECT datcollate FROM pg_database WHERE datname = @name", ("name", database)));
            }
            finally
            {
                Database.Drop(database);
            }
        }

        [Fact]
        public void MissingArgumentsAndUnknownOperationsReturnTheirCodes()
        {
            // Each call leaves out one required argument or names an unknown operation. No -op
            // gives -4, no -cm gives -2, no -cs gives -3, and -op=merge gives -1.
            Assert.Equal(-4, Database.RunDbManager("-cm=MsSql", "-cs=x"));
            Assert.Equal(-2, Database.RunDbManager("-op=update", "-cs=x"));
            Assert.Equal(-3, Database.RunDbManager("-op=update", "-cm=MsSql"));
            Assert.Equal(-1, Database.RunDbManager("-op=merge", "-cm=MsSql", "-cs=x"));
        }
    }
}
