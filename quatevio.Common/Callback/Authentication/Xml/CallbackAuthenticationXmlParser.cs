/*
 * Reads callback authentication rules from XML configuration into option objects.
 * SetupCallbackAuthenticationNodeName must be called first to give the element name to look for.
 * GetOptionsFromXml then asks the XML utility for those elements under the root, requires
 * AuthenticationMethod and UrlPattern children in each, and passes each element to GetOption,
 * which builds a None, Basic or Plugin option using the basic-auth and plugin-settings parsers. An
 * element that fails a check is logged as a warning and skipped, and the parse carries on.
 * Accepted options get consecutive OrderIndex values in document order.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using quatevio.Plugin.Internal;
using quatevio.Sdk.Log4Net;
using quatevio.Common.Xml;
using quatevio.Common.Xml.Parsing;

namespace quatevio.Common.Callback.Authentication.Xml
{
    public class CallbackAuthenticationXmlParser : ICallbackAuthenticationXmlParser
    {
        #region XML tag names

        public const string XmlUrlPattern = "UrlPattern";
        public const string XmlAuthenticationMethod = "AuthenticationMethod";
        /// <summary>
        /// Child element that holds the plugin settings when the method is Plugin.
        /// </summary>
        public const string XmlPluginName = "CallbackSenderPlugin";

        #endregion
        
        #region Fields

        /// <summary>
        /// Element name to search for. It is null until SetupCallbackAuthenticationNodeName runs,
        /// and GetOptionsFromXml throws while it is null or whitespace.
        /// </summary>
        private string _xmlCallbackAuthentication;
        private readonly ILogExtended _log;
        /// <summary>
        /// The collaborators are wrapped in Lazy, so each is resolved only when its Value is first
        /// read. For example, the basic parser is resolved only when a Basic element is parsed.
        /// </summary>
        private readonly Lazy<IBasicAuthenticationXmlParser> _basicAuthParser;
        private readonly Lazy<IPluginSettingsXmlParser> _pluginSettingsParser;
        private readonly Lazy<IXmlUtilities> _xmlUtils;
        private readonly Lazy<IXElementParser> _xElementParser;
        
        #endregion
        
        #region Constructor

        public CallbackAuthenticationXmlParser(
            ILogExtended log,
            Lazy<IBasicAuthenticationXmlParser> basicAuthParser,
            Lazy<IPluginSettingsXmlParser> pluginSettingsParser,
            Lazy<IXmlUtilities> xmlUtils,
            Lazy<IXElementParser> xElementParser)
        {
            _xmlCallbackAuthentication = null;
            _log = log;
            _basicAuthParser = basicAuthParser;
            _pluginSettingsParser = pluginSettingsParser;
            _xmlUtils = xmlUtils;
            _xElementParser = xElementParser;
        }
        
        #endregion
        
        #region Methods
        
        /// <summary>
        /// The instance holds a single name, which every later GetOptionsFromXml call uses until
        /// the name is set again.
        /// </summary>
        public void SetupCallbackAuthenticationNodeName(string xmlName)
        {
            _xmlCallbackAuthentication = xmlName;
        }

        /// <summary>
        /// Gets the callback options specified in xml.
        /// </summary>
        /// <param name="root">The configuration.</param>
        /// <returns>The list.</returns>
        public ICollection<ICallbackAuthenticationOption> GetOptionsFromXml(XElement root)
        {
            // Check if the call setup correctly.
            if (string.IsNullOrWhiteSpace(_xmlCallbackAuthentication))
            {
                // This check runs before the null-root check, so a parser that was never set up
                // throws even when root is null.
                throw new ArgumentNullException("CallbackAuthenticationXmlParser is not set up correctly. Call " +
                                                "'SetupCallbackAuthenticationNodeName' first.");
            }
            
            List<ICallbackAuthenticationOption> options = new List<ICallbackAuthenticationOption>();

            if (root == null)
            {
                // A null root gives an empty list, not an exception.
                return options;
            }

            IEnumerable<XElement> nodes = _xmlUtils.Value.GetNodes(root, _xmlCallbackAuthentication);

            // The index grows only when an option is accepted, so the numbers have no gaps. For
            // example, if the second of three elements is skipped, the other two get 1000 and
            // 1001.
            int index = 1000;
            foreach (XElement node in nodes)
            {
                // An element with no AuthenticationMethod is skipped entirely; there is no
                // fallback to None here.
                XElement authTypeEl = _xmlUtils.Value.GetNode(node, XmlAuthenticationMethod, true);
                if (authTypeEl == null)
                {
                    _log.Warn($"Callback authentication '{_xmlCallbackAuthentication}' does not contain " +
                              $"'{XmlAuthenticationMethod}'.");
                    continue;
                }

                XElement patternEl = _xmlUtils.Value.GetNode(node, XmlUrlPattern, true);
                if (patternEl == null)
                {
                    _log.Warn($"Callback authentication '{_xmlCallbackAuthentication}' does not contain " +
                              $"'{XmlUrlPattern}'.");
                    continue;
                }

                // null is passed as the fallback value, so urlPattern can be null, which then
                // flows into the option.
                string urlPattern = _xElementParser.Value.GetStringOrDefault(patternEl, true, null);

                CallbackAuthenticationType authType = 
                    _xElementParser.Value.GetEnum<CallbackAuthenticationType>(authTypeEl,
                        default(CallbackAuthenticationType));
                
                // The enum starts at 1, so 0 is not a member. Because 0 is the fallback given to
                // GetEnum, getting 0 back means the method text could not be read. The element is
                // then kept as None instead of being dropped.
                if (authType == default(CallbackAuthenticationType))
                {
                    _log.Warn($"Callback authentication '{_xmlCallbackAuthentication}' with pattern " +
                              $"'{urlPattern}' has invalid '{XmlAuthenticationMethod}', fallback to " +
                              $"'{CallbackAuthenticationType.None}'.");
                    authType = CallbackAuthenticationType.None;
                }
                
                // A null result means the element was rejected. OrderIndex is assigned, and the
                // index advanced, only for options that are kept.
                ICallbackAuthenticationOption option = GetOption(node, authType, urlPattern);
                if (option != null)
                {
                    option.OrderIndex = index;
                    options.Add(option);
                    index++;
                }
            }
            
            return options;
        }

        /// <summary>
        /// Builds the callback option from a callback authentication node.
        /// </summary>
        /// <param name="node">The callback authentication node to parse</param>
        /// <param name="authType">Type of the authentication</param>
        /// <param name="urlPattern">The url pattern</param>
        /// <returns>The Callback option</returns>
        private ICallbackAuthenticationOption GetOption(XElement node, CallbackAuthenticationType authType,
                                                string urlPattern)
        {
            // The option stays null if authType matches no case, and the caller then drops the
            // element.
            ICallbackAuthenticationOption option = null;

            switch (authType)
            {
                case CallbackAuthenticationType.None:
                    option = new CallbackAuthenticationOptionNone()
                    {
                        Type = CallbackAuthenticationType.None,
                        UrlPattern = urlPattern
                    };
                    break;

                case CallbackAuthenticationType.Basic:
                    // The whole authentication element is passed to the basic parser, not a child
                    // of it. A null result drops the element with a warning.
                    BasicAuthenticationOptions authOptions = _basicAuthParser.Value.GetAuthenticationOptionsFromXml(node);

                    if (authOptions != null)
                    {
                        option = new CallbackAuthenticationOptionBasic()
                        {
                            UrlPattern = urlPattern,
                            Options = authOptions
                        };
                    }
                    else
                    {
                        _log.Warn($"Callback authentication '{_xmlCallbackAuthentication}' with pattern " +
                                  $"'{urlPattern}' has invalid 'NetworkCredentials', will be ignored.");
                        option = null;
                    }

                    break;

                case CallbackAuthenticationType.Plugin:
                    XElement settingsNode = _xmlUtils.Value.GetNode(node, XmlPluginName, false);
                    // The plugin option is created whatever settings come back, unlike Basic,
                    // which drops the element on a null result.
                    PluginSettings pluginSettings = _pluginSettingsParser.Value.GetSettingsFromXml(settingsNode);

                    option = new CallbackAuthenticationOptionPlugin()
                    {
                        Settings = pluginSettings,
                        UrlPattern = urlPattern
                    };
                    break;
            }

            return option;
        }
        
        #endregion
    }
}
