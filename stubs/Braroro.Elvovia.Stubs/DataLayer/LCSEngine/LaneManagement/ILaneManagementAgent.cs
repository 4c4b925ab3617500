// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine library.
using System.Collections.Generic;
using System.Data;
using Braroro.Elvovia.TC.Libs.DataModels.LaneManagement;

namespace Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine.LaneManagement
{
    public interface ILaneManagementAgent
    {
        string GetConfiguration(int streetId);

        string GetCombinations(int streetId);

        string GetSequences();

        DataTable GetCurrentLCSData(int streetId);

        int[] GetPanelsByCorridor(int streetId);

        List<int> GetCorridors();

        List<LM_ModuleTag> GetModulesTagByStreet(int streetId);

        IEnumerable<LM_ScenarioPanel> GetScenarioPanel(int streetId);

        List<LM_ArcsBetweenPanelsDto> GetArcsBetweenPanels(int firstPanelId, int lastPanelId);

        List<LM_EventArcDto> GetEventArcs(string eventCode);

        List<LM_MODULE_DIVCONV> GetModuleConvDiv(int? moduleId);

        bool DeleteScenario(int scenarioId);
    }
}
