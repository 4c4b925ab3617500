/*
 * Carries a request to set a scenario on a street. An absent streetId reads as 0, while scenarioId
 * may be null.
 */
namespace Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement
{
    public class SetScenarioDto
    {
        public string request { get; set; }

        public int streetId { get; set; }

        public int? scenarioId { get; set; }

        public string ModulesPanel { get; set; }
    }
}
