/*
 * Raised for an access token that was revoked; it is reported as HTTP 409.
 */
using System;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class AccessTokenRevokedException : SupportIdException
    {
        public AccessTokenRevokedException(string accessToken, DateTime revocationDate)
            : base($"AccessToken {accessToken} has been revoked at {revocationDate}",
                ErrorIds.AccessTokenRevoked)
        {
            SuggestedStatusCode = HttpStatusCode.Conflict;
            // Only the date goes into the metadata, formatted by the current culture; the message
            // keeps the full timestamp.
            MetaInformation.Add("RevocationDate", revocationDate.ToLongDateString());
        }
    }
}
