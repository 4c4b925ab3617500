// Stand-in for the company's Mistic database behind the data layer: answers the agents' calls from the
// JSON working file of MisticDatabase, and stores the scenarios there. The newest scenario of a corridor
// is its current one; a deleted scenario stays in the file, marked Deleted.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine.LaneManagement;
using Braroro.Elvovia.TC.Libs.DataModels.LaneManagement;
using Newtonsoft.Json.Linq;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Mistic
{
    public class MisticAgent : ILCSEngineAgent, ILaneManagementAgent
    {
        private readonly MisticDatabase database;

        public MisticAgent(MisticDatabase database)
        {
            this.database = database;
        }

        public IEnumerable<CorridorPanel> SelectCorridorPanels()
        {
            return Panels(this.database.Read()).Select(p => new CorridorPanel
            {
                CorridorId = p.StreetId,
                PanelId = (int)p.Panel["Lcs"]["Id"],
                PanelGuid = (Guid)p.Panel["Lcs"]["Guid"],
                Offset = (int)p.Panel["Offset"],
                PanelCorridorIndex = p.Index
            }).ToList();
        }

        public IEnumerable<LCS> SelectLCS()
        {
            return Panels(this.database.Read()).Select(p => new LCS
            {
                Id = (int)p.Panel["Lcs"]["Id"],
                GUID = (string)p.Panel["Lcs"]["Guid"],
                Name = (string)p.Panel["Lcs"]["Name"],
                CorridorId = p.StreetId
            }).ToList();
        }

        public Dictionary<int, List<int>> SelectModuleIdsByPanelIds()
        {
            return Panels(this.database.Read()).ToDictionary(p => (int)p.Panel["Lcs"]["Id"],
                p => p.Panel["Lcs"]["Groups"].SelectMany(g => g["Modules"]).Select(m => (int)m["ModuleId"]).ToList());
        }

        public Dictionary<int, int?> SelectMaxDisplayableLimitSpeedByModule()
        {
            return Panels(this.database.Read()).SelectMany(p => p.Panel["Lcs"]["Groups"])
                .SelectMany(g => g["Modules"].Select(m => (ModuleId: (int)m["ModuleId"], Speed: (int?)g["MaxDisplayableLimitSpeed"])))
                .ToDictionary(m => m.ModuleId, m => m.Speed);
        }

        public Dictionary<Guid, int?> SelectMaxDisplayableLimitSpeedByPanel()
        {
            return SpeedByPanel("MaxDisplayableLimitSpeed");
        }

        public Dictionary<Guid, int?> SelectCloseLimitSpeedByPanel()
        {
            return SpeedByPanel("CloseLimitSpeed");
        }

        public IEnumerable<ModulePanelList> GetCurrentScenarioModulePanels(int streetId)
        {
            return CurrentScenarioModules(this.database.Read(), streetId).Select(m => m.ToObject<ModulePanelList>()).ToList();
        }

        public SetScenarioResultDto SetScenario(int? prevScenarioId, List<int> panelIds, List<ModulePanelList> modulePanels, string source = null)
        {
            return this.database.Update(data =>
            {
                var scenarioId = (long)data["LastScenarioId"] + 1;
                data["LastScenarioId"] = scenarioId;
                ((JArray)data["Scenarios"]).Add(JObject.FromObject(new
                {
                    Id = scenarioId,
                    StreetId = Panels(data).First(p => panelIds.Contains((int)p.Panel["Lcs"]["Id"])).StreetId,
                    PrevScenarioId = prevScenarioId,
                    Source = source,
                    StopTime = (DateTime?)null,
                    PanelIds = panelIds,
                    Modules = modulePanels
                }));
                return new SetScenarioResultDto { ScenarioId = scenarioId, ResMessage = "OK" };
            });
        }

        public void RefreshScenario(int scenarioId, DateTime stopTime)
        {
            this.database.Update(data => Scenario(data, scenarioId)["StopTime"] = stopTime);
        }

        public void DeleteScenario(long scenarioId)
        {
            this.DeleteScenario((int)scenarioId);
        }

        public bool DeleteScenario(int scenarioId)
        {
            return this.database.Update(data =>
            {
                var scenario = Scenario(data, scenarioId);
                if (scenario != null)
                {
                    scenario["Deleted"] = true;
                }

                return scenario != null;
            });
        }

        public bool CheckQueueScenario(int scenarioId)
        {
            return Scenario(this.database.Read(), scenarioId) != null;
        }

        public SystemParameter LCSGetSystemParameter(string name)
        {
            return this.database.Read()["SystemParameters"].FirstOrDefault(p => (string)p["Name"] == name)?.ToObject<SystemParameter>();
        }

        public HashSet<Guid> GetArcsBetweenPanels(int firstPanelId, int lastPanelId)
        {
            return new HashSet<Guid>(ArcsBetweenPanels(firstPanelId, lastPanelId).Select(a => (Guid)a["Guid"]));
        }

        List<LM_ArcsBetweenPanelsDto> ILaneManagementAgent.GetArcsBetweenPanels(int firstPanelId, int lastPanelId)
        {
            return ArcsBetweenPanels(firstPanelId, lastPanelId)
                .Select(a => new LM_ArcsBetweenPanelsDto { id_arc = (int)a["Id"], guid_arc = (Guid)a["Guid"] }).ToList();
        }

        public string GetConfiguration(int streetId)
        {
            return Corridor(this.database.Read(), streetId).ToString();
        }

        public string GetCombinations(int streetId)
        {
            return new JArray(this.database.Read()["Combinations"].Where(c => (int)c["StreetId"] == streetId)).ToString();
        }

        public string GetSequences()
        {
            return this.database.Read()["Sequences"].ToString();
        }

        public DataTable GetCurrentLCSData(int streetId)
        {
            var data = this.database.Read();
            var table = new DataTable();
            table.Columns.Add("panelId", typeof(int));
            table.Columns.Add("VmsStatusDescription", typeof(string));
            table.Columns.Add("Snapshot", typeof(string));
            foreach (var panel in Panels(data).Where(p => p.StreetId == streetId).Select(p => p.Panel))
            {
                var status = data["DiagnosticStatuses"].FirstOrDefault(s => string.Equals((string)s["AssociatedAsset"], (string)panel["Lcs"]["Guid"], StringComparison.OrdinalIgnoreCase));
                table.Rows.Add((int)panel["Lcs"]["Id"], (string)status?["Description"], (string)panel["Snapshot"]);
            }

            return table;
        }

        public int[] GetPanelsByCorridor(int streetId)
        {
            return Panels(this.database.Read()).Where(p => p.StreetId == streetId).Select(p => (int)p.Panel["Lcs"]["Id"]).ToArray();
        }

        public List<int> GetCorridors()
        {
            return this.database.Read()["Corridors"].Select(c => (int)c["StreetId"]).ToList();
        }

        public List<LM_ModuleTag> GetModulesTagByStreet(int streetId)
        {
            return CurrentScenarioModules(this.database.Read(), streetId).Select(m => m.ToObject<LM_ModuleTag>()).ToList();
        }

        public IEnumerable<LM_ScenarioPanel> GetScenarioPanel(int streetId)
        {
            var scenario = CurrentScenario(this.database.Read(), streetId);
            return scenario == null
                ? new List<LM_ScenarioPanel>()
                : scenario["PanelIds"].Select(id => new LM_ScenarioPanel { ScenarioId = (int)scenario["Id"], PanelId = (int)id }).ToList();
        }

        public List<LM_EventArcDto> GetEventArcs(string eventCode)
        {
            return this.database.Read()["Events"].Where(e => (string)e["Code"] == eventCode)
                .SelectMany(e => e["Arcs"]).Select(a => a.ToObject<LM_EventArcDto>()).ToList();
        }

        public List<LM_MODULE_DIVCONV> GetModuleConvDiv(int? moduleId)
        {
            return this.database.Read()["ModuleDivConv"].Select(d => d.ToObject<LM_MODULE_DIVCONV>())
                .Where(d => moduleId == null || d.ModuleId == moduleId).ToList();
        }

        private Dictionary<Guid, int?> SpeedByPanel(string speed)
        {
            return Panels(this.database.Read()).ToDictionary(p => (Guid)p.Panel["Lcs"]["Guid"],
                p => p.Panel["Lcs"]["Groups"].Min(g => (int?)g[speed]));
        }

        private IEnumerable<JToken> ArcsBetweenPanels(int firstPanelId, int lastPanelId)
        {
            var data = this.database.Read();
            var panels = Panels(data).Where(p => (int)p.Panel["Lcs"]["Id"] == firstPanelId || (int)p.Panel["Lcs"]["Id"] == lastPanelId).ToList();
            var from = panels.Min(p => (int)p.Panel["Offset"]);
            var to = panels.Max(p => (int)p.Panel["Offset"]);
            return data["Arcs"].Where(a => (int)a["StreetId"] == panels[0].StreetId && (int)a["Offset"] > from && (int)a["Offset"] < to).ToList();
        }

        private static JToken Corridor(JObject data, int streetId)
        {
            return data["Corridors"].First(c => (int)c["StreetId"] == streetId);
        }

        /// <summary>
        /// The panels with an LCS of every corridor, in the order of their configuration.
        /// </summary>
        private static IEnumerable<(int StreetId, JToken Panel, int Index)> Panels(JObject data)
        {
            return data["Corridors"].SelectMany(c => c["Toggles"].SelectMany(t => t["Panels"]).Where(p => p["Lcs"] != null && p["Lcs"].Type != JTokenType.Null)
                .Select((p, index) => ((int)c["StreetId"], p, index)));
        }

        private static JToken Scenario(JObject data, long scenarioId)
        {
            return data["Scenarios"].FirstOrDefault(s => (long)s["Id"] == scenarioId && s["Deleted"] == null);
        }

        /// <summary>
        /// The newest scenario of the corridor, unless it was deleted: a deleted scenario leaves the corridor without one.
        /// </summary>
        private static JToken CurrentScenario(JObject data, int streetId)
        {
            var newest = data["Scenarios"].Where(s => (int)s["StreetId"] == streetId).OrderBy(s => (long)s["Id"]).LastOrDefault();
            return newest?["Deleted"] == null ? newest : null;
        }

        private static IEnumerable<JToken> CurrentScenarioModules(JObject data, int streetId)
        {
            var scenario = CurrentScenario(data, streetId);
            return scenario == null
                ? Enumerable.Empty<JToken>()
                : scenario["Modules"].Where(m => scenario["PanelIds"].Any(id => (int)id == (int)m["PanelId"]));
        }
    }
}
