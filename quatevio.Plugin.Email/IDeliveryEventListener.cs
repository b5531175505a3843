using System;
using System.Collections.Generic;

namespace quatevio.Plugin.Email
{
  /// <summary>
  /// Interface for listening to delivery-related events.
  /// </summary>
  public interface IDeliveryEventListener
  {
    /// <summary>
    /// Registers an event handler for the message processed event.
    /// </summary>
    /// <param name="messageProcessedEvent">The event handler for the message processed event.</param>
    void RegisterMessageProcessed(EventHandler<IDictionary<string, object>> messageProcessedEvent);

    /// <summary>
    /// Unregisters an event handler for the message processed event.
    /// </summary>
    /// <param name="messageProcessedEvent">The event handler for the message processed event to be unregistered.</param>
    void UnregisterMessageProcessed(EventHandler<IDictionary<string, object>> messageProcessedEvent);

    /// <summary>
    /// Registers an event handler for the message dropped event.
    /// </summary>
    /// <param name="messageDroppedEvent">The event handler for the message dropped event.</param>
    void RegisterMessageDropped(EventHandler<IDictionary<string, object>> messageDroppedEvent);

    /// <summary>
    /// Unregisters an event handler for the message dropped event.
    /// </summary>
    /// <param name="messageDroppedEvent">The event handler for the message dropped event to be unregistered.</param>
    void UnregisterMessageDropped(EventHandler<IDictionary<string, object>> messageDroppedEvent);

    /// <summary>
    /// Registers an event handler for the message delivered event.
    /// </summary>
    /// <param name="messageDeliveredEvent">The event handler for the message delivered event.</param>
    void RegisterMessageDelivered(EventHandler<IDictionary<string, object>> messageDeliveredEvent);

    /// <summary>
    /// Unregisters an event handler for the message delivered event.
    /// </summary>
    /// <param name="messageDeliveredEvent">The event handler for the message delivered event to be unregistered.</param>
    void UnregisterMessageDelivered(EventHandler<IDictionary<string, object>> messageDeliveredEvent);

    /// <summary>
    /// Registers an event handler for the message deferred event.
    /// </summary>
    /// <param name="messageDeferredEvent">The event handler for the message deferred event.</param>
    void RegisterMessageDeferred(EventHandler<IDictionary<string, object>> messageDeferredEvent);

    /// <summary>
    /// Unregisters an event handler for the message deferred event.
    /// </summary>
    /// <param name="messageDeferredEvent">The event handler for the message deferred event to be unregistered.</param>
    void UnregisterMessageDeferred(EventHandler<IDictionary<string, object>> messageDeferredEvent);

    /// <summary>
    /// Registers an event handler for the message bounced event.
    /// </summary>
    /// <param name="messageBouncedEvent">The event handler for the message bounced event.</param>
    void RegisterMessageBounced(EventHandler<IDictionary<string, object>> messageBouncedEvent);

    /// <summary>
    /// Unregisters an event handler for the message bounced event.
    /// </summary>
    /// <param name="messageBouncedEvent">The event handler for the message bounced event to be unregistered.</param>
    void UnregisterMessageBounced(EventHandler<IDictionary<string, object>> messageBouncedEvent);
  }
}
