/*
 * Raised when a file set holds no files; it is reported as HTTP 409 with the
 * FileSetDoesNotHaveFiles error id.
 */
using System;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class FileSetDoesNotHaveFilesException : SupportIdException
    {
        public FileSetDoesNotHaveFilesException(Guid fileSetId)
            : base($"FileSet with ID {fileSetId} does not have any files",
                ErrorIds.FileSetDoesNotHaveFiles)
        {
            SuggestedStatusCode = HttpStatusCode.Conflict;
        }
    }
}
