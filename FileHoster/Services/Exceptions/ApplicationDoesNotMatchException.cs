/*
 * Raised when the application performing an action differs from the one that owns the file set; it
 * is reported as HTTP 409, and the message names both application ids and the file set.
 */
using System;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class ApplicationDoesNotMatchException : SupportIdException
    {
        public ApplicationDoesNotMatchException(Guid fileSetId, string applicationIdFileSet, string applicationIdAction)
            : base($"The application '{applicationIdAction}' does not match the application '{applicationIdFileSet}' of the fileset '{fileSetId}'",
                ErrorIds.ApplicationDoesNotMatch)
        {
            SuggestedStatusCode = HttpStatusCode.Conflict;
        }
    }
}
