namespace quatevio.Common.Callback.Sender
{
    /// <summary>
    /// Returns the mode fixed at construction. GetClient rebuilds its client only when this value
    /// differs from the last one used.
    /// </summary>
    public class HttpCallbackModeProvider : IHttpCallbackModeProvider
    {
        private readonly HttpCallbackMode _httpCallbackMode;

        public HttpCallbackModeProvider(HttpCallbackMode httpCallbackMode)
        {
            _httpCallbackMode = httpCallbackMode;
        }

        /// <summary>
        ///     Gets the value of type <see cref="HttpCallbackMode" />.
        /// </summary>
        /// <returns>The current mode of the HttpClientHandler.</returns>
        public HttpCallbackMode Get()
        {
            return _httpCallbackMode;
        }
    }
}
