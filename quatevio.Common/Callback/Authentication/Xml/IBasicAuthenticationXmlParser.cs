/*
 * Contract for turning an authentication element into basic authentication options.
 */
using System.Xml.Linq;

namespace quatevio.Common.Callback.Authentication.Xml
{
    public interface IBasicAuthenticationXmlParser
    {
        BasicAuthenticationOptions GetAuthenticationOptionsFromXml(XElement root);
    }
}
