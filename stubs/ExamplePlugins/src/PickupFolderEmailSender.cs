// Stand-in plug-in (plug-ins are outside code that the host loads; none ships): an e-mail sender
// that writes each message through SmtpClient into a pickup folder, and raises the handlers
// registered for the events that a web-hook JSON names: [{"event":"delivered", ...}, ...].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace ExamplePlugins
{
    public class PickupFolderEmailSender
    {
        private readonly Dictionary<string, EventHandler<IDictionary<string, object>>> _handlers = new Dictionary<string, EventHandler<IDictionary<string, object>>>();
        private string _pickupFolder = Path.Combine(Path.GetTempPath(), "mail-pickup");

        public string GetVersion() => GetType().Assembly.GetName().Version.ToString();

        /// <summary>
        /// Settings: &lt;PickupFolder&gt;.
        /// </summary>
        public void OverrideConfig(XElement settings)
        {
            _pickupFolder = (string) settings.Element("PickupFolder") ?? _pickupFolder;
        }

        public Task SendEmailAsync(MailMessage mailMessage, CancellationToken token)
        {
            Directory.CreateDirectory(_pickupFolder);
            using (var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = _pickupFolder })
            {
                client.Send(mailMessage);
            }
            return Task.CompletedTask;
        }

        public Task EmailWebHookResponseReceived(string receivedWebHookEventResponseAsJson)
        {
            foreach (JObject webHookEvent in JArray.Parse(receivedWebHookEventResponseAsJson))
            {
                _handlers.TryGetValue(((string) webHookEvent["event"])?.ToLowerInvariant() ?? "", out var handler);
                handler?.Invoke(this, webHookEvent.Properties().ToDictionary(p => p.Name, p => (object) p.Value.ToString()));
            }
            return Task.CompletedTask;
        }

        private void Add(string eventName, EventHandler<IDictionary<string, object>> handler)
        {
            _handlers.TryGetValue(eventName, out var handlers);
            _handlers[eventName] = handlers + handler;
        }

        private void Remove(string eventName, EventHandler<IDictionary<string, object>> handler)
        {
            _handlers.TryGetValue(eventName, out var handlers);
            _handlers[eventName] = handlers - handler;
        }

        public void RegisterMessageProcessed(EventHandler<IDictionary<string, object>> handler) => Add("processed", handler);
        public void UnregisterMessageProcessed(EventHandler<IDictionary<string, object>> handler) => Remove("processed", handler);
        public void RegisterMessageDropped(EventHandler<IDictionary<string, object>> handler) => Add("dropped", handler);
        public void UnregisterMessageDropped(EventHandler<IDictionary<string, object>> handler) => Remove("dropped", handler);
        public void RegisterMessageDelivered(EventHandler<IDictionary<string, object>> handler) => Add("delivered", handler);
        public void UnregisterMessageDelivered(EventHandler<IDictionary<string, object>> handler) => Remove("delivered", handler);
        public void RegisterMessageDeferred(EventHandler<IDictionary<string, object>> handler) => Add("deferred", handler);
        public void UnregisterMessageDeferred(EventHandler<IDictionary<string, object>> handler) => Remove("deferred", handler);
        public void RegisterMessageBounced(EventHandler<IDictionary<string, object>> handler) => Add("bounce", handler);
        public void UnregisterMessageBounced(EventHandler<IDictionary<string, object>> handler) => Remove("bounce", handler);
        public void RegisterMessageOpenedByRecipient(EventHandler<IDictionary<string, object>> handler) => Add("open", handler);
        public void UnregisterMessageOpenedByRecipient(EventHandler<IDictionary<string, object>> handler) => Remove("open", handler);
        public void RegisterMessageLinkClickedByRecipient(EventHandler<IDictionary<string, object>> handler) => Add("click", handler);
        public void UnregisterMessageLinkClickedByRecipient(EventHandler<IDictionary<string, object>> handler) => Remove("click", handler);
        public void RegisterMessageMarkedAsSpamByRecipient(EventHandler<IDictionary<string, object>> handler) => Add("spamreport", handler);
        public void UnregisterMessageMarkedAsSpamByRecipient(EventHandler<IDictionary<string, object>> handler) => Remove("spamreport", handler);
        public void RegisterMessageUnsubscribedByRecipient(EventHandler<IDictionary<string, object>> handler) => Add("unsubscribe", handler);
        public void UnregisterMessageUnsubscribedByRecipient(EventHandler<IDictionary<string, object>> handler) => Remove("unsubscribe", handler);
        public void RegisterMessageGroupUnsubscribedByRecipient(EventHandler<IDictionary<string, object>> handler) => Add("group_unsubscribe", handler);
        public void UnregisterMessageGroupUnsubscribedByRecipient(EventHandler<IDictionary<string, object>> handler) => Remove("group_unsubscribe", handler);
        public void RegisterMessageGroupResubscribedByRecipient(EventHandler<IDictionary<string, object>> handler) => Add("group_resubscribe", handler);
        public void UnregisterMessageGroupResubscribedByRecipient(EventHandler<IDictionary<string, object>> handler) => Remove("group_resubscribe", handler);
    }
}
