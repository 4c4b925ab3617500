/*
 * Declares get-only engine settings: a timer schedule, an integer speed step and two endpoint
 * strings.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.LCSEngine.Config
{
    public interface ILCSEngineConfig
    {
        TimerOptions Timer { get; }
        int SpeedsStep { get; }
        string EmpathUri { get; }
        string OmniaWsEndpoint { get; }
    }
}
