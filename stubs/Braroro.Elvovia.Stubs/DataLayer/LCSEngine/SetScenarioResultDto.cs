// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine library.
namespace Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine
{
    public class SetScenarioResultDto
    {
        public long ScenarioId { get; set; }
        public string ResMessage { get; set; }
    }
}
