/*
 * Declares get-only settings for fault management: a timer schedule, two on/off flags,
 * notification configs and a notification topic.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Calvavia.TC.LCSEngine.Config;

namespace Braroro.Elvovia.TC.LCSEngine.Config
{
    public interface IFaultManagementConfig
    {
        TimerOptions Timer { get; }
        bool IsEnabled { get; }
        List<NotificationConfig> NotificationConfigs { get; }
        bool DeleteScenarioEnabled { get; }
        string NotificationTopic { get; }
    }
}
