/*
 * Builds the exception for a file that could not be created, with an error id, a suggested HTTP
 * 500 status and the file name stored as metadata.
 */
using System;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class DocumentNameInvalidException : SupportIdException
    {
        /// <summary>
        /// Passes a null inner exception to the two-argument constructor, so both overloads set the
        /// same status and metadata.
        /// </summary>
        public DocumentNameInvalidException(string fileName) : this(fileName, null)
        {
        }

        public DocumentNameInvalidException(string fileName, Exception innerException) : base($"File '{fileName}' could not be created", innerException, ErrorIds.DocumentNameInvalid)
        {
            SuggestedStatusCode = HttpStatusCode.InternalServerError;

            MetaInformation.Add("FileName", fileName);
        }
    }
}
