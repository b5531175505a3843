/*
 * Raised for a file set past its expiration; it is reported as HTTP 409, and the metadata holds
 * the date without its time of day.
 */
using System;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class FileSetExpiredException : SupportIdException
    {
        public FileSetExpiredException(Guid fileSetId, DateTime expirationDate)
            : base($"FileSet with ID {fileSetId} has expired at {expirationDate}",
                ErrorIds.FileSetExpired)
        {
            SuggestedStatusCode = HttpStatusCode.Conflict;
            MetaInformation.Add("ExpirationDate", expirationDate.ToLongDateString());
        }
    }
}
