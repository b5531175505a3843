/*
 * Holds one plugin's configuration; two settings count as equal when Assembly and Type match,
 * whatever Enabled and Settings hold.
 */
using System;
using System.Xml.Linq;

namespace quatevio.Plugin.Internal
{
	public class PluginSettings : IEquatable<PluginSettings>
	{
		public string   Assembly { get; set; }
		public string   Type     { get; set; }
		public bool     Enabled  { get; set; }
		public XElement Settings { get; set; }

		public bool Equals(PluginSettings other)
		{
			if (other == null) return false;
			return Assembly == other.Assembly && Type == other.Type;
		}
	}
}
