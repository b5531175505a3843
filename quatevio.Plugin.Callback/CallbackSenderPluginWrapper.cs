/*
 * Implements the callback-sender interface by passing each call, by method name, to the base
 * wrapper built from an assembly name and a type name.
 */
using quatevio.Plugin.Internal;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace quatevio.Plugin.Callback
{
    public class CallbackSenderPluginWrapper : AbstractPluginWrapper<ICallbackSenderPlugin>, ICallbackSenderPlugin
    {
        public const string XmlPluginName = "CallbackSenderPlugin";

        public CallbackSenderPluginWrapper(string assemblyName, string typeName) : base(assemblyName, typeName)
        {
        }

        public async Task SendCallbackAsync(string uri, CancellationToken token)
        {
            // Awaiting the returned Task lets its exceptions and cancellation reach the caller.
            await Invoke<Task>(nameof(SendCallbackAsync), uri, token);
        }
    }
}
