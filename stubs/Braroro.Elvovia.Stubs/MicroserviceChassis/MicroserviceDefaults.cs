// Stand-in for the maker's Braroro.Elvovia.TC.Libs.MicroserviceChassis library.
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.DataLayer.Mistic;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class MicroserviceDefaults
    {
        /// <summary>
        /// Registers the status map, the message broker and the JSON serializer of every microservice.
        /// </summary>
        public static void UseMicroserviceDefaults(this IDependencyFactory factory)
        {
            factory.Register(services =>
            {
                services.TryAddSingleton<MisticDatabase>();
                services.AddSingleton<IStatusMap, JsonStatusMap>();
                services.AddSingleton<IMessageBroker, LogMessageBroker>();
                services.AddSingleton<IJsonSerializer, NewtonsoftJsonSerializer>();
            });
        }
    }
}
