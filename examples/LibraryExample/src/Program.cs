// The caller's part for the quatevio libraries and Quatevio.Sdk.Log4Net: builds their classes as a host
// does and runs each of their jobs on the files and URLs given on the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using log4net;
using log4net.Config;
using quatevio.Common.Callback;
using quatevio.Common.Callback.Authentication.Xml;
using quatevio.Common.Callback.Proxy.Xml;
using quatevio.Common.Callback.Sender;
using quatevio.Common.Utils;
using quatevio.Common.Xml;
using quatevio.Common.Xml.Parsing;
using quatevio.Common.Xml.String;
using quatevio.Plugin.Callback;
using quatevio.Plugin.DocumentConversion;
using quatevio.Plugin.Email;
using quatevio.Plugin.Internal;
using quatevio.Sdk.Log4Net;

namespace LibraryExample
{
    /// <summary>
    /// Main takes the command word from the first argument, and each command builds the library
    /// objects it needs from the static helpers and parsers declared below.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Main prints this to standard error and returns 2 when the command word is unknown or its
        /// argument count does not fit.
        /// </summary>
        private const string Usage = @"LibraryExample.exe [--log=FILE] COMMAND ...
  callbacks CONFIG.xml                      callback options and proxy from the settings
  send CONFIG.xml TARGET...                 a callback to each target: a URL, or a path on the
                                            example's own listener (http://127.0.0.1:8765/)
  fill URI DELIMITER [--remove] NAME=VALUE...  fills the URI's placeholders
  plugins PLUGINS.xml DOCUMENT.txt WEBHOOK.json OUTPUT_FOLDER
                                            loads and calls the callback, document and e-mail plug-ins";

        /// <summary>
        /// Only the port of this address is used to bind, and the listener always binds loopback;
        /// the trailing slash is why relative targets are trimmed of leading slashes before being
        /// appended.
        /// </summary>
        private const string ListenerAddress = "http://127.0.0.1:8765/";

        // The libraries' XML helpers, built as a host builds them.
        private static readonly IXmlUtilities XmlUtils = new XmlUtils();
        /// <summary>
        /// Each parser gets its own StringParser, and the Lazy wrappers built later hand back these
        /// same shared instances.
        /// </summary>
        private static readonly IXElementParser ElementParser = new ParseXElement(new StringParser());
        private static readonly IXAttributeParser AttributeParser = new ParseXAttribute(new StringParser());
        /// <summary>
        /// The factory throws when Value is first read, so any consumer that asks for the decryptor
        /// fails with NotSupportedException, which Main reports with exit code 1.
        /// </summary>
        private static readonly Lazy<IStringDecryptor> NoDecryptor = new Lazy<IStringDecryptor>(() => throw new NotSupportedException("This example decrypts no Sec2: values."));

        public static int Main(string[] args)
        {
            // The first --log= argument wins wherever it appears; without one the log goes to
            // library-example.log, resolved against the working directory.
            var logFile = args.FirstOrDefault(a => a.StartsWith("--log="))?.Substring("--log=".Length) ?? "library-example.log";
            // Removing every --log= argument lets the positions below count from the command word,
            // e.g. "--log=a.log fill U {} X=1" becomes "fill U {} X=1".
            args = args.Where(a => !a.StartsWith("--log=")).ToArray();
            // This is set before Configure, so the full path is already in the global context when
            // log4net.config is read.
            GlobalContext.Properties["LogFile"] = Path.GetFullPath(logFile);
            // The configuration is read from the executable's directory, not the working
            // directory.
            XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config")));

            try
            {
                // The when guards send a known command with the wrong count to the default branch,
                // e.g. "callbacks" with a third argument prints usage; no arguments gives null,
                // which also lands there.
                switch (args.FirstOrDefault())
                {
                    case "callbacks" when args.Length == 2:
                        PrintCallbackSettings(XElement.Load(args[1]));
                        break;
                    case "send" when args.Length >= 3:
                        Send(XElement.Load(args[1]), args.Skip(2).ToArray());
                        break;
                    case "fill" when args.Length >= 3:
                        Fill(args[1], args[2], args.Skip(3).ToArray());
                        break;
                    case "plugins" when args.Length == 5:
                        RunPlugins(XElement.Load(args[1]), args[2], File.ReadAllText(args[3]), args[4]);
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
                return 0;
            }
            catch (Exception e)
            {
                // Only the message is shown, not the stack trace.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                // This runs on all three exits, including the usage return of 2, and Shutdown
                // flushes and closes log4net's appenders before the process ends.
                Console.WriteLine($"log: {Path.GetFullPath(logFile)}");
                LogManager.Shutdown();
            }
        }

        private static ICollection<ICallbackAuthenticationOption> GetOptions(XElement config)
        {
            // The Lazy wrappers only hand back objects that already exist, so building them does
            // no extra work.
            var basicParser = new BasicAuthenticationXmlParser(LogCollector.Create("BasicAuthenticationXmlParser"), NoDecryptor,
                new Lazy<IXmlUtilities>(() => XmlUtils), new Lazy<IXElementParser>(() => ElementParser), new Lazy<IXAttributeParser>(() => AttributeParser));
            var parser = new CallbackAuthenticationXmlParser(LogCollector.Create("CallbackAuthenticationXmlParser"),
                new Lazy<IBasicAuthenticationXmlParser>(() => basicParser),
                new Lazy<IPluginSettingsXmlParser>(() => new PluginSettingsXmlParser(XmlUtils, ElementParser)),
                new Lazy<IXmlUtilities>(() => XmlUtils), new Lazy<IXElementParser>(() => ElementParser));
            parser.SetupCallbackAuthenticationNodeName("CallbackAuthentication");
            return parser.GetOptionsFromXml(config);
        }

        private static WebProxy GetProxy(XElement config)
        {
            var parser = new CallbackProxySettingsXmlParser(LogCollector.Create("CallbackProxySettingsXmlParser"),
                new Lazy<IXmlUtilities>(() => XmlUtils), new Lazy<IXElementParser>(() => ElementParser), new Lazy<IXAttributeParser>(() => AttributeParser), NoDecryptor);
            // Element looks only at direct children of the loaded root, so a CallbackProxy nested
            // deeper is not found.
            return parser.GetCallbackProxySettingsFromXml(config.Element("CallbackProxy")).Proxy;
        }

        private static void PrintCallbackSettings(XElement config)
        {
            foreach (var option in GetOptions(config))
            {
                // Basic options print domain and user name, plug-in options print their type and
                // enabled flag, and any other option type prints no details.
                var details = option is CallbackAuthenticationOptionBasic basic ? $" user={basic.Options.Domain}\\{basic.Options.UserName}"
                    : option is CallbackAuthenticationOptionPlugin plugin ? $" plugin={plugin.Settings.Type} enabled={plugin.Settings.Enabled}" : "";
                Console.WriteLine($"option {option.OrderIndex}: {option.Type} for '{option.UrlPattern}'{details}");
            }
            var proxy = GetProxy(config);
            // A user name is printed only when the credentials are a NetworkCredential; anything
            // else shows "none".
            Console.WriteLine(proxy == null ? "proxy: none"
                : $"proxy: {proxy.Address} bypassOnLocal={proxy.BypassProxyOnLocal} user={(proxy.Credentials as NetworkCredential)?.UserName ?? "none"}");
        }

        private static void Send(XElement config, string[] targets)
        {
            var options = GetOptions(config);
            var proxy = GetProxy(config);
            var sender = new CallbackSenderService(LogCollector.Create("CallbackSenderService"), new CallbackUrlPatternMatcher(),
                new Lazy<IPluginLoader<ICallbackSenderPlugin>>(() => new PluginLoader<ICallbackSenderPlugin>(NoDecryptor)),
                new Lazy<ITaskUtility>(() => new TaskUtility()), new Lazy<IHttpMessageHandlerProvider>(() => new HttpMessageHandlerProvider()),
                new Lazy<IHttpCallbackModeProvider>(() => new HttpCallbackModeProvider(HttpCallbackMode.Normal)));

            // One listener serves every target and is stopped after the last one.
            using (var listener = new CallbackListener(ListenerAddress))
            {
                foreach (var target in targets)
                {
                    var uri = target.StartsWith("http") ? target : ListenerAddress + target.TrimStart('/');
                    // Each target gets its own two-second token, shorter than the five seconds the
                    // listener waits on paths containing "slow".
                    using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    {
                        try
                        {
                            var sending = proxy == null ? sender.SendCallbackAsync(uri, options, cancellation.Token)
                                : sender.SendCallbackWithProxyAsync(uri, proxy, options, cancellation.Token);
                            // GetResult blocks and rethrows the task's own exception rather than
                            // an AggregateException, and the catch keeps one failed target from
                            // stopping the rest.
                            sending.GetAwaiter().GetResult();
                            Console.WriteLine($"sent {uri}: OK");
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine($"sent {uri}: {e.GetType().Name}: {e.Message}");
                        }
                    }
                }
            }
        }

        private static void Fill(string uri, string delimiter, string[] values)
        {
            // Values without "=" are skipped, "--remove" among them, and the split is at the first
            // "=", so "A=b=c" gives name A and value "b=c".
            var options = values.Where(v => v.Contains("=")).Select(v => new UriUtility.UriPlaceholderOption
            {
                PlaceholderName = v.Substring(0, v.IndexOf('=')),
                ReplaceValue = v.Substring(v.IndexOf('=') + 1)
            }).ToList();
            // The remove flag is set when any value is exactly "--remove", wherever it appears.
            Console.WriteLine(new UriUtility().FillWithPlaceholders(uri, options, delimiter, values.Contains("--remove")));
        }

        private static void RunPlugins(XElement config, string documentPath, string webHookJson, string outputFolder)
        {
            var settingsParser = new PluginSettingsXmlParser(XmlUtils, ElementParser);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(outputFolder);

            var callbackPlugin = new PluginLoader<ICallbackSenderPlugin>(NoDecryptor)
                .Load<CallbackSenderPluginWrapper>(settingsParser.GetSettingsFromXml(config.Element("CallbackSenderPlugin")));
            Console.WriteLine($"callback plug-in {callbackPlugin.TypeName} v{callbackPlugin.GetVersion()}");
            // The listener lives only for the callback plug-in's single send and is stopped right
            // after it.
            using (new CallbackListener(ListenerAddress))
            {
                callbackPlugin.SendCallbackAsync(ListenerAddress + "plugin/direct", CancellationToken.None).GetAwaiter().GetResult();
            }

            var converter = new PluginLoader<IDocumentConversionPlugin>(NoDecryptor)
                .Load<DocumentConversionPluginWrapper>(settingsParser.GetSettingsFromXml(config.Element("DocumentConversionPlugin")));
            Console.WriteLine($"document plug-in {converter.TypeName} v{converter.GetVersion()}");
            // The output keeps the document's base name, so "report.txt" becomes report.pdf in the
            // output folder, and WriteAllBytes overwrites any file already there.
            var pdfPath = Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(documentPath) + ".pdf");
            // The format is the extension without its dot, e.g. "txt".
            File.WriteAllBytes(pdfPath, converter.ConvertDocument(File.ReadAllBytes(documentPath), Path.GetExtension(documentPath).TrimStart('.')).GetAwaiter().GetResult());
            Console.WriteLine($"converted {documentPath} to {pdfPath}");

            var mailer = new PluginLoader<IEmailSenderPlugin>(NoDecryptor)
                .Load<MailSendingPluginWrapper>(settingsParser.GetSettingsFromXml(config.Element("EmailSenderPlugin")));
            Console.WriteLine($"e-mail plug-in {mailer.TypeName} v{mailer.GetVersion()}");
            // Each call returns a handler that prints its event name followed by every key=value
            // pair of the event data.
            EventHandler<IDictionary<string, object>> Print(string name) => (plugin, data) =>
                Console.WriteLine($"event {name}: {string.Join(", ", data.Select(d => d.Key + "=" + d.Value))}");
            mailer.RegisterMessageProcessed(Print("processed"));
            mailer.RegisterMessageDelivered(Print("delivered"));
            mailer.RegisterMessageBounced(Print("bounced"));
            mailer.RegisterMessageOpenedByRecipient(Print("opened"));
            // Disposing the message also disposes its attachment, which releases the PDF file.
            using (var message = new MailMessage("noreply@example.org", "bob@example.org", "Your documents", "The converted document is attached."))
            {
                message.Attachments.Add(new Attachment(pdfPath, "application/pdf"));
                mailer.SendEmailAsync(message, CancellationToken.None).GetAwaiter().GetResult();
            }
            Console.WriteLine("e-mail sent");
            // The webhook JSON is passed in unchanged, after all four handlers above were
            // registered.
            mailer.EmailWebHookResponseReceived(webHookJson).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// The example's own HTTP listener on 127.0.0.1: prints every callback it receives and answers
    /// it, also as the proxy of callbacks-proxy.xml; a path with "status/NNN" answers NNN, one with
    /// "slow" answers after five seconds.
    /// </summary>
    public class CallbackListener : IDisposable
    {
        private readonly TcpListener _listener;

        public CallbackListener(string address)
        {
            // Start throws if the port is already taken, so constructing a second listener on the
            // same port fails.
            _listener = new TcpListener(IPAddress.Loopback, new Uri(address).Port);
            _listener.Start();
            // Serve runs in the background and is not awaited, so the constructor returns once the
            // socket is listening.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // After Dispose stops the listener, the pending accept throws, and returning
                    // here ends the loop.
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Each client is answered on its own task, so a slow answer does not hold up
                // further accepts.
                _ = Task.Run(() => Answer(client));
            }
        }

        private static async Task Answer(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            {
                var requestLine = (await reader.ReadLineAsync())?.Split(' ');
                // A missing or malformed request line closes the connection without any reply.
                if (requestLine == null || requestLine.Length < 2) return;
                var headers = new List<string>();
                // Headers are read up to the blank line or end of stream; any request body is
                // never read.
                for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                {
                    // Only these two header kinds are echoed, and the prefix match is
                    // case-sensitive.
                    if (line.StartsWith("Authorization:") || line.StartsWith("X-Callback-Plugin:")) headers.Add(line);
                }
                var target = requestLine[1];
                // An absolute target starting with "http" means the client sent the request to
                // this listener as its proxy.
                Console.WriteLine($"listener: {requestLine[0]} {target}" + (target.StartsWith("http") ? " (as the proxy)" : "") + string.Concat(headers.Select(h => " " + h)));

                if (target.Contains("slow")) await Task.Delay(5000);
                // The status is the segment after the first "status", e.g. "/a/status/503/x" gives
                // 503, while "/status" alone or no such segment gives 200; the segment is used
                // unchanged.
                var status = target.Split('/').SkipWhile(part => part != "status").Skip(1).FirstOrDefault() ?? "200";
                // The empty body and Connection: close let the client finish reading once the
                // using blocks close the socket.
                var response = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Callback\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(response, 0, response.Length);
            }
        }

        public void Dispose()
        {
            // Stopping ends Serve's loop; requests already being answered continue on their own
            // tasks.
            _listener.Stop();
        }
    }
}
