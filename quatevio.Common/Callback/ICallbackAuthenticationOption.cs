/*
 * Shared shape of a callback authentication rule: its type, the URL pattern it applies to, and its
 * ordering index.
 */
namespace quatevio.Common.Callback
{
    public interface ICallbackAuthenticationOption
    {
        CallbackAuthenticationType Type { get; set; }
        string UrlPattern { get; set; }
        int OrderIndex { get; set; }
    }

    /// <summary>
    /// Types of the callback authentication.
    /// </summary>
    public enum CallbackAuthenticationType
    {
        None = 1,
        Basic,
        Plugin
    }
}
