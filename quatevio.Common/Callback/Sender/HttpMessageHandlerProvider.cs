/*
 * Creates a new message handler on every call for the callback HttpClient, chosen by callback
 * mode. IgnoreSslChecks yields a WebRequestHandler whose certificate callback accepts every server
 * certificate. Any other mode yields a plain HttpClientHandler. Both handlers turn off cookies and
 * pass the given proxy through unchanged.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace quatevio.Common.Callback.Sender
{
    public class HttpMessageHandlerProvider : DelegatingHandler, IHttpMessageHandlerProvider
    {
        public HttpMessageHandler Get(HttpCallbackMode mode, WebProxy proxy)
        {
            return GetNew(mode, proxy);
        }

        private static HttpMessageHandler GetNew(HttpCallbackMode mode, WebProxy proxy)
        {
            if (mode == HttpCallbackMode.IgnoreSslChecks)
            {
                return GetNewIgnoreSslCertificateHandler(proxy);
            }

            return GetNewDefaultHandler(proxy);
        }

        private static HttpMessageHandler GetNewIgnoreSslCertificateHandler(WebProxy proxy)
        {
            return new WebRequestHandler
            {
                ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true,
                UseCookies = false,
                Proxy = proxy
            };
        }

        private static HttpMessageHandler GetNewDefaultHandler(WebProxy proxy)
        {
            return new HttpClientHandler
            {
                UseCookies = false,
                Proxy = proxy
            };
        }
    }
}
