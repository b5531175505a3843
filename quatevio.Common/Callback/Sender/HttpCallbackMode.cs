namespace quatevio.Common.Callback.Sender
{
    /// <summary>
    /// The HTTP mode
    /// </summary>
    public enum HttpCallbackMode
    {
        /// <summary>
        /// Starts at 1, matching the other enums here, so 0 is never a valid mode.
        /// </summary>
        Normal = 1,
        IgnoreSslChecks
    }
}
