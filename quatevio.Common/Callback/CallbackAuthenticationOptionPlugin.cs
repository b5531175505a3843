/*
 * Callback authentication option that points at plugin settings. Its Type defaults to Plugin, and
 * the sender loads and caches a plugin sender from Settings.
 */
using quatevio.Plugin.Internal;

namespace quatevio.Common.Callback
{
    public class CallbackAuthenticationOptionPlugin : ICallbackAuthenticationOption
    {
        public CallbackAuthenticationType Type { get; set; } = CallbackAuthenticationType.Plugin;

        public PluginSettings Settings { get; set; }
        public string UrlPattern { get; set; }
        public int OrderIndex { get; set; }
    }
}
