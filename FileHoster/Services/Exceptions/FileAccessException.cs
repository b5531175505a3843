/*
 * Wraps any failure to read or write a stored file; it is reported as HTTP 500 with the FileAccess
 * error id, and the cause, if given, is kept as the inner exception.
 */
using System;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class FileAccessException : SupportIdException
    {
        public FileAccessException(Exception ex = null)
            : base("Error accessing the file", ex, ErrorIds.FileAccess)
        {
            SuggestedStatusCode = HttpStatusCode.InternalServerError;
        }
    }
}
