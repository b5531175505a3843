/*
 * Sends a callback as an HTTP GET to a URI, choosing how by the authentication option the URL
 * pattern matcher picks for it. None and Basic options go through one shared HttpClient, and Basic
 * adds an Authorization header. Plugin options go to a plugin sender that is loaded once per
 * settings object and kept in a cache. Both the client and the plugin cache are static, so all
 * instances share them, and the client is rebuilt whenever the callback mode or proxy address
 * changes. A non-success status, a cancelled send (reported as a timeout) and a misconfigured
 * option all surface as exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using quatevio.Common.Callback.Authentication;
using quatevio.Common.Utils;
using quatevio.Plugin.Callback;
using quatevio.Plugin.Internal;
using quatevio.Sdk.Log4Net;

namespace quatevio.Common.Callback.Sender
{
	public class CallbackSenderService : ICallbackSenderService
	{
		public const string BasicAuthenticationHeaderName = "Basic";

		/// <summary>
		/// Keyed by the PluginSettings object, so reuse depends on how PluginSettings defines
		/// equality. Equal settings share one sender across all instances of the service.
		/// </summary>
		private static readonly ConcurrentDictionary<PluginSettings, ICallbackSenderPlugin> SCachedPluginCallbackSender = new ConcurrentDictionary<PluginSettings, ICallbackSenderPlugin>();
		/// <summary>
		/// Records the mode the cached client was built for. It starts as Normal, so a first Normal
		/// call with no proxy finds no client and builds one.
		/// </summary>
		private static HttpCallbackMode _sCurrentMode = HttpCallbackMode.Normal;

        private readonly ICallbackUrlPatternMatcher _urlPatternMatcher;
        private readonly ILogExtended _log;
        private readonly Lazy<ITaskUtility> _taskUtility;
        private readonly Lazy<IHttpMessageHandlerProvider> _messageHandlerProvider;
        private readonly Lazy<IPluginLoader<ICallbackSenderPlugin>> _pluginLoader;
        private readonly Lazy<IHttpCallbackModeProvider> _callbackModeProvider;
        private static HttpClient _sHttpClient;
        /// <summary>
        /// Records the proxy address the cached client was built with; null stands for no proxy.
        /// </summary>
        private static Uri _sHttpClientProxyAddress;

		public CallbackSenderService(ILogExtended log, 
			ICallbackUrlPatternMatcher urlPatternMatcher, 
			Lazy<IPluginLoader<ICallbackSenderPlugin>> pluginLoader,
			Lazy<ITaskUtility> taskUtility, 
			Lazy<IHttpMessageHandlerProvider> messageHandlerProvider,
            Lazy<IHttpCallbackModeProvider> callbackModeProvider)
		{
			_urlPatternMatcher = urlPatternMatcher;
			_log = log;
			_taskUtility = taskUtility;
			_messageHandlerProvider = messageHandlerProvider;
            _pluginLoader = pluginLoader;
            _callbackModeProvider = callbackModeProvider;
        }

		/// <summary>
		/// Sends with a null proxy, so the client used is one whose cached proxy address is null.
		/// In both entry points a Plugin option never receives the proxy.
		/// </summary>
		public async Task SendCallbackAsync(string uri, ICollection<ICallbackAuthenticationOption> options, CancellationToken token)
		{
			var option = _urlPatternMatcher.GetBestMatchingOption(uri, options);
			await SendCallbackDependingOnOptionAsync(uri, null, option, token);
		}

		public async Task SendCallbackWithProxyAsync(string uri, System.Net.WebProxy proxy, ICollection<ICallbackAuthenticationOption> options, CancellationToken token)
		{
			var option = _urlPatternMatcher.GetBestMatchingOption(uri, options);
			await SendCallbackDependingOnOptionAsync(uri, proxy, option, token);
		}

		/// <summary>
		/// Dispatches on option.Type rather than on the runtime class. The Basic and Plugin
		/// branches therefore recheck the class and throw when Type and class disagree, and an
		/// undefined Type value throws ArgumentOutOfRangeException.
		/// </summary>
		private async Task SendCallbackDependingOnOptionAsync(string uri, System.Net.WebProxy proxy, ICallbackAuthenticationOption option, CancellationToken token)
		{
			var callbackAuthenticationType = option.Type;

			switch (callbackAuthenticationType)
			{
				case CallbackAuthenticationType.None:
					await SendCallbackInternalAsync(uri, proxy, null, token);
					break;

				case CallbackAuthenticationType.Basic:
					var basicOption = option as CallbackAuthenticationOptionBasic;
					// Throws both when the option is not CallbackAuthenticationOptionBasic and
					// when its Options is null.
					if (basicOption?.Options == null)
					{
						throw new ArgumentNullException($"Found an '{nameof(ICallbackAuthenticationOption)}' of type '{CallbackAuthenticationType.Basic}' which is not of type  '{typeof(CallbackAuthenticationOptionBasic).FullName}'.");
					}
					await SendCallbackInternalAsync(uri, proxy, basicOption.Options, token);
					break;

				case CallbackAuthenticationType.Plugin:
					await SendCallbackUsingCachedPluginAsync(uri, option, token);
					break;

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// With ResponseHeadersRead, the send completes once the headers arrive, and the body is
		/// never read. EnsureSuccessStatusCode runs inside the using, so a non-2xx status is
		/// logged, then thrown, and the response is still disposed.
		/// </summary>
		private async Task SendCallbackInternalAsync(string uriString, System.Net.WebProxy proxy, BasicAuthenticationOptions options, CancellationToken token)
		{
			var client = GetClient(proxy);

			using (var request = GetRequest(uriString, options))
			{
				string proxyAdd = "";
				if (proxy != null)
				{
					proxyAdd = $" through proxy '{ proxy.Address }'";
				}

				_log.Trace($"Start sending callback to '{uriString}'{proxyAdd}.");

				HttpResponseMessage response;
				try
				{
					response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
				}
				catch (TaskCanceledException)
				{
					throw new TimeoutException("The callback timed out.");
				}

				using (response)
				{
					_log.InfoDelayed(response.RequestMessage == null ? null : $"Method: {response.RequestMessage.Method}, RequestUri: '{response.RequestMessage.RequestUri}'");
					_log.Trace($"Callback responded with '{response.StatusCode}'.");

					response.EnsureSuccessStatusCode();
				}
			}
		}

		/// <summary>
		/// Always builds a GET request. A null options value yields a request with no Authorization
		/// header.
		/// </summary>
		private HttpRequestMessage GetRequest(string uriString, BasicAuthenticationOptions options)
		{
			var request = new HttpRequestMessage(HttpMethod.Get, uriString);
			if (options == null)
			{
				return request;
			}

			var encodedCredentials = GetBase64AuthorizationHeaderValue(options);
			request.Headers.Authorization = new AuthenticationHeaderValue(BasicAuthenticationHeaderName, encodedCredentials);
			_log.Trace("Added basic authorization header to request.");
			return request;
		}

		private static string GetBase64AuthorizationHeaderValue(BasicAuthenticationOptions options)
		{
			if (options == null)
			{
				return null;
			}

			byte[] bytes;
			if (string.IsNullOrWhiteSpace(options.Domain))
			{
				bytes = Encoding.ASCII.GetBytes($"{options.UserName}:{options.Password}");
			}
			else
			{
				bytes = Encoding.ASCII.GetBytes($"{options.Domain}\\{options.UserName}:{options.Password}");
			}
			return Convert.ToBase64String(bytes);
		}

		/// <summary>
		/// With the same mode and proxy address, the cached client is returned as is. Example: a
		/// call with proxy A after a call with no proxy rebuilds the client, and a following call
		/// with no proxy rebuilds it again.
		/// </summary>
		private HttpClient GetClient(System.Net.WebProxy proxy)
        {
			var newMode = _callbackModeProvider.Value.Get();

			// The cached client is replaced when the mode or the proxy differs from its own.
			if (_sCurrentMode != newMode || _sHttpClientProxyAddress != proxy?.Address)
            {
				_log.Trace("Dispose HttpClient instance...");
				_sHttpClient?.Dispose();
				_sCurrentMode = newMode;
			} 
			else if (_sHttpClient != null)
			{
				return _sHttpClient;
			}

			// Passing true makes the client own the handler. Disposing the client on the next mode
			// or proxy change therefore also disposes the handler the provider created.
			var client = new HttpClient(_messageHandlerProvider.Value.Get(newMode, proxy), true);
			_sHttpClient = client;
			_sHttpClientProxyAddress = proxy?.Address;
			_log.Trace("Cache HttpClient instance...");
			return client;
		}
		
		/// <summary>
		/// Checks that the option is the plugin class and that its settings name an assembly and a
		/// type. It then reuses a cached sender for equal settings, or loads one and caches it. The
		/// send is wrapped with the token, so cancelling ends the wait with an
		/// OperationCanceledException even while the plugin task keeps running.
		/// </summary>
		private async Task SendCallbackUsingCachedPluginAsync(string uri, ICallbackAuthenticationOption option, CancellationToken token)
		{
			var callbackAuthenticationOptionPlugin = option as CallbackAuthenticationOptionPlugin;
			if (callbackAuthenticationOptionPlugin == null)
			{
				throw new ArgumentNullException($"Found an '{nameof(ICallbackAuthenticationOption)}' of type '{CallbackAuthenticationType.Plugin}' which is not of type '{typeof(CallbackAuthenticationOptionPlugin).FullName}'.");
			}
			if (callbackAuthenticationOptionPlugin.Settings == null)
			{
				throw new ArgumentNullException($"'Settings' property is not allowed to be null in {nameof(CallbackAuthenticationOptionPlugin)}.");
			}
			if (string.IsNullOrWhiteSpace(callbackAuthenticationOptionPlugin.Settings.Assembly) || string.IsNullOrWhiteSpace(callbackAuthenticationOptionPlugin.Settings.Type))
			{
				throw new ArgumentException($"Plugin is not correctly configured. Either 'Assembly' or Type is null or whitespace.");
			}

			if (SCachedPluginCallbackSender.TryGetValue(callbackAuthenticationOptionPlugin.Settings, out var cachedSender))
			{
				_log.InfoDelayed($"Using cached {nameof(ICallbackSenderPlugin)} '{callbackAuthenticationOptionPlugin.Settings.Type}'.");

				_log.Trace($"Sending callback using '{callbackAuthenticationOptionPlugin.Settings.Type}'.");

				await _taskUtility.Value.RunWithCancellation(cachedSender.SendCallbackAsync(uri, token), token);
				return;
			}

			_log.InfoDelayed($"No cached {nameof(ICallbackSenderPlugin)} '{callbackAuthenticationOptionPlugin.Settings.Type}' found. Create and cache new one.");

		    cachedSender = _pluginLoader.Value.Load<CallbackSenderPluginWrapper>(callbackAuthenticationOptionPlugin.Settings);
			if (cachedSender == null)
			{
				throw new ApplicationException($"Plugin '{callbackAuthenticationOptionPlugin.Settings.Type}' is null. Please check its settings!");
			}

			// If another call cached a sender for the same settings in the meantime, the update
			// keeps that existing sender. This call still sends with the one it just loaded.
			SCachedPluginCallbackSender.AddOrUpdate(callbackAuthenticationOptionPlugin.Settings, cachedSender, (settings, sender) => sender);

			_log.Trace($"Sending callback using '{callbackAuthenticationOptionPlugin.Settings.Type}'.");

			await _taskUtility.Value.RunWithCancellation(cachedSender.SendCallbackAsync(uri, token), token);
		}
	}
}
