/*
 * Contract for supplying the HTTP mode that callbacks are sent with.
 */
namespace quatevio.Common.Callback.Sender
{
    public interface IHttpCallbackModeProvider
    {
        HttpCallbackMode Get();
    }
}
