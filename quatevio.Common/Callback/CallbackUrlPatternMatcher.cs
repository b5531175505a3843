using System;
using System.Collections.Generic;
using System.Linq;

namespace quatevio.Common.Callback
{
    public class CallbackUrlPatternMatcher : ICallbackUrlPatternMatcher
    {
        public const string UrlWildCard = "*";

        public ICallbackAuthenticationOption GetBestMatchingOption(string uri, ICollection<ICallbackAuthenticationOption> options)
        {
            var option = options
                .OrderBy(o => o.OrderIndex)
                .Where(o => uri.IndexOf(o.UrlPattern, StringComparison.InvariantCultureIgnoreCase) > -1 ||
                            UrlWildCard.Equals(o.UrlPattern))
                .Where(o =>
                {
                    // Only plugin callback options can be disabled so the None and Basic options are always enabled.
                    var pluginOption = o as CallbackAuthenticationOptionPlugin;
                    return pluginOption == null || pluginOption.Settings.Enabled;
                })
                .FirstOrDefault();

            // If no option was found, return the default option for all urls which is the None option.
            if (option == null)
            {
                // OrderIndex -1 with "*" makes a catch-all that would sort before any configured
                // option.
                return new CallbackAuthenticationOptionNone
                {
                    OrderIndex = -1,
                    UrlPattern = UrlWildCard
                };
            }

            return option;
        }
    }
}
