/*
 * Raised when a required property of a parameter has no value; it is reported as HTTP 400 with a
 * fixed message, and the parameter and property names go into the metadata for the client.
 */
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class MissingParameterException : SupportIdException
    {
        public MissingParameterException(string parameterName, string propertyName)
            : base("value for property is required", ErrorIds.MissingParameter)
        {
            SuggestedStatusCode = HttpStatusCode.BadRequest;
            MetaInformation.Add("parameter", parameterName);
            MetaInformation.Add("property", propertyName);
        }
    }
}
