/*
 * Carries the engine settings from the LCSEngine config section, exposed through ILCSEngineConfig
 * and registered in the dependency factory.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.LCSEngine.Config
{
    [ConfigSection("LCSEngine")]
    public class LCSEngineConfig : ILCSEngineConfig
    {
        public TimerOptions Timer { get; set; }
        public int SpeedsStep { get; set; }
        public string EmpathUri { get; set; }
        public string OmniaWsEndpoint { get; set; }

    }
}
