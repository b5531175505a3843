/*
 * Bundles a fallback value, a conversion delegate and whether failures fall back instead of
 * throwing (Optional, true by default).
 */
using System;

namespace quatevio.Common.Xml.String
{
    public class ValueOptions<T>
    {
        public T DefaultValue { get; set; }
        public Func<string, ParseResult<T>> ParseFunction { get; set; }
        public bool Optional { get; set; } = true;
    }
}
