/*
 * Writes the logged exception's ToString text JSON-escaped but without the surrounding quotes, so
 * a layout pattern can place it inside a quoted JSON string value.
 */
using System.IO;
using log4net.Core;
using log4net.Util;
using Newtonsoft.Json;

namespace Quatevio.Sdk.Log4Net.Convertors
{
    public class JsonEncodedErrorMessageConvertor : PatternConverter
    {
        public const string CONFIG_TAG_OLD = "jsonException";
        public const string CONFIG_TAG = "escapedException";

        protected override void Convert(TextWriter writer, object state)
        {
            var loggingEvent = state as LoggingEvent;
            // Writes nothing when state is not a LoggingEvent or carries no exception.
            if (loggingEvent?.ExceptionObject == null) return;
            
            var stringified = JsonConvert.ToString(loggingEvent.ExceptionObject.ToString());
            var escapedMessage = stringified.Substring(1, stringified.Length - 2);

            writer.Write(escapedMessage);
        }
    }
}
