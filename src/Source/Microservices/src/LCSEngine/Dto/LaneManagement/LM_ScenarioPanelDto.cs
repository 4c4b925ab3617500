/*
 * Links a scenario id to a panel id.
 */
namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class LM_ScenarioPanelDto
    {
        public int ScenarioId { get; set; }
        public int PanelId { get; set; }
    }
}
