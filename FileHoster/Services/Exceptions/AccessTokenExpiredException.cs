/*
 * Raised for an access token past its expiration; it is reported as HTTP 409.
 */
using System;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class AccessTokenExpiredException : SupportIdException
    {
        public AccessTokenExpiredException(string accessToken, DateTime expirationDate)
            : base($"AccessToken {accessToken} has expired at {expirationDate}",
                ErrorIds.AccessTokenExpired)
        {
            SuggestedStatusCode = HttpStatusCode.Conflict;
            // ToLongDateString keeps only the date, formatted by the current culture, while the
            // message carries the full timestamp.
            MetaInformation.Add("ExpirationDate", expirationDate.ToLongDateString());
        }
    }
}
