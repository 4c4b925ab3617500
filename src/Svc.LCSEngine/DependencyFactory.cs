/*
 * Wires the microservice together: it applies the chassis and Mistic data-layer defaults, then
 * registers two host controllers, both config classes, the command, situation and lock
 * repositories, the lane management service, and the two tasks through RegisterService.
 */
namespace Braroro.Calvavia.TC.LCSEngine
{
    using Braroro.Elvovia.Libs.DependencyInjection;
    using Braroro.Elvovia.TC.Libs.Abstractions.Config;
    using Braroro.Elvovia.TC.Libs.Abstractions.Hosting;
    using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
    using Braroro.Elvovia.TC.Libs.DataLayer.Mistic;
    using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
    using Braroro.Elvovia.TC.LCSEngine.Config;
    using Braroro.Calvavia.TC.LCSEngine.Controllers;
    using Braroro.Calvavia.TC.LCSEngine.Services;
    using Braroro.Calvavia.TC.LCSEngine.BusinessLogic;
    using Braroro.Calvavia.TC.LCSEngine.Tasks;

    /// <summary>
    /// Microservice dependency factory.
    /// </summary>
    public sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        /// <inheritdocs />
        protected override void OnInitialize()
        {
            // use default microservice implementation
            this.UseMicroserviceDefaults();
            this.UseDataLayerMistic();

            this.RegisterHostController<LCSController>();
            this.RegisterHostController<EventsController>();

            // Each config interface maps to the class carrying its ConfigSection attribute.
            this.RegisterConfig<ILCSEngineConfig, LCSEngineConfig>();
            this.RegisterConfig<IFaultManagementConfig, FaultManagementConfig>();

            this.RegisterTypeAsSingleton<ICorridorCommandRepository, InMemoryCorridorCommandRepository>();

            this.RegisterTypeAsSingleton<LaneManagementService>();

            this.RegisterService<CorridorCommandsTask>();

            // These two use RegisterType rather than the singleton form used for the repositories
            // and builders around them.
            this.RegisterType<ICorridorCommandsSmoother, NewCommandsSmoother>();

            this.RegisterType<IPanelAvailabilityProvider, PanelAvailabilityProvider>();

            this.RegisterService<FaultManagementTask>();

            this.RegisterTypeAsSingleton<ISituationPublicationBuilder, SituationPublicationBuilder>();
            this.RegisterTypeAsSingleton<ISituationInfoRepository, SituationInfoRepository>();
            this.RegisterTypeAsSingleton<IXmlDocumentLinearLocationExtensionBuilder, XmlDocumentLinearLocationExtensionBuilder>();

            // Corridor locks live in the repository's dictionary, so callers share a corridor's
            // lock only if they resolve the same repository instance; this registration goes
            // through the singleton method for that reason.
            this.RegisterTypeAsSingleton<ICorridorLocksRepository, CorridorLocksRepository>();
        }
    }
}
