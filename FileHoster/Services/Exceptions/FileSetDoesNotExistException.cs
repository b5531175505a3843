/*
 * Raised for a file set id that is not known; it is reported as HTTP 404 with the
 * FileSetDoesNotExist error id.
 */
using System;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class FileSetDoesNotExistException : SupportIdException
    {
        public FileSetDoesNotExistException(Guid fileSetId)
            : base($"FileSet with ID {fileSetId} does not exist", ErrorIds.FileSetDoesNotExist)
        {
            SuggestedStatusCode = HttpStatusCode.NotFound;
        }
    }
}
