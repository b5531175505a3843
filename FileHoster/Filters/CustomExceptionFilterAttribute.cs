/*
 * Turns any exception that escapes a Web API action into a logged JSON error response. A
 * SupportIdException supplies its error id, support id, message, metadata and suggested status
 * code. Any other exception is reported with the Unknown error id and HTTP 500. The request URL
 * and the request id that TokenFilterAttribute put in the route data are added to the metadata
 * before logging.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;
using FileHoster.Models;
using FileHoster.Services.Exceptions;
using log4net;
using DataContracts;

namespace FileHoster.Filters
{
    public class CustomExceptionFilterAttribute : ExceptionFilterAttribute
    {
        private static readonly ILog SLog = LogManager.GetLogger(nameof(CustomExceptionFilterAttribute));

        public override void OnException(HttpActionExecutedContext context)
        {
            BaseResult<IBaseResult> result;
            SupportIdException exception = context.Exception as SupportIdException;
            if (exception != null)
            {
                result = new BaseResult<IBaseResult>
                {
                    ErrorId = exception.ErrorId,
                    ErrorMessage = exception.Message,
                    SupportId = exception.SupportId,
                    WasSuccessful = false,
                    ErrorMetaInformation = exception.MetaInformation
                };
            }
            else
            {
                result = new BaseResult<IBaseResult>
                {
                    ErrorId =
                        $"{ErrorIds.Unknown} ({context.Exception.GetType().Name})",
                    ErrorMessage = context.Exception.Message,
                    WasSuccessful = false,
                    ErrorMetaInformation = new System.Collections.Generic.Dictionary<string, string>()
                };
            }

            // For a SupportIdException this adds to the exception's own MetaInformation, the same
            // dictionary object assigned above.
            result.ErrorMetaInformation.Add("Action", context.Request.RequestUri.OriginalString);
            result.ErrorMetaInformation.Add("RequestId",
                context.ActionContext.RequestContext.RouteData.Values[TokenFilterAttribute.RequestId].ToString());

            SLog.Error($"An error occurred, returning result: {result.ToJson()}", context.Exception);
            // A SupportIdException is sent with its SuggestedStatusCode, every other error as HTTP 500.
            context.Response = context.Request.CreateResponse(exception?.SuggestedStatusCode ?? HttpStatusCode.InternalServerError, FromResult(result));
        }

        private static HttpError FromResult(BaseResult<IBaseResult> result)
        {
            // HttpError is itself a dictionary whose constructor stores the message under
            // "Message", so the text appears under both Message and ErrorMessage.
            var error = new HttpError(result.ErrorMessage)
            {
                {"SupportId", result.SupportId },
                {"ErrorId", result.ErrorId },
                {"WasSuccessful", false },
                {"ErrorMessage", result.ErrorMessage },
                {"ErrorMetaInformation", result.ErrorMetaInformation }
            };
            return error;
        }
    }
}
