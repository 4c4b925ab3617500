// Stand-in for the maker's Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine library.
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine
{
    public interface ILCSEngineAgent
    {
        IEnumerable<CorridorPanel> SelectCorridorPanels();

        IEnumerable<LCS> SelectLCS();

        Dictionary<int, List<int>> SelectModuleIdsByPanelIds();

        Dictionary<int, int?> SelectMaxDisplayableLimitSpeedByModule();

        Dictionary<Guid, int?> SelectMaxDisplayableLimitSpeedByPanel();

        Dictionary<Guid, int?> SelectCloseLimitSpeedByPanel();

        IEnumerable<ModulePanelList> GetCurrentScenarioModulePanels(int streetId);

        SetScenarioResultDto SetScenario(int? prevScenarioId, List<int> panelIds, List<ModulePanelList> modulePanels, string source = null);

        void RefreshScenario(int scenarioId, DateTime stopTime);

        void DeleteScenario(long scenarioId);

        bool CheckQueueScenario(int scenarioId);

        SystemParameter LCSGetSystemParameter(string name);

        HashSet<Guid> GetArcsBetweenPanels(int firstPanelId, int lastPanelId);
    }
}
