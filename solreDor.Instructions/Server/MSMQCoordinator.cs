using System;
using System.Collections.Generic;
using System.Messaging;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions.Server
{
    /// <summary>
    /// The queue side of the WCF server: puts instruction XML on the request queue and reads the
    /// replies (log entries or text) that carry the request's id as correlation id.
    /// </summary>
    public class MSMQCoordinator : LoggedClass
    {
        private readonly string queuePath;
        private readonly string responseQueuePath;

        public MSMQCoordinator(string queuePath, string responseQueuePath)
        {
            this.queuePath = queuePath;
            this.responseQueuePath = responseQueuePath;
        }

        public string SendMessage(string body)
        {
            using (var queue = new MessageQueue(queuePath))
            {
                var message = new Message(body, new XmlMessageFormatter(new[] { typeof(string) }));
                queue.Send(message);
                NotifyVerbose("Sent message {0} to {1}", message.Id, queuePath);
                return message.Id;
            }
        }

        public bool TryGetResponse(string id, int seconds, out Message msg)
        {
            msg = null;
            using (var queue = new MessageQueue(responseQueuePath))
            {
                queue.Formatter = new XmlMessageFormatter(new[] { typeof(LogEntry), typeof(List<LogEntry>), typeof(string) });
                try
                {
                    msg = queue.ReceiveByCorrelationId(id, TimeSpan.FromSeconds(seconds));
                    return true;
                }
                catch (Exception ex)
                {
                    // No message with this correlation id arrived in time.
                    if (!(ex is InvalidOperationException || ex is MessageQueueException)) throw;
                    return false;
                }
            }
        }
    }
}
