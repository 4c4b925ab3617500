/*
 * Reports a panel's scenario, status and snapshot along with its module image tags.
 */
using System.Collections.Generic;

namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class ScenarioDto
    {
        public int PanelId { get; set; }
        public int? Scenario { get; set; }
        public string Status { get; set; }
        public string Snapshot { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add modules without a null check.
        /// </summary>
        public List<ModuleScenarioDto> Modules { get; set; } = new List<ModuleScenarioDto>();
    }
}
