// Stand-in for the maker's Braroro.Elvovia.Libs.DependencyInjection library.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    /// <summary>
    /// Resolves the services registered under a name (keyed services).
    /// </summary>
    public class ServiceProviderDependencyResolver : IDependencyResolver
    {
        private readonly IServiceProvider serviceProvider;

        public ServiceProviderDependencyResolver(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public T Resolve<T>(string name)
        {
            return this.serviceProvider.GetRequiredKeyedService<T>(name);
        }
    }
}
