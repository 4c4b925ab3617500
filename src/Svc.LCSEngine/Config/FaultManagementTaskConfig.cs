/*
 * Carries the fault management task's settings, read from the FaultManagementTask config section
 * and exposed through IFaultManagementConfig for registration in the dependency factory.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Calvavia.TC.LCSEngine.Config;

namespace Braroro.Elvovia.TC.LCSEngine.Config
{
    [ConfigSection("FaultManagementTask")]
    public class FaultManagementConfig : IFaultManagementConfig
    {
        public TimerOptions Timer { get; set; }
        public bool IsEnabled { get; set; }
        public List<NotificationConfig> NotificationConfigs { get; set; }
        public bool DeleteScenarioEnabled { get; set; }

        public string NotificationTopic { get; set; }
    }
}
