/*
 * Contract for reading callback proxy settings from an XML element.
 */
using System.Xml.Linq;

namespace quatevio.Common.Callback.Proxy.Xml
{
    public interface ICallbackProxySettingsXmlParser
    {
        CallbackProxySettings GetCallbackProxySettingsFromXml(XElement root);
    }
}
