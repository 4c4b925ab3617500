// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Abstractions library.
using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    public static class ServiceRegistration
    {
        /// <summary>
        /// Registers a hosted service: started with the host, injectable as T and resolvable as IHostedService by its full name.
        /// </summary>
        public static void RegisterService<T>(this IDependencyFactory factory) where T : class, IHostedService
        {
            factory.Register(services =>
            {
                services.AddSingleton<T>();
                services.AddHostedService(provider => provider.GetRequiredService<T>());
                services.AddKeyedSingleton<IHostedService>(typeof(T).FullName, (provider, _) => provider.GetRequiredService<T>());
            });
        }
    }
}
