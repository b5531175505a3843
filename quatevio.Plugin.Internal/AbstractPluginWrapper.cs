/*
 * Wraps a plugin object that is loaded by reflection from an assembly name or file path. Calls are
 * forwarded to it by method name, and its log and telemetry events are routed into the host's log.
 * The constructor only records the assembly, type and arguments. Init then loads the assembly,
 * creates the instance, runs the strong-name check and caches one MethodInfo per method name
 * declared by TPlugin and its other interfaces. After that it hooks the plugin's LogEvent and
 * LogTelemetryEvent and binds its optional GetVersion and OverrideConfig methods. Invoke,
 * InvokeAsync, GetVersion and OverrideConfig all rely on that state, so Init must run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Linq;
using quatevio.Sdk.Log4Net;

namespace quatevio.Plugin.Internal
{
	/// <summary>
	/// Base class for plugin wrappers which should wrap plugin classes.
	/// except logging and config overriding trough telemetry everything
	/// should be transferred to the wrapped class. (Use it with the PluginLoader class.) 
	/// </summary>
	/// <typeparam name="TPlugin">The class which should be wrapped</typeparam>
	public abstract class AbstractPluginWrapper<TPlugin> : IPluginInternal where TPlugin : IPluginInternal
	{
		protected readonly Type    PluginWrapperType;
		protected readonly string  PluginWrapperName;
		protected readonly ILogExtended InternalLog;
		protected readonly ILogExtended PluginLog;
		/// <summary>
		/// Null until LoadPlugin has run the signature check, which lets IsCorporateStrongNamed
		/// tell "not loaded yet" apart from false.
		/// </summary>
		protected          bool?   QuatevioStrongNamed;
		/// <summary>
		/// The plugin instance, reached only through reflection; it is reset to null when Init
		/// fails, so a later Init tries again.
		/// </summary>
		private            object  _plugin;

		private Type                        _pluginType;
		/// <summary>
		/// Null until Init; SetupOverrideConfiguration then sets either a forwarding call or a
		/// no-op, so OverrideConfigSupported is false only before that step.
		/// </summary>
		private Action<XElement>            _overrideConfigFunction;
		private Func<string>                _getVersionFunction;
		/// <summary>
		/// Keyed by method name alone and filled only by CachePluginMethods; calling Invoke before
		/// Init fails with KeyNotFoundException, which the generic catch logs and rethrows.
		/// </summary>
		private IDictionary<string, MethodInfo> _cachedMethods = new Dictionary<string, MethodInfo>();

		/// <summary>
		/// constructor for the plugin wrapper
		/// </summary>
		/// <param name="assemblyName">The assembly name or path of the plugin</param>
		/// <param name="typeName">The plugin type</param>
		protected AbstractPluginWrapper(string assemblyName, string typeName) : this(assemblyName, typeName, null)
		{
		}

		/// <summary>
		/// constructor for the plugin wrapper
		/// </summary>
		/// <param name="assemblyName">The assembly name or path of the plugin</param>
		/// <param name="typeName">The plugin type</param>
		/// <param name="constructorArguments">the constructor arguments for the plugin</param>
		protected AbstractPluginWrapper(string assemblyName, string typeName, object[] constructorArguments)
		{
			if (string.IsNullOrWhiteSpace(assemblyName)) throw new ArgumentException("assemblyName not set");
			if (string.IsNullOrWhiteSpace(typeName)) throw new ArgumentException("typeName not set");

			PluginWrapperType = GetType();
			PluginWrapperName = PluginWrapperType.Name;
			// Plugin messages are logged under the plugin's type name and wrapper diagnostics
			// under the wrapper class name; nothing is loaded here, since loading waits for Init.
			PluginLog = LogCollector.Create(typeName);
			InternalLog = LogCollector.Create(PluginWrapperName);
			AssemblyName = assemblyName;
			TypeName = typeName;
			ConstructorArguments = constructorArguments;
		}

		public string AssemblyName { get; }
		public string TypeName { get; }
		public bool OverrideConfigSupported { get { return _overrideConfigFunction != null; } }
		public object[] ConstructorArguments { get; }

		public string GetVersion()
		{
			// Returns null before Init, and "N/A" when the plugin has no usable GetVersion.
			return _getVersionFunction?.Invoke();
		}

		public virtual void LogTelemetryEvent(string identifier, string type, string value, bool isError)
		{
			var telemetryType = default(TelemetryType);
			// The parse ignores case; an unknown or null type falls back to the enum's default
			// instead of failing. For example, wrapper "MyWrapper" with identifier "Start" logs as
			// "MyWrapper.Internal.Start".
			if (Enum.TryParse(type, true, out TelemetryType result)) telemetryType = result;
			PluginLog.LogTelemetry(PluginWrapperName + ".Internal." + identifier, telemetryType, value, isError);
		}

		public virtual void LogPluginEvent(int logType, string message, Exception ex)
		{
			// The plugin's logType codes are 0 debug (delayed), 1 trace, 2 error, 3 warn and 4
			// fatal; any other value goes to the internal log with the code in the message.
			switch (logType)
			{
				case 0: PluginLog.DebugDelayed(message, ex); break;
				case 1: PluginLog.Trace(message, ex); break;
				case 2: PluginLog.Error(message, ex); break;
				case 3: PluginLog.Warn(message, ex); break;
				case 4: PluginLog.Fatal(message, ex); break;
				default: InternalLog.Warn($"Unknown logType '{logType}'{Environment.NewLine}{message}", ex); break;
			}
		}

		public void OverrideConfig(XElement element)
		{
			_overrideConfigFunction?.Invoke(element);
		}

		public async Task<TResult> InvokeAsync<TResult>(string methodName, params object[] parameters)
		{
			return await InternalLog.RunWithTelemetry<Task<TResult>>(methodName, async () =>
			{
				try { 
					// The cached method must return exactly Task<TResult>, or the cast throws.
					// Only errors raised while the method starts arrive wrapped in
					// TargetInvocationException; a fault of the returned task surfaces directly on
					// await and is logged as Error by the generic catch.
					return await ((Task<TResult>) _cachedMethods[methodName].Invoke(_plugin, parameters)).ConfigureAwait(false);
				}
				catch (TargetInvocationException ex)
				{
					if (ex.InnerException != null)
					{
						InternalLog.Warn("Error while Invoking async '" + methodName + "' on '" + PluginWrapperName + "'", ex.InnerException);
						// Rethrowing the inner exception lets callers catch the plugin's own
						// exception type instead of the reflection wrapper.
						throw ex.InnerException;
					}
					InternalLog.Warn("Error while Invoking async '" + methodName + "' on '" + PluginWrapperName + "'", ex);
					throw;
				}
				catch (Exception ex)
				{
					InternalLog.Error("Error while Invoking async '" + methodName + "' on '" + PluginWrapperName + "'", ex);
					throw;
				}
			}).ConfigureAwait(false);
		}

		public TResult Invoke<TResult>(string methodName, params object[] parameters)
		{
			return InternalLog.RunWithTelemetry(methodName, () =>
			{
				try { 
					// For a void method Invoke returns null, which casts to null for reference
					// types but throws for value types such as int.
					return (TResult) _cachedMethods[methodName].Invoke(_plugin, parameters);
				}
				catch (TargetInvocationException ex)
				{
					if (ex.InnerException != null)
					{
						InternalLog.Warn("Error while Invoking '" + methodName + "' on '" + PluginWrapperName + "'", ex.InnerException);
						throw ex.InnerException;
					}
					InternalLog.Warn("Error while Invoking '" + methodName + "' on '" + PluginWrapperName + "'", ex);
					throw;
				}
				catch (Exception ex)
				{
					InternalLog.Error("Error while Invoking '" + methodName + "' on '" + PluginWrapperName + "'", ex);
					throw;
				}
			});
		}

		public void Invoke(string methodName, params object[] parameters)
		{
			// Unlike the generic overloads, this telemetry name is prefixed with the wrapper name.
			InternalLog.RunWithTelemetry(PluginWrapperName + "." + methodName, () =>
			{
				try
				{
					_cachedMethods[methodName].Invoke(_plugin, parameters);
				}
				catch (TargetInvocationException ex)
				{
					if (ex.InnerException != null)
					{
						InternalLog.Warn("Error while Invoking '" + methodName + "' on '" + PluginWrapperName + "'", ex.InnerException);
						throw ex.InnerException;
					}
					InternalLog.Warn("Error while Invoking '" + methodName + "' on '" + PluginWrapperName + "'", ex);
					throw;
				}
				catch (Exception ex)
				{
					InternalLog.Error("Error while Invoking '" + methodName + "' on '" + PluginWrapperName + "'", ex);
					throw;
				}
			});
		}

		/// <summary>
		/// Load the plugin from the assembly and cache functions for faster access.
		/// </summary>
		public void Init()
		{
			// A successful Init is never repeated; a failed one leaves _plugin null, so the next
			// call retries.
			if (_plugin != null) return;

			try
			{
				// LoadPlugin must come first, because CachePluginMethods looks up methods on the
				// created instance.
				LoadPlugin();
				CachePluginMethods();
			}
			catch (Exception ex)
			{
				_plugin = null; //Reset for faster error detection (if init fails again)
				throw new ApplicationException("Initialization of plugin failed", ex);
			}

			// These steps run outside the try: the log and version steps catch their own errors,
			// and OverrideConfig falls back to a no-op, so a plugin without these members still
			// initialises.
			SetupLogCallback();
			SetupLogTelemetryCallback();
			SetupGetVersion();
			SetupOverrideConfiguration();
		}

		public bool IsCorporateStrongNamed()
		{
			// LoadPlugin sets the flag, so this throws until Init has loaded the assembly.
			if (!QuatevioStrongNamed.HasValue) throw new ApplicationException("Plugin must be loaded, before checking the CorporateStrongNamed");
			return QuatevioStrongNamed.Value;
		}

		private Assembly GetAssembly()
		{
			Assembly assembly = null;
			string   absoluteAssemblyPath;
			try
			{
				// First treats AssemblyName as an assembly display name; a configured file path
				// fails here and is only traced.
				assembly = Assembly.Load(AssemblyName);
			}
			catch (Exception ex)
			{
				InternalLog.Trace("Assembly load failed on first try, now try interpreting assembly name as path", ex);
			}

			// Stays null when loading by name succeeded, so the success trace then shows no path.
			absoluteAssemblyPath = null;

			if (assembly == null)
			{
				try
				{
					string path = GetPath(AssemblyName);
					absoluteAssemblyPath = Path.GetFullPath(path);
					// The full path is computed only for the error message; LoadFrom uses the
					// combined path.
					assembly = Assembly.LoadFrom(path);
				}
				catch (Exception ex)
				{
					throw new ApplicationException("Failed to load assembly '" + AssemblyName + "' from path " + absoluteAssemblyPath, ex);
				}
			}

			InternalLog.Trace("Successfully loaded '" + AssemblyName + "' from path " + absoluteAssemblyPath);

			return assembly;
		}

		private string GetPath(string assemblyName)
		{
			string path = assemblyName;
			// A relative name is resolved against the application base directory, so
			// "plugins\Foo.dll" becomes that directory plus "plugins\Foo.dll"; a rooted path is
			// used unchanged.
			if (!Path.IsPathRooted(assemblyName))
			{
				var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
				path = Path.Combine(baseDirectory, assemblyName);
			}
			InternalLog.DebugDelayed("Try loading assembly for Plugin from path " + path);
			return path;
		}

		private void LoadPlugin()
		{
			try
			{
				var pluginAssembly = GetAssembly();
				// The type name matches case-insensitively and ConstructorArguments picks the
				// constructor; a null result for an unknown type is turned into its own error by
				// the check below, outside this catch.
				_plugin = pluginAssembly.CreateInstance(TypeName, true,  BindingFlags.CreateInstance, null, ConstructorArguments, CultureInfo.InvariantCulture, null);
				QuatevioStrongNamed = AssemblySignatureCheck.AssemblyHasCorporateStrongName(pluginAssembly);
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Failed to load assembly '" + AssemblyName + "'", ex);
			}

			if (_plugin == null) throw new ApplicationException("No matching instance could be created for '" + TypeName + "'.");

			_pluginType = _plugin.GetType();
		}

		private void CachePluginMethods()
		{
			// 1. get all methods and interface methods of the wrapped plugin
			var type = typeof(TPlugin);
			// For an interface, GetMethods returns only the members it declares itself, so the
			// base interfaces' methods are added below; IPluginInternal is skipped because the
			// wrapper implements those members itself.
			var allMethods = type.GetMethods().ToList();

			foreach (MethodInfo[] interfaceMethods in 
				(from currentInterface in type.GetInterfaces().ToList() where currentInterface.Name != nameof(IPluginInternal) && currentInterface.Name != type.Name select currentInterface.GetMethods()).ToList())
			{
				allMethods.AddRange(interfaceMethods);
			}

			// 2. cache all methods to avoid reflection method overhead
			foreach (MethodInfo method in allMethods)
			{
				try
				{
					// The plugin's method is looked up by name and non-optional parameter types
					// and must have the same return type; any mismatch aborts Init.
					var paramTypes = method.GetParameters().Where(p => p.GetCustomAttributes(typeof(OptionalAttribute), true).Length < 1).Select(p => p.ParameterType).ToArray();
					var realMethod = _plugin.GetType().GetMethod(method.Name, paramTypes);
					if (realMethod == null)
					{
						throw new ApplicationException("GetMethod returned null, could not find method with signature: '" + string.Join(", ", paramTypes.Select(t => t.FullName)) + "'");
					}
					if (realMethod.ReturnType != method.ReturnType)
					{
						throw new ApplicationException("GetMethod result has invalid return type");
					}
					// Only the first method per name is stored. With overloads Foo(int) and
					// Foo(string), both must exist on the plugin, yet every Invoke("Foo", ...)
					// calls whichever was listed first.
					if (!_cachedMethods.ContainsKey(method.Name))
					{
						_cachedMethods.Add(method.Name, realMethod);
					}
				}
				catch (Exception ex)
				{
					throw new ApplicationException("Failed to find method '" + method.Name + "'", ex);
				}
			}
		}

		private void SetupLogCallback()
		{
			try
			{
				// GetEvent returns null when there is no LogEvent, and the resulting exception is
				// caught below. The handler binds this wrapper's LogPluginEvent, so the event's
				// delegate must be compatible with (int, string, Exception).
				var ev = _pluginType.GetEvent("LogEvent");
				var eventHandlerType = ev.EventHandlerType;
				var wrapperMethod = PluginWrapperType.GetMethod("LogPluginEvent", BindingFlags.Instance | BindingFlags.Public);
				ev.GetAddMethod().Invoke(_plugin, new object[] {Delegate.CreateDelegate(eventHandlerType, this, wrapperMethod)});
			}
			catch (Exception ex)
			{
				InternalLog.Warn("Could not attach to LogEvent of '" + TypeName + "' in assembly '" + AssemblyName + "'", ex); // do not throw if the plugin does not support logging
			}
		}

		private void SetupLogTelemetryCallback()
		{
			try
			{
				// The telemetry event is bound to LogTelemetryEvent(string, string, string, bool)
				// in the same way; a missing event is logged only at debug level.
				var ev = _pluginType.GetEvent("LogTelemetryEvent");
				var eventHandlerType = ev.EventHandlerType;
				var wrapperMethod = PluginWrapperType.GetMethod("LogTelemetryEvent", BindingFlags.Instance | BindingFlags.Public);
				ev.GetAddMethod().Invoke(_plugin, new object[] {Delegate.CreateDelegate(eventHandlerType, this, wrapperMethod)});
			}
			catch (Exception ex)
			{
				InternalLog.DebugDelayed("Could not attach to LogTelemetryEvent of '" + TypeName + "' in assembly '" + AssemblyName + "'",ex); // do not throw if the plugin does not support telemetry
            }
		}

		private void SetupGetVersion()
		{
			MethodInfo pluginGetVersion;
			try
			{
				// The empty type array selects only the parameterless overload.
				pluginGetVersion = _pluginType.GetMethod("GetVersion", new Type[] {});
				if (pluginGetVersion == null)
				{
					InternalLog.Trace("Could not find GetVersion method of '" + TypeName + "' in assembly '" + AssemblyName + "'");
					// The ArgumentException marks "not supported" and skips the unexpected-error
					// trace; both failure paths install the "N/A" fallback.
					throw new ArgumentException();
				}
				if (pluginGetVersion.ReturnType != typeof(string))
				{
					InternalLog.Trace($"GetVersion method of '{TypeName}' in assembly '{AssemblyName}' has return type '{pluginGetVersion.ReturnType}' but should be of type 'String'.");
					throw new ArgumentException();
				}
				_getVersionFunction = () => pluginGetVersion.Invoke(_plugin, null) as string;
			}
			catch (Exception ex)
			{
				if (!(ex is ArgumentException))
				{
					InternalLog.Trace($"Unexpected error during setup of GetVersion call", ex);
				}
				_getVersionFunction = () => "N/A"; // default not supported
			}
			// Calls the plugin's GetVersion once during Init, only to log it.
			InternalLog.Trace("Use " + TypeName + " v" + GetVersion());
		}

		private void SetupOverrideConfiguration()
		{
			// Only a public OverrideConfig(XElement) qualifies; its exceptions reach callers
			// wrapped in TargetInvocationException, which PluginLoader unwraps to detect
			// NotImplementedException.
			var pluginOverrideConfig = _pluginType.GetMethod("OverrideConfig", new[] { typeof(XElement) });
			if (pluginOverrideConfig == null)
			{
				InternalLog.Trace("Could not find OverrideConfig method of '" + TypeName + "' in assembly '" + AssemblyName + "'");
                _overrideConfigFunction = _ => { }; // default not supported
				return;
			}

			_overrideConfigFunction = element => pluginOverrideConfig.Invoke(_plugin, new object[] {element});
		}
	}
}
