/*
 * Extension methods for reading and filling XML configuration through XPath relative to a given
 * element. A missing required node or attribute throws ApplicationException with the whole element
 * in the message, while optional lookups return null. The GetOrCreate variants add what is
 * missing, so later writes have a target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace FileHoster.Services
{
    public static class XmlUtils
    {
        public static XElement GetNode(this XElement root, string xPath, bool optional = false)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            if (xPath == null) throw new ArgumentNullException(nameof(xPath));
            // The "./" prefix makes the path relative to root, so "Storage/Path" finds the Path
            // child of root's Storage child; only the first match is returned.
            XElement result = root.XPathSelectElement($"./{xPath}");

            if (!optional && result == null)
            {
                throw new ApplicationException($"Missing element {xPath} in XML:{Environment.NewLine}{root}");
            }

            return result;
        }

        public static XElement GetOrCreateNode(this XElement root, string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));

            // Only a single child name is accepted, because the new element is created with this
            // name exactly as given.
            if (name.Contains("/")) throw new ArgumentException("Must not be an XPATH", nameof(name));

            // GetNode also rejects a null root with ArgumentNullException.
            XElement element = root.GetNode(name, true);

            if (element == null)
            {
                element = new XElement(name);
                root.Add(element);
            }

            return element;
        }

        public static XAttribute GetAttribute(this XElement root, string attributeName, bool optional = false)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            if (attributeName == null) throw new ArgumentNullException(nameof(attributeName));
            XAttribute result = root.Attribute(attributeName);

            if (!optional && result == null)
            {
                throw new ApplicationException($"Missing attribute {attributeName} in XML:{Environment.NewLine}{root}");
            }

            return result;
        }

        public static XAttribute GetOrCreateAttribute(this XElement root, string attributeName)
        {
            XAttribute element = root.GetAttribute(attributeName, true);

            if (element == null)
            {
                // A new attribute starts with an empty value, and the returned object is the one
                // attached to root.
                element = new XAttribute(attributeName, "");
                root.Add(element);
            }

            return element;
        }

        public static IEnumerable<XElement> GetNodes(this XElement root, string xPath)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            if (xPath == null) throw new ArgumentNullException(nameof(xPath));
            // Yields no elements, rather than null, when nothing matches.
            return root.XPathSelectElements($"./{xPath}");
        }

        /// <summary>
        /// Matches the shape of the standard TryParse methods such as int.TryParse, so those can be
        /// passed in directly.
        /// </summary>
        public delegate bool TryParseConfigurationHandler<T>(string value, out T result);

        public static string InnerXml(this XNode node)
        {
            using (var reader = node.CreateReader())
            {
                // Moves to the node's content so that ReadInnerXml returns the markup of its
                // children without the node's own tags.
                reader.MoveToContent();

                return reader.ReadInnerXml();
            }
        }

        public static T TryParseConfigurationFromGlobalXDocument<T>(this XElement root, string configurationXPath, bool canBeEmpty, TryParseConfigurationHandler<T> handler) where T : struct
        {
            // canBeEmpty is passed as the optional flag of GetNode, and Value is the node's
            // concatenated text.
            var value = root.GetNode(configurationXPath, canBeEmpty).Value;
            T result;
            if (handler(value, out result))
                return result;
            // With int.TryParse and the text "abc", for example, this throws "Value of '<path>' is
            // not valid: 'abc'".
            throw new ApplicationException($"Value of '{configurationXPath}' is not valid: '{value}'");
        }
    }
}
