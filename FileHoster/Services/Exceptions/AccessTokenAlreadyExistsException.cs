/*
 * Raised when a file set already has an access token and must not be changed; it is reported as
 * HTTP 409 Conflict with the AccessTokenAlreadyExists error id.
 */
using System;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class AccessTokenAlreadyExistsException : SupportIdException
    {
        public AccessTokenAlreadyExistsException(Guid fileSetId)
            : base($"There is already an accesstoken for FileSet {fileSetId}, no modification allowed",
                ErrorIds.AccessTokenAlreadyExists)
        {
            SuggestedStatusCode = HttpStatusCode.Conflict;
        }
    }
}
