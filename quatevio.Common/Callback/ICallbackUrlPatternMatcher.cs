/*
 * Contract for choosing, from the given authentication options, the one that best matches a URI.
 */
using System.Collections.Generic;

namespace quatevio.Common.Callback
{
    public interface ICallbackUrlPatternMatcher
    {
        ICallbackAuthenticationOption GetBestMatchingOption(string uri, 
            ICollection<ICallbackAuthenticationOption> options);
    }
}
