// Stand-in for the Vantage service SDK's messaging helper: queues a message (a toast of the Vantage app) for an app.
// The queue is a folder: each queued message is a JSON file under Messages\ of the service's configuration root,
// which the app would read; nothing is shown here.
using System;
using System.IO;
using Evritra.VantageService.Utilities.Contract.Messaging;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Messaging
{
    public static class MessagingHelper
    {
        /// <summary>Queues the message for the app; false when it cannot be written to the queue</summary>
        public static bool QueueMessage(string messageId, Substitution[] resources, string associatedApp)
        {
            try
            {
                string folder = Path.Combine(VantageConfigUtil.ServiceConfigRoot, "Messages");
                Directory.CreateDirectory(folder);
                MessageQueueRequest request = new MessageQueueRequest
                {
                    Id = messageId,
                    AssociatedApp = associatedApp,
                    Resources = resources ?? new Substitution[0]
                };
                File.WriteAllText(Path.Combine(folder, messageId + ".json"), JsonConvert.SerializeObject(request));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
