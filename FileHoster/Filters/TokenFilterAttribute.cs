/*
 * Authorizes each request by its applicationToken header and prepares per-request context for
 * later code. It first assigns a fresh GUID request id, puts it and the request URL into the
 * log4net logical-thread properties, and puts the id into the route data, where
 * CustomExceptionFilterAttribute reads it. Requests to any controller other than SystemController
 * get a 403 when the token is missing or resolves to no application. Otherwise the resolved
 * application, which may be null for SystemController, is stored in the route data for the
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using FileHoster.Controllers;
using FileHoster.Services;
using FileHoster.Services.Logging;
using log4net;

namespace FileHoster.Filters
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class TokenFilterAttribute : AuthorizationFilterAttribute
    {
        /// <summary>
        /// Name of the request header that carries the token; the 403 messages also quote it.
        /// </summary>
        public static string TokenHeaderKey = "applicationToken";
        /// <summary>
        /// Route data key under which the resolved application is stored for the controller.
        /// </summary>
        public static string AuthenticatedApplication = "authApp";
        public static string RequestId = "requestId";
        private static readonly ILog SLog = LogManager.GetLogger(nameof(TokenFilterAttribute));

        public override void OnAuthorization(HttpActionContext filterContext)
        {
            string requestId = Guid.NewGuid().ToString();

            // This should not be done here, but this is the earliest point we can use in this application after MVC modifications
            log4net.LogicalThreadContext.Properties[LogUtils.LogPropertyRequestId] = requestId;
            filterContext.RequestContext.RouteData.Values[RequestId] = requestId;
            log4net.LogicalThreadContext.Properties[LogUtils.LogPropertyCallerRawUrl] = filterContext.Request.RequestUri.ToString();

            // No token required for the system controller
            bool isSystemController = filterContext.ControllerContext.Controller is SystemController;

            IEnumerable<string> tokens;
            // When the header is sent several times or with several values, the first non-blank
            // value is used; an absent or all-blank header gives null.
            string token = filterContext.Request.Headers.TryGetValues(TokenHeaderKey, out tokens) ? tokens.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) : null;
            if (!isSystemController && string.IsNullOrWhiteSpace(token))
            {
                SLog.Warn($"Token '{TokenHeaderKey}' is missing, returning 403");
                filterContext.Response = filterContext.Request.CreateResponse(HttpStatusCode.Forbidden,
                    $"Token '{TokenHeaderKey}' is missing");
                return;
            }

            var appResolver = ServiceRegistry<IBaseService>.Get<IApplicationResolver>();

            var app = appResolver.GetApplicationByToken(token);
            // SystemController requests continue even when the resolver returns no application.
            if (!isSystemController && app == null)
            {
                SLog.Warn($"Token '{TokenHeaderKey}' is invalid, returning 403");
                filterContext.Response = filterContext.Request.CreateResponse(HttpStatusCode.Forbidden,
                    $"Token '{TokenHeaderKey}={token}' is not valid");
                return;
            }

            log4net.LogicalThreadContext.Properties[LogUtils.LogPropertyApplicationToken] = token;
            filterContext.RequestContext.RouteData.Values[AuthenticatedApplication] = app;

            // app is null here for a SystemController request that has no valid token.
            SLog.Debug($"Accepted Token for Application Id '{app?.Id}' ");
        }
    }
}
