/*
 * Tests the running service's reaction to edits of its configuration file. Each test changes the
 * text, waits for the service to reload it, checks the behaviour through Api and Database, and
 * then writes the original back.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Edits the running service's _global.xml in place, as an operator would, and puts it back.
    /// </summary>
    public class ServiceConfigurationTests
    {
        /// <summary>
        /// The original text is restored in finally even when the check fails. The 3 s sleeps after
        /// each write are the time the service has to pick up the change.
        /// </summary>
        private static void WithConfiguration(Func<string, string> edit, Action check)
        {
            var original = File.ReadAllText(Api.ConfigFile);
            try
            {
                File.WriteAllText(Api.ConfigFile, edit(original));
                Thread.Sleep(3000);
                check();
            }
            finally
            {
                File.WriteAllText(Api.ConfigFile, original);
                Thread.Sleep(3000);
            }
        }

        [Fact]
        public void EditedConfigurationIsUsedWithoutARestart()
        {
            // Adds a second token for app two; System/Index must then report the new token as
            // valid.
            WithConfiguration(config => config.Replace("<token>app-two-token</token>", "<token>app-two-token</token><token>app-two-added-token</token>"),
                () => Assert.True((bool) Api.Send(HttpMethod.Get, "System/Index", "app-two-added-token").Body["Result"]["ApplicationTokenValid"]));
        }

        [Fact]
        public void StorageFailureAnswersItsOwnErrorAndKeepsNoFileRow()
        {
            // The file set is created before the edit, while the storage location can still be
            // reached.
            var fileSetId = Api.CreateFileSet("app-three-token", "Unreachable vault");
            // Nothing listens on port 9, so storage calls fail. The error id must name
            // HttpRequestException, and no File row may remain.
            WithConfiguration(config => config.Replace("<location>http://127.0.0.1:8200</location>", "<location>http://127.0.0.1:9</location>"), () =>
            {
                Assert.Equal("Unknown (HttpRequestException)", (string) Api.AddFile("app-three-token", fileSetId, "contract.txt", new byte[] { 1 })["ErrorId"]);
                Assert.Equal(0L, Database.Scalar(Api.ServiceDatabase, "SELECT count(*) FROM dbo.\"File\" WHERE \"FileSetId\" = @id", ("id", fileSetId)));
            });
        }

        [Fact]
        public void CleanupJobRemovesExpiredSetsWithTheirFiles()
        {
            var fileSetId = Api.CreateFileSet(Api.AppOne, "Expiring");
            Api.AddFile(Api.AppOne, fileSetId, "contract.txt", new byte[] { 1, 2, 3 });
            Api.Expire(fileSetId);
            // The folder is the storage root, the first two characters of the id, the next two,
            // then the full id; for example "3f2a…" gives AppOneStorage/3f/2a/3f2a….
            var folder = Path.Combine(Api.AppOneStorage, fileSetId.ToString().Substring(0, 2), fileSetId.ToString().Substring(2, 2), fileSetId.ToString());

            // 0.0005 hours is 1.8 seconds, so the job runs within the waits.
            WithConfiguration(config => config.Replace("<cleanupIntervalInHours>1</cleanupIntervalInHours>", "<cleanupIntervalInHours>0.0005</cleanupIntervalInHours>"), () =>
            {
                Thread.Sleep(3000);
                Assert.Equal(0L, Database.Scalar(Api.ServiceDatabase, "SELECT count(*) FROM dbo.\"FileSet\" WHERE \"Id\" = @id", ("id", fileSetId)));
                Assert.False(Directory.Exists(folder));

                // A half-written save is refused, and the previous configuration's job keeps running.
                File.WriteAllText(Api.ConfigFile, File.ReadAllText(Api.ConfigFile).Substring(0, 300));
                // The first 300 characters are not a complete XML document, so the service must
                // reject this save.
                Thread.Sleep(1000);
                var laterSetId = Api.CreateFileSet(Api.AppOne, "Expiring later");
                Api.Expire(laterSetId);
                // Four seconds covers at least two 1.8-second runs, so removing the later set
                // proves the earlier job is still running.
                Thread.Sleep(4000);
                Assert.Equal(0L, Database.Scalar(Api.ServiceDatabase, "SELECT count(*) FROM dbo.\"FileSet\" WHERE \"Id\" = @id", ("id", laterSetId)));
            });
        }
    }
}
