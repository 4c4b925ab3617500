// Stand-in for the maker's Braroro.Elvovia.Libs.DependencyInjection library.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    /// <summary>
    /// Collects the registrations of a microservice and applies them to a service collection.
    /// </summary>
    public interface IDependencyFactory
    {
        void Register(Action<IServiceCollection> registration);

        void ConfigureServices(IServiceCollection services);
    }
}
