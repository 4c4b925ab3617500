// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Messaging library.
namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public interface IMessageBroker
    {
        void Send<T>(string topic, T message);
    }
}
