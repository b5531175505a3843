using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using DataContracts;
using DbEntities;
using FileHoster.Services.Exceptions;
using Ionic.Zip;

namespace FileHoster.Services
{
    /// <summary>
    /// Consumer interface for file set operations.
    /// </summary>
    public class FileSetService : BaseService, IFileSetService
    {
        /// <summary>
        /// Computed once and reused; StoreFile's name loop extends this set with both directory
        /// separators and ':' on every pass.
        /// </summary>
        private static readonly char[] s_InvalidFileNameCharacters = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSetService"/> class.
        /// </summary>
        public FileSetService()
            : base(nameof(FileSetService))
        {
        }

        /// <summary>
        /// Creates a new file set using the specified create information.
        /// </summary>
        /// <param name="application">The application for which the file set should be created.</param>
        /// <param name="fileSetCreateInformation">The data containing the information about the file set to be created.</param>
        public FileSetCreateResult Create(IApplication application, FileSetCreateInformation fileSetCreateInformation)
        {
            if (string.IsNullOrWhiteSpace(fileSetCreateInformation.Name))
                throw new MissingParameterException(nameof(fileSetCreateInformation), nameof(FileSetCreateInformation.Name));

            // Always set to at least one hour of validity.
            var checkValue = DateTime.UtcNow.AddHours(1);

            // The expiration must be at least one hour from now. With now at 10:00, 10:59 is
            // rejected and 11:00 is accepted, because a difference of exactly zero minutes is not
            // greater than zero.
            if (checkValue.Subtract(fileSetCreateInformation.ExpirationDateTimeUtc).TotalMinutes > 0)
                throw new InvalidDateValueException(nameof(fileSetCreateInformation), nameof(FileSetCreateInformation.ExpirationDateTimeUtc), fileSetCreateInformation.ExpirationDateTimeUtc, "Requires at least one hour of validity");

            return this.RunWithDbContext(dbContext =>
            {
                var result = new FileSetCreateResult { FileSetId = Guid.NewGuid() };

                var newFileSet = new DbFileSet
                {
                    ApplicationId = application.Id,
                    Name = fileSetCreateInformation.Name,
                    ExternalId = fileSetCreateInformation.ExternalId,
                    ExpirationDateTimeUtc = fileSetCreateInformation.ExpirationDateTimeUtc
                };

                dbContext.AddToDb(newFileSet);
                dbContext.SaveChanges();

                // The Guid generated above is replaced here by the id the set received when it was
                // saved.
                result.FileSetId = newFileSet.Id;
                return result;

            });
        }

        /// <summary>
        /// Stores the content in the data making it part of the file set.
        /// </summary>
        /// <param name="application">The application to use when saving the file.</param>
        /// <param name="fileSetId">The file set identifier.</param>
        /// <param name="fileName">The name of the file which should be contained in the file set.</param>
        /// <param name="content">The file content.</param>
        public void StoreFile(IApplication application, Guid fileSetId, string fileName, byte[] content)
        {
            this.RunWithDbContext<object>(
                dbContext =>
                {
                    var fileSet = dbContext.FileSets.FirstOrDefault(fs => fs.Id == fileSetId);
                    if (fileSet == null)
                        throw new FileSetDoesNotExistException(fileSetId);
                    if (!fileSet.ApplicationId.Equals(application.Id))
                        throw new ApplicationDoesNotMatchException(fileSet.Id, fileSet.ApplicationId, application.Id);

                    // Keeps only the last path segment, so a client cannot place the file outside
                    // the set's folder through the name.
                    fileName = Path.GetFileName(fileName);

                    // The placeholder itself contains '<' and '>', which the loop below strips, so
                    // the stored name becomes "no name".
                    if (string.IsNullOrEmpty(fileName))
                        fileName = "<no name>";

                    DbFile fileSetEntry;
                    // Repeats until one pass leaves the name unchanged. Each pass records the name
                    // from its start, then strips invalid characters, appends "_dupe" if that name
                    // is already used in the set, and cuts the name to 200 characters before its
                    // trailing "_dupe" suffixes. "report.pdf", when taken, becomes "report.pdf_dupe"
                    // on one pass, and the next pass checks that name in turn.
                    do
                    {
                        // Add the file to the data access layer.
                        var mimeType = MimeMapping.GetMimeMapping(fileName);
                        fileSetEntry = new DbFile
                        {
                            ApplicationId = application.Id,
                            Name = fileName,
                            FileSetId = fileSetId,
                            Length = content.Length,
                            MimeType = mimeType
                        };

                        var invalidChars = new string(s_InvalidFileNameCharacters) + Path.DirectorySeparatorChar + Path.AltDirectorySeparatorChar + ":";
                        fileName = string.Join("", fileName.Split(invalidChars.ToCharArray()));

                        // Only names inside this file set can collide.
                        var existingFiles = dbContext.Files.Where(f => f.FileSetId == fileSetId && (f.Name == fileName || f.Name.ToLower() == fileName)).Where(f => f.Id != fileSetEntry.Id).Any();
                        if (existingFiles)
                            fileName += "_dupe";

                        // Names are capped at 200 characters. A 300-character name is cut to 200,
                        // and the next pass checks the shortened name for collisions again. The cut
                        // keeps the trailing "_dupe" suffixes, so a taken 200-character name becomes
                        // its first 195 characters with "_dupe".
                        if (fileName.Length > 200)
                            fileName = fileName.Remove(Math.Max(0, Regex.Match(fileName, "(_dupe)*$").Index - (fileName.Length - 200)), fileName.Length - 200);

                    } while (fileSetEntry.Name != fileName);

                    // Content is written before the database row is saved, so a saved row always
                    // has content behind it, under the location and key that the storage returned. On any failure both are rolled back and the original
                    // exception is rethrown.
                    try
                    {
                        var storedFile = application.StoreFile(fileSetId, content);
                        fileSetEntry.Path = storedFile.Location;
                        fileSetEntry.EncryptionIdentifier = storedFile.EncryptionIdentifier;

                        dbContext.Files.Add(fileSetEntry);
                        dbContext.SaveChanges();

                        // Invalidate the context cache, so the queried data set (for storing later on) is refreshed and the new property named "Files" is correctly filled again 
                        dbContext.Context.Invalidate();
                    }
                    catch
                    {
                        // A failure to delete the partial content is ignored, so that the
                        // exception that caused the rollback is the one that surfaces.
                        try
                        {
                            application.DeleteFile(fileSetEntry.Path);
                        }
                        catch { }

                        // The row is removed only when it was added before the failure.
                        if (!dbContext.IsDetached(fileSetEntry))
                        {
                            dbContext.RemoveFromDb(fileSetEntry);
                            dbContext.SaveChanges();
                        }
                        throw;
                    }
                    return null;

                });
        }

        /// <summary>
        /// Creates an access token for a given filesetId.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="createInformation">The access token create information.</param>
        public string CreateAccessToken(IApplication application, FileSetCreateAccessInformation createInformation)
        {
            return this.RunWithDbContext(dbContext =>
            {
                // Ensure the token is being created in the context of the logged in user (and to validate the request before doing any data processing).
                var dbFileSet = dbContext.FileSets.Include(nameof(DbFileSet.Files)).FirstOrDefault(fs => fs.Id.Equals(createInformation.FileSetId));

                if (dbFileSet == null)
                    throw new FileSetDoesNotExistException(createInformation.FileSetId);

                if (!dbFileSet.ApplicationId.Equals(application.Id))
                    throw new ApplicationDoesNotMatchException(createInformation.FileSetId, dbFileSet.ApplicationId, application.Id);

                // Only the set's own expiry is checked here. The token's expiration is taken as
                // given and enforced at download time.
                if (dbFileSet.ExpirationDateTimeUtc < DateTime.UtcNow)
                    throw new FileSetExpiredException(createInformation.FileSetId, dbFileSet.ExpirationDateTimeUtc);

                // A token for an empty set would lead to a download with nothing to deliver, so
                // one is never issued.
                if (dbFileSet.Files == null || !dbFileSet.Files.Any())
                    throw new FileSetDoesNotHaveFilesException(createInformation.FileSetId);

                var newAccessToken = new DbAccessToken
                {
                    FileSetId = createInformation.FileSetId,
                    ExpirationDateTimeUtc = createInformation.ExpirationDateTimeUtc,
                    ExternalId = createInformation.ExternalId,
                    AccessToken = TokenGenerator.GetToken(15),
                };

                dbContext.AddToDb(newAccessToken);
                // A failed save is retried exactly once with a fresh token. If the second save
                // fails, its exception propagates to the caller.
                try
                {
                    dbContext.SaveChanges();
                }
                catch (System.Data.Entity.Infrastructure.DbUpdateException)
                {
                    // Exception is probably generated because of a duplicate token, so just recreate it
                    newAccessToken.AccessToken = TokenGenerator.GetToken(15);
                    dbContext.SaveChanges();
                }

                return newAccessToken.AccessToken;
            });
        }

        /// <summary>
        /// Downloads all files contained in a given filesetId as a single file.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="accessToken">The access token which is used to identify the file set.</param>
        /// <returns>The downloaded file(s)</returns>
        public DownloadResult DownloadAsSingleFile(IApplication application, string accessToken)
        {
            return this.RunWithDbContext(dbContext =>
            {
                // These queries are composed but not run here. Each later Count, foreach and First
                // sends its own database query.
                var fileSetBaseData = from token in dbContext.AccessTokens.Where(at => at.AccessToken == accessToken)
                                      join set in dbContext.FileSets
                                        on token.FileSetId equals set.Id
                                      select new
                                      {
                                          TokenId = token.Id,
                                          token.ExpirationDateTimeUtc,
                                          token.RevocationDateTimeUtc,
                                          set.ApplicationId,
                                          set.Id,
                                          set.Name
                                      };

                // The join yields one row per file. A token whose set has no files therefore
                // yields no rows and is reported as a nonexistent token below.
                var fileSetData = from token in fileSetBaseData
                                  join file in dbContext.Files on token.Id equals file.FileSetId
                                  select new
                                  {
                                      token.TokenId,
                                      token.ExpirationDateTimeUtc,
                                      token.RevocationDateTimeUtc,
                                      token.ApplicationId,
                                      token.Id,
                                      SetName = token.Name,
                                      file.Name,
                                      file.Path,
                                      file.EncryptionIdentifier
                                  };

                var tokenData = fileSetData.Select(entry => new
                {
                    entry.TokenId,
                    entry.ExpirationDateTimeUtc,
                    entry.RevocationDateTimeUtc,
                    entry.ApplicationId,
                    entry.Id
                }).FirstOrDefault();

                // Ensure the token is being created in the context of the logged in user (and to validate the request before doing any data processing).
                if (tokenData == null)
                    throw new AccessTokenDoesNotExistException(accessToken);

                // The application check happens before expiry and revocation, so another
                // application's token never reveals its state.
                if (!tokenData.ApplicationId.Equals(application.Id))
                    throw new ApplicationDoesNotMatchException(tokenData.Id, tokenData.ApplicationId, application.Id);

                if (tokenData.ExpirationDateTimeUtc < DateTime.UtcNow)
                    throw new AccessTokenExpiredException(accessToken, tokenData.ExpirationDateTimeUtc);

                // A revocation takes effect only once its time has passed. A revocation date in
                // the future still allows downloads until then.
                if (tokenData.RevocationDateTimeUtc != null && tokenData.RevocationDateTimeUtc < DateTime.UtcNow)
                    throw new AccessTokenRevokedException(accessToken, tokenData.RevocationDateTimeUtc.Value);

                var result = new DownloadResult();
                // The state and the processed file are tracked only so that a failure can report
                // how far the download got.
                var currentState = "Start";
                var processedFile = string.Empty;
                try
                {
                    currentState = "ReadFromDb";
                    // Add all file set entries to provide the downloaded result.
                    if (fileSetData.Count() > 1)
                    {
                        // Entries are added under their stored names, which StoreFile keeps unique
                        // within a set.
                        var archive = new ZipFile();
                        // Ensure that the file will be downloaded as ZIP file when containing more than one file.
                        foreach (var fileSetEntry in fileSetData)
                        {
                            processedFile = fileSetEntry.Id.ToString();
                            var content = application.GetFileContent(fileSetEntry.Path, fileSetEntry.EncryptionIdentifier);
                            processedFile += ";Bytes:" + (content?.Length);
                            archive.AddEntry(fileSetEntry.Name, content);
                        }

                        currentState = "ReadFromFiles";
                        using (var fileScope = new MemoryStream(archive.BufferSize))
                        {
                            archive.Save(fileScope);
                            result.Content = fileScope.ToArray();
                            result.Name = fileSetData.First().SetName + ".zip";
                        }
                    }
                    else
                    {
                        var fileSetEntry = fileSetData.First();
                        result.Name = fileSetEntry.Name;
                        var content = application.GetFileContent(fileSetEntry.Path, fileSetEntry.EncryptionIdentifier);
                        processedFile += ";Bytes:" + (content?.Length);
                        result.Content = application.GetFileContent(fileSetEntry.Path, fileSetEntry.EncryptionIdentifier);
                    }
                    currentState = "Done";
                }
                catch (Exception ex)
                {
                    // Any failure while building the content is wrapped, so the caller always gets
                    // a DownloadCreateFileException carrying the state reached.
                    var exs = new DownloadCreateFileException(accessToken, ex);
                    exs.MetaInformation.Add("ProcessedFile", processedFile);
                    exs.MetaInformation.Add("CurrentState", currentState);
                    throw exs;
                }

                // Add a database entry with information about the download.
                var newEntry = new DbDownload
                {
                    DownloadSize = result.Content.Length,
                    AccessTokenId = tokenData.TokenId
                };

                // The download is recorded only after the content was built successfully. Failed
                // attempts leave no download record.
                dbContext.AddToDb(newEntry);
                dbContext.SaveChanges();
                result.DownloadId = newEntry.Id;

                return result;
            });
        }

        /// <summary>
        /// Deletes a file set with all contained files and access tokens.
        /// </summary>
        /// <param name="application">The application for which the file set should be deleted.</param>
        /// <param name="fileSetId">The id of the file set which should be deleted.</param>
        public void Delete(IApplication application, Guid fileSetId)
        {
            // The ownership check runs before anything is deleted, because DeleteWithoutCheck
            // performs no check of its own.
            this.RunWithDbContext<object>(dbContext =>
            {

                var fileSet = dbContext.FileSets.FirstOrDefault(fs => fs.Id == fileSetId);
                if (fileSet == null)
                    throw new FileSetDoesNotExistException(fileSetId);
                if (!fileSet.ApplicationId.Equals(application.Id))
                    throw new ApplicationDoesNotMatchException(fileSet.Id, fileSet.ApplicationId, application.Id);
                DeleteWithoutCheck(dbContext, application, fileSetId);
                // DeleteWithoutCheck only marks rows for removal, so they are removed only by this
                // save. Stored contents are already gone at this point even if the save fails.
                dbContext.SaveChanges();
                return null;
            });
        }

        /// <summary>
        /// Deletes a file set with all contained files, access tokens and downloads without checking the application.
        /// </summary>
        /// <param name="dbContext">The data context.</param>
        /// <param name="application">The application.</param>
        /// <param name="fileSetId">The filesetId.</param>
        public void DeleteWithoutCheck(IAbstractDbContext dbContext, IApplication application, Guid fileSetId)
        {
            // Stored contents and the folder are removed before the rows, so a failure there
            // leaves the database entries in place.
            try
            {
                // Remove all stored file contents.
                var files = dbContext.Files.Where(f => f.FileSetId == fileSetId).Select(f => new { f.Id, f.Path });
                foreach (var file in files)
                {
                    application.DeleteFile(file.Path);
                }

                // Remove file set folder.
                application.DeleteFileSet(fileSetId);

                // The order follows the references: downloads point to tokens, tokens and files
                // point to the set, so the dependents are removed first.
                dbContext.RemoveFromDb<DbDownload>(dl => dbContext.AccessTokens.Any(at => at.FileSetId == fileSetId && at.Id == dl.AccessTokenId));
                dbContext.RemoveFromDb<DbAccessToken>(at => at.FileSetId == fileSetId);
                dbContext.RemoveFromDb<DbFile>(f => f.FileSetId == fileSetId);
                dbContext.RemoveFromDb<DbFileSet>(fs => fs.Id == fileSetId);
                Log.Debug($"deleted FileSet with Id '{fileSetId}'");
            }
            catch (SupportIdException)
            {
                // Rethrown as is, so that an error that already carries a support id is not
                // wrapped a second time.
                throw;
            }
            catch (Exception ex)
            {
                // Every other error is wrapped with the file set id and ErrorIds.Unknown.
                throw new SupportIdException($"Error while deleting FileSet with Id '{fileSetId}'", ex, ErrorIds.Unknown);
            }
        }

    }
}
