/*
 * Declares the text-to-value conversions the XML parsers delegate to. Each method reports its
 * outcome through a ParseResult, so the caller decides whether a failure means a default or an
 * error. Date methods take an optional custom format for text that does not end in 'Z'.
 */
using System;

namespace quatevio.Common.Xml.String {
    public interface IStringParser
    {
        ParseResult<TEnum> GetParsedEnum<TEnum>(string parsedEnum) where TEnum : struct;
        ParseResult<TEnum?> GetParsedNullableEnum<TEnum>(string parsedEnum) where TEnum : struct;
        ParseResult<bool> GetParsedBool(string parsedBool);
        ParseResult<bool?> GetParsedNullableBool(string parsedBool);
        ParseResult<int> GetParsedInt(string parsedInt);
        ParseResult<int?> GetParsedNullableInt(string parsedInt);
        ParseResult<double> GetParsedDouble(string parsedDouble);
        ParseResult<double?> GetParsedNullableDouble(string parsedDouble);
        ParseResult<DateTime> GetParsedDateTimeUtc(string parsedDateTimeUtc, string dateTimeFormat = null);
        ParseResult<DateTime?> GetParsedNullableDateTimeUtc(string parsedDateTimeUtc, string dateTimeFormat = null);
        ParseResult<string> GetParsedString(string parsedString);
    }
}
