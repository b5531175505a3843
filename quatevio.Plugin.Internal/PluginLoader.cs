using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;
using quatevio.Sdk.Log4Net;

namespace quatevio.Plugin.Internal
{
	/// <summary>
	/// Implementation of <see cref="IPluginLoader{TPluginInterface}"/> of a <see cref="AbstractPluginWrapper{TPlugin}"/>.
	/// </summary>
	/// <typeparam name="TPluginInterface">The interface of the wrapper of the plugin. Interface <see cref="IPluginInternal"/> needed.</typeparam>
	public class PluginLoader<TPluginInterface> : IPluginLoader<TPluginInterface> where TPluginInterface : class, IPluginInternal
	{
		private readonly ILogExtended        _log;
		private readonly Lazy<IStringDecryptor> _stringDecryptor;
		private readonly Type                _pluginType;

		/// <summary>
		/// Decryption is resolved through Lazy only when a "Sec2:" value is met. Plugins without
		/// encrypted settings never build a decryptor.
		/// </summary>
		public PluginLoader(Lazy<IStringDecryptor> stringDecryptor)
		{
			_pluginType = typeof (TPluginInterface);
			var logName = "PluginLoader<" + _pluginType.Name + ">";
			_log = LogCollector.Create(logName);
			_stringDecryptor = stringDecryptor;
		}

		/// <summary>
		/// Loads the settings. According to the given plugin implementation of the interface <typeparamref name="TPluginInterface"/>.
		/// </summary>
		/// <typeparam name="TPluginWrapper">The plugin wrapper type, needed to create an instance of the wrapper.</typeparam>
		/// <param name="pluginSettings"></param>
		public TPluginInterface Load<TPluginWrapper>(PluginSettings pluginSettings) where TPluginWrapper : AbstractPluginWrapper<TPluginInterface>
		{
			_log.Trace("Start loading Assembly: '" + pluginSettings.Assembly + "', Type: '" + pluginSettings.Type + "'");
			if (!pluginSettings.Enabled)
			{
				_log.Trace("Abort loading plugin. Plugin is disabled.");
				return default(TPluginInterface);
			}

			if (string.IsNullOrWhiteSpace(pluginSettings.Assembly) || string.IsNullOrWhiteSpace(pluginSettings.Type))
			{
				_log.Warn("Abort loading plugin. 'PluginAssembly' and/or PluginType not configured correctly.");
				return default(TPluginInterface);
			}

			try
			{
				// Create instance of the wrapper via reflection
				var plugin = CreateWrapperInstance(typeof(TPluginWrapper), pluginSettings.Assembly, pluginSettings.Type);
				// The plugin wrapper is always created first. Init, which loads the plugin
				// assembly, runs only after that.
				if (plugin == null)
				{
					_log.Warn($"Could not create an instance of plugin with type '{_pluginType}'.");
					return default(TPluginInterface);
				}

				// initialize aka load the plugin
				plugin.Init();

				// has the plugin settings? our out object is the wrapper instance.
				if (!plugin.OverrideConfigSupported || pluginSettings.Settings == null) return plugin; 

				// The settings are logged as configured, before their encrypted values are decrypted.
				var configuredSettings = pluginSettings.Settings.ToString();

				// decrypt encrypted xml-Values
				foreach (var xElement in pluginSettings.Settings.Elements())
				{
					// The prefix check ignores case. The decrypted value is then checked for
					// "Plain:" too, so "Sec2:" content that decrypts to "Plain:x" ends up as "x".
					if (xElement.Value.StartsWith("Sec2:", StringComparison.InvariantCultureIgnoreCase))
					{
						// Example: "Sec2:abc" passes "abc" to the decryptor.
						xElement.Value = _stringDecryptor.Value.Decrypt(xElement.Value.Substring("Sec2:".Length));
					}

					// "Plain:" marks a value to pass through unchanged once the prefix is removed.
					// Example: "plain:abc" becomes "abc".
					if (xElement.Value.StartsWith("Plain:", StringComparison.InvariantCultureIgnoreCase))
					{
						xElement.Value = xElement.Value.Substring("Plain:".Length);
					}
				}
				
				// override plugin settings
				_log.Trace($"Configuring plugin {_pluginType.Name} with '{configuredSettings}'");
				try
				{
					plugin.OverrideConfig(pluginSettings.Settings);
				}
				// The wrapper calls the plugin through reflection, so its exception arrives wrapped.
				catch (TargetInvocationException e) when (e.InnerException is NotImplementedException)
				{
					_log.Warn(_pluginType.Name + " does not have implemented OverrideConfig");
				}

				return plugin;
			}
			catch (Exception e)
			{
				_log.Error("Failed to load plugin of type " + pluginSettings.Type + " and name " + _pluginType.Name + ".", e);
			}

			return default(TPluginInterface);
		}

		/// <summary>
		/// The wrapper constructor is picked by the runtime types of the arguments, so every
		/// argument must be non-null. Here the arguments are the assembly and type strings, which
		/// selects the (string, string) constructor.
		/// </summary>
		private TPluginInterface CreateWrapperInstance(Type pluginWrapperType, params object[] arguments)
		{
			var argumentTypes = new List<Type>();
			foreach (var argument in arguments)
			{
				var type = argument.GetType();
				argumentTypes.Add(type);
                _log.DebugDelayed($"argument {nameof(argument)} {type} {argument}");
			}

			//Instantiate plugin all the time, so that initialization of plugin happens also lazy
			_log.Trace($"Using wrapper of type '{pluginWrapperType.Name}'.");
			var constructor = pluginWrapperType.GetConstructor(argumentTypes.ToArray());
			if (constructor == null) throw new NullReferenceException("No suitable constructor found.");

			return (TPluginInterface)constructor.Invoke(arguments);
		}
	}
}
