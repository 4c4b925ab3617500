namespace Braroro.Calvavia.TC.LCSEngine {
    using System.Threading.Tasks;
    using Braroro.Elvovia.TC.Libs.MicroserviceChassis;

    /// <summary>
    /// Microservice executable class.
    /// </summary>
    public static class Program {
        /// <summary>
        /// Main microservice entry point.
        /// </summary>
        public static async Task Main() {
            // All registration happens in DependencyFactory, and the chassis runs the service from
            // its shared Instance.
            await ServiceProgram.Main(DependencyFactory.Instance);
        }
    }
}
