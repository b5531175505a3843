using System.Collections.Generic;

namespace quatevio.Common.Utils
{
    /// <summary>
    /// Utility for URIs.
    /// </summary>
    public interface IUriUtility
    {
        /// <summary>
        /// Fulfils a string URI containting placeholders with the given options.
        /// </summary>
        /// <param name="stringUri">String version of the URI</param>
        /// <param name="options">Options with placeholders and its replacement</param>
        /// <param name="placeholderPattern">The placeholder pattern</param>
        /// <param name="removeUndefinedPlaceholders">True if undefined placeholders will break things, false not</param>
        /// <returns>The fulfilled URI.</returns>
        string FillWithPlaceholders(string stringUri, ICollection<UriUtility.UriPlaceholderOption> options,
                                    string placeholderPattern, bool removeUndefinedPlaceholders);
    }
}
