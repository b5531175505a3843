/*
 * Contract for reading callback authentication options; the element name must be set before any
 * XML is parsed.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace quatevio.Common.Callback.Authentication.Xml
{
    public interface ICallbackAuthenticationXmlParser
    {
        void SetupCallbackAuthenticationNodeName(string xmlName);
        ICollection<ICallbackAuthenticationOption> GetOptionsFromXml(XElement root);
    }
}
