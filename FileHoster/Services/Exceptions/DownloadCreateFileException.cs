/*
 * Raised when the download file for an access token cannot be created; it is reported as HTTP 404,
 * with the cause kept as the inner exception and the token in the metadata.
 */
using System;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class DownloadCreateFileException : SupportIdException
    {
        public DownloadCreateFileException(string accessToken, Exception ex)
            : base($"Download file for AccessToken '{accessToken}' could not be created",
                ex, ErrorIds.DownloadCreateFile)
        {
            SuggestedStatusCode = HttpStatusCode.NotFound;
            MetaInformation.Add("AccessToken", accessToken);
        }
    }
}
