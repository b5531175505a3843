/*
 * Writes the event's rendered message JSON-escaped without enclosing quotes, for use inside a
 * quoted JSON string in a pattern.
 */
using log4net.Core;
using log4net.Util;
using Newtonsoft.Json;
using System.IO;

namespace Quatevio.Sdk.Log4Net.Convertors
{
    public class JsonEncodedMessageConvertor : PatternConverter
    {
        public const string CONFIG_TAG_OLD = "jsonMessage";
        public const string CONFIG_TAG = "escapedMessage";

        protected override void Convert(TextWriter writer, object state)
        {
            var loggingEvent = state as LoggingEvent;
            if (loggingEvent == null) return;

            var stringified = JsonConvert.ToString(loggingEvent.RenderedMessage);
            // JsonConvert.ToString wraps its result in quotes, e.g. say "hi" becomes "say \"hi\"";
            // dropping the first and last characters keeps only the escaped body.
            var escapedMessage = stringified.Substring(1, stringified.Length - 2);

            writer.Write(escapedMessage);
        }
    }
}
