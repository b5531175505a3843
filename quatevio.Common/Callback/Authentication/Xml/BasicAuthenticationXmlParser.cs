/*
 * Reads a NetworkCredentials element from an XML tree into BasicAuthenticationOptions and decrypts
 * the password when it is marked as encrypted. All XML access goes through lazily resolved
 * helpers. The utilities find child nodes and attributes, the element and attribute parsers turn
 * them into strings, and the decryptor runs only for a marked password. A failed decryption is
 * logged and not thrown, so the parse still returns options with the password left as read.
 */
using System;
using System.Xml.Linq;
using quatevio.Common.Xml;
using quatevio.Common.Xml.Parsing;
using quatevio.Plugin.Internal;
using quatevio.Sdk.Log4Net;

namespace quatevio.Common.Callback.Authentication.Xml
{
    public class BasicAuthenticationXmlParser : IBasicAuthenticationXmlParser
    {
        public const string XmlNetworkCredential = "NetworkCredentials";
        public const string XmlDomain = "Domain";
        public const string XmlUserName = "Username";
        public const string XmlPassword = "Password";
        public const string XmlAttributeEncryption = "enc";
        public const string Sec2Encryption = "sec2";

        private readonly ILogExtended _log;
        private readonly Lazy<IStringDecryptor> _stringDecryptor;
        private readonly Lazy<IXmlUtilities> _xmlUtils;
        private readonly Lazy<IXElementParser> _xElementParser;
        private readonly Lazy<IXAttributeParser> _xAttributeParser;

        public BasicAuthenticationXmlParser(ILogExtended log,
            Lazy<IStringDecryptor> decryptor,
            Lazy<IXmlUtilities> xmlUtils,
            Lazy<IXElementParser> xElementParser,
            Lazy<IXAttributeParser> attributeParser)
        {
            _log = log;
            _stringDecryptor = decryptor;
            _xmlUtils = xmlUtils;
            _xElementParser = xElementParser;
            _xAttributeParser = attributeParser;
        }

        /// <summary>
        /// Returns null when root has no NetworkCredentials child. Otherwise user name and domain
        /// are always set from their nodes, and the password is set only when a Password node
        /// exists. Example: a Password node with enc="sec2" and non-blank text is decrypted, while
        /// an absent enc attribute or any other value leaves the text as read.
        /// </summary>
        public BasicAuthenticationOptions GetAuthenticationOptionsFromXml(XElement root)
        {
            XElement networkCredentialsNode;
            if ((networkCredentialsNode = _xmlUtils.Value.GetNode(root, XmlNetworkCredential)) == null)
            {
                return null;
            }

            var result = new BasicAuthenticationOptions
            {
                UserName = _xElementParser.Value.GetStringOrDefault(_xmlUtils.Value.GetNode(networkCredentialsNode, XmlUserName, false)),
                Domain = _xElementParser.Value.GetStringOrDefault(_xmlUtils.Value.GetNode(networkCredentialsNode, XmlDomain))
            };

            var passwordNode = _xmlUtils.Value.GetNode(networkCredentialsNode, XmlPassword);
            if(passwordNode == null) 
            {
                // if no password is available return early with the rest of the given network credentials.
                return result;
            }

            var passwordEncAttrib = _xmlUtils.Value.GetAttribute(passwordNode, XmlAttributeEncryption);
            var password = _xElementParser.Value.GetStringOrDefault(passwordNode);

            // All three conditions must hold before decrypting. An empty or whitespace password is
            // stored as read, even when the attribute says sec2.
            if (!string.IsNullOrWhiteSpace(password) && 
                passwordEncAttrib != null && 
                _xAttributeParser.Value.GetValueOrDefault(passwordEncAttrib) == Sec2Encryption)
            {
                try
                {
                    // Password is encrypted. Try to decrypt it.
                    password = _stringDecryptor.Value.Decrypt(password);
                }
                catch (Exception e)
                {
                    // The exception is swallowed here, so result.Password below gets the
                    // still-encrypted text.
                    _log.Error("Problem on decoding NetworkCredential password.", e);
                }
            }

            result.Password = password;
            return result;
        }
    }
}
