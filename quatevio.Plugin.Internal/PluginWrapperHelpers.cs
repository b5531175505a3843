using System.Xml.Linq;

namespace quatevio.Plugin.Internal
{
	public interface IPluginSettingsXmlParser
	{
		/// <summary>
		/// Returns extracted settings from xml for a plugin-wrapper.
		/// </summary>
		/// <param name="root">Containing all settings.</param>
		/// <returns>Settings found in xml</returns>
		PluginSettings GetSettingsFromXml(XElement root);
	}

	public interface IStringDecryptor
	{
		/// <summary>
		/// Receives the value with its "Sec2:" prefix already removed.
		/// </summary>
		string Decrypt(string encryptedString);
	}
}
