/*
 * Exercises the quatevio callback, plugin, logging and XML-parsing libraries through the objects
 * built in Libraries. The tests cover reading authentication and proxy settings from XML, choosing
 * an option for a URL and filling URL placeholders. They also send real callbacks to a
 * CallbackReceiver, load plugins from ExamplePlugins.dll and from this assembly, and write JSON
 * log lines. Tests that configure log4net change global state, so each one resets it in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using log4net;
using log4net.Config;
using Newtonsoft.Json.Linq;
using quatevio.Common.Callback;
using quatevio.Common.Callback.Authentication;
using quatevio.Common.Utils;
using quatevio.Plugin.Callback;
using quatevio.Plugin.DocumentConversion;
using quatevio.Plugin.Email;
using quatevio.Plugin.Internal;
using quatevio.Sdk.Log4Net;
using Xunit;

namespace Tests
{
    public class CallbackSettingsTests
    {
        /// <summary>
        /// A null pattern leaves out UrlPattern entirely, because XElement ignores null content.
        /// Any extra content follows AuthenticationMethod.
        /// </summary>
        private static XElement Auth(string pattern, string method, params XElement[] content) =>
            new XElement("CallbackAuthentication", pattern == null ? null : new XElement("UrlPattern", pattern), new XElement("AuthenticationMethod", method), content);

        [Fact]
        public void OptionsKeepTheirOrderAndSkipOrFallBackAsConfigured()
        {
            // The expected result is on the next lines: Basic without credentials and the entry
            // without UrlPattern drop out, Kerberos becomes None, and the kept options are
            // numbered 1000, 1001 and 1002.
            var config = new XElement("Callbacks",
                Auth("/basic/", "Basic", new XElement("NetworkCredentials", new XElement("Username", "alice"), new XElement("Password", "pw"))),
                Auth("/nocredentials/", "Basic"),
                Auth(null, "None"),
                Auth("/legacy/", "Kerberos"),
                Auth("/plugin/", "Plugin", new XElement("CallbackSenderPlugin", new XElement("PluginAssembly", "P.dll"), new XElement("PluginType", "P.T"))));
            var parser = Libraries.OptionsParser();
            // The node name must be set before any parse; until then GetOptionsFromXml throws
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => parser.GetOptionsFromXml(config));
            parser.SetupCallbackAuthenticationNodeName("CallbackAuthentication");

            var options = parser.GetOptionsFromXml(config).ToList();

            Assert.Equal(new[] { "1000 Basic /basic/", "1001 None /legacy/", "1002 Plugin /plugin/" }, options.Select(o => $"{o.OrderIndex} {o.Type} {o.UrlPattern}"));
            Assert.Equal("alice:pw", ((CallbackAuthenticationOptionBasic) options[0]).Options.UserName + ":" + ((CallbackAuthenticationOptionBasic) options[0]).Options.Password);
            // The plugin entry has no Enabled element and comes out disabled.
            Assert.False(((CallbackAuthenticationOptionPlugin) options[2]).Settings.Enabled);
        }

        [Fact]
        public void ProxyIsReadOnlyWhenEnabledAndMustBeComplete()
        {
            XElement Proxy(params object[] content) => new XElement("CallbackProxy", content);
            var parser = Libraries.ProxyParser();
            // Element names here are lower case. This element is reused and later changed, so the
            // order of the asserts matters.
            var credentials = new XElement("networkCredentials", new XElement("domain", "corp"), new XElement("username", "bob"), new XElement("password", "pw"));

            // With enabled false, Proxy is null and no other element is needed.
            Assert.Null(parser.GetCallbackProxySettingsFromXml(Proxy(new XElement("enabled", "false"))).Proxy);
            var proxy = parser.GetCallbackProxySettingsFromXml(Proxy(new XElement("enabled", "true"), new XElement("address", "http://proxy.local:3128"), new XElement("bypassProxyOnLocal", "true"), credentials)).Proxy;
            // Uri normalisation adds the trailing slash to the address. The credentials give back
            // domain "corp" and user "bob" for this address and scheme.
            Assert.Equal("http://proxy.local:3128/|True|corp\\bob", $"{proxy.Address}|{proxy.BypassProxyOnLocal}|{proxy.Credentials.GetCredential(proxy.Address, "Basic").Domain}\\{proxy.Credentials.GetCredential(proxy.Address, "Basic").UserName}");

            // "1" also counts as enabled. A blank address gives ApplicationException, while an
            // unparseable one (next line) gives UriFormatException.
            Assert.Throws<ApplicationException>(() => parser.GetCallbackProxySettingsFromXml(Proxy(new XElement("enabled", "1"), new XElement("address", " "), new XElement("bypassProxyOnLocal", "true"))));
            Assert.Throws<UriFormatException>(() => parser.GetCallbackProxySettingsFromXml(Proxy(new XElement("enabled", "1"), new XElement("address", "not a url"), new XElement("bypassProxyOnLocal", "true"))));
            // An empty password makes the credentials incomplete, which is refused with
            // ApplicationException.
            credentials.Element("password").Value = "";
            Assert.Throws<ApplicationException>(() => parser.GetCallbackProxySettingsFromXml(Proxy(new XElement("enabled", "1"), new XElement("address", "http://p"), new XElement("bypassProxyOnLocal", "true"), credentials)));
        }

        [Fact]
        public void BestOptionIsTheFirstEnabledMatchElseNone()
        {
            // The list order deliberately differs from OrderIndex: basic comes first in the list
            // but has the highest index.
            var disabled = new CallbackAuthenticationOptionPlugin { UrlPattern = "/hooks/", OrderIndex = 1000, Settings = new PluginSettings { Enabled = false } };
            var basic = new CallbackAuthenticationOptionBasic { UrlPattern = "/HOOKS/", OrderIndex = 1002 };
            var any = new CallbackAuthenticationOptionNone { UrlPattern = "*", OrderIndex = 1001 };
            var matcher = new CallbackUrlPatternMatcher();

            // The lowest OrderIndex wins, not the list position. The disabled plugin (1000)
            // matches but is skipped, so "*" (1001) beats basic (1002).
            Assert.Same(any, matcher.GetBestMatchingOption("http://h/hooks/1", new List<ICallbackAuthenticationOption> { basic, disabled, any }));
            // "/HOOKS/" matches "/hooks/1", so pattern matching ignores case.
            Assert.Same(basic, matcher.GetBestMatchingOption("http://h/hooks/1", new List<ICallbackAuthenticationOption> { basic, disabled }));
            // With no match, the result is a separate None option with OrderIndex -1, not one from
            // the list.
            var fallback = matcher.GetBestMatchingOption("http://h/other", new List<ICallbackAuthenticationOption> { basic });
            Assert.Equal(-1, fallback.OrderIndex);
            Assert.Equal(CallbackAuthenticationType.None, fallback.Type);
        }

        [Fact]
        public void PlaceholdersAreFilledAndUnknownOnesKeptOrRemoved()
        {
            var values = new List<UriUtility.UriPlaceholderOption> { new UriUtility.UriPlaceholderOption { PlaceholderName = "ID", ReplaceValue = "42" } };
            var utility = new UriUtility();

            // "ID" fills "%id%" regardless of case. With false, the unknown "%user%" stays in
            // place; with true (next line), it is removed and "u=" is left empty.
            Assert.Equal("https://h/42?u=%user%", utility.FillWithPlaceholders("https://h/%id%?u=%user%", values, "%", false));
            Assert.Equal("https://h/42?u=", utility.FillWithPlaceholders("https://h/%id%?u=%user%", values, "%", true));
        }
    }

    public class CallbackSendingTests
    {
        [Fact]
        public void CallbackGoesOutWithTheChosenAuthenticationAndReportsFailures()
        {
            using (var receiver = new CallbackReceiver())
            {
                var options = new List<ICallbackAuthenticationOption>
                {
                    new CallbackAuthenticationOptionBasic { UrlPattern = "/basic/", OrderIndex = 1, Options = new BasicAuthenticationOptions { Domain = "corp", UserName = "alice", Password = "pw" } },
                    new CallbackAuthenticationOptionPlugin { UrlPattern = "/plugin/", OrderIndex = 2, Settings = Libraries.Plugin("ExamplePlugins.HeaderCallbackSender", new XElement("HeaderValue", "Plain:from-plugin")) }
                };
                var sender = Libraries.Sender();

                // With a domain set, the Basic header encodes "corp\alice:pw": the domain, a
                // backslash and the user name, then a colon and the password.
                sender.SendCallbackAsync(receiver.Address + "basic/1", options, CancellationToken.None).Wait();
                // Only the leading "Plain:" of the setting is removed, so "from-plugin" is sent.
                // NoDecryptor is never read, otherwise the send would throw.
                sender.SendCallbackAsync(receiver.Address + "plugin/2", options, CancellationToken.None).Wait();
                // GetAwaiter().GetResult() rethrows the inner exception itself rather than an
                // AggregateException. The 503 is still recorded by the receiver.
                var failed = Assert.ThrowsAny<Exception>(() => sender.SendCallbackAsync(receiver.Address + "status/503", options, CancellationToken.None).GetAwaiter().GetResult());
                // The token cancels after 300 ms while the receiver waits 3000 ms, and the sender
                // reports TimeoutException. The receiver finishes that wait before it serves the
                // proxied request.
                var cancelled = Assert.ThrowsAny<Exception>(() => sender.SendCallbackAsync(receiver.Address + "slow", options, new CancellationTokenSource(300).Token).GetAwaiter().GetResult());
                // The ".invalid" host never resolves, so only the proxy, which is the receiver,
                // can take this request.
                sender.SendCallbackWithProxyAsync("http://callbacks.invalid/through-proxy", new WebProxy(receiver.Address), options, CancellationToken.None).Wait();

                // The status, slow and proxied paths match no pattern, so they carry no header.
                Assert.Equal(new[] { "/basic/1 Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("corp\\alice:pw")), "/plugin/2 from-plugin", "/status/503", "/slow", "/through-proxy" }, receiver.Requests.ToArray());
                Assert.IsType<HttpRequestException>(failed);
                Assert.IsType<TimeoutException>(cancelled);
            }
        }
    }

    public class PluginTests
    {
        [Fact]
        public void EachWrapperLoadsItsPluginWithPlainSettingsAndCallsIt()
        {
            using (var temp = new TempFolder())
            using (var receiver = new CallbackReceiver())
            {
                // The setting starts with "plain:Plain:kept"; as the next assert shows, only the
                // first prefix is removed, whatever its case.
                var callback = new PluginLoader<ICallbackSenderPlugin>(Libraries.NoDecryptor)
                    .Load<CallbackSenderPluginWrapper>(Libraries.Plugin("ExamplePlugins.HeaderCallbackSender", new XElement("HeaderValue", "plain:Plain:kept")));
                callback.SendCallbackAsync(receiver.Address + "direct", CancellationToken.None).Wait();
                Assert.Equal("/direct Plain:kept", receiver.Requests.Single());
                Assert.Equal("1.0.0.0", callback.GetVersion());

                var converter = new PluginLoader<IDocumentConversionPlugin>(Libraries.NoDecryptor)
                    .Load<DocumentConversionPluginWrapper>(Libraries.Plugin("ExamplePlugins.TextToPdfConverter"));
                // .Result blocks on the conversion; the output must start with the PDF signature.
                Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(converter.ConvertDocument(Encoding.UTF8.GetBytes("text"), "txt").Result));

                var mailer = new PluginLoader<IEmailSenderPlugin>(Libraries.NoDecryptor)
                    .Load<MailSendingPluginWrapper>(Libraries.Plugin("ExamplePlugins.PickupFolderEmailSender", new XElement("PickupFolder", "Plain:" + temp.Path)));
                var events = new List<string>();
                // The handler is kept in a variable so that this same delegate can be unregistered
                // later.
                EventHandler<IDictionary<string, object>> delivered = (s, e) => events.Add("delivered " + e["email"]);
                mailer.RegisterMessageDelivered(delivered);
                mailer.RegisterMessageBounced((s, e) => events.Add("bounced " + e["email"]));
                mailer.SendEmailAsync(new MailMessage("a@example.org", "b@example.org", "Subject", "Body"), CancellationToken.None).Wait();
                // Events are dispatched by their "event" field. The "open" event has no handler
                // and is ignored.
                mailer.EmailWebHookResponseReceived("[{\"event\":\"delivered\",\"email\":\"b@example.org\"},{\"event\":\"open\"}]").Wait();
                mailer.UnregisterMessageDelivered(delivered);
                mailer.EmailWebHookResponseReceived("[{\"event\":\"delivered\",\"email\":\"c@example.org\"},{\"event\":\"bounce\",\"email\":\"d@example.org\"}]").Wait();

                // The pickup folder must hold exactly one .eml file, and it must have the subject
                // header.
                Assert.Contains("Subject: Subject", File.ReadAllText(Directory.GetFiles(temp.Path, "*.eml").Single()));
                Assert.Equal(new[] { "delivered b@example.org", "bounced d@example.org" }, events);
            }
        }

        [Fact]
        public void DisabledUnloadableOrMisconfiguredPluginsGiveNothing()
        {
            var loader = new PluginLoader<ICallbackSenderPlugin>(Libraries.NoDecryptor);
            var disabled = Libraries.Plugin("ExamplePlugins.HeaderCallbackSender");
            disabled.Enabled = false;

            // A disabled plugin, an unknown type and a missing assembly each give null instead of
            // throwing.
            Assert.Null(loader.Load<CallbackSenderPluginWrapper>(disabled));
            Assert.Null(loader.Load<CallbackSenderPluginWrapper>(Libraries.Plugin("ExamplePlugins.NoSuchType")));
            Assert.Null(loader.Load<CallbackSenderPluginWrapper>(new PluginSettings { Assembly = "missing.dll", Type = "T", Enabled = true }));

            var decrypting = new PluginLoader<ICallbackSenderPlugin>(new Lazy<IStringDecryptor>(() => new PrefixingDecryptor()));
            // UnconfigurablePlugin comes from this test assembly and implements no interface, yet
            // the loader uses it through its SendCallbackAsync and OverrideConfig methods.
            PluginSettings Configured(string setting) =>
                new PluginSettings { Assembly = typeof(UnconfigurablePlugin).Assembly.Location, Type = typeof(UnconfigurablePlugin).FullName, Enabled = true, Settings = new XElement("Settings", new XElement(setting), new XElement("Password", "Sec2:cipher")) };
            var memory = new log4net.Appender.MemoryAppender();
            // A memory appender captures log events globally; the finally block resets the
            // configuration so other tests are not affected.
            BasicConfigurator.Configure(memory);
            try
            {
                // "Broken" makes OverrideConfig throw InvalidOperationException, so loading gives
                // null.
                Assert.Null(decrypting.Load<CallbackSenderPluginWrapper>(Configured("Broken")));
                // "Unsupported" gets NotImplementedException. The plugin still loads and sends,
                // and the loader logs the message checked below.
                decrypting.Load<CallbackSenderPluginWrapper>(Configured("Unsupported")).SendCallbackAsync("http://h/kept", CancellationToken.None).Wait();
            }
            finally
            {
                LogManager.ResetConfiguration();
            }
            Assert.Equal("http://h/kept", UnconfigurablePlugin.LastUri);
            Assert.Contains(memory.GetEvents(), e => e.RenderedMessage == "ICallbackSenderPlugin does not have implemented OverrideConfig");
            Assert.Contains(memory.GetEvents(), e => e.RenderedMessage.StartsWith("Configuring plugin ICallbackSenderPlugin"));
            // "plain-cipher" is what PrefixingDecryptor returns for "cipher", and no log message
            // may contain it.
            Assert.DoesNotContain(memory.GetEvents(), e => e.RenderedMessage.Contains("plain-cipher"));
        }
    }

    /// <summary>
    /// A callback plug-in that takes no settings: OverrideConfig throws NotImplementedException, or
    /// InvalidOperationException for a "Broken" setting.
    /// </summary>
    public class UnconfigurablePlugin
    {
        /// <summary>
        /// This is static, so it is shared across instances; the test reads it after the send.
        /// </summary>
        public static string LastUri;

        public Task SendCallbackAsync(string uri, CancellationToken token)
        {
            LastUri = uri;
            return Task.CompletedTask;
        }

        public void OverrideConfig(XElement settings)
        {
            // The "Broken" check comes first; every other setting reaches NotImplementedException.
            if (settings.Element("Broken") != null) throw new InvalidOperationException();
            throw new NotImplementedException();
        }
    }

    public class PrefixingDecryptor : IStringDecryptor
    {
        /// <summary>
        /// The prefix makes any decrypted value easy to recognise in the log assertions.
        /// </summary>
        public string Decrypt(string encryptedString) => "plain-" + encryptedString;
    }

    public class LoggingTests
    {
        [Fact]
        public void JsonLayoutWritesOneJsonObjectALine()
        {
            using (var temp = new TempFolder())
            {
                var config = new XmlDocument();
                // Uses the example log4net.config, with the LogFile property placeholder replaced
                // by a file in the temporary folder. Configuring it changes global log4net state.
                config.LoadXml(File.ReadAllText(Path.Combine(Database.RepositoryRoot, "examples", "LibraryExample", "log4net.config")).Replace("%property{LogFile}", temp.File("log.jsonl")));
                XmlConfigurator.Configure(config.DocumentElement);
                try
                {
                    var log = LogCollector.Create("LoggingTests");
                    log.Warn("said \"hello\"\nand left", new InvalidOperationException("boom"));
                    log.DebugDelayed("later");
                    // RunWithTelemetry rethrows the exception from the operation, and the
                    // telemetry line is still written.
                    Assert.Throws<InvalidOperationException>(() => log.RunWithTelemetry("Operation", () => throw new InvalidOperationException()));
                }
                finally
                {
                    LogManager.ResetConfiguration();
                }

                // Each line must parse as one JSON object. Exactly three lines are expected, in
                // the logger order asserted next.
                var lines = File.ReadAllLines(temp.File("log.jsonl")).Select(JObject.Parse).ToList();
                Assert.Equal(new[] { "LoggingTests", "BufferedFileErrorLogger", "TelemetryLogger" }, lines.Select(l => (string) l["logger"]));
                // The quotes and the newline in the message come back intact, so they were escaped
                // and did not break the line.
                Assert.Equal("said \"hello\"\nand left", (string) lines[0]["message"]);
                Assert.Contains("boom", (string) lines[0]["exception"]);
                Assert.Equal("Operation", (string) lines[2]["telemetry"]);
            }
        }

        [Fact]
        public void TypedValuesFallBackOnlyWhenADefaultIsGiven()
        {
            var parser = Libraries.ElementParser;

            // "2" reads as true.
            Assert.True(parser.GetBool(new XElement("b", "2")));
            Assert.False(parser.GetBool(null, false));
            // Unparseable text falls back only when a default is given; without one (next line),
            // it throws ArgumentException, as a null element does.
            Assert.Equal(5, parser.GetInt(new XElement("i", "five"), 5));
            Assert.Throws<ArgumentException>(() => parser.GetInt(new XElement("i", "five")));
            Assert.Throws<ArgumentException>(() => parser.GetBool(null));
            // Enum names are read ignoring case.
            Assert.Equal(CallbackAuthenticationType.Plugin, parser.GetEnum<CallbackAuthenticationType>(new XElement("e", "plugin")));
        }
    }
}
