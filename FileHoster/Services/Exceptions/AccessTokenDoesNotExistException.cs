/*
 * Raised for an access token that is not known; it is reported as HTTP 404 with the
 * AccessTokenDoesNotExist error id.
 */
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class AccessTokenDoesNotExistException : SupportIdException
    {
        public AccessTokenDoesNotExistException(string accessToken)
            : base($"AccessToken {accessToken} does not exist", ErrorIds.AccessTokenDoesNotExist)
        {
            SuggestedStatusCode = HttpStatusCode.NotFound;
        }
    }
}
