// Stand-in for a HashiCorp Vault server, which can't be had here. It serves only what
// VaultKeyProviderEncrypter reads: KV version 2 secrets under the mount "secret", one per key,
// from its own XML file: <vault token="..."><key name="..." active="true">base64</key></vault>.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace VaultStandIn
{
    public class VaultStandInServer : IDisposable
    {
        private const string SecretPathPrefix = "/v1/secret/data/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _keysFile;

        /// <param name="address">For example http://127.0.0.1:8200/</param>
        /// <param name="keysFile">The stand-in's own key file.</param>
        public VaultStandInServer(string address, string keysFile)
        {
            _keysFile = keysFile;
            _listener.Prefixes.Add(address);
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return; // stopped
            }

            var (status, body) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, string) Answer(HttpListenerRequest request)
        {
            var vault = XElement.Load(_keysFile);
            var token = request.Headers["X-Vault-Token"] ?? request.Headers["Authorization"]?.Replace("Bearer ", "");
            if (token != (string) vault.Attribute("token"))
            {
                return (403, "{\"errors\":[\"permission denied\"]}");
            }

            var path = request.Url.AbsolutePath;
            var name = path.StartsWith(SecretPathPrefix) ? Uri.UnescapeDataString(path.Substring(SecretPathPrefix.Length)) : null;
            var key = vault.Elements("key").FirstOrDefault(e => (string) e.Attribute("name") == name);
            if (request.HttpMethod != "GET" || key == null)
            {
                return (404, "{\"errors\":[]}");
            }

            var active = ((bool?) key.Attribute("active") ?? true) ? "true" : "false";
            // The metadata here is fixed, with version 1 and the same created_time for every
            // secret, while Vault reports each secret's own version and times.
            return (200, "{\"request_id\":\"" + Guid.NewGuid() + "\",\"lease_id\":\"\",\"renewable\":false,\"lease_duration\":0," +
                         "\"data\":{\"data\":{\"key\":\"" + key.Value.Trim() + "\",\"active\":\"" + active + "\"}," +
                         "\"metadata\":{\"created_time\":\"2020-01-01T00:00:00Z\",\"deletion_time\":\"\",\"destroyed\":false,\"version\":1}}," +
                         "\"wrap_info\":null,\"warnings\":null,\"auth\":null}");
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// VaultStandIn.exe ADDRESS KEYSFILE, for example http://127.0.0.1:8200/ vault-keys.xml;
        /// serves until it is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            using (new VaultStandInServer(args[0], args[1]))
            {
                Console.WriteLine($"Vault stand-in listening on {args[0]} with keys from {args[1]}");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
