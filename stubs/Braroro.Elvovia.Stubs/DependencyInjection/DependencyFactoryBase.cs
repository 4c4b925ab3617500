// Stand-in for the maker's Braroro.Elvovia.Libs.DependencyInjection library.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    public abstract class DependencyFactoryBase<T> : IDependencyFactory where T : DependencyFactoryBase<T>, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() =>
        {
            var factory = new T();
            factory.OnInitialize();
            return factory;
        });

        private readonly List<Action<IServiceCollection>> registrations = new List<Action<IServiceCollection>>();

        public static T Instance => instance.Value;

        protected abstract void OnInitialize();

        public void Register(Action<IServiceCollection> registration)
        {
            this.registrations.Add(registration);
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDependencyResolver, ServiceProviderDependencyResolver>();
            this.registrations.ForEach(registration => registration(services));
        }

        public void RegisterType<TService, TImplementation>() where TService : class where TImplementation : class, TService
        {
            this.Register(services => services.AddTransient<TService, TImplementation>());
        }

        public void RegisterTypeAsSingleton<TService, TImplementation>() where TService : class where TImplementation : class, TService
        {
            this.Register(services => services.AddSingleton<TService, TImplementation>());
        }

        public void RegisterTypeAsSingleton<TService>() where TService : class
        {
            this.Register(services => services.AddSingleton<TService>());
        }
    }
}
