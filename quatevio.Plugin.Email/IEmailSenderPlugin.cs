using quatevio.Plugin.Internal;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace quatevio.Plugin.Email
{
  /// <summary>
  /// Interface for an email sender plugin.
  /// </summary>
  public interface IEmailSenderPlugin : IPluginInternal, IDeliveryEventListener, IEngagementEventListener
  {
    /// <summary>
    /// Sends an email asynchronously.
    /// </summary>
    /// <param name="mailMessage">The mail message to be sent.</param>
    /// <param name="token">The cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task SendEmailAsync(MailMessage mailMessage, CancellationToken token);

    /// <summary>
    /// Processes the received email web hook response asynchronously.
    /// </summary>
    /// <param name="receivedWebHookEventResponseAsJson">The received web hook event response as JSON.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task EmailWebHookResponseReceived(string receivedWebHookEventResponseAsJson);
  }
}
