// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataLayer.Mistic library.
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine.LaneManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Mistic
{
    public static class DataLayerMisticExtensions
    {
        /// <summary>
        /// Registers the agents of the Mistic data layer.
        /// </summary>
        public static void UseDataLayerMistic(this IDependencyFactory factory)
        {
            factory.Register(services =>
            {
                services.TryAddSingleton<MisticDatabase>();
                services.AddSingleton<MisticAgent>();
                services.AddSingleton<ILCSEngineAgent>(provider => provider.GetRequiredService<MisticAgent>());
                services.AddSingleton<ILaneManagementAgent>(provider => provider.GetRequiredService<MisticAgent>());
            });
        }
    }
}
