/*
 * Converts strings into typed ParseResults with the framework's TryParse methods. Booleans accept
 * integers as well as 'true'/'false', doubles use invariant culture, enums ignore case, and
 * date-times go through TryParseUTCStringDate. That helper picks between a fixed UTC pattern and
 * the caller's format. Nullable variants repeat the same logic and wrap the same outputs.
 */
using System;
using System.Globalization;

namespace quatevio.Common.Xml.String
{
    public class StringParser : IStringParser
    {
        /// <summary>
        /// Needs exactly seven fractional-second digits and a literal 'Z', so UTC text with only
        /// three fraction digits fails to match.
        /// </summary>
        private const string UtcTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";
        public ParseResult<TEnum> GetParsedEnum<TEnum>(string parsedEnum)
            where TEnum : struct
        {
            // ignoreCase is true, and numeric strings also parse, including numbers that match no
            // named member.
            var parseSuccess = Enum.TryParse(parsedEnum, true, out TEnum parseResult);
            return new ParseResult<TEnum>
            {
                Result = parseResult,
                ParseSuccess = parseSuccess
            };
        }

        public ParseResult<TEnum?> GetParsedNullableEnum<TEnum>(string parsedEnum)
            where TEnum : struct
        {
            // On failure Result still holds default(TEnum) rather than null, so callers must check
            // ParseSuccess.
            var parseSuccess = Enum.TryParse(parsedEnum, true, out TEnum parseResult);
            return new ParseResult<TEnum?>
            {
                Result = parseResult,
                ParseSuccess = parseSuccess
            };
        }

        public ParseResult<bool> GetParsedBool(string parsedBool)
        {
            // Integer text is tried first: any positive number is true and zero or negative is
            // false, so '2' gives true and '-1' gives false.
            if (int.TryParse(parsedBool, out int intBool))
                return new ParseResult<bool>
                {
                    Result = intBool > 0,
                    ParseSuccess = true
                };

            // Otherwise only 'true' or 'false' parse, in any letter case, so 'yes' fails.
            var parseSuccess = bool.TryParse(parsedBool, out bool parseResult);
            return new ParseResult<bool>
            {
                Result = parseResult,
                ParseSuccess = parseSuccess
            };
        }

        public ParseResult<bool?> GetParsedNullableBool(string parsedBool)
        {
            if (int.TryParse(parsedBool, out int intBool))
                return new ParseResult<bool?>
                {
                    Result = intBool > 0,
                    ParseSuccess = true
                };

            var parseSuccess = bool.TryParse(parsedBool, out bool parseResult);
            return new ParseResult<bool?>
            {
                Result = parseResult,
                ParseSuccess = parseSuccess
            };
        }

        public ParseResult<int> GetParsedInt(string parsedInt)
        {
            // Uses the current culture and integer style; text beyond Int32 range, such as
            // '3000000000', fails.
            var parseSuccess = int.TryParse(parsedInt, out int parseResult);
            return new ParseResult<int>
            {
                Result = parseResult,
                ParseSuccess = parseSuccess
            };
        }

        public ParseResult<int?> GetParsedNullableInt(string parsedInt)
        {
            var parseSuccess = int.TryParse(parsedInt, out int parseResult);
            return new ParseResult<int?>
            {
                Result = parseResult,
                ParseSuccess = parseSuccess
            };
        }

        public ParseResult<double> GetParsedDouble(string parsedDouble)
        {
            // Invariant culture with NumberStyles.Number means '1,234.5' gives 1234.5, while '1e3'
            // fails because exponents are not allowed.
            var parseSuccess = double.TryParse(parsedDouble, NumberStyles.Number, CultureInfo.InvariantCulture, out double parseResult);
            return new ParseResult<double>
            {
                Result = parseResult,
                ParseSuccess = parseSuccess
            };
        }

        public ParseResult<double?> GetParsedNullableDouble(string parsedDouble)
        {
            var parseSuccess = double.TryParse(parsedDouble, NumberStyles.Number, CultureInfo.InvariantCulture, out double parseResult);
            return new ParseResult<double?>
            {
                Result = parseResult,
                ParseSuccess = parseSuccess
            };
        }

        public ParseResult<DateTime> GetParsedDateTimeUtc(string parsedDateTimeUtc, string dateTimeFormat = null)
        {
            var parseSuccess = TryParseUTCStringDate(parsedDateTimeUtc, dateTimeFormat, out DateTime parseResult);
            return new ParseResult<DateTime>
            {
                Result = parseResult,
                ParseSuccess = parseSuccess
            };
        }

        public ParseResult<DateTime?> GetParsedNullableDateTimeUtc(string parsedDateTimeUtc, string dateTimeFormat = null)
        {
            var parseSuccess = TryParseUTCStringDate(parsedDateTimeUtc, dateTimeFormat, out DateTime parseResult);
            return new ParseResult<DateTime?>
            {
                Result = parseResult,
                ParseSuccess = parseSuccess
            };
        }

        /// <summary>
        /// Succeeds for any input, empty text included, so string reads fall back to a default only
        /// when the node is absent.
        /// </summary>
        public ParseResult<string> GetParsedString(string parsedString)
        {
            return new ParseResult<string>
            {
                Result = parsedString,
                ParseSuccess = true
            };
        }

        /// <summary>
        /// Returns false with default(DateTime) for null, empty or whitespace text; otherwise it
        /// normalizes the string and parses it exactly.
        /// </summary>
        private bool TryParseUTCStringDate(string dateString, string dateFormatIfNotZulu, out DateTime value)
        {
            value = default(DateTime);

            if (string.IsNullOrWhiteSpace(dateString))
                return false;

            // Embedded newlines are dropped and surrounding whitespace trimmed, so a date written
            // on its own indented line inside an element still parses.
            dateString = dateString.Replace("\n", "");
            dateString = dateString.Trim();

            // A trailing 'Z' (checked after lowercasing) selects the fixed UTC pattern even when a
            // custom format is given. With no custom format, the UTC pattern is used for all text.
            var dateFormat = dateString.ToLower().EndsWith("z") || string.IsNullOrWhiteSpace(dateFormatIfNotZulu) ? UtcTimeFormat : dateFormatIfNotZulu; 
                
            // AssumeUniversal treats text without a zone as UTC and AdjustToUniversal keeps the
            // result in UTC, so the returned Kind is Utc.
            return DateTime.TryParseExact(dateString, dateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);
        }
    }
}
