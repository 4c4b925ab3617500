// Stand-in for the company's message broker: a sent message is written to the log.
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public class LogMessageBroker : IMessageBroker
    {
        public void Send<T>(string topic, T message)
        {
            Logger.Info($"Message sent on {topic}: {JsonConvert.SerializeObject(message)}");
        }
    }
}
