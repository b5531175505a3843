/*
 * Contract for building an HTTP message handler for a given mode and proxy.
 */
using System.Net;
using System.Net.Http;

namespace quatevio.Common.Callback.Sender
{
    public interface IHttpMessageHandlerProvider
    {
        HttpMessageHandler Get(HttpCallbackMode mode, WebProxy proxy);
    }
}
