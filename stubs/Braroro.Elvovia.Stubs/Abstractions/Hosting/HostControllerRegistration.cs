// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Abstractions library.
using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Hosting
{
    public static class HostControllerRegistration
    {
        /// <summary>
        /// Hosts the controller T in the web host.
        /// </summary>
        public static void RegisterHostController<T>(this IDependencyFactory factory) where T : class
        {
            factory.Register(services => services.AddControllers().PartManager.ApplicationParts.Add(new HostControllerPart(typeof(T))));
        }
    }
}
