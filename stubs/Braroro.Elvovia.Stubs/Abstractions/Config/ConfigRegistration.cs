// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Abstractions library.
using System.Reflection;
using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    public static class ConfigRegistration
    {
        /// <summary>
        /// Registers TConfig as TService, bound from the section that its ConfigSectionAttribute names.
        /// </summary>
        public static void RegisterConfig<TService, TConfig>(this IDependencyFactory factory) where TService : class where TConfig : class, TService
        {
            var section = typeof(TConfig).GetCustomAttribute<ConfigSectionAttribute>().Name;
            factory.Register(services => services.AddSingleton<TService>(provider =>
                provider.GetRequiredService<IConfiguration>().GetSection(section).Get<TConfig>()));
        }
    }
}
