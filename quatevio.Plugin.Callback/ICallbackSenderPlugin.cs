/*
 * Declares one asynchronous send operation that takes a URI string and a cancellation token.
 */
using quatevio.Plugin.Internal;
using System.Threading.Tasks;
using System.Threading;

namespace quatevio.Plugin.Callback
{
    public interface ICallbackSenderPlugin : IPluginInternal
    {
        Task SendCallbackAsync(string uri, CancellationToken token);
    }
}
