/*
 * Exposes HTTP endpoints for file sets: creating one, adding a single uploaded file to it, issuing
 * an access token, downloading by that token, and deleting one. Each action takes the file set
 * service from the service registry and passes it the application that the token filter stored in
 * the route data, so that filter has to run before any action here. Successful results are wrapped
 * in a BaseResult with WasSuccessful set to true. Failures surface as exceptions, either thrown by
 * the service or, in AddFile, as a SupportIdException carrying a suggested HTTP status.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using FileHoster.Filters;
using FileHoster.Models;
using FileHoster.Services;
using FileHoster.Services.Exceptions;
using FileHoster.Services.Logging;
using System.Web.Http.Description;
using System.Web.Script.Serialization;
using DataContracts;
using log4net;

namespace FileHoster.Controllers
{
    public class FileSetController : ApiController
    {
        /// <summary>
        /// Shared by all requests and controller instances.
        /// </summary>
        private static readonly ILog SLog = LogManager.GetLogger(nameof(FileSetController));
        /// <summary>
        /// Used only to turn request bodies into JSON for debug log lines.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// Responds with 201 and the service's create result, and the closing log line reads
        /// FileSetId from that result.
        /// </summary>
        [ResponseType(typeof(BaseResult<FileSetCreateResult>))]
        [HttpPost]
        public IHttpActionResult Create(FileSetCreateInformation fileSetCreateInformation)
        {
            // The guard keeps the JSON serialization of the request from running when debug output
            // is off.
            if (SLog.IsDebugEnabled)
            {
                SLog.Debug(string.Format("{0} - {1}/{2} with {3} ", LogUtils.LogStart, nameof(FileSetController), nameof(Create), Serializer.Serialize(fileSetCreateInformation)));
            }

            var fileSetService = ServiceRegistry<IBaseService>.Get<IFileSetService>();

            var result = new BaseResult<FileSetCreateResult>
            {
                Result = fileSetService.Create(GetAuthenticatedApplication(), fileSetCreateInformation),
                WasSuccessful = true
            };

            SLog.Debug(string.Format("{0} - {1}/{2} created with Id {3} ", LogUtils.LogEnd, nameof(FileSetController), nameof(Create), result.Result.FileSetId));

            return Content(HttpStatusCode.Created, result);
        }

        /// <summary>
        /// The id here is an access token, not a file set Guid; it is passed to the service
        /// unchanged and echoed into the debug log.
        /// </summary>
        [ResponseType(typeof(BaseResult<DownloadResult>))]
        [HttpGet]
        public IHttpActionResult DownloadAsSingleFile(string id)
        {
            SLog.Debug(string.Format("{0} - {1}/{2} for token '{3}' ", LogUtils.LogStart, nameof(FileSetController), nameof(DownloadAsSingleFile), id));

            var fileSetService = ServiceRegistry<IBaseService>.Get<IFileSetService>();

            var result = new BaseResult<DownloadResult>
            {
                Result = fileSetService.DownloadAsSingleFile(GetAuthenticatedApplication(), id),
                WasSuccessful = true
            };

            SLog.Debug(string.Format("{0} - {1}/{2} for token '{3}' ", LogUtils.LogEnd, nameof(FileSetController), nameof(DownloadAsSingleFile), id));

            return Content(HttpStatusCode.OK, result);
        }

        /// <summary>
        /// The result object is built first and then filled with the token the service returns, so
        /// WasSuccessful becomes true only if that call did not throw.
        /// </summary>
        [ResponseType(typeof(BaseResult<AccessTokenResult>))]
        [HttpPost]
        public IHttpActionResult CreateAccess(FileSetCreateAccessInformation createInformation)
        {
            if (SLog.IsDebugEnabled)
            {
                SLog.Debug(string.Format("{0} - {1}/{2} with '{3}' ", LogUtils.LogStart, nameof(FileSetController), nameof(CreateAccess), Serializer.Serialize(createInformation)));
            }

            var result = new BaseResult<AccessTokenResult> { Result = new AccessTokenResult() };

            var fileSetService = ServiceRegistry<IBaseService>.Get<IFileSetService>();
            result.Result.AccessToken = fileSetService.CreateAccessToken(GetAuthenticatedApplication(), createInformation);
            result.WasSuccessful = true;

            if (SLog.IsDebugEnabled)
            {
                SLog.Debug(string.Format("{0} - {1}/{2} token {3} ", LogUtils.LogEnd, nameof(FileSetController), nameof(CreateAccess), result.Result.AccessToken));
            }

            return Content(HttpStatusCode.Created, result);
        }

        /// <summary>
        /// Accepts a multipart/form-data body with exactly one part and stores that part's bytes in
        /// the file set with the given id.
        /// </summary>
        [ResponseType(typeof(BaseResult<IBaseResult>))]
        public async Task<IHttpActionResult> AddFile(Guid id)
        {
            SLog.Debug(string.Format("{0} - {1}/{2} for id '{3}' ", LogUtils.LogStart, nameof(FileSetController), nameof(AddFile), id));
            // A missing body is rejected with 400, and a body that is not form-data multipart is
            // rejected with 415.
            if (Request.Content == null)
            {
                throw new SupportIdException("AddFile requires a file content", ErrorIds.Unknown)
                {
                    SuggestedStatusCode = HttpStatusCode.BadRequest
                };
            }

            if (!Request.Content.IsMimeMultipartContent("form-data"))
            {
                throw new SupportIdException("AddFile requires a file content", ErrorIds.Unknown)
                {
                    SuggestedStatusCode = HttpStatusCode.UnsupportedMediaType
                };
            }

            // Rewinds a seekable body stream to its start before the multipart parsing below.
            Stream reqStream = Request.Content.ReadAsStreamAsync().Result;
            if (reqStream.CanSeek)
            {
                reqStream.Position = 0;
            }

            var filesToRead = await Request.Content.ReadAsMultipartAsync();

            // Both zero parts and two or more parts are rejected with 400, so the loop below
            // stores exactly one file.
            if (filesToRead.Contents.Count != 1)
            {
                throw new SupportIdException("AddFile can be used with one file only!", ErrorIds.Unknown)
                {
                    SuggestedStatusCode = HttpStatusCode.BadRequest
                };
            }

            // WasSuccessful starts out false and is set to true only after the store call returns
            // without throwing.
            var result = new BaseResult<IBaseResult> { WasSuccessful = false };

            var service = ServiceRegistry<IBaseService>.Get<IFileSetService>();

            foreach (var file in filesToRead.Contents)
            {
                byte[] content = await file.ReadAsByteArrayAsync();
                // Double quotes are removed from the Content-Disposition file name, so a quoted
                // "report.pdf" is passed on as report.pdf. Without a Content-Disposition header,
                // the name passed on is null.
                service.StoreFile(GetAuthenticatedApplication(), id, file.Headers.ContentDisposition?.FileName?.Replace("\"", String.Empty), content);
            }

            result.WasSuccessful = true;
            SLog.Debug(string.Format("{0} - {1}/{2} for id '{3}' ", LogUtils.LogEnd, nameof(FileSetController), nameof(AddFile), id));

            return Content(HttpStatusCode.OK, result);
        }

        /// <summary>
        /// Reads the application that TokenFilterAttribute stored under its
        /// AuthenticatedApplication route key, so it depends on that filter having run for the
        /// request.
        /// </summary>
        private IApplication GetAuthenticatedApplication()
        {
            return (IApplication) RequestContext.RouteData.Values[TokenFilterAttribute.AuthenticatedApplication];
        }

        /// <summary>
        /// Deletes through the service's checked Delete, unlike the expiry job, which calls
        /// DeleteWithoutCheck. The response body carries only WasSuccessful.
        /// </summary>
        [ResponseType(typeof(BaseResult<IBaseResult>))]
        [HttpDelete]
        public IHttpActionResult Delete(Guid id)
        {
            SLog.Debug(string.Format("{0} - {1}/{2} with id '{3}' ", LogUtils.LogStart, nameof(FileSetController), nameof(Delete), id));

            var fileSetService = ServiceRegistry<IBaseService>.Get<IFileSetService>();

            fileSetService.Delete(GetAuthenticatedApplication(), id);

            var result = new BaseResult<FileSetCreateResult>
            {
                WasSuccessful = true
            };

            SLog.Debug(string.Format("{0} - {1}/{2}  with id '{3}'", LogUtils.LogEnd, nameof(FileSetController), nameof(Delete), id));

            return Content(HttpStatusCode.Created, result);
        }
    }
}
