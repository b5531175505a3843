/*
 * Reads an attribute's value as a typed result. Each public getter fills a ValueOptions with a
 * fallback, a delegate into the injected IStringParser and an Optional flag, then hands it to the
 * private generic GetValueOrDefault. That helper chooses between the parsed value, the fallback
 * and an ArgumentException. Plain getters become required when no default is passed, and the
 * OrDefault getters set Optional to true.
 */
using quatevio.Common.Xml.String;
using System;
using System.Xml.Linq;

namespace quatevio.Common.Xml.Parsing
{
    public class ParseXAttribute : IXAttributeParser
    {
        /// <summary>
        /// Performs every conversion; this class only decides what to do with the outcome.
        /// </summary>
        private readonly IStringParser _stringParser;
        public ParseXAttribute(IStringParser stringParser)
        {
            _stringParser = stringParser;
        }
        /// <summary>
        /// A missing attribute returns the default when optional and throws otherwise. A present
        /// one is parsed, and a failed parse falls back when optional and throws otherwise.
        /// Example: GetInt with default 5 on text 'abc' returns 5, while with no default it throws.
        /// </summary>
        private T GetValueOrDefault<T>(XAttribute xAttribute, ValueOptions<T> options)
        {
            if (xAttribute == null)
                if (options.Optional)
                    return options.DefaultValue;
                else 
                    throw new ArgumentException($"Cannot parse value from type '{typeof(T)}' of not existing node.");

            // The raw attribute text is passed on unchanged; trimming and format rules live in the
            // parse delegate.
            var result = options.ParseFunction(xAttribute.Value);

            // A successful parse wins whatever Optional says; only a failure while optional
            // returns DefaultValue.
            if (options.Optional || result.ParseSuccess)
            {
                if (!result.ParseSuccess)
                    return options.DefaultValue;

                return result.Result;
            }

            var additionalMessage = string.Empty;

            // For an enum T a failed parse still leaves default(T) in Result, which boxes to Enum,
            // so the message lists the accepted names.
            if (result.Result is Enum)
                additionalMessage = " Valid Enums are: " + string.Join(", ", Enum.GetNames(typeof(T)));

            throw new ArgumentException($"Invalid value ('{xAttribute.Value}') of type '{typeof(T)}' set for attribute '{xAttribute.Name}'.{additionalMessage}");
        }

        private TEnum GetEnum<TEnum>(XAttribute xAttribute, TEnum? defaultValue = default(TEnum?))
            where TEnum : struct
        {
            // Supplying any default makes the read optional. With none, Optional is false, so a
            // missing or bad value throws and the default(TEnum) fallback is not used.
            var options = new ValueOptions<TEnum>
            {
                DefaultValue = defaultValue ?? default(TEnum),
                ParseFunction = s => _stringParser.GetParsedEnum<TEnum>(s),
                Optional = defaultValue != null
            };
            return GetValueOrDefault(xAttribute, options);
        }

        /// <summary>
        /// A missing attribute or unparseable text yields defaultValue, null unless given. With
        /// StringParser case is ignored, so 'monday' read as DayOfWeek gives Monday.
        /// </summary>
        public TEnum? GetEnumOrDefault<TEnum>(XAttribute xAttribute, TEnum? defaultValue = default(TEnum?))
            where TEnum : struct
        {
            var options = new ValueOptions<TEnum?>
            {
                DefaultValue = defaultValue,
                ParseFunction = s => _stringParser.GetParsedNullableEnum<TEnum>(s),
                Optional = true
            };
            return GetValueOrDefault(xAttribute, options);
        }

        /// <summary>
        /// Required unless defaultValue is given. With StringParser, '1' or 'true' gives true and
        /// '0' gives false.
        /// </summary>
        public bool GetBool(XAttribute xAttribute, bool? defaultValue = default(bool?))
        {
            var options = new ValueOptions<bool>
            {
                DefaultValue = defaultValue ?? default(bool),
                ParseFunction = s => _stringParser.GetParsedBool(s),
                Optional = defaultValue != null
            };
            return GetValueOrDefault(xAttribute, options);
        }

        public bool? GetBoolOrDefault(XAttribute xAttribute, bool? defaultValue = default(bool?))
        {
            var options = new ValueOptions<bool?>
            {
                DefaultValue = defaultValue,
                ParseFunction = s => _stringParser.GetParsedNullableBool(s),
                Optional = true
            };
            return GetValueOrDefault(xAttribute, options);
        }

        /// <summary>
        /// Optional exactly when defaultValue is non-null, so with a null default a missing
        /// attribute or non-integer text raises ArgumentException.
        /// </summary>
        public int GetInt(XAttribute xAttribute, int? defaultValue = default(int?))
        {
            var options = new ValueOptions<int>
            {
                DefaultValue = defaultValue ?? default(int),
                ParseFunction = s => _stringParser.GetParsedInt(s),
                Optional = defaultValue != null
            };
            return GetValueOrDefault(xAttribute, options);
        }

        /// <summary>
        /// Bad text or a missing attribute yields defaultValue, which is null by default.
        /// </summary>
        public int? GetIntOrDefault(XAttribute xAttribute, int? defaultValue = default(int?))
        {
            var options = new ValueOptions<int?>
            {
                DefaultValue = defaultValue,
                ParseFunction = s => _stringParser.GetParsedNullableInt(s),
                Optional = true
            };
            return GetValueOrDefault(xAttribute, options);
        }

        /// <summary>
        /// Follows the same required-unless-defaulted rule as GetInt. StringParser reads with
        /// invariant culture, so '2.5' gives 2.5 under any current culture.
        /// </summary>
        public double GetDouble(XAttribute xAttribute, double? defaultValue = default(double?))
        {
            var options = new ValueOptions<double>
            {
                DefaultValue = defaultValue ?? default(double),
                ParseFunction = s => _stringParser.GetParsedDouble(s),
                Optional = defaultValue != null
            };
            return GetValueOrDefault(xAttribute, options);

        }

        public double? GetDoubleOrDefault(XAttribute xAttribute, double? defaultValue = default(double?))
        {
            var options = new ValueOptions<double?>
            {
                DefaultValue = defaultValue,
                ParseFunction = s => _stringParser.GetParsedNullableDouble(s),
                Optional = true
            };
            return GetValueOrDefault(xAttribute, options);
        }


        /// <summary>
        /// Returns the attribute text unchanged, or defaultValue when the attribute is missing. The
        /// string parse reports success for any text, so empty text comes back empty rather than
        /// replaced.
        /// </summary>
        public string GetValueOrDefault(XAttribute xAttribute, bool optional = true, string defaultValue = null)
        {
            var options = new ValueOptions<string>
            {
                DefaultValue = defaultValue,
                ParseFunction = s => _stringParser.GetParsedString(s),
                Optional = true
            };
            return GetValueOrDefault(xAttribute, options);
        }
    }
}
