/*
 * Reads an element's text content as a typed result, using the same pattern as the attribute
 * parser. Each getter packs a fallback, an IStringParser delegate and an Optional flag into
 * ValueOptions and passes them to one static GetValueOrDefault. That helper returns the parsed
 * value or the fallback, or throws ArgumentException naming the node. UTC date-time reads are
 * added here, with the caller supplying the format used for text that does not end in 'Z'.
 */
using quatevio.Common.Xml.String;
using System;
using System.Xml.Linq;

namespace quatevio.Common.Xml.Parsing
{
    public class ParseXElement : IXElementParser
    {
        private readonly IStringParser _stringParser;
        public ParseXElement(IStringParser stringParser)
        {
            _stringParser = stringParser;
        }

        /// <summary>
        /// Static because it touches only its arguments. A missing element gives the default when
        /// optional and throws otherwise. A present element is parsed from xElement.Value, which
        /// concatenates all descendant text, so mixed-content children are read as one string.
        /// </summary>
        private static T GetValueOrDefault<T>(XElement xElement, ValueOptions<T> options)
        {
            if (xElement == null)
                if (options.Optional)
                    return options.DefaultValue;
                else 
                    throw new ArgumentException($"Cannot parse value from type '{typeof(T)}' of not existing node.");

            var result = options.ParseFunction(xElement.Value);

            // Success returns the parsed value even for optional reads; failure falls back only
            // when Optional is set.
            if (options.Optional || result.ParseSuccess)
            {
                if (!result.ParseSuccess)
                    return options.DefaultValue;

                return result.Result;
            }

            var additionalMessage = string.Empty;

            // A failed enum read leaves default(T) in Result, which boxes to Enum and adds the
            // valid names to the message.
            if (result.Result is Enum)
                additionalMessage = " Valid Enums are: " + string.Join(", ", Enum.GetNames(typeof(T)));

            throw new ArgumentException($"Invalid value ('{xElement.Value}') of type '{typeof(T)}' set for node '{xElement.Name}'.{additionalMessage}");
        }

        /// <summary>
        /// Required when no default is passed. For example, GetEnum&lt;DayOfWeek&gt; on text
        /// 'Funday' throws and lists all seven day names, while with default Monday it returns
        /// Monday.
        /// </summary>
        public TEnum GetEnum<TEnum>(XElement xElement, TEnum? defaultValue = default(TEnum?))
            where TEnum : struct
        {
            var options = new ValueOptions<TEnum>
            {
                DefaultValue = defaultValue ?? default(TEnum),
                ParseFunction = s => _stringParser.GetParsedEnum<TEnum>(s),
                Optional = defaultValue != null
            };
            return GetValueOrDefault(xElement, options);
        }

        /// <summary>
        /// Optional in every case: a missing element or bad text returns defaultValue.
        /// </summary>
        public TEnum? GetNullableEnumOrDefault<TEnum>(XElement xElement, TEnum? defaultValue = default(TEnum?))
            where TEnum : struct
        {
            var options = new ValueOptions<TEnum?>
            {
                DefaultValue = defaultValue,
                ParseFunction = s => _stringParser.GetParsedNullableEnum<TEnum>(s),
                Optional = true
            };
            return GetValueOrDefault(xElement, options);
        }

        /// <summary>
        /// With StringParser any integer text counts, so '5' is true and '-1' is false. 'true' and
        /// 'false' are also accepted in any letter case.
        /// </summary>
        public bool GetBool(XElement xElement, bool? defaultValue = default(bool?))
        {
            var options = new ValueOptions<bool>
            {
                DefaultValue = defaultValue ?? default(bool),
                ParseFunction = s => _stringParser.GetParsedBool(s),
                Optional = defaultValue != null
            };
            return GetValueOrDefault(xElement, options);
        }

        public bool? GetNullableBoolOrDefault(XElement xElement, bool? defaultValue = default(bool?))
        {
            var options = new ValueOptions<bool?>
            {
                DefaultValue = defaultValue,
                ParseFunction = s => _stringParser.GetParsedNullableBool(s),
                Optional = true
            };
            return GetValueOrDefault(xElement, options);
        }

        /// <summary>
        /// A null default makes the value mandatory, so a missing node or non-integer text throws.
        /// </summary>
        public int GetInt(XElement xElement, int? defaultValue = default(int?))
        {
            var options = new ValueOptions<int>
            {
                DefaultValue = defaultValue ?? default(int),
                ParseFunction = s => _stringParser.GetParsedInt(s),
                Optional = defaultValue != null
            };
            return GetValueOrDefault(xElement, options);
        }

        /// <summary>
        /// Falls back to defaultValue for a missing node or non-integer text.
        /// </summary>
        public int? GetNullableIntOrDefault(XElement xElement, int? defaultValue = default(int?))
        {
            var options = new ValueOptions<int?>
            {
                DefaultValue = defaultValue,
                ParseFunction = s => _stringParser.GetParsedNullableInt(s),
                Optional = true
            };
            return GetValueOrDefault(xElement, options);
        }

        /// <summary>
        /// Parsed with invariant culture and NumberStyles.Number, so exponent text such as '1e3'
        /// fails and throws when the value is required.
        /// </summary>
        public double GetDouble(XElement xElement, double? defaultValue = default(double?))
        {
            var options = new ValueOptions<double>
            {
                DefaultValue = defaultValue ?? default(double),
                ParseFunction = s => _stringParser.GetParsedDouble(s),
                Optional = defaultValue != null
            };
            return GetValueOrDefault(xElement, options);
        }

        public double? GetNullableDoubleOrDefault(XElement xElement, double? defaultValue = default(double?))
        {
            var options = new ValueOptions<double?>
            {
                DefaultValue = defaultValue,
                ParseFunction = s => _stringParser.GetParsedNullableDouble(s),
                Optional = true
            };
            return GetValueOrDefault(xElement, options);
        }

        /// <summary>
        /// Optional is false and DefaultValue is left unset, so a missing element or text not
        /// matching the chosen format throws. Text ending in 'Z' ignores dateTimeFormat and must
        /// match the fixed UTC pattern.
        /// </summary>
        public DateTime GetDateTimeUtc(XElement xElement, string dateTimeFormat)
        {
            var options = new ValueOptions<DateTime>
            {
                ParseFunction = s => _stringParser.GetParsedDateTimeUtc(s, dateTimeFormat),
                Optional = false
            };

            return GetValueOrDefault(xElement, options);
        }

        /// <summary>
        /// Optional counterpart: a missing element, blank text or a format mismatch returns
        /// defaultValue.
        /// </summary>
        public DateTime? GetNullableDateTimeUtcOrDefault(XElement xElement, string dateTimeFormat, DateTime? defaultValue = null)
        {
            var options = new ValueOptions<DateTime?>
            {
                DefaultValue = defaultValue,
                ParseFunction = s => _stringParser.GetParsedNullableDateTimeUtc(s, dateTimeFormat),
                Optional = true
            };

            return GetValueOrDefault(xElement, options);
        }


        /// <summary>
        /// Returns the element's full text content; defaultValue is used only when the element is
        /// missing.
        /// </summary>
        public string GetStringOrDefault(XElement xElement, bool optional = true, string defaultValue = null)
        {
            var options = new ValueOptions<string>
            {
                DefaultValue = defaultValue,
                ParseFunction = s => _stringParser.GetParsedString(s),
                Optional = true
            };

            return GetValueOrDefault(xElement, options);
        }
    }
}
