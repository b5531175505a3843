/*
 * Declares XML helpers over LINQ to XML. They find one or many elements by XPath under a root,
 * read attributes, create a missing child or attribute, copy a found element, and read an
 * element's inner markup.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace quatevio.Common.Xml {

    public interface IXmlUtilities {
        XElement CloneNode(XElement root, string xPath, Boolean optional);
        XElement GetNode(XElement root, string xPath, Boolean optional = true);
        XElement GetOrCreateNode(XElement root, string name);
        XAttribute GetAttribute(XElement root, string attributeName, Boolean optional = true);
        XAttribute GetOrCreateAttribute(XElement root, string attributeName);
        IEnumerable<XElement> GetNodes(XElement root, string xPath);
        string InnerXml(XNode node);
    }
}
