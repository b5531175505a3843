/*
 * Builds CallbackProxySettings from an XML element. It reads the enabled flag first, and reads the
 * address, the bypass flag and optional network credentials only when the proxy is enabled. Node
 * lookup, value parsing and password decryption are left to lazily resolved helpers. Unlike the
 * basic-authentication parser, it logs and then throws on a missing address, an incomplete
 * credential set or a password that cannot be decrypted, so any of these aborts the whole parse.
 */
using System;
using System.Net;
using System.Xml.Linq;
using quatevio.Common.Xml;
using quatevio.Common.Xml.Parsing;
using quatevio.Plugin.Internal;
using quatevio.Sdk.Log4Net;

namespace quatevio.Common.Callback.Proxy.Xml
{
    public class CallbackProxySettingsXmlParser : ICallbackProxySettingsXmlParser
    {
        public const string XmlIsProxyEnabled = "enabled";

        public const string XmlProxyUrl = "address";
        public const string XmlBypassProxyOnLocal = "bypassProxyOnLocal";

        public const string XmlNetworkCredentials = "networkCredentials";
        public const string XmlDomain = "domain";
        public const string XmlUsername = "username";
        public const string XmlPassword = "password";
        public const string XmlAttributeEncryption = "enc";
        public const string Sec2Encryption = "sec2";

        private readonly ILogExtended _log;
        private readonly Lazy<IXmlUtilities> _xmlUtils;
        private readonly Lazy<IXElementParser> _xElementParser;
        private readonly Lazy<IXAttributeParser> _xAttributeParser;
        private readonly Lazy<IStringDecryptor> _stringDecryptor;

        public CallbackProxySettingsXmlParser(ILogExtended log,
            Lazy<IXmlUtilities> xmlUtils,
            Lazy<IXElementParser> xElementParser,
            Lazy<IXAttributeParser> xAttributeParser,
            Lazy<IStringDecryptor> stringDecryptor)
        {
            _log = log;
            _xmlUtils = xmlUtils;
            _xElementParser = xElementParser;
            _xAttributeParser = xAttributeParser;
            _stringDecryptor = stringDecryptor;
        }

        /// <summary>
        /// When the enabled flag parses as false, the result has IsEnabled false and Proxy null.
        /// When enabled, Proxy is always set, and its Credentials stay null unless a
        /// networkCredentials node with a non-empty username was read.
        /// </summary>
        public CallbackProxySettings GetCallbackProxySettingsFromXml(XElement root)
        {
            var xmlIsProxyEnabled = _xmlUtils.Value.GetNode(root, XmlIsProxyEnabled, false);
            var isProxyEnabled = _xElementParser.Value.GetBool(xmlIsProxyEnabled);

            var callbackProxySettings = new CallbackProxySettings(isProxyEnabled);

            NetworkCredential networkCredentials = null;
            // Returning before any other lookup means the address and credentials of a disabled
            // proxy are never validated, so they may be absent or malformed.
            if (!isProxyEnabled)
            {
                // Return early when proxy is not enabled and do not proceed parsing the rest of the values.
                return callbackProxySettings;
            }

            var xmlNetworkCredentials = _xmlUtils.Value.GetNode(root, XmlNetworkCredentials, true);
            if (xmlNetworkCredentials != null)
            {
                var xmlDomain = _xmlUtils.Value.GetNode(xmlNetworkCredentials, XmlDomain, false);
                var xmlUsername = _xmlUtils.Value.GetNode(xmlNetworkCredentials, XmlUsername, false);
                var xmlPassword = _xmlUtils.Value.GetNode(xmlNetworkCredentials, XmlPassword, false);

                var domain = _xElementParser.Value.GetStringOrDefault(xmlDomain, true);
                var username = _xElementParser.Value.GetStringOrDefault(xmlUsername, true);
                // The checks form a chain: a domain requires a username, and a username requires a
                // password. A password with no username passes, but it is later dropped because no
                // credential is built without a username.
                if (!string.IsNullOrEmpty(domain))
                {
                    ValidateValueNotEmpty(username, XmlUsername);
                }

                var password = _xElementParser.Value.GetStringOrDefault(xmlPassword, true);
                if (!string.IsNullOrEmpty(username))
                {
                    ValidateValueNotEmpty(password, XmlPassword);
                }

                // Decryption uses the same sec2 marker rule as basic authentication, but here a
                // failure is fatal. The original exception goes only to the log, and the thrown
                // ApplicationException carries just a fixed message.
                var attribute = _xmlUtils.Value.GetAttribute(xmlPassword, XmlAttributeEncryption, true);
                if (!string.IsNullOrWhiteSpace(password) &&
                    attribute != null &&
                    _xAttributeParser.Value.GetValueOrDefault(attribute) == Sec2Encryption)
                {
                    try
                    {
                        password = _stringDecryptor.Value.Decrypt(password);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failed to decrypt NetworkCredential password.", ex);
                        throw new ApplicationException("Failed to decrypt NetworkCredential password for callback proxy.");
                    }
                }

                // Reaching this with a non-empty username means the checks above also found a
                // non-blank password. The domain may still be empty, and then the credential is
                // built without one.
                if (!string.IsNullOrEmpty(username))
                {
                    networkCredentials = new NetworkCredential
                    {
                        Domain = domain,
                        UserName = username,
                        Password = password
                    };
                }
            }

            // The address is validated only after the credential checks, so a bad credential set
            // is reported before a missing address.
            var xmlProxyUrl = _xmlUtils.Value.GetNode(root, XmlProxyUrl, false);
            var proxyUrlString = _xElementParser.Value.GetStringOrDefault(xmlProxyUrl, false);

            // If the URL is not valid when calling the HTTP handler (Proxy.Address) will throw an exception.
            ValidateValueNotEmpty(proxyUrlString, XmlProxyUrl);

            var xmlBypassProxyOnLocal = _xmlUtils.Value.GetNode(root, XmlBypassProxyOnLocal, false);

            // Credentials is null when no credentials node was found or when it had no username.
            // In that case the proxy is built without authentication.
            callbackProxySettings.Proxy = new WebProxy
            {
                Address = GetAddressUri(proxyUrlString),
                Credentials = networkCredentials,
                BypassProxyOnLocal = _xElementParser.Value.GetBool(xmlBypassProxyOnLocal, false)
            };

            return callbackProxySettings;
        }

        /// <summary>
        /// A malformed address is logged and rethrown as a UriFormatException with a fixed message
        /// and no inner exception. An empty address never reaches this method because it is
        /// rejected first by ValidateValueNotEmpty.
        /// </summary>
        private Uri GetAddressUri(string address)
        {
            try
            {
                return new Uri(address);
            }
            catch (UriFormatException e)
            {
                _log.Error("Failed to parse proxy settings. Proxy Address is not valid, check address format.", e);
                throw new UriFormatException("Failed to parse proxy settings. Proxy Address is not valid, check address format.");
            }
        }

        /// <summary>
        /// Returns for any value that has a non-whitespace character. Null, empty or whitespace
        /// values are logged and thrown as an ApplicationException naming the node, for example
        /// "Failed to parse proxy settings. password is empty".
        /// </summary>
        private void ValidateValueNotEmpty(string value, string nodeName)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var exception = new ApplicationException($"Failed to parse proxy settings. {nodeName} is empty");

            _log.Error(exception);

            throw exception;
        }
    }
}
