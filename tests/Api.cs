/*
 * Drives the running service's HTTP API under /api/ with an applicationToken header, blocking on
 * each call, and turns every reply into a status code plus a JObject body. Post, Files, AddFile,
 * CreateFileSet, CreateAccess and Download all go through Send and share one HttpClient.
 * CreateFileSet and CreateAccess pull ids out of the reply's Result object. Expire does not use
 * the API: it backdates a set directly in the service database through Database.Scalar, so tests
 * can reach expired-set paths without waiting.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// Calls the running FileHoster service (scripts/start-filehoster.sh, FILEHOSTER_TEST_URL) with
    /// the tokens of the shipped _global.xml.
    /// </summary>
    public static class Api
    {
        public const string AppOne = "app-one-token", AppTwo = "app-two-token";
        public const string AppOneStorage = "/var/lib/quatevio-filehoster/storage/app-one";
        public const string ServiceDatabase = "filehoster";
        public const string ConfigFile = "/usr/share/Quatevio FileHoster/Configs/_global.xml";

        /// <summary>
        /// When FILEHOSTER_TEST_URL is unset this falls back to loopback port 8080, and every path
        /// passed to Send is appended after /api/.
        /// </summary>
        private static readonly string BaseUrl = (Environment.GetEnvironmentVariable("FILEHOSTER_TEST_URL") ?? "http://127.0.0.1:8080") + "/api/";
        private static readonly HttpClient Client = new HttpClient();

        public static (int Status, JObject Body) Send(HttpMethod method, string path, string token, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, BaseUrl + path) { Content = content };
            if (token != null) request.Headers.Add("applicationToken", token);
            var response = Client.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            // A body that does not start with '{', such as an empty or plain-text reply, is
            // wrapped as {Text: ...} so callers get a JObject instead of a parse error.
            return ((int) response.StatusCode, text.StartsWith("{") ? JObject.Parse(text) : new JObject { ["Text"] = text });
        }

        public static (int Status, JObject Body) Post(string path, string token, object json) =>
            Send(HttpMethod.Post, path, token, new StringContent(JObject.FromObject(json).ToString(), Encoding.UTF8, "application/json"));

        /// <summary>
        /// No time zone conversion is done, so callers must pass a UTC time. The trailing Z is
        /// copied literally.
        /// </summary>
        public static string Iso(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ");

        /// <summary>
        /// The default expiry is two hours ahead. A refused create has no Result, so indexing it
        /// throws here instead of returning an empty id.
        /// </summary>
        public static Guid CreateFileSet(string token, string name, double hours = 2) =>
            (Guid) Post("FileSet/Create", token, new { Name = name, ExpirationDateTimeUtc = Iso(DateTime.UtcNow.AddHours(hours)) }).Body["Result"]["FileSetId"];

        public static MultipartFormDataContent Files(params (string Name, byte[] Content)[] files)
        {
            var form = new MultipartFormDataContent();
            foreach (var (name, content) in files)
            {
                var part = new ByteArrayContent(content);
                part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // Every part uses the form field name file with its own file name. Several tuples
                // therefore give several file parts in one request.
                form.Add(part, "file", name);
            }
            return form;
        }

        public static JObject AddFile(string token, Guid fileSetId, string name, byte[] content) =>
            Send(HttpMethod.Post, "FileSet/AddFile/" + fileSetId, token, Files((name, content))).Body;

        /// <summary>
        /// The ?. yields null instead of throwing when the reply carries no Result.
        /// </summary>
        public static string CreateAccess(string token, Guid fileSetId, DateTime expiration) =>
            (string) Post("FileSet/CreateAccess", token, new { FileSetId = fileSetId, ExpirationDateTimeUtc = Iso(expiration) }).Body["Result"]?["AccessToken"];

        public static (int Status, JObject Body) Download(string token, string accessToken) =>
            Send(HttpMethod.Get, "FileSet/DownloadAsSingleFile/" + accessToken, token);

        /// <summary>
        /// Sets the expiration one day before the database server's current time.
        /// </summary>
        public static void Expire(Guid fileSetId) =>
            Database.Scalar(ServiceDatabase, "UPDATE dbo.\"FileSet\" SET \"ExpirationDateTimeUtc\" = now() - interval '1 day' WHERE \"Id\" = @id", ("id", fileSetId));
    }
}
