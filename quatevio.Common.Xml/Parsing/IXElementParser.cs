/*
 * Declares typed reads of an XElement's text into booleans, UTC date-times, doubles, enums,
 * integers and strings. Every type except string comes as a plain getter and a nullable getter,
 * and ParseXElement implements them on top of IStringParser.
 */
using System;
using System.Xml.Linq;

namespace quatevio.Common.Xml.Parsing {
    public interface IXElementParser
    {
        bool GetBool(XElement xElement, bool? defaultValue = default(bool?));
        bool? GetNullableBoolOrDefault(XElement xElement, bool? defaultValue = default(bool?));
        /// <summary>
        /// dateTimeFormat only matters when the trimmed text does not end in 'Z'. Text ending in
        /// 'Z' is matched against a fixed seven-digit-fraction UTC pattern instead.
        /// </summary>
        DateTime GetDateTimeUtc(XElement xElement, string dateTimeFormat);
        DateTime? GetNullableDateTimeUtcOrDefault(XElement xElement, string dateTimeFormat, DateTime? defaultValue = default(DateTime?));
        double GetDouble(XElement xElement, double? defaultValue = default(double?));
        double? GetNullableDoubleOrDefault(XElement xElement, double? defaultValue = default(double?));
        TEnum GetEnum<TEnum>(XElement xElement, TEnum? defaultValue = default(TEnum?)) where TEnum : struct;
        TEnum? GetNullableEnumOrDefault<TEnum>(XElement xElement, TEnum? defaultValue = default(TEnum?)) where TEnum : struct;
        int GetInt(XElement xElement, int? defaultValue = default(int?));
        int? GetNullableIntOrDefault(XElement xElement, int? defaultValue = default(int?));
        string GetStringOrDefault(XElement xElement, bool optional = true, string defaultValue = null);
    }
}
