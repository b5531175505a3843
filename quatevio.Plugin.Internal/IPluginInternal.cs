using System;
using System.Xml.Linq;

namespace quatevio.Plugin.Internal
{
	/// <summary>
	/// The contract the loader uses for every wrapper. Typed plugin interfaces extend it, and the
	/// wrapper leaves its members out when it maps plugin methods.
	/// </summary>
	public interface IPluginInternal
	{
		/// <summary>
		/// Assembly used for loading the plugin via default assembly loader.
		/// </summary>
		string AssemblyName { get; }

		string TypeName { get; }
	
		/// <summary>
		/// Arguments passed to the plugin's constructor. Null selects its parameterless
		/// constructor.
		/// </summary>
		object[] ConstructorArguments { get; }

		/// <summary>
		/// Flag if the <see cref="OverrideConfig"/> is supported by the plugin
		/// </summary>
		bool OverrideConfigSupported { get; }

		/// <summary>
		/// Gets the version of the plugin wrapper dll file.
		/// </summary>
		/// <returns></returns>
		string GetVersion();
	
		/// <summary>
		/// Writes an plugin event to the plugin log.
		/// </summary>
		/// <param name="logType">One of the [type]Log constants</param>
		/// <param name="message">Message to log</param>
		/// <param name="ex"></param>
		void LogPluginEvent(int logType, string message, Exception ex);

		/// <summary>
		/// Collects telemetry and pushes into the log pipeline if the pushtelemetry config is active.
		/// </summary>
		/// <param name="identifier">Identifier of the event</param>
		/// <param name="type">Type of the stored Telemetry data. Can be Event, Metric, Param.</param>
		/// <param name="value">Value to be stored</param>
		/// <param name="isError">Marks this event as error</param>
		void LogTelemetryEvent(string identifier, string type, string value, bool isError);

		/// <summary>
		/// Override the configuration of the plugin.
		/// If not supported it will fallback to <see cref="IPluginInternal.OverrideConfigSupported"/>
		/// </summary>
		/// <param name="element">Xml element containing the settings for the plugin</param>
		void OverrideConfig(XElement element);

		/// <summary>
		/// Invokes a synchrony method with parameters by reflection.
		/// </summary>
		/// <typeparam name="T">Return type of the method</typeparam>
		/// <param name="methodName">Name of the method</param>
		/// <param name="parameters">Parameters of the method</param>
		/// <returns>Result of the method or default value if void. (if result is null or method void, use <see cref="Invoke"/>)</returns>
		T Invoke<T>(string methodName, object[] parameters);
		
		/// <summary>
		/// Invokes a synchrony method with parameters by reflection.
		/// </summary>
		/// <param name="methodName">Name of the method</param>
		/// <param name="parameters">Parameters of the method</param>
		void Invoke(string methodName, object[] parameters);

		/// <summary>
		/// Initializes the wrapped plugin and caches its methods;
		/// </summary>
		void Init();

		/// <summary>
		/// Returns true if the wrapped plugin is strong named by Quatevio.
		/// </summary>
		/// <returns></returns>
		bool IsCorporateStrongNamed();
	}
}
