/*
 * Base of every application error that carries a client-facing error id and a support id. Each
 * instance draws a six-digit support id from 100000 to 999998, since Next excludes its upper
 * bound. It stores that id in the log4net logical-thread context, so log lines written later in
 * the same request, such as the exception filter's, carry the id the client receives.
 */
using FileHoster.Services.Logging;
using System;
using System.Collections.Generic;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class SupportIdException : ApplicationException
    {
        /// <summary>
        /// Random is not thread-safe, so this shared instance is used under a lock.
        /// </summary>
        private static readonly Random SRnd = new Random();
        /// <summary>
        /// Default used when a subclass does not set another code.
        /// </summary>
        public HttpStatusCode SuggestedStatusCode = HttpStatusCode.InternalServerError;
        public Dictionary<string, string> MetaInformation = new Dictionary<string, string>();

        public string SupportId { get; }

        public string ErrorId { get; set; }

        public SupportIdException(string message, string errorId) : this(message, null, errorId)
        {
        }

        public SupportIdException(string message, Exception innerException, string errorId) : base(message, innerException)
        {
            ErrorId = errorId;
            SupportId = GenerateSupportId();

            LogUtils.SetSupportIdForLogging(SupportId);
        }

        private static string GenerateSupportId()
        {
            lock (SRnd) return SRnd.Next(100000, 999999).ToString();
        }
    }
}
