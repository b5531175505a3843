/*
 * Answers a status request with the application name, version, whether the caller's token resolved
 * to an application, and row counts of four database tables. The token flag depends on
 * TokenFilterAttribute having already stored the resolved application in the route data. This is
 * the one controller that filter lets through without a token. A failure while counting is
 * rethrown as a SupportIdException with the Unknown error id, and CustomExceptionFilterAttribute
 * turns that into the error response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using DataContracts;
using FileHoster.Filters;
using FileHoster.Models;
using FileHoster.Services;
using FileHoster.Services.Exceptions;

namespace FileHoster.Controllers
{
    public class SystemController : ApiController
    {

        [ResponseType(typeof(BaseResult<SystemInformationResult>))]
        [HttpGet]
        public IHttpActionResult Index()
        {
            var authenticatedApplication = GetAuthenticatedApplication();
            var informationServices = ServiceRegistry<IBaseService>.Get<IInformationService>();

            var resultModel = new BaseResult<SystemInformationResult>
            {
                Result = new SystemInformationResult
                {
                    ApplicationName = informationServices.ApplicationName,
                    Version = informationServices.Version,
                    ApplicationTokenValid = (authenticatedApplication != null)
                }
            };

            var metrics = new Dictionary<string, int>();
            try
            {
                var dbProvider = ServiceRegistry<IBaseService>.Get<IDatabaseProvider>();
                using (var dbContext = dbProvider.GetDbContext())
                {
                    metrics.Add("FileSets", dbContext.FileSets.Count());
                    metrics.Add("Files", dbContext.Files.Count());
                    metrics.Add("AccessTokens", dbContext.AccessTokens.Count());
                    metrics.Add("Downloads", dbContext.Downloads.Count());
                }

                // Each entry becomes "count name", so 12 rows in Files give "12 Files".
                resultModel.Result.Statistics = metrics.Select(entry => $"{entry.Value} {entry.Key}").ToList();
                resultModel.WasSuccessful = true;
            }
            catch (Exception e)
            {
                // SuggestedStatusCode keeps its default here, so the exception filter answers with
                // HTTP 500.
                throw new SupportIdException($"Error while collecting information: {e.Message}", e, ErrorIds.Unknown);
            }

            return Content(HttpStatusCode.OK, resultModel);
        }

        private IApplication GetAuthenticatedApplication()
        {
            return (IApplication)this.RequestContext.RouteData.Values[TokenFilterAttribute.AuthenticatedApplication];
        }
    }
}
