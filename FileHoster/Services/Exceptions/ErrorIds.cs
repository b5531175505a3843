/*
 * Machine-readable error codes that clients receive in the ErrorId field; each value equals its
 * field name. Every exception class passes one of them to SupportIdException. Unknown covers
 * errors with no specific code: SystemController uses it for failed statistics, and the exception
 * filter appends the exception type name to it.
 */
namespace FileHoster.Services.Exceptions
{
    public static class ErrorIds
    {
        public static string MissingParameter = "MissingParameter";
        public static string AccessTokenAlreadyExists = "AccessTokenAlreadyExists";
        public static string AccessTokenDoesNotExist = "AccessTokenDoesNotExist";
        public static string AccessTokenExpired = "AccessTokenExpired";
        public static string AccessTokenRevoked = "AccessTokenRevoked";
        public static string InvalidDateValue = "InvalidDateValue";
        public static string StorageDirectoryNotCreated = "StorageDirectoryNotCreated";
        public static string DocumentNameInvalid = "DocumentNameInvalid";
        public static string FileSetDoesNotExist = "FileSetDoesNotExist";
        public static string DownloadCreateFile = "DownloadCreateFile";
        public static string FileSetDoesNotHaveFiles = "FileSetDoesNotHaveFiles";

        public static string FileSetExpired = "FileSetExpired";
        public static string Unknown = "Unknown";
        public static string ApplicationDoesNotMatch = "ApplicationDoesNotMatch";
        public static string FileAccess = "FileAccess";
    }
}
