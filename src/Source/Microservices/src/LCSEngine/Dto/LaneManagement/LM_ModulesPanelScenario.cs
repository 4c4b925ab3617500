/*
 * Groups the module image tags of a scenario under one panel id.
 */
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class LM_ModulesPanelScenario
    {
        public int PanelId { get; set; }
        public List<LM_ModuleScenario> Modules { get; set; }
    }
}
