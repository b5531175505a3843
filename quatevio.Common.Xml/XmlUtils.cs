/*
 * Implements IXmlUtilities over LINQ to XML and its XPath extensions. GetNode is the shared lookup
 * that CloneNode and GetOrCreateNode build on, while GetOrCreateAttribute builds on GetAttribute.
 * Lookups reject a null root or path with ArgumentNullException. When a lookup is not optional, a
 * missing item raises ApplicationException with the root's XML in the message.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace quatevio.Common.Xml
{
    public class XmlUtils : IXmlUtilities
    {
        public XElement CloneNode(XElement root, string xPath, bool optional)
        {
            var node = GetNode(root, xPath, optional);

            if (node == null)
                return null;

            // The copy constructor copies the whole subtree detached from any parent, so editing
            // the clone leaves the source tree untouched.
            return new XElement(node);
        }

        public XElement GetNode(XElement root, string xPath, bool optional)
        {
            if (root == null)
                throw new ArgumentNullException(nameof(root));
            if (xPath == null)
                throw new ArgumentNullException(nameof(xPath));

            string realXPath = xPath;
            // Relative paths get a './' prefix, so 'a/b' is selected from root's children. Paths
            // starting with '/' pass through unchanged and are evaluated from the top of the tree
            // that holds root.
            if (!xPath.StartsWith("/"))
                realXPath = "./" + realXPath;

            // Only the first match in document order is returned, or null if none.
            var element = root.XPathSelectElement(realXPath);
            // The message embeds the whole root element, so it grows with the size of the
            // document.
            if (!optional && element == null)
                throw new ApplicationException(string.Format("Missing element {0} in XML:{1}{2}", xPath, Environment.NewLine, root));

            return element;
        }

        public XElement GetOrCreateNode(XElement root, string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            // The name serves both as a lookup path and as a new element name, so path syntax is
            // rejected here.
            if (name.Contains("/"))
                throw new ArgumentException("Must not be an XPATH", nameof(name));

            // An existing first matching child is reused; otherwise a new empty child is appended
            // last under root, so repeated calls return the same element.
            XElement element = GetNode(root, name, true);
            if (element == null)
            {
                element = new XElement(name);
                root.Add(element);
            }
            return element;
        }

        public XAttribute GetAttribute(XElement root, string attributeName, bool optional)
        {
            if (root == null)
                throw new ArgumentNullException(nameof(root));
            if (attributeName == null)
                throw new ArgumentNullException(nameof(attributeName));


            // Looks only at attributes on root itself, by exact name; no XPath is involved.
            XAttribute attribute = root.Attribute(attributeName);
            if (!optional && attribute == null)
                throw new ApplicationException(string.Format("Missing attribute {0} in XML:{1}{2}", attributeName, Environment.NewLine, root));
            return attribute;
        }

        public XAttribute GetOrCreateAttribute(XElement root, string attributeName)
        {
            var attribute = GetAttribute(root, attributeName, true);
            if (attribute == null)
            {
                // A new attribute starts with an empty value and is attached to root at once.
                attribute = new XAttribute(attributeName, "");
                root.Add(attribute);
            }
            return attribute;
        }

        public IEnumerable<XElement> GetNodes(XElement root, string xPath)
        {
            if (root == null)
                throw new ArgumentNullException(nameof(root));
            if (xPath == null)
                throw new ArgumentNullException(nameof(xPath));

            // Every xPath is prefixed with './', and all matching elements are returned.
            return root.XPathSelectElements("./" + xPath);
        }

        public string InnerXml(XNode node)
        {
            // A reader over the node moves to its content and returns the markup between the
            // element's own tags. For example, <a>x<b>y</b></a> gives 'x<b>y</b>'.
            using (var reader = node.CreateReader())
            {
                reader.MoveToContent();
                return reader.ReadInnerXml();
            }
        }
    }
}
