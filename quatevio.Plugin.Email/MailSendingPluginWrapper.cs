/*
 * Implements the e-mail sender plugin contract by forwarding each call to the base wrapper's
 * Invoke, naming the target member with nameof. The constructor hands an assembly name and a type
 * name to AbstractPluginWrapper, and every later call goes through the base class's Invoke with
 * the method name and the caller's arguments. The two asynchronous members await the Task that
 * Invoke returns. The register and unregister members pass the handler delegate through unchanged.
 */
using quatevio.Plugin.Internal;
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace quatevio.Plugin.Email
{
  /// <summary>
  /// Because nameof yields each wrapper member's own name, renaming a method here also changes the
  /// string sent to Invoke, so the plugin-side member must be renamed to match.
  /// </summary>
  public class MailSendingPluginWrapper : AbstractPluginWrapper<IEmailSenderPlugin>, IEmailSenderPlugin
  {
    /// <summary>
    /// Both strings go straight to the base constructor, and the body adds no state of its own.
    /// </summary>
    public MailSendingPluginWrapper(string assemblyName, string typeName) : base(assemblyName, typeName)
    {

    }

    /// <summary>
    /// Invoke&lt;Task&gt; returns the plugin's Task, and awaiting it makes a fault or cancellation
    /// from the plugin surface here. If Invoke returned null, the await would throw
    /// NullReferenceException.
    /// </summary>
    public async Task SendEmailAsync(MailMessage message, CancellationToken token)
    {
      await Invoke<Task>(nameof(SendEmailAsync), message, token);
    }

    /// <summary>
    /// The JSON text is forwarded as one string argument without parsing, and the returned Task is
    /// awaited just as in SendEmailAsync.
    /// </summary>
    public async Task EmailWebHookResponseReceived(string receivedWebHookEventResponseAsJson)
    {
      await Invoke<Task>(nameof(EmailWebHookResponseReceived), receivedWebHookEventResponseAsJson);
    }

    /// <summary>
    /// Uses the non-generic Invoke, so any return value from the plugin member is not read. The
    /// same one-line pattern repeats for every register and unregister method below.
    /// </summary>
    public void RegisterMessageProcessed(EventHandler<IDictionary<string, object>> messageProcessedEvent)
    {
      Invoke(nameof(RegisterMessageProcessed), messageProcessedEvent);
    }

    /// <summary>
    /// The handler is passed through unchanged, so removing it depends on how the plugin matches it
    /// against the handler it registered.
    /// </summary>
    public void UnregisterMessageProcessed(EventHandler<IDictionary<string, object>> messageProcessedEvent)
    {
      Invoke(nameof(UnregisterMessageProcessed), messageProcessedEvent);
    }

    public void RegisterMessageDropped(EventHandler<IDictionary<string, object>> messageDroppedEvent)
    {
      Invoke(nameof(RegisterMessageDropped), messageDroppedEvent);
    }

    public void UnregisterMessageDropped(EventHandler<IDictionary<string, object>> messageDroppedEvent)
    {
      Invoke(nameof(UnregisterMessageDropped), messageDroppedEvent);
    }

    public void RegisterMessageDelivered(EventHandler<IDictionary<string, object>> messageDeliveredEvent)
    {
      Invoke(nameof(RegisterMessageDelivered), messageDeliveredEvent);
    }

    public void UnregisterMessageDelivered(EventHandler<IDictionary<string, object>> messageDeliveredEvent)
    {
      Invoke(nameof(UnregisterMessageDelivered), messageDeliveredEvent);
    }

    public void RegisterMessageDeferred(EventHandler<IDictionary<string, object>> messageDeferredEvent)
    {
      Invoke(nameof(RegisterMessageDeferred), messageDeferredEvent);
    }

    public void UnregisterMessageDeferred(EventHandler<IDictionary<string, object>> messageDeferredEvent)
    {
      Invoke(nameof(UnregisterMessageDeferred), messageDeferredEvent);
    }

    public void RegisterMessageBounced(EventHandler<IDictionary<string, object>> messageBouncedEvent)
    {
      Invoke(nameof(RegisterMessageBounced), messageBouncedEvent);
    }

    public void UnregisterMessageBounced(EventHandler<IDictionary<string, object>> messageBouncedEvent)
    {
      Invoke(nameof(UnregisterMessageBounced), messageBouncedEvent);
    }

    /// <summary>
    /// The engagement handlers from here on forward exactly like the delivery handlers above, each
    /// under its own member name.
    /// </summary>
    public void RegisterMessageOpenedByRecipient(EventHandler<IDictionary<string, object>> messageOpenedByRecipientEvent)
    {
      Invoke(nameof(RegisterMessageOpenedByRecipient), messageOpenedByRecipientEvent);
    }

    public void UnregisterMessageOpenedByRecipient(EventHandler<IDictionary<string, object>> messageOpenedByRecipientEvent)
    {
      Invoke(nameof(UnregisterMessageOpenedByRecipient), messageOpenedByRecipientEvent);
    }

    public void RegisterMessageLinkClickedByRecipient(EventHandler<IDictionary<string, object>> messageLinkClickedByRecipientEvent)
    {
      Invoke(nameof(RegisterMessageLinkClickedByRecipient), messageLinkClickedByRecipientEvent);
    }

    public void UnregisterMessageLinkClickedByRecipient(EventHandler<IDictionary<string, object>> messageLinkClickedByRecipientEvent)
    {
      Invoke(nameof(UnregisterMessageLinkClickedByRecipient), messageLinkClickedByRecipientEvent);
    }

    public void RegisterMessageMarkedAsSpamByRecipient(EventHandler<IDictionary<string, object>> messageMarkedAsSpamByRecipientEvent)
    {
      Invoke(nameof(RegisterMessageMarkedAsSpamByRecipient), messageMarkedAsSpamByRecipientEvent);
    }

    public void UnregisterMessageMarkedAsSpamByRecipient(EventHandler<IDictionary<string, object>> messageMarkedAsSpamByRecipientEvent)
    {
      Invoke(nameof(UnregisterMessageMarkedAsSpamByRecipient), messageMarkedAsSpamByRecipientEvent);
    }

    public void RegisterMessageUnsubscribedByRecipient(EventHandler<IDictionary<string, object>> messageUnsubscribedByRecipientEvent)
    {
      Invoke(nameof(RegisterMessageUnsubscribedByRecipient), messageUnsubscribedByRecipientEvent);
    }

    public void UnregisterMessageUnsubscribedByRecipient(EventHandler<IDictionary<string, object>> messageUnsubscribedByRecipientEvent)
    {
      Invoke(nameof(UnregisterMessageUnsubscribedByRecipient), messageUnsubscribedByRecipientEvent);
    }

    public void RegisterMessageGroupUnsubscribedByRecipient(EventHandler<IDictionary<string, object>> messageGroupUnsubscribedByRecipientEvent)
    {
      Invoke(nameof(RegisterMessageGroupUnsubscribedByRecipient), messageGroupUnsubscribedByRecipientEvent);
    }

    public void UnregisterMessageGroupUnsubscribedByRecipient(EventHandler<IDictionary<string, object>> messageGroupUnsubscribedByRecipientEvent)
    {
      Invoke(nameof(UnregisterMessageGroupUnsubscribedByRecipient), messageGroupUnsubscribedByRecipientEvent);
    }

    public void RegisterMessageGroupResubscribedByRecipient(EventHandler<IDictionary<string, object>> messageGroupResubscribedByRecipientEvent)
    {
      Invoke(nameof(RegisterMessageGroupResubscribedByRecipient), messageGroupResubscribedByRecipientEvent);
    }

    /// <summary>
    /// This is the last forwarding member. A new member added to IEmailSenderPlugin needs a
    /// matching forwarder here, or the class no longer satisfies the interface.
    /// </summary>
    public void UnregisterMessageGroupResubscribedByRecipient(EventHandler<IDictionary<string, object>> messageGroupResubscribedByRecipientEvent)
    {
      Invoke(nameof(UnregisterMessageGroupResubscribedByRecipient), messageGroupResubscribedByRecipientEvent);
    }
  }
}
