/*
 * Envelope for every API answer: a success flag, an error id, a message, a support id, error
 * metadata and a typed result, which can be serialized to JSON for logging.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using DataContracts;

namespace FileHoster.Models
{
    public class BaseResult<T> where T : IBaseResult
    {
        private static readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public BaseResult()
        {
            // Starts non-null so callers can add metadata entries without checking first.
            ErrorMetaInformation = new Dictionary<string, string>();
        }

        public string ErrorId { get; set; }

        public string ErrorMessage { get; set; }

        public Dictionary<string, string> ErrorMetaInformation { get; set; }

        public bool WasSuccessful { get; set; }

        public string SupportId { get; set; }

        public T Result { get; set; }

        public string ToJson()
        {
            return _serializer.Serialize(this);
        }
    }
}
