/*
 * Runs end-to-end tests against the running service through Api and uses Database queries to check
 * what the service stored. The assembly attribute turns off parallel test runs for the whole test
 * assembly, so no two tests hit the service or the databases at once. Most tests create their own
 * file set and check only their own rows. AssertError checks the error envelope that failing
 * requests share.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class FileHosterApiTests
    {
        private static readonly byte[] Text = Encoding.UTF8.GetBytes("signed contract");

        /// <summary>
        /// Every error reply must carry the expected status and ErrorId, WasSuccessful false, a
        /// non-empty SupportId and a RequestId under ErrorMetaInformation.
        /// </summary>
        private static void AssertError((int Status, JObject Body) reply, int status, string errorId)
        {
            var body = reply.Body;
            Assert.Equal(status, reply.Status);
            Assert.Equal(errorId, (string) body["ErrorId"]);
            Assert.False((bool) body["WasSuccessful"]);
            Assert.NotEmpty((string) body["SupportId"]);
            Assert.NotEmpty((string) body["ErrorMetaInformation"]["RequestId"]);
        }

        [Fact]
        public void SystemIndexReportsTokenValidityAndStatistics()
        {
            var anonymous = Api.Send(HttpMethod.Get, "System/Index", null).Body["Result"];
            Assert.False((bool) anonymous["ApplicationTokenValid"]);
            // Only the second space-separated word of each statistics entry is compared. That
            // checks the counter names and their order but not the counts, which other tests
            // change.
            Assert.Equal(new[] { "FileSets", "Files", "AccessTokens", "Downloads" }, anonymous["Statistics"].Select(s => ((string) s).Split(' ')[1]));

            Assert.True((bool) Api.Send(HttpMethod.Get, "System/Index", Api.AppOne).Body["Result"]["ApplicationTokenValid"]);
        }

        [Fact]
        public void CreateGivesANewFileSetOnlyForANameAndAnHourOfValidity()
        {
            // ExternalId is sent as well, but the query below only checks Id, Name and that the
            // row belongs to app-one.
            var created = Api.Post("FileSet/Create", Api.AppOne, new { Name = "Offer", ExpirationDateTimeUtc = Api.Iso(DateTime.UtcNow.AddHours(2)), ExternalId = "ext-1" });
            Assert.Equal(201, created.Status);
            Assert.Equal(1L, Database.Scalar(Api.ServiceDatabase, "SELECT count(*) FROM dbo.\"FileSet\" WHERE \"Id\" = @id AND \"Name\" = 'Offer' AND \"ApplicationId\" = 'app-one'", ("id", (Guid) created.Body["Result"]["FileSetId"])));

            AssertError(Api.Post("FileSet/Create", Api.AppOne, new { Name = " ", ExpirationDateTimeUtc = Api.Iso(DateTime.UtcNow.AddHours(2)) }), 400, "MissingParameter");
            // A blank name gives MissingParameter. An expiry 50 minutes ahead is refused with
            // InvalidDateValue while 2 hours is accepted.
            AssertError(Api.Post("FileSet/Create", Api.AppOne, new { Name = "Offer", ExpirationDateTimeUtc = Api.Iso(DateTime.UtcNow.AddMinutes(50)) }), 400, "InvalidDateValue");
        }

        [Fact]
        public void AddFileStoresExactlyOneFileEncryptedUnderTheApplicationsStorage()
        {
            var fileSetId = Api.CreateFileSet(Api.AppOne, "Upload");
            Assert.True((bool) Api.AddFile(Api.AppOne, fileSetId, "contract.txt", Text)["WasSuccessful"]);

            // Path and EncryptionIdentifier are joined with | in SQL so that one scalar carries
            // both.
            var path = (string) Database.Scalar(Api.ServiceDatabase, "SELECT \"Path\" || '|' || \"EncryptionIdentifier\" FROM dbo.\"File\" WHERE \"FileSetId\" = @id", ("id", fileSetId));
            Assert.EndsWith("|key-2026-1", path);
            // Path is relative to app-one's storage folder, and the bytes there must not equal the
            // upload.
            var stored = File.ReadAllBytes(Path.Combine(Api.AppOneStorage, path.Split('|')[0]));
            Assert.NotEqual(Text, stored);

            // No body and a JSON body both give 415. Two file parts in one request give 400, and
            // an unknown set id gives 404.
            AssertError(Api.Send(HttpMethod.Post, "FileSet/AddFile/" + fileSetId, Api.AppOne), 415, "Unknown");
            AssertError(Api.Send(HttpMethod.Post, "FileSet/AddFile/" + fileSetId, Api.AppOne, new StringContent("{}", Encoding.UTF8, "application/json")), 415, "Unknown");
            AssertError(Api.Send(HttpMethod.Post, "FileSet/AddFile/" + fileSetId, Api.AppOne, Api.Files(("a.txt", Text), ("b.txt", Text))), 400, "Unknown");
            AssertError(Api.Send(HttpMethod.Post, "FileSet/AddFile/" + Guid.NewGuid(), Api.AppOne, Api.Files(("a.txt", Text))), 404, "FileSetDoesNotExist");
        }

        [Fact]
        public void CreateAccessNeedsAnOwnUnexpiredSetWithFiles()
        {
            var fileSetId = Api.CreateFileSet(Api.AppOne, "Access");
            // The set has no files yet, so this request is refused with FileSetDoesNotHaveFiles.
            AssertError(Api.Post("FileSet/CreateAccess", Api.AppOne, new { FileSetId = fileSetId, ExpirationDateTimeUtc = Api.Iso(DateTime.UtcNow.AddHours(1)) }), 409, "FileSetDoesNotHaveFiles");

            Api.AddFile(Api.AppOne, fileSetId, "contract.txt", Text);
            // A successful CreateAccess returns an access token of exactly 15 characters.
            Assert.Equal(15, Api.CreateAccess(Api.AppOne, fileSetId, DateTime.UtcNow.AddHours(1)).Length);
            // Another application's token is refused with ApplicationDoesNotMatch, even though the
            // set exists and has a file.
            AssertError(Api.Post("FileSet/CreateAccess", Api.AppTwo, new { FileSetId = fileSetId, ExpirationDateTimeUtc = Api.Iso(DateTime.UtcNow.AddHours(1)) }), 409, "ApplicationDoesNotMatch");

            Api.Expire(fileSetId);
            // Once Api.Expire has backdated the set, the same request now fails with
            // FileSetExpired.
            AssertError(Api.Post("FileSet/CreateAccess", Api.AppOne, new { FileSetId = fileSetId, ExpirationDateTimeUtc = Api.Iso(DateTime.UtcNow.AddHours(1)) }), 409, "FileSetExpired");
        }

        [Fact]
        public void DownloadGivesOneFileOrAZipOfAllAndRecordsIt()
        {
            var fileSetId = Api.CreateFileSet(Api.AppOne, "Bundle");
            Api.AddFile(Api.AppOne, fileSetId, "contract.txt", Text);
            var accessToken = Api.CreateAccess(Api.AppOne, fileSetId, DateTime.UtcNow.AddHours(1));

            // With one file, the download is that file itself. The byte[] cast decodes the base64
            // string Content from the JSON.
            var single = Api.Download(Api.AppOne, accessToken).Body["Result"];
            Assert.Equal("contract.txt", (string) single["Name"]);
            Assert.Equal(Text, (byte[]) single["Content"]);
            // The returned DownloadId must be the Download row recorded for this access token.
            Assert.Equal(Database.Scalar(Api.ServiceDatabase, "SELECT d.\"Id\" FROM dbo.\"Download\" d JOIN dbo.\"AccessToken\" t ON t.\"Id\" = d.\"AccessTokenId\" WHERE t.\"AccessToken\" = @token", ("token", accessToken)), (Guid) single["DownloadId"]);

            // After a second file is added, the same access token downloads a zip named after the
            // set.
            Api.AddFile(Api.AppOne, fileSetId, "annex.bin", new byte[] { 0, 1, 2 });
            var bundle = Api.Download(Api.AppOne, accessToken).Body["Result"];
            Assert.Equal("Bundle.zip", (string) bundle["Name"]);
            using (var zip = new ZipArchive(new MemoryStream((byte[]) bundle["Content"])))
            {
                // Entry names are sorted before comparing, so the order inside the zip does not
                // matter.
                Assert.Equal(new[] { "annex.bin", "contract.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
            }
            // Both downloads through this token are recorded, so the count is 2.
            Assert.Equal(2L, Database.Scalar(Api.ServiceDatabase, "SELECT count(*) FROM dbo.\"Download\" d JOIN dbo.\"AccessToken\" t ON t.\"Id\" = d.\"AccessTokenId\" WHERE t.\"AccessToken\" = @token", ("token", accessToken)));

            AssertError(Api.Download(Api.AppOne, "no-such-token"), 404, "AccessTokenDoesNotExist");
            // An access token whose expiration lies an hour in the past is refused on download
            // with AccessTokenExpired.
            AssertError(Api.Download(Api.AppOne, Api.CreateAccess(Api.AppOne, fileSetId, DateTime.UtcNow.AddHours(-1))), 409, "AccessTokenExpired");
        }

        [Fact]
        public void DeleteRemovesTheSetWithItsRowsAndStoredFiles()
        {
            var fileSetId = Api.CreateFileSet(Api.AppOne, "Gone");
            Api.AddFile(Api.AppOne, fileSetId, "contract.txt", Text);
            Api.Download(Api.AppOne, Api.CreateAccess(Api.AppOne, fileSetId, DateTime.UtcNow.AddHours(1)));
            // A set's files live under the first two characters of its id, then the next two, then
            // the full id. For example, an id starting ab12 goes under ab/12/<id>.
            var folder = Path.Combine(Api.AppOneStorage, fileSetId.ToString().Substring(0, 2), fileSetId.ToString().Substring(2, 2), fileSetId.ToString());
            Assert.True(Directory.Exists(folder));

            // Another application may not delete the set, while the owner's delete gives 201.
            AssertError(Api.Send(HttpMethod.Delete, "FileSet/Delete/" + fileSetId, Api.AppTwo), 409, "ApplicationDoesNotMatch");
            Assert.Equal(201, Api.Send(HttpMethod.Delete, "FileSet/Delete/" + fileSetId, Api.AppOne).Status);

            Assert.False(Directory.Exists(folder));
            // Adds up the remaining set, file and access-token rows for the id, so all three kinds
            // must be gone for the sum to be 0.
            Assert.Equal(0L, Database.Scalar(Api.ServiceDatabase,
                "SELECT (SELECT count(*) FROM dbo.\"FileSet\" WHERE \"Id\" = @id) + (SELECT count(*) FROM dbo.\"File\" WHERE \"FileSetId\" = @id) + (SELECT count(*) FROM dbo.\"AccessToken\" WHERE \"FileSetId\" = @id)", ("id", fileSetId)));
        }

        [Fact]
        public void RequestsWithoutAKnownTokenAreRefused()
        {
            // With no token or an unknown one, the reply is 403 even though the body lacks an
            // expiration.
            Assert.Equal(403, Api.Post("FileSet/Create", null, new { Name = "x" }).Status);
            Assert.Equal(403, Api.Post("FileSet/Create", "unknown-token", new { Name = "x" }).Status);
        }

        [Fact]
        public void StoredNamesAreCleanedAndUniqueWithinTheirSet()
        {
            var fileSetId = Api.CreateFileSet(Api.AppOne, "Names");
            var otherSet = Api.CreateFileSet(Api.AppOne, "Other names");
            // The a.txt in the other set must not count as a duplicate in this one.
            Api.AddFile(Api.AppOne, otherSet, "a.txt", Text);
            // The long name is 230 characters: 226 letters n plus .txt.
            var longName = new string('n', 226) + ".txt";
            foreach (var name in new[] { "a.txt", "a.txt", "A.txt", "x:y.txt", "dir/b.txt", longName, longName, longName })
            {
                Api.AddFile(Api.AppOne, fileSetId, name, Text);
            }

            var names = Database.Scalar(Api.ServiceDatabase, "SELECT string_agg(\"Name\", ',' ORDER BY \"Name\" COLLATE \"C\") FROM dbo.\"File\" WHERE \"FileSetId\" = @id", ("id", fileSetId));
            // The colon is removed and dir/ is dropped. A repeat within the set gets _dupe, and
            // A.txt stays apart from a.txt. Long names lose their extension and are cut so the
            // result has 200 characters: the first copy keeps 200, the second keeps 195 plus
            // _dupe, and the third keeps 190 plus _dupe_dupe. COLLATE "C" sorts uppercase before
            // lowercase, which puts A.txt first.
            Assert.Equal("A.txt,a.txt,a.txt_dupe,b.txt," + longName.Substring(0, 190) + "_dupe_dupe," + longName.Substring(0, 195) + "_dupe," + longName.Substring(0, 200) + ",xy.txt", names);
        }
    }
}
