// Stand-in plug-in (plug-ins are outside code that the host loads; none ships): a callback sender
// that sends the GET with one header taken from its settings.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

[assembly: System.Reflection.AssemblyVersion("1.0.0.0")]

namespace ExamplePlugins
{
    public class HeaderCallbackSender
    {
        private static readonly HttpClient Client = new HttpClient();
        private string _headerName = "X-Callback-Plugin";
        private string _headerValue = "";

        public string GetVersion() => GetType().Assembly.GetName().Version.ToString();

        /// <summary>
        /// Settings: &lt;HeaderName&gt; and &lt;HeaderValue&gt;.
        /// </summary>
        public void OverrideConfig(XElement settings)
        {
            _headerName = (string) settings.Element("HeaderName") ?? _headerName;
            _headerValue = (string) settings.Element("HeaderValue") ?? _headerValue;
        }

        public async Task SendCallbackAsync(string uri, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                request.Headers.Add(_headerName, _headerValue);
                using (var response = await Client.SendAsync(request, token))
                {
                    response.EnsureSuccessStatusCode();
                }
            }
        }
    }
}
