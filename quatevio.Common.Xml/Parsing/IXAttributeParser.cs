/*
 * Declares typed reads of an XAttribute's text into enums, booleans, doubles, integers and
 * strings. Boolean, double and integer reads come in a plain form and a nullable OrDefault form.
 * Each takes a nullable default, so the caller picks between a required value and one that falls
 * back.
 */
using System;
using System.Xml.Linq;

namespace quatevio.Common.Xml.Parsing {
    public interface IXAttributeParser
    {
        TEnum? GetEnumOrDefault<TEnum>(XAttribute xAttribute, TEnum? defaultValue = null) where TEnum : struct;
        bool GetBool(XAttribute xAttribute, bool? defaultValue = default(bool?));
        bool? GetBoolOrDefault(XAttribute xAttribute, bool? defaultValue = default(bool?));
        double GetDouble(XAttribute xAttribute, double? defaultValue = default(double?));
        double? GetDoubleOrDefault(XAttribute xAttribute, double? defaultValue = default(double?));
        int GetInt(XAttribute xAttribute, int? defaultValue = default(int?));
        int? GetIntOrDefault(XAttribute xAttribute, int? defaultValue = default(int?));
        string GetValueOrDefault(XAttribute xAttribute, bool optional = true, string defaultValue = null);
    }
}
