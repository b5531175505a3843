/*
 * Builds PluginSettings from a configuration element: the PluginAssembly, PluginType and Enabled
 * child nodes are read through the injected XML helpers, and the Settings node is kept whole.
 * PluginLoader.Load consumes the result and skips disabled plugins.
 */
using System.Xml.Linq;
using quatevio.Common.Xml;
using quatevio.Common.Xml.Parsing;

namespace quatevio.Plugin.Internal
{
	public class PluginSettingsXmlParser : IPluginSettingsXmlParser
	{
		private readonly IXmlUtilities    _xmlUtilities;
		private readonly IXElementParser  _xElementParser;
		public const     string           AssemblyPathNodeName  = "PluginAssembly";
		public const     string           PluginFullNameNodeName = "PluginType";
		public const     string           AssemblyEnabledNodeName = "Enabled";

		public PluginSettingsXmlParser(IXmlUtilities xmlUtils, IXElementParser xElementParser)
		{
			_xmlUtilities = xmlUtils;
			_xElementParser = xElementParser;
		}

		public PluginSettings GetSettingsFromXml(XElement root)
		{
			var pluginAssemblyName = _xElementParser.GetStringOrDefault(_xmlUtilities.GetNode(root, AssemblyPathNodeName, true), true);
			var pluginType = _xElementParser.GetStringOrDefault(_xmlUtilities.GetNode(root, PluginFullNameNodeName, true), true);
			var isEnabled = _xElementParser.GetBool(_xmlUtilities.GetNode(root, AssemblyEnabledNodeName, true), false);
			// PluginLoader later rewrites this node's prefixed child values in place before
			// passing it to OverrideConfig.
			var settings = _xmlUtilities.GetNode(root, "Settings", true);
			return new PluginSettings { Assembly = pluginAssemblyName, Type = pluginType, Enabled = isEnabled, Settings = settings };
		}
	}
}
