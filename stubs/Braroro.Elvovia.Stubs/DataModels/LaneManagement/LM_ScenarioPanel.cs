// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataModels library.
namespace Braroro.Elvovia.TC.Libs.DataModels.LaneManagement
{
    public class LM_ScenarioPanel
    {
        public int ScenarioId { get; set; }
        public int PanelId { get; set; }
    }
}
