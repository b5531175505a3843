/*
 * Extends log4net's PatternLayout so patterns can use tokens that emit JSON-escaped text. The
 * constructor registers each converter type by name, so those names are known when the configured
 * pattern is parsed and each token resolves to its matching converter.
 */
using log4net.Util;
using Quatevio.Sdk.Log4Net.Convertors;

namespace Quatevio.Sdk.Log4Net.Layout
{
    /// <summary>
    /// From https://stackoverflow.com/questions/37407037/escape-or-format-a-property-in-a-pattern-layout-in-log4net
    /// Layout to deal with special character in messages
    /// </summary>
    public class JsonPatternLayout : log4net.Layout.PatternLayout
    {
        public JsonPatternLayout()
        {
            //per poter usare %jsonException dentro il pattern
            AddConverter(new ConverterInfo
            {
                Name = JsonEncodedErrorMessageConvertor.CONFIG_TAG_OLD,
                Type = typeof(JsonEncodedErrorMessageConvertor)
            });
            // Each converter is registered under both its old and current name, so either token
            // produces the same output.
            AddConverter(new ConverterInfo
            {
                Name = JsonEncodedErrorMessageConvertor.CONFIG_TAG,
                Type = typeof(JsonEncodedErrorMessageConvertor)
            });

            //per poter usare %jsonMessage dentro il pattern
            AddConverter(new ConverterInfo
            {
                Name = JsonEncodedMessageConvertor.CONFIG_TAG_OLD,
                Type = typeof(JsonEncodedMessageConvertor)
            });
            AddConverter(new ConverterInfo
            {
                Name = JsonEncodedMessageConvertor.CONFIG_TAG,
                Type = typeof(JsonEncodedMessageConvertor)
            });

            // Takes the property name as the token option, e.g. %escapedProperty{TM_identifier};
            // without an option it writes null.
            AddConverter(new ConverterInfo
            {
                Name = log4net.Layout.Pattern.JsonEncodedPropertyConverter.CONFIG_TAG,
                Type = typeof(log4net.Layout.Pattern.JsonEncodedPropertyConverter)
            });
        }
    }
}
