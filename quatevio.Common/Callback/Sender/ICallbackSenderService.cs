/*
 * Contract for sending a callback to a URI with the given authentication options, either directly
 * or through a given WebProxy, and cancellable through a token.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace quatevio.Common.Callback.Sender
{
    public interface ICallbackSenderService
    {
        Task SendCallbackAsync(string uri, ICollection<ICallbackAuthenticationOption> options,
                               CancellationToken token);
        Task SendCallbackWithProxyAsync(string uri, WebProxy proxy, 
                                        ICollection<ICallbackAuthenticationOption> options,
                                        CancellationToken token);
    }
}
