/*
 * Contrasts two XML helpers. The quatevio one returns null for a missing node or attribute and
 * throws ApplicationException only when its third argument is false. The FileHoster one throws
 * ApplicationException for a missing node or attribute and returns null only when its third
 * argument is true.
 */
using System;
using System.Xml.Linq;
using quatevio.Common.Xml;
using Xunit;
using FileHosterXml = FileHoster.Services.XmlUtils;

namespace Tests
{
    public class XmlRulesTests
    {
        private static readonly XElement Root = XElement.Parse("<root><a><b x=\"1\">text</b></a></root>");

        [Fact]
        public void LibraryLookupsAreOptionalUnlessAskedOtherwise()
        {
            IXmlUtilities xmlUtils = new XmlUtils();

            Assert.Equal("text", xmlUtils.GetNode(Root, "a/b").Value);
            Assert.Null(xmlUtils.GetNode(Root, "a/missing"));
            Assert.Null(xmlUtils.GetAttribute(Root, "missing"));
            Assert.Throws<ApplicationException>(() => xmlUtils.GetNode(Root, "a/missing", false));
        }

        [Fact]
        public void ConfigurationLookupsAreRequiredUnlessAskedOtherwise()
        {
            Assert.Equal("1", FileHosterXml.GetAttribute(FileHosterXml.GetNode(Root, "a/b"), "x").Value);
            Assert.Throws<ApplicationException>(() => FileHosterXml.GetNode(Root, "a/missing"));
            Assert.Throws<ApplicationException>(() => FileHosterXml.GetAttribute(Root, "missing"));
            Assert.Null(FileHosterXml.GetNode(Root, "a/missing", true));
        }
    }
}
