/*
 * Holds the log4net property names and message markers shared by the filters and exceptions, plus
 * helpers that set those properties. InitializeLoggingForWeb sets a global property that every
 * thread sees. SetSupportIdForLogging writes to the logical-thread context, which belongs to the
 * current logical call only.
 */
using System.Collections.Generic;
using log4net;

namespace FileHoster.Services.Logging
{
    public static class LogUtils
    {
        public const string LogStart = "START";
        public const string LogEnd = "END";
        public const string LogError = "ERROR";
        public const string LogParamSeparator = ", ";
        public const string LogPropertyRequestId = "requestId";
        public const string LogPropertySupportId = "supportId";
        public const string LogPropertyApplicationName = "applicationName";
        public const string LogPropertyApplicationToken = "applicationToken";
        public const string LogPropertyCallerRawUrl = "callerRawUrl";

        public static string BuildParamString(IEnumerable<string> paramStrings)
        {
            if (paramStrings == null)
            {
                // A null list yields an empty string; otherwise the entries are joined with ", ",
                // so "a" and "b" give "a, b".
                return string.Empty;
            }
            return string.Join(LogParamSeparator, paramStrings);
        }

        public static void InitializeLoggingForWeb(string webName)
        {
            GlobalContext.Properties[LogPropertyApplicationName] = webName;
        }

        public static void SetSupportIdForLogging(string supportId)
        {
            LogicalThreadContext.Properties[LogPropertySupportId] = supportId;
        }
    }
}
