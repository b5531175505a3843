/*
 * Writes one event property, named by the pattern token's option, as JSON-escaped text without
 * enclosing quotes, using the same quote-stripping as the message converters.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using log4net.Core;
using log4net.Layout.Pattern;
using log4net.Util;

namespace log4net.Layout.Pattern
{
    public class JsonEncodedPropertyConverter : PatternLayoutConverter
    {
        public const string CONFIG_TAG = "escapedProperty";

        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            if (Option != null)
            {
                // A property that is absent looks up as null, and EscapeObject then returns null,
                // giving the same output as a token with no option.
                var item = loggingEvent.LookupProperty(Option);

                PatternConverter.WriteObject(writer, loggingEvent.Repository, EscapeObject(item));
            }
            else
            {
                PatternConverter.WriteObject(writer, loggingEvent.Repository, null);
            }
        }

        private string EscapeObject(object toEscape)
        {
            string escapedObject = null;

            if (toEscape != null)
            {
                var stringified = JsonConvert.ToString(toEscape.ToString());
                escapedObject = stringified.Substring(1, stringified.Length - 2);
            }

            return escapedObject;
        }
    }
}
