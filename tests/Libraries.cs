/*
 * Builds the quatevio library objects the tests use, wiring each parser and the sender service
 * with one shared set of XML helpers, a "Tests" log collector and a decryptor that fails if used.
 * It also supplies CallbackReceiver, a loopback HTTP listener that records each request it gets. A
 * test builds a parser or sender here and feeds it XML or a receiver URL. It then reads the
 * receiver's Requests queue to see which path and headers went out.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using quatevio.Common.Callback;
using quatevio.Common.Callback.Authentication.Xml;
using quatevio.Common.Callback.Proxy.Xml;
using quatevio.Common.Callback.Sender;
using quatevio.Common.Utils;
using quatevio.Common.Xml;
using quatevio.Common.Xml.Parsing;
using quatevio.Common.Xml.String;
using quatevio.Plugin.Callback;
using quatevio.Plugin.Internal;
using quatevio.Sdk.Log4Net;

namespace Tests
{
    /// <summary>
    /// The quatevio library classes, built as their caller builds them.
    /// </summary>
    public static class Libraries
    {
        public static readonly IXmlUtilities XmlUtils = new XmlUtils();
        public static readonly IXElementParser ElementParser = new ParseXElement(new StringParser());
        /// <summary>
        /// The factory throws, so any code that reads .Value fails with NotSupportedException. Lazy
        /// caches that exception, so every later read fails the same way. Settings that need no
        /// decryption never reach it.
        /// </summary>
        public static readonly Lazy<IStringDecryptor> NoDecryptor = new Lazy<IStringDecryptor>(() => throw new NotSupportedException());
        /// <summary>
        /// Resolved against the test run's base directory, so ExamplePlugins.dll must sit next to
        /// the test assembly.
        /// </summary>
        public static readonly string PluginAssembly = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExamplePlugins.dll");

        public static CallbackAuthenticationXmlParser OptionsParser()
        {
            // The basic-authentication parser is built first and captured by the lazy, so the
            // outer parser always receives this same instance; each call builds a fresh pair.
            var basic = new BasicAuthenticationXmlParser(LogCollector.Create("Tests"), NoDecryptor, new Lazy<IXmlUtilities>(() => XmlUtils),
                new Lazy<IXElementParser>(() => ElementParser), new Lazy<IXAttributeParser>(() => new ParseXAttribute(new StringParser())));
            return new CallbackAuthenticationXmlParser(LogCollector.Create("Tests"), new Lazy<IBasicAuthenticationXmlParser>(() => basic),
                new Lazy<IPluginSettingsXmlParser>(() => new PluginSettingsXmlParser(XmlUtils, ElementParser)),
                new Lazy<IXmlUtilities>(() => XmlUtils), new Lazy<IXElementParser>(() => ElementParser));
        }

        public static CallbackProxySettingsXmlParser ProxyParser() =>
            new CallbackProxySettingsXmlParser(LogCollector.Create("Tests"), new Lazy<IXmlUtilities>(() => XmlUtils),
                new Lazy<IXElementParser>(() => ElementParser), new Lazy<IXAttributeParser>(() => new ParseXAttribute(new StringParser())), NoDecryptor);

        /// <summary>
        /// Plugin loading goes through NoDecryptor, and the callback mode is fixed to Normal.
        /// </summary>
        public static CallbackSenderService Sender() =>
            new CallbackSenderService(LogCollector.Create("Tests"), new CallbackUrlPatternMatcher(),
                new Lazy<IPluginLoader<ICallbackSenderPlugin>>(() => new PluginLoader<ICallbackSenderPlugin>(NoDecryptor)),
                new Lazy<ITaskUtility>(() => new TaskUtility()), new Lazy<IHttpMessageHandlerProvider>(() => new HttpMessageHandlerProvider()),
                new Lazy<IHttpCallbackModeProvider>(() => new HttpCallbackModeProvider(HttpCallbackMode.Normal)));

        /// <summary>
        /// Wraps the given elements in a Plugin element that names ExamplePlugins.dll and the type
        /// and sets Enabled to true, then parses it. With no elements, Settings is empty. Tests
        /// that need a disabled plugin set Enabled afterwards.
        /// </summary>
        public static PluginSettings Plugin(string type, params XElement[] settings) =>
            new PluginSettingsXmlParser(XmlUtils, ElementParser).GetSettingsFromXml(new XElement("Plugin",
                new XElement("PluginAssembly", PluginAssembly), new XElement("PluginType", type), new XElement("Enabled", "true"), new XElement("Settings", settings)));
    }

    /// <summary>
    /// Receives callbacks on 127.0.0.1, also as their proxy for any host: keeps each request's path
    /// with its Authorization and X-Callback-Plugin headers; a path with "status/NNN" answers NNN,
    /// one with "slow" waits.
    /// </summary>
    public class CallbackReceiver : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Each entry is the path followed by the Authorization and X-Callback-Plugin values that
        /// were present, joined by spaces, for example "/basic/1 Basic Y29y…". The queue is
        /// concurrent because the listener loop fills it on a pool thread while the test reads it.
        /// </summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public readonly string Address;

        public CallbackReceiver()
        {
            // Binding to port 0 lets the OS pick a free port; the listener is stopped again so
            // HttpListener can take that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint) port.LocalEndpoint).Port}/";
            port.Stop();
            // The "*" host lets the listener accept any Host header, which is how it also works as
            // a proxy. A proxied request for another host still arrives here, and AbsolutePath
            // still gives its path.
            _listener.Prefixes.Add(Address.Replace("127.0.0.1", "*"));
            _listener.Start();
            // Requests are handled one at a time, so a slow request holds back the next one. The
            // loop ends only when Dispose closes the listener and GetContextAsync throws.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    var path = context.Request.Url.AbsolutePath;
                    Requests.Enqueue(string.Join(" ", new[] { path, context.Request.Headers["Authorization"], context.Request.Headers["X-Callback-Plugin"] }.Where(part => part != null)));
                    if (path.Contains("slow")) await Task.Delay(3000);
                    // "/status/503" gives IndexOf 1, plus 7 is 8, and Substring(8, 3) gives "503";
                    // the three characters after "status/" must be digits. Any other path answers
                    // 200.
                    context.Response.StatusCode = path.Contains("status/") ? int.Parse(path.Substring(path.IndexOf("status/") + 7, 3)) : 200;
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
