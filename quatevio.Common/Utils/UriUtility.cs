/*
 * Replaces marked placeholder names in a URI string with values from a list of options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace quatevio.Common.Utils
{
    public class UriUtility : IUriUtility
    {
        /// <summary>
        /// The marker is regex-escaped and must appear on both sides of a name made of word
        /// characters. Names match options case-insensitively, and the first match wins. Example:
        /// with marker "%" and option id=7, "a/%ID%/b" becomes "a/7/b", while an unknown "%x%" is
        /// removed or kept depending on removeUndefinedPlaceholders. An option whose ReplaceValue
        /// is null counts as undefined.
        /// </summary>
        public string FillWithPlaceholders(string stringUri, ICollection<UriPlaceholderOption> options, string placeholderPattern, bool removeUndefinedPlaceholders)
        {
            var pattern = Regex.Escape(placeholderPattern);
            var regexPattern = $"{pattern}(\\w*?){pattern}";

            return Regex.Replace(stringUri, regexPattern, match =>
            {
                var placeholderValue = match.Groups[1].Value;

                var optionValue = options
                    .Where(o => o.PlaceholderName.Equals(placeholderValue, StringComparison.InvariantCultureIgnoreCase))
                    .Select(o => o.ReplaceValue)
                    .FirstOrDefault();

                if (optionValue != null)
                {
                    return optionValue;
                }

                return removeUndefinedPlaceholders ? string.Empty : match.Value;
            });
        }

        public class UriPlaceholderOption
        {
            public string PlaceholderName { get; set; }
            public string ReplaceValue { get; set; }
        }
    }
}
