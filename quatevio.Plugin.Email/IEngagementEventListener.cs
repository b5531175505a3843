using System;
using System.Collections.Generic;

namespace quatevio.Plugin.Email
{
  /// <summary>
  /// Interface for listening to engagement events.
  /// </summary>
  public interface IEngagementEventListener
  {
    /// <summary>
    /// Registers an event handler for the message opened by recipient event.
    /// </summary>
    /// <param name="messageOpenedByRecipientEvent">The event handler for the message opened by recipient event.</param>
    void RegisterMessageOpenedByRecipient(EventHandler<IDictionary<string, object>> messageOpenedByRecipientEvent);

    /// <summary>
    /// Unregisters an event handler for the message opened by recipient event.
    /// </summary>
    /// <param name="messageOpenedByRecipientEvent">The event handler for the message opened by recipient event to be unregistered.</param>
    void UnregisterMessageOpenedByRecipient(EventHandler<IDictionary<string, object>> messageOpenedByRecipientEvent);

    /// <summary>
    /// Registers an event handler for the message link clicked by recipient event.
    /// </summary>
    /// <param name="messageLinkClickedByRecipientEvent">The event handler for the message link clicked by recipient event.</param>
    void RegisterMessageLinkClickedByRecipient(EventHandler<IDictionary<string, object>> messageLinkClickedByRecipientEvent);

    /// <summary>
    /// Unregisters an event handler for the message link clicked by recipient event.
    /// </summary>
    /// <param name="messageLinkClickedByRecipientEvent">The event handler for the message link clicked by recipient event to be unregistered.</param>
    void UnregisterMessageLinkClickedByRecipient(EventHandler<IDictionary<string, object>> messageLinkClickedByRecipientEvent);

    /// <summary>
    /// Registers an event handler for the message marked as spam by recipient event.
    /// </summary>
    /// <param name="messageMarkedAsSpamByRecipientEvent">The event handler for the message marked as spam by recipient event.</param>
    void RegisterMessageMarkedAsSpamByRecipient(EventHandler<IDictionary<string, object>> messageMarkedAsSpamByRecipientEvent);

    /// <summary>
    /// Unregisters an event handler for the message marked as spam by recipient event.
    /// </summary>
    /// <param name="messageMarkedAsSpamByRecipientEvent">The event handler for the message marked as spam by recipient event to be unregistered.</param>
    void UnregisterMessageMarkedAsSpamByRecipient(EventHandler<IDictionary<string, object>> messageMarkedAsSpamByRecipientEvent);

    /// <summary>
    /// Registers an event handler for the message unsubscribed by recipient event.
    /// </summary>
    /// <param name="messageUnsubscribedByRecipientEvent">The event handler for the message unsubscribed by recipient event.</param>
    void RegisterMessageUnsubscribedByRecipient(EventHandler<IDictionary<string, object>> messageUnsubscribedByRecipientEvent);

    /// <summary>
    /// Unregisters an event handler for the message unsubscribed by recipient event.
    /// </summary>
    /// <param name="messageUnsubscribedByRecipientEvent">The event handler for the message unsubscribed by recipient event to be unregistered.</param>
    void UnregisterMessageUnsubscribedByRecipient(EventHandler<IDictionary<string, object>> messageUnsubscribedByRecipientEvent);

    /// <summary>
    /// Registers an event handler for the message group unsubscribed by recipient event.
    /// </summary>
    /// <param name="messageGroupUnsubscribedByRecipientEvent">The event handler for the message group unsubscribed by recipient event.</param>
    void RegisterMessageGroupUnsubscribedByRecipient(EventHandler<IDictionary<string, object>> messageGroupUnsubscribedByRecipientEvent);

    /// <summary>
    /// Unregisters an event handler for the message group unsubscribed by recipient event.
    /// </summary>
    /// <param name="messageGroupUnsubscribedByRecipientEvent">The event handler for the message group unsubscribed by recipient event to be unregistered.</param>
    void UnregisterMessageGroupUnsubscribedByRecipient(EventHandler<IDictionary<string, object>> messageGroupUnsubscribedByRecipientEvent);

    /// <summary>
    /// Registers an event handler for the message group resubscribed by recipient event.
    /// </summary>
    /// <param name="messageGroupResubscribedByRecipientEvent">The event handler for the message group resubscribed by recipient event.</param>
    void RegisterMessageGroupResubscribedByRecipient(EventHandler<IDictionary<string, object>> messageGroupResubscribedByRecipientEvent);

    /// <summary>
    /// Unregisters an event handler for the message group resubscribed by recipient event.
    /// </summary>
    /// <param name="messageGroupResubscribedByRecipientEvent">The event handler for the message group resubscribed by recipient event to be unregistered.</param>
    void UnregisterMessageGroupResubscribedByRecipient(EventHandler<IDictionary<string, object>> messageGroupResubscribedByRecipientEvent);
  }
}
