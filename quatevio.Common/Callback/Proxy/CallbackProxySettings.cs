/*
 * Holds whether a callback proxy is enabled and the WebProxy to use. Proxy starts as null until a
 * parser sets it.
 */
using System.Net;

namespace quatevio.Common.Callback.Proxy
{
    public class CallbackProxySettings
    {
        public bool IsEnabled { get; set; }

        public CallbackProxySettings(bool isEnabled)
        {
            IsEnabled = isEnabled;
            Proxy = null;
        }

        public WebProxy Proxy { get; set; }
    }
}
