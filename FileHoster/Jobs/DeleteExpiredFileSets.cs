/*
 * Removes file sets whose UTC expiration time has passed. It reads the expired ids grouped by
 * application id, resolves each application, and deletes each file set through the service's
 * unchecked delete, each in its own database context. A group whose application can no longer be
 * resolved is skipped with a warning. A failure on one file set is logged without stopping the
 * rest.
 */
using System;
using System.Linq;
using FileHoster.Services;
using log4net;

namespace FileHoster.Jobs
{

    public static class DeleteExpiredFileSets
    {
        private static readonly ILog SLog = LogManager.GetLogger(nameof(DeleteExpiredFileSets));

        public static void Run()
        {
            var dbProvider = ServiceRegistry<IBaseService>.Get<IDatabaseProvider>();

            // The timestamp is taken once, so every file set is compared against the same instant.
            // Because the comparison is strict, a set expiring exactly at that instant is kept.
            var now = DateTime.UtcNow;

            // The query is grouped and materialized before any deletion begins, so the context
            // used to read is not also used to write, and it is disposed once read.
            var readContext = dbProvider.GetDbContext();
            // Only ids are projected, which keeps the materialized list small, and ToList runs the
            // query before the context is disposed.
            var expiredFileSetGroupsForApplication = (from fs in readContext.FileSets
                                                      where (fs.ExpirationDateTimeUtc < now)
                                                      select new FileSetWithApplication { FileSetId = fs.Id, ApplicationId = fs.ApplicationId }).GroupBy(fs => fs.ApplicationId).ToList();
            readContext.Dispose();

            var applicationResolver = ServiceRegistry<IBaseService>.Get<IApplicationResolver>();
            var fileSetService = ServiceRegistry<IBaseService>.Get<IFileSetService>();

            foreach (var expiredFileset in expiredFileSetGroupsForApplication)
            {
                // The grouping key is the application id stored on each file set row.
                var application = applicationResolver.GetApplicationById(expiredFileset.Key);
                if (application == null)
                {
                    SLog.Warn($"{nameof(DeleteExpiredFileSets)}:Trying to delete {expiredFileset.Count()} expired filesets," +
                        $" application with Id '{expiredFileset.Key}' could not be found anymore. Please make sure," +
                        " that the configuration exists.");
                    continue;
                }

                foreach (var fileSet in expiredFileset)
                {
                    try
                    {
                        // A fresh context per file set means each SaveChanges commits one
                        // deletion, so an exception only drops that one file set's changes.
                        using (var ctx = dbProvider.GetDbContext())
                        {
                            fileSetService.DeleteWithoutCheck(ctx, application, fileSet.FileSetId);
                            ctx.SaveChanges();
                        }

                        SLog.Info($"Removed file set '{fileSet.FileSetId}' from application '{expiredFileset.Key}'");
                    }
                    catch (Exception ex)
                    {
                        SLog.Error($"Failed to remove file set '{fileSet.FileSetId}' from application '{expiredFileset.Key}': {ex.Message}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the two values read from each expired row.
        /// </summary>
        private class FileSetWithApplication
        {
            public Guid FileSetId { get; set; }
            public string ApplicationId { get; set; }
        }
    }
}
