/*
 * Raised when the storage root or a file set folder cannot be read or created; it is reported as
 * HTTP 500, with the path in the metadata and the cause as the inner exception.
 */
using System;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class StorageDirectoryNotCreatedException : SupportIdException
    {
        public StorageDirectoryNotCreatedException(String storagePath, Exception ex) : base(
            $"Storage directory '{storagePath}' could not be read/created", ex, ErrorIds.StorageDirectoryNotCreated)
        {
            SuggestedStatusCode = HttpStatusCode.InternalServerError;
            MetaInformation.Add("StoragePath", storagePath);
        }
    }
}
