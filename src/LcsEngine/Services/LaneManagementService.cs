using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Braroro.Calvavia.TC.LCSEngine.BusinessLogic;
using Braroro.Calvavia.TC.LCSEngine.Controllers;
using Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement;
using Braroro.Calvavia.TC.LCSEngine.Tasks;
using Braroro.Calvavia.TC.LCSEngine.Utils;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine.LaneManagement;
using Braroro.Elvovia.TC.LCSEngine.Config;
using Logger = Braroro.Elvovia.TC.Libs.Abstractions.Logging.Logger;
using Module = Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement.Module;

namespace Braroro.Calvavia.TC.LCSEngine.Services
{
    /// <summary>
    /// Holds per-instance state, namely one cached sleep interval and a map of pending delete
    /// tasks, so repeated calls on one instance share them. Most matrix methods change Module
    /// objects in place instead of returning copies, so the order of calls in the pipelines below
    /// matters.
    /// </summary>
    public class LaneManagementService
    {
        private readonly ILaneManagementAgent laneManagementAgent;
        private readonly ILCSEngineConfig lCSEngineConfig;
        private readonly ILCSEngineAgent lcsAgent;
        private readonly ICorridorLocksRepository corridorLocksRepository;
        /// <summary>
        /// Applied only in SetSpeedLimits, to the combined stored and new speed commands before
        /// they are turned into LIMIT_ tags.
        /// </summary>
        private readonly ICorridorCommandsSmoother corridorCommandsSmoother;
        /// <summary>
        /// Stored commands for the matrix panels are read in SetSpeedLimits, and the commands of a
        /// corridor are removed by SetScenario after a submission.
        /// </summary>
        private readonly ICorridorCommandRepository corridorCommandRepository;
        /// <summary>
        /// Queried by panel GUID string. Its IsPanelAvailable decides which panels count as down,
        /// and its DiagnosticStatus is copied to Panel.LastStatus.
        /// </summary>
        private readonly IPanelAvailabilityProvider panelAvailabilityProvider;
        /// <summary>
        /// Only DeleteScenarioEnabled is read, to decide whether a scenario is deleted when several
        /// panels of a corridor are down.
        /// </summary>
        private readonly IFaultManagementConfig faultManagementConfig;

        /// <summary>
        /// Null until the system parameter has been read and parsed once. If the parameter is
        /// missing or not an integer, it stays null and the parameter is queried again on every
        /// call.
        /// </summary>
        private int? sleepCheckScenarioQueue;
        /// <summary>
        /// Keyed by the previous scenario id, so only one wait-then-delete task runs per previous
        /// scenario. Tasks remove their own entry when they finish, which makes the map concurrent:
        /// entries are added on the caller's thread and removed on pool threads.
        /// </summary>
        private ConcurrentDictionary<long, Task> taskDeleteScenarioList = new ConcurrentDictionary<long, Task>();

        /// <summary>
        /// Taken only around the case-zero SetScenario call in HandleFaultManagement. It belongs to
        /// the instance, so it orders calls on this instance only.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Stores the injected collaborators without checks. A null dependency only fails when a
        /// method first uses it.
        /// </summary>
        public LaneManagementService(ILaneManagementAgent laneManagementAgent,
            ILCSEngineConfig lCSEngineConfig, IPanelAvailabilityProvider panelAvailabilityProvider,
            ILCSEngineAgent lcsAgent, ICorridorLocksRepository corridorLocksRepository,
            ICorridorCommandsSmoother corridorCommandsSmoother,
            ICorridorCommandRepository corridorCommandRepository,
            IFaultManagementConfig faultManagementConfig)
        {
            this.laneManagementAgent = laneManagementAgent;
            this.lCSEngineConfig = lCSEngineConfig;
            this.panelAvailabilityProvider = panelAvailabilityProvider;
            this.lcsAgent = lcsAgent;
            this.corridorLocksRepository = corridorLocksRepository;
            this.corridorCommandsSmoother = corridorCommandsSmoother;
            this.corridorCommandRepository = corridorCommandRepository;
            this.faultManagementConfig = faultManagementConfig;
        }

        /// <summary>
        /// Deletes prevScenarioId either right away or after the new scenario appears in the queue.
        /// (5, 7) with no task pending for 5 starts a background wait. (5, null) deletes 5 at once.
        /// (null, 7) does nothing. A second call (5, 8) while the wait for 5 is still running also
        /// deletes 5 at once, through the else branch.
        /// </summary>
        public void ScheduleDeleteScenario(int? prevScenarioId, int? newScenarioId)
        {
            if (prevScenarioId != null && newScenarioId != null && !taskDeleteScenarioList.ContainsKey((long)prevScenarioId))
            {
                // StartNew runs the wait on a thread-pool thread. The lambda sleeps between
                // checks, so that thread stays busy for up to ten minutes. The nullable ids are
                // known to be non-null here, so the casts cannot throw.
                taskDeleteScenarioList.TryAdd((long)prevScenarioId, Task.Factory.StartNew(() => StartCheckForDeleteQueue((int)prevScenarioId, (int)newScenarioId)));
            }
            else
            {
                // Reached when there is no new scenario to wait for, or when a wait for this
                // previous id is already pending.
                if (prevScenarioId != null)
                    lcsAgent.DeleteScenario((long)prevScenarioId);
            }

            return;
        }

        /// <summary>
        /// Polls the queue until the new scenario is seen or ten minutes have passed. The previous
        /// scenario is deleted only in the first case, and the map entry is removed in both cases.
        /// </summary>
        private void StartCheckForDeleteQueue(int prevScenarioId, int newScenarioId)
        {
            var tempDate = DateTime.Now;
            // Each failed check sleeps for GetSleepCheckScenarioQueue milliseconds. With the
            // default of 1000 ms, that is at most about 600 checks before the timeout.
            while (!lcsAgent.CheckQueueScenario(newScenarioId) && (DateTime.Now - tempDate).TotalMinutes < 10)
            {
                Thread.Sleep(GetSleepCheckScenarioQueue());
            }

            // Success is judged by elapsed time. Getting here in under ten minutes means the loop
            // ended because CheckQueueScenario returned true.
            if ((DateTime.Now - tempDate).TotalMinutes < 10)
            {
                lcsAgent.DeleteScenario(prevScenarioId);
                Logger.Debug($"Scenario {prevScenarioId} deleted");
            }
            else
            {
                Logger.Error($"Cannot delete scenario {prevScenarioId} - no new message for the new scenario {newScenarioId}");
            }

            // Removing the entry on both paths lets a later ScheduleDeleteScenario for the same
            // previous id start a new wait.
            taskDeleteScenarioList.TryRemove(prevScenarioId, out _);
        }

        /// <summary>
        /// Reads the "SleepCheckScenarioQueue" system parameter lazily. A value of "500" is cached
        /// and returned as 500 ms from then on. A missing or non-numeric value yields 1000 ms and
        /// is looked up again next time.
        /// </summary>
        private int GetSleepCheckScenarioQueue()
        {
            if (sleepCheckScenarioQueue == null)
            {
                var sleepCheckScenarioQueueSystemParameter = lcsAgent.LCSGetSystemParameter("SleepCheckScenarioQueue");
                if (sleepCheckScenarioQueueSystemParameter != null &&
                    int.TryParse(sleepCheckScenarioQueueSystemParameter.Value, out var valSleepCheckScenarioQueue))
                {
                    sleepCheckScenarioQueue = valSleepCheckScenarioQueue;
                }   
            }

            // Falls back to 1000 ms whenever no parsed value has been cached.
            return sleepCheckScenarioQueue ?? 1000;
                
        }

        /// <summary>
        /// Returns the configuration JSON string that CreateMatrixFromConfig deserializes into
        /// CorridorConfiguration.
        /// </summary>
        public string GetConfiguration(int streetId)
        {
            return laneManagementAgent.GetConfiguration(streetId);
        }

        public string GetCombinations(int streetId)
        {
            return laneManagementAgent.GetCombinations(streetId);
        }

        public DataTable GetCurrentLCSData(int streetId)
        {
            return laneManagementAgent.GetCurrentLCSData(streetId);
        }

        public int[] GetPanelsByCorridor(int streetId)
        {
            return laneManagementAgent.GetPanelsByCorridor(streetId);
        }

        public List<Braroro.Elvovia.TC.Libs.DataModels.LaneManagement.LM_ModuleTag> GetModulesTagByStreet(int streetId)
        {
            return laneManagementAgent.GetModulesTagByStreet(streetId);
        }

        public List<LM_ArcsBetweenPanelsDto> GetArcsBetweenPanels(int firsPanelId, int lastPanelId)
        {
            return laneManagementAgent.GetArcsBetweenPanels(firsPanelId, lastPanelId);
        }

        public string GetSequences()
        {
            return laneManagementAgent.GetSequences();
        }

        /// <summary>
        /// Only the first scenario panel the agent returns is used. The result is null when there
        /// is none.
        /// </summary>
        public Braroro.Elvovia.TC.Libs.DataModels.LaneManagement.LM_ScenarioPanel GetScenarioPanel(int streetId)
        {
            return laneManagementAgent.GetScenarioPanel(streetId).FirstOrDefault();
        }

        /// <summary>
        /// Awaits the HTTP fetch in GetCurrentDataJSON. It yields null when the endpoint answers
        /// with a non-success status.
        /// </summary>
        public async Task<string> GetCurrentData(int streetId)
        {
            return await GetCurrentDataJSON(streetId);
        }

        /// <summary>
        /// Goes through laneManagementAgent and returns its result. The scenario deletions
        /// elsewhere in this class go through lcsAgent instead.
        /// </summary>
        public bool DeleteScenario(int scenarioId)
        {
            return laneManagementAgent.DeleteScenario(scenarioId);
        }

        /// <summary>
        /// Builds a new matrix from the stored configuration, with one row per panel that has an
        /// Lcs, ordered by toggle and then by panel. A row's module list concatenates its groups'
        /// module lists in group order and holds the same Module objects, so a tag set through the
        /// row is also visible through Panel.Lcs.Groups. Divergence links from the div/conv table
        /// are then set on those shared objects.
        /// </summary>
        public List<(string, Panel, List<Module>)> CreateMatrixFromConfig(int corridorId)
        {
            var matrix = new List<(string, Panel, List<Module>)>();

            var res = JsonConvert.DeserializeObject<CorridorConfiguration>(GetConfiguration(corridorId));

            // Groups every div/conv row by source module id. A module with two targets therefore
            // maps to a list of two rows.
            var moduleDivGroup =
                GetModuleConvDiv()
                    .GroupBy(m => m.ModuleId)
                    .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var toggle in res.Toggles)
            {
                foreach (var panel in toggle.Panels)
                {
                    // StreetId and ToggleId are stamped here because MapMatrixToDto and
                    // GetDownPanelsFromMatrix read them later from the Panel objects.
                    panel.StreetId = res.StreetId;
                    panel.ToggleId = toggle.Id;
                    // Panels without an Lcs produce no row, so matrix rows and configuration
                    // panels are not aligned one to one.
                    if (panel.Lcs != null)
                    {
                        var panelId = panel.Lcs.Name;
                        var modulesList = new List<Module>();
                        foreach (var group in panel.Lcs.Groups)
                        {
                            modulesList.AddRange(group.Modules);
                        }

                        matrix.Add((panelId, panel, modulesList));
                    }
                }
            }

            // The flat list covers every row, so a divergence target can sit on a different panel
            // from its source.
            var ms = ExtractAllModulesFromMatrix(matrix);

            foreach (var module in ms)
            {
                // int.Parse throws FormatException when a ModuleId is not numeric, which aborts
                // building the whole matrix.
                if (moduleDivGroup.ContainsKey(int.Parse(module.ModuleId)))
                {
                    module.IsDivergence = true;
                    var dm = moduleDivGroup[int.Parse(module.ModuleId)];
                    var destinations = new List<Module>();
                    foreach (var item in dm)
                    {
                        // Targets are matched by comparing strings against
                        // TargetModuleId.ToString(). Targets not present in the matrix are
                        // skipped.
                        var mo = ms.FirstOrDefault(m => m.ModuleId == item.TargetModuleId.ToString());
                        if (mo != null)
                        {
                            mo.IsDestionationDivergence = true;
                            // Divergence is replaced, not appended, so a target reached from
                            // several sources keeps only the last source processed.
                            mo.Divergence = new List<Module>() { module };
                            destinations.Add(mo);
                        }
                    }

                    module.Destination = destinations;
                }
            }

            return matrix;
        }

        /// <summary>
        /// Writes one console line per row, with each module shown as the short symbol from
        /// GetImgTag. The separator after a module depends on the group of the next module: " | "
        /// when that group's Position is above 1, and " ," otherwise.
        /// </summary>
        public void PrintMatrix(List<(string, Panel, List<Module>)> matrix)
        {
            for (var i = 0; i < matrix.Count; i++)
            {
                var panel = matrix[i];
                var isDivergence = false;

                for (var j = 0; j < panel.Item3.Count; j++)
                {
                    if (j == panel.Item3.Count - 1)
                    {
                        Console.Write(GetImgTag(panel.Item3[j].ImgTag));
                    }
                    else
                    {
                        var nextModule = panel.Item3[j + 1];
                        // Finds the group that holds the next module, by module id. Its Position
                        // decides the separator.
                        var group = panel.Item2.Lcs.Groups.FirstOrDefault(g =>
                            g.Modules.Where(m => m.ModuleId == nextModule.ModuleId).Any());
                        if (group.Position > 1)
                        {
                            Console.Write(GetImgTag(panel.Item3[j].ImgTag) + (!isDivergence ? " | " : " ,"));
                        }
                        else
                        {
                            Console.Write(GetImgTag(panel.Item3[j].ImgTag) + " ,");
                        }
                    }
                }
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Same layout as PrintMatrix, but with module ids and each row prefixed by "(Lcs.Id)".
        /// Once one " | " has been written, isDivergence turns later group boundaries in the row
        /// into " ,". Modules A, B and C, with B and C in groups of Position 2, print as "(id)  A |
        /// B ,C".
        /// </summary>
        public void PrintMatrixWithModuleId(List<(string, Panel, List<Module>)> matrix)
        {
            for (var i = 0; i < matrix.Count; i++)
            {
                var panel = matrix[i];
                var isDivergence = false;
                Console.Write($"({panel.Item2.Lcs.Id})  ");
                for (var j = 0; j < panel.Item3.Count; j++)
                {
                    if (j == panel.Item3.Count - 1)
                    {
                        Console.Write(panel.Item3[j].ModuleId);
                    }
                    else
                    {
                        var nextModule = panel.Item3[j + 1];
                        var group = panel.Item2.Lcs.Groups.FirstOrDefault(g =>
                            g.Modules.Where(m => m.ModuleId == nextModule.ModuleId).Any());
                        if (group.Position > 1)
                        {
                            Console.Write(panel.Item3[j].ModuleId + (!isDivergence ? " | " : " ,"));
                            isDivergence = true;
                        }
                        else
                        {
                            Console.Write(panel.Item3[j].ModuleId + " ,");
                        }
                    }
                }
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Maps the closure and arrow tags and three LIMIT_ values to short console symbols. Null
        /// and every other tag, BLANK and other speeds included, print as an up arrow.
        /// </summary>
        private string GetImgTag(string tag)
        {
            switch (tag)
            {
                case "LC_RED_CROSS": return "X";
                case "LC_YELLOW_RIGHT_ARROW": return "->";
                case "LC_YELLOW_LEFT_ARROW": return "<-";
                case "LIMIT_80": return "80";
                case "LIMIT_60": return "60";
                case "LIMIT_100": return "100";
                case null: return "↑";

                default: return "↑";
            }
        }

        /// <summary>
        /// Converts DataTable rows into LM_CurrentDataDto items. A row whose column lookup or
        /// conversion throws, such as a missing column or a DBNull panelId, is dropped, and the
        /// rest are kept. A null or empty table gives an empty list.
        /// </summary>
        private List<LM_CurrentDataDto> ParseToCurrentDataDtos(DataTable dt)
        {
            var currentDataDtos = new List<LM_CurrentDataDto>();

            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    LM_CurrentDataDto dto;
                    try
                    {
                        dto = new LM_CurrentDataDto
                        {
                            PanelId = row.Field<int>("panelId"),
                            Status = row.Field<string>("VmsStatusDescription"),
                            Snapshot = row.Field<string>("Snapshot"),
                        };
                    }
                    catch (Exception)
                    {
                        dto = null;
                    }

                    if (dto != null)
                        currentDataDtos.Add(dto);
                }
            }

            return currentDataDtos;
        }


        public void MergeMatrixFromDto(List<(string, Panel, List<Module>)> matrix, List<PanelDto> panelDtos)
        {
            // Keeps only the posted panels in which every module is a red cross or has a tag
            // containing "LIMIT". [RED, LIMIT_80] is kept, and [RED, LC_YELLOW_LEFT_ARROW] is left
            // out. Tags must be non-null here: a null tag that is not a red cross reaches Contains
            // and throws.
            List<Module> modules = panelDtos.Where(p =>
                {
                    var res = true;
                    foreach (var m in p.Modules)
                    {
                        if (m.ImgTag != "LC_RED_CROSS" && !m.ImgTag.Contains("LIMIT"))
                        {
                            res = false;
                            break;
                        }
                    }

                    return res;
                })
                .SelectMany(p => p.Modules)
                .ToList();

            foreach (var panel in matrix)
            {
                foreach (var module in panel.Item3)
                {
                    // Modules are matched by ModuleId across all kept panels, and the first match
                    // wins. The tag is written onto the shared Module object, so the panel's
                    // groups see it too.
                    var newModule = modules.FirstOrDefault(m => m.ModuleId == module.ModuleId);
                    if (newModule != null)
                    {
                        module.ImgTag = newModule.ImgTag;
                    }
                }
            }
        }

        /// <summary>
        /// Gives the source module of each divergence target a tag derived from the target's tag
        /// and its row neighbours (mSx to the left, mDx to the right). Example row [A, B, C], where
        /// B is the target of D. B red with C null or LIMIT gives D a right arrow. B and C red with
        /// A red gives D a red cross, and with A not red a left arrow. If A then sits in a
        /// different group and A and B are red, D becomes a left arrow.
        /// </summary>
        public void HandleSpecialClosures(List<(string, Panel, List<Module>)> matrix)
        {
            foreach (var panel in matrix)
            {
                var currPanel = panel.Item2;
                var currModules = panel.Item3;
                foreach (var g in currPanel.Lcs.Groups)
                {
                    foreach (var module in g.Modules)
                    {
                        // Only modules marked in CreateMatrixFromConfig as divergence targets are
                        // considered. The group walk and the row lookup must refer to the same
                        // module ids.
                        if (module.IsDestionationDivergence)
                        {
                            var indexOfModule = currModules.FindIndex(m => m.ModuleId == module.ModuleId);
                            if (indexOfModule != -1)
                            {
                                // The neighbours are taken from the row list, which crosses group
                                // boundaries. The first and last modules have one neighbour as
                                // null.
                                var mDx = indexOfModule < currModules.Count - 1 ? currModules[indexOfModule + 1] : null;
                                var mSx = indexOfModule > 0 ? currModules[indexOfModule - 1] : null;

                                var firstDivergence = module.Divergence.FirstOrDefault();

                                if (firstDivergence != null)
                                {
                                    // Contains looks for this module object in the groups, which
                                    // relies on the row modules and the group modules being the
                                    // same objects.
                                    var divGroup = currPanel.Lcs.Groups.FirstOrDefault(g => g.Modules.Contains(module));
                                    var mDxGroup = mDx != null
                                        ? currPanel.Lcs.Groups.FirstOrDefault(g => g.Modules.Contains(mDx))
                                        : null;
                                    var mSxGroup = mSx != null
                                        ? currPanel.Lcs.Groups.FirstOrDefault(g => g.Modules.Contains(mSx))
                                        : null;
                                    // True only when the left neighbour exists and its group's Id
                                    // differs from this module's group. That makes the later
                                    // mSx.ImgTag read non-null-safe in practice.
                                    var isInTheSameGroup = mSxGroup != null && mSxGroup.Id != divGroup?.Id;
                                    var canDxBeClosed = true;

                                    if (canDxBeClosed)
                                    {
                                        // The right-arrow case needs a right neighbour that is
                                        // open, meaning a null tag or one containing LIMIT. A
                                        // closed right neighbour falls through to the next branch.
                                        if (module.ImgTag == LaneTag.LC_RED_CROSS && mDx != null &&
                                            (mDx.ImgTag == null || mDx.ImgTag.Contains("LIMIT")))
                                        {
                                            firstDivergence.ImgTag = LaneTag.LC_YELLOW_RIGHT_ARROW;
                                            firstDivergence.IsSpecialClosure = true;
                                        }
                                        else if (module.ImgTag == LaneTag.LC_RED_CROSS && mDx != null &&
                                                 mDx.ImgTag == LaneTag.LC_RED_CROSS)
                                        {
                                            if (mSx?.ImgTag == LaneTag.LC_RED_CROSS)
                                            {
                                                firstDivergence.ImgTag = LaneTag.LC_RED_CROSS;
                                                firstDivergence.IsSpecialClosure = true;
                                            }
                                            else
                                            {
                                                firstDivergence.ImgTag = LaneTag.LC_YELLOW_LEFT_ARROW;
                                                firstDivergence.IsSpecialClosure = true;
                                            }
                                        }
                                    }

                                    // Runs after the branch above, so when it matches, it
                                    // overrides a red cross set there with a left arrow.
                                    if (isInTheSameGroup && module.ImgTag == LaneTag.LC_RED_CROSS &&
                                        mSx.ImgTag == LaneTag.LC_RED_CROSS)
                                    {
                                        firstDivergence.ImgTag = LaneTag.LC_YELLOW_LEFT_ARROW;
                                        firstDivergence.IsSpecialClosure = true;
                                    }

                                    // Every divergence target that has a source is marked,
                                    // whatever its tag. VerifyDownstreamPanel and
                                    // ApplyRightClosure skip modules with IsSpecialClosure.
                                    module.IsSpecialClosure = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps red crosses only in rows whose first module is a red cross, and counts those rows.
        /// In every other row each red cross becomes null. [RED, RED, LIMIT] is kept and adds 1,
        /// while [LIMIT, RED, RED] becomes [LIMIT, null, null]. The closure count is per row, not
        /// per module.
        /// </summary>
        public (List<(string, Panel, List<Module>)> finalMatrix, int closures, List<Module> leftModules)
            ExtractLeftClosures(
                List<(string, Panel, List<Module>)> matrix)
        {
            var finalMatrix = matrix.Clone();

            var isFullClosure = false;

            var leftModules = new List<Module>();

            var numOfClosures = 0;

            foreach (var panel in finalMatrix)
            {
                isFullClosure = false;
                // isFullClosure is reset per row and set at i == 0, so the decision for the whole
                // row comes from the first module.
                for (var i = 0; i < panel.Item3.Count; i++)
                {
                    if (i == 0 && panel.Item3[i].ImgTag == LaneTag.LC_RED_CROSS)
                    {
                        isFullClosure = true;
                        // The list records each row's first closed module once, even if the same
                        // object occurs in more than one row.
                        if (!leftModules.Contains(panel.Item3[i]))
                            leftModules.Add(panel.Item3[i]);
                        numOfClosures++;
                    }

                    if (!isFullClosure && panel.Item3[i].ImgTag == LaneTag.LC_RED_CROSS)
                        panel.Item3[i].ImgTag = null;
                }
            }

            return (finalMatrix, numOfClosures, leftModules);
        }

        /// <summary>
        /// Works per configuration group, not per row row-list. A group keeps its red crosses only
        /// if its last module is a red cross, and each such group adds 1. Groups [LIMIT, RED] and
        /// [RED, LIMIT] give one closure and become [LIMIT, RED] and [null, LIMIT]. The returned
        /// matrix changes through the Module objects shared between the groups and the rows.
        /// </summary>
        public (List<(string, Panel, List<Module>)> finalMatrix, int closures, List<Module> leftModules)
            ExtractRightClosures(
                List<(string, Panel, List<Module>)> matrix)
        {
            var finalMatrix = matrix.Clone();

            var numOfClosures = 0;

            var rightModules = new List<Module>();

            foreach (var panel in finalMatrix)
            {
                foreach (var g in panel.Item2.Lcs.Groups)
                {
                    var isFullClosure = false;
                    // A group with no modules gives startM = -1, and the index throws
                    // ArgumentOutOfRangeException.
                    var startM = g.Modules.Count - 1;
                    if (g.Modules[startM].ImgTag == LaneTag.LC_RED_CROSS)
                    {
                        isFullClosure = true;
                        if (!rightModules.Contains(g.Modules[startM]))
                            rightModules.Add(g.Modules[startM]);

                        numOfClosures++;
                    }


                    for (var i = startM; i >= 0; i--)
                    {
                        if (!isFullClosure && g.Modules[i].ImgTag == LaneTag.LC_RED_CROSS)
                            g.Modules[i].ImgTag = null;
                    }
                }
            }

            return (finalMatrix, numOfClosures, rightModules);
        }

        /// <summary>
        /// For each column, walks the rows from the last one to the second. When a non-special
        /// module in row r is red and the same column in row r-1 holds an arrow, that arrow can
        /// become a red cross. Because rows are visited in descending order, a cross set on row r-1
        /// is checked again when the loop reaches r-1, so crosses can chain towards row 0.
        /// </summary>
        public void VerifyDownstreamPanel(List<(string, Panel, List<Module>)> matrix)
        {
            // With fewer than two rows there is no pair to compare, and Max would also throw on an
            // empty list.
            if (matrix.Count < 2)
            {
                return;
            }

            var maxColumns = matrix.Max(p => p.Item3.Count);

            for (var column = 0; column < maxColumns; column++)
            {
                for (var rowIndex = matrix.Count - 1; rowIndex > 0; rowIndex--)
                {
                    var currentPanel = matrix[rowIndex];
                    var twoPanelUp = matrix[rowIndex - 1];

                    // Rows shorter than the current column are skipped, so rows with different
                    // module counts are compared only where both have the column.
                    if (currentPanel.Item3.Count > column)
                    {
                        var currentModule = currentPanel.Item3[column];
                        if (currentModule.IsSpecialClosure)
                        {
                            continue;
                        }

                        var twoPanelUpModule = twoPanelUp.Item3.Count > column ? twoPanelUp.Item3[column] : null;
                        var nextModuleCurrentPanel = column + 1 < currentPanel.Item3.Count
                            ? currentPanel.Item3[column + 1]
                            : null;
                        var prevModuleCurrentPanel = column - 1 >= 0 ? currentPanel.Item3[column - 1] : null;

                        // Example: row 3 column 2 is red, row 2 column 2 is a left arrow, and row
                        // 3 column 3 is red with IsOpen false, so row 2 column 2 becomes a red
                        // cross. If row 3 column 3 is itself a left arrow, the arrow stays.
                        if (twoPanelUpModule != null && currentModule.ImgTag == "LC_RED_CROSS")
                        {
                            if (twoPanelUpModule.ImgTag == "LC_YELLOW_LEFT_ARROW")
                            {
                                // && binds tighter than ||, so this reads "no next module, or
                                // (next is not a left arrow and its IsOpen property is false)".
                                if (nextModuleCurrentPanel == null ||
                                    (nextModuleCurrentPanel.ImgTag != "LC_YELLOW_LEFT_ARROW") && !nextModuleCurrentPanel.IsOpen)
                                {
                                    if(nextModuleCurrentPanel != null && (nextModuleCurrentPanel.ImgTag == LaneTag.LC_YELLOW_RIGHT_ARROW ||
                                        nextModuleCurrentPanel.ImgTag == LaneTag.LC_RED_CROSS))
                                        twoPanelUpModule.ImgTag = "LC_RED_CROSS";
                                    else
                                        twoPanelUpModule.ImgTag = LaneTag.LC_RED_CROSS;
                                }
                            }
                            else if (twoPanelUpModule.ImgTag == "LC_YELLOW_RIGHT_ARROW")
                            {
                                // Mirror case for a right arrow upstream, checking the module to
                                // the left instead of the one to the right.
                                if (prevModuleCurrentPanel == null ||
                                    (prevModuleCurrentPanel.ImgTag != "LC_YELLOW_RIGHT_ARROW") && !prevModuleCurrentPanel.IsOpen)
                                {
                                    if (prevModuleCurrentPanel != null && (prevModuleCurrentPanel.ImgTag == LaneTag.LC_YELLOW_LEFT_ARROW ||
                                        prevModuleCurrentPanel.ImgTag == LaneTag.LC_RED_CROSS))
                                        twoPanelUpModule.ImgTag = "LC_RED_CROSS";
                                    else
                                        twoPanelUpModule.ImgTag = LaneTag.LC_RED_CROSS;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts a module as open when its tag is null or contains the LaneTag.LIMIT text. It is
        /// separate from the Module.IsOpen property that the other methods read.
        /// </summary>
        private bool IsOpen(Module module)
        {
            return (module.ImgTag == null || module.ImgTag.Contains(LaneTag.LIMIT));
        }


        /// <summary>
        /// Builds a proposal from posted panels. The configuration matrix gets the posted closures,
        /// left and right closure variants are derived and spread row to row, one of them is merged
        /// with the current scenario, and the downstream, full-closure, unavailable-panel and
        /// speed-limit passes follow. The console prints only trace each stage.
        /// </summary>
        public List<StreetData> GenerateProposalScenario(ProposalRequestDto body)
        {
            var baseMatrix = CreateMatrixFromConfig(body.StreetId.Value);
            // ModulesPanel arrives URL-encoded JSON, so it is decoded before deserializing.
            // StreetId.Value throws InvalidOperationException when StreetId is null.
            var unescapedModulesPanel = Uri.UnescapeDataString(body.ModulesPanel);
            // System.Text.Json matches property names case-sensitively by default, so the posted
            // JSON must use the PanelDto property casing.
            body.ListModulesPanel = System.Text.Json.JsonSerializer.Deserialize<List<PanelDto>>(unescapedModulesPanel);
            MergeMatrixFromDto(baseMatrix, body.ListModulesPanel);
            PrintMatrix(baseMatrix);
            Console.WriteLine("-----------------------------------------------------");
            // Both extractions are called on baseMatrix, the left one first. Each returns its own
            // result, and the right one reads baseMatrix after the left call.
            var (leftMatrix, leftClosures, leftModules) = ExtractLeftClosures(baseMatrix);
            PrintMatrix(leftMatrix);
            Console.WriteLine("-----------------------------------------------------");
            // Special closures and spreading run only when at least one row starts with a red
            // cross. Otherwise leftMatrix stays as extracted.
            if (leftClosures > 0)
            {
                HandleSpecialClosures(leftMatrix);
                ApplyLeftClosure(leftMatrix);
                PrintMatrix(leftMatrix);
            }
            Console.WriteLine("-----------------------------------------------------");
            var (rightMatrix, rightClosures, rightModules) = ExtractRightClosures(baseMatrix);
            PrintMatrix(rightMatrix);
            Console.WriteLine("-----------------------------------------------------");
            if (rightClosures > 0)
            {
                HandleSpecialClosures(rightMatrix);
                Console.WriteLine("After special cases");
                PrintMatrix(rightMatrix);
                Console.WriteLine("-----------------------------------------------------");
            
                ApplyRightClosure(rightMatrix);
                PrintMatrix(rightMatrix);
            }
            Console.WriteLine("-----------------------------------------------------");
            var currentMatrix = GenerateMatrixFromCurrentScenario(body.StreetId.Value);
            PrintMatrix(currentMatrix);
            Console.WriteLine("-----------------------------------------------------");
            // The left result wins whenever it has a closure. Otherwise the right result is used,
            // even with zero closures, in which case every red cross has been cleared from it.
            var matrixToMerge = leftClosures > 0 ? leftMatrix : rightMatrix;
            // The proposal is the first argument and the current scenario the second. In
            // MergeImgTags a red cross from either side wins, and when both sides hold arrows the
            // current scenario's arrow wins.
            var mergedMatrix = MergeMatrices(matrixToMerge, currentMatrix);
            PrintMatrix(mergedMatrix);
            Console.WriteLine("-----------------------------------------------------");
            // Downstream checks and full closure run on the merged matrix, before the fault
            // handling and speed limits that depend on the final crosses and arrows.
            VerifyDownstreamPanel(mergedMatrix);
            VerifyFullClosure(mergedMatrix);
            PrintMatrix(mergedMatrix);
            Console.WriteLine("-----------------------------------------------------");
            // Throws MultiPanelDownException when more than one panel of the corridor is
            // unavailable. With exactly one, it can return a different matrix built around that
            // panel.
            mergedMatrix = HandleFaultManagementProposal(mergedMatrix, body.StreetId.Value);
            // Runs last, so the LIMIT_ values reflect the final crosses and arrows.
            SetSpeedLimits(mergedMatrix, body.StreetId.Value);
            PrintMatrix(mergedMatrix);
            Console.WriteLine("-----------------------------------------------------");
            // Only panels with at least one cross or arrow are returned.
            return MapMatrixToDto(mergedMatrix);
        }

        public int? GetScenarioId(int streetId)
        {
            var corridors = GetCurrentDataObj(streetId);
            // Returns the first non-null Scenario among the current-data entries. It is null when
            // there is none or the fetch failed.
            return corridors.Where(s => s.Scenario != null).FirstOrDefault()?.Scenario;
        }

        public List<ScenarioDto> GetCurrentDataObj(int streetId)
        {
            // Blocks on the async fetch. A null body becomes "[]" and so an empty list. HTTP
            // failures surface as an AggregateException from .Result.
            return JsonConvert.DeserializeObject<List<ScenarioDto>>(GetCurrentData(streetId).Result ?? "[]");
        }

        /// <summary>
        /// Builds the configuration matrix, then overwrites tags with the current scenario's module
        /// panels from the database, matched by panel id and numeric module id. Modules with no
        /// database row keep their configuration tags. Because tags are written to shared Module
        /// objects, each Panel's groups carry the current tags as well.
        /// </summary>
        public List<(string, Panel, List<Module>)> GenerateMatrixFromCurrentScenario(int streetId)
        {
            Logger.Info($"Generating matrix from current scenario for street {streetId}");
            var matrix = CreateMatrixFromConfig(streetId);
            // The lookup groups module panels by PanelId. Contains avoids reading a missing key,
            // for which a lookup would return an empty sequence.
            var dbMps = lcsAgent.GetCurrentScenarioModulePanels(streetId).ToLookup(mp => mp.PanelId);
            foreach (var (panelName, panelObject, modules) in matrix)
            {
                // ToDictionary throws ArgumentException if one panel has two database rows with
                // the same ModuleId.
                var panelModulesDb = dbMps.Contains(panelObject.Lcs.Id)
                    ? dbMps[panelObject.Lcs.Id].ToDictionary(mp => mp.ModuleId)
                    : null;

                if (panelModulesDb != null)
                {
                    foreach (var module in modules)
                    {
                        // int.Parse throws on a non-numeric ModuleId. The matching here is
                        // numeric, while the async variant matches strings.
                        if (panelModulesDb.TryGetValue(int.Parse(module.ModuleId),
                            out ModulePanelList panelModuleFound))
                        {
                            module.ImgTag = panelModuleFound.ImgTag;
                        }
                    }
                }
            }

            return matrix;
        }

        /// <summary>
        /// Same as GenerateMatrixFromCurrentScenario, but the source is the HTTP current data. This
        /// version also copies each panel's Snapshot. Module ids are matched as strings.
        /// </summary>
        public async Task<List<(string, Panel, List<Module>)>> GenerateMatrixFromCurrentDataAsync(int streetId)
        {
            Logger.Info($"Generating matrix from current scenario for street {streetId}");
            var matrix = CreateMatrixFromConfig(streetId);
            // A failed fetch becomes "[]", so the matrix then keeps its configuration tags.
            var curr = JsonConvert.DeserializeObject<List<ScenarioDto>>(await GetCurrentData(streetId) ?? "[]");
            foreach (var (panelName, panelObject, modules) in matrix)
            {
                var currScenario = curr.FirstOrDefault(s => s.PanelId == panelObject.Lcs.Id);
                if (currScenario != null)
                {
                    panelObject.Snapshot = currScenario.Snapshot;
                    // ToDictionary throws if one panel's current data lists the same ModuleId
                    // twice.
                    var imgTagDictionary = currScenario.Modules.ToDictionary(m => m.ModuleId, m => m.ImgTag);
                    foreach (var module in modules)
                    {
                        if (imgTagDictionary.ContainsKey(module.ModuleId))
                        {
                            module.ImgTag = imgTagDictionary[module.ModuleId];
                        }
                    }
                }
            }

            return matrix;
        }

        /// <summary>
        /// obtain the possible To-Be state if the left closure is applied
        /// </summary>
        /// <param name="matrix"></param>
        public void ApplyLeftClosure(List<(string, Panel, List<Module>)> matrix)
        {
            // From the second-to-last row up to row 0, each row that starts with a red cross
            // spreads its leading crosses into the next row, and then that row spreads again.
            // Trace: rows [RED, RED, LIMIT], [null, null, null] and [null, null, null]. Row 1
            // turns into [RED, RIGHT, null], because module 0 is followed by a cross and module 1
            // is not. Row 2 turns into [RIGHT, null, null]. The closure narrows into an arrow over
            // the following panels.
            try
            {
                // With fewer than two rows there is no next row to write into.
                if (matrix.Count < 2)
                {
                    return;
                }

                for (var i = matrix.Count - 2; i >= 0; i--)
                {
                    var panel = matrix[i];
                    var prevPanel = matrix[i + 1];

                    // Only rows whose first module is closed start spreading. This matches the
                    // rows kept by ExtractLeftClosures.
                    if (panel.Item3[0].ImgTag != LaneTag.LC_RED_CROSS)
                        continue;

                    var copy = i;
                    // Spreading continues while the row being read still holds a red cross and a
                    // row follows it.
                    while (panel.Item3.Any(m => m.ImgTag == "LC_RED_CROSS") && copy < matrix.Count - 1)
                    {
                        for (var j = 0; j < panel.Item3.Count; j++)
                        {
                            // Column 0 is always processed, then only the contiguous run of red
                            // crosses that follows it.
                            if (j > 0 && panel.Item3[j].ImgTag != LaneTag.LC_RED_CROSS)
                                break;

                            var currM = panel.Item3[j];
                            var nextM = j < panel.Item3.Count - 1 ? panel.Item3[j + 1] : null;
                            // Columns beyond the next row's length are skipped, so rows of
                            // different widths are matched by index.
                            if (j >= matrix[copy + 1].Item3.Count)
                                continue;

                            var currPanelM = matrix[copy + 1].Item3[j];

                            // A module followed by another closed module stays a cross in the next
                            // row. The last closed module of the run becomes a right arrow there.
                            if (nextM != null && nextM.ImgTag == LaneTag.LC_RED_CROSS)
                            {
                                currPanelM.ImgTag = LaneTag.LC_RED_CROSS;
                            }
                            else
                            {
                                currPanelM.ImgTag = LaneTag.LC_YELLOW_RIGHT_ARROW;
                            }

                            panel.Item3[j] = currM;
                        }

                        // Moves on to the row just written, so its crosses spread in turn.
                        copy += 1;
                        if (copy >= matrix.Count)
                            break;
                        panel = matrix[copy];
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are only written to the console, and changes already made to the
                // matrix stay in place.
                Console.WriteLine(e.Message);
            }
        }


        /// <summary>
        /// Mirror of ApplyLeftClosure. Each row with a red cross is scanned from its rightmost
        /// module leftwards, skipping special closures. Trace: [LIMIT, RED, RED] over [null, null,
        /// null] over [null, null, null]. Row 1 turns into [null, LEFT, RED], because column 2's
        /// left neighbour is a cross and column 1's is not. Row 2 turns into [null, null, LEFT].
        /// After that nothing spreads further.
        /// </summary>
        public void ApplyRightClosure(List<(string, Panel, List<Module>)> matrix)
        {
            try
            {
                if (matrix.Count < 2)
                {
                    return;
                }

                for (var i = matrix.Count - 2; i >= 0; --i)
                {
                    var currPnel = matrix[i];
                    var prevPanel = matrix[i + 1];
                    // A row or next row without modules is skipped, since there is nothing to
                    // index.
                    if (currPnel.Item3.Count == 0 || prevPanel.Item3.Count == 0)
                        continue;

                    if (currPnel.Item3.Any(m => m.ImgTag == LaneTag.LC_RED_CROSS))
                    {
                        var copy = i;
                        // Unlike the left version, this loop does not stop when the row has no red
                        // crosses. It walks every following row, and each pass ends at the first
                        // non-red module from the right.
                        while (copy < matrix.Count - 1)
                        {
                            for (var j = currPnel.Item3.Count - 1; j >= 0; j--)
                            {
                                var currM = currPnel.Item3[j];

                                // Special closures already got their tag in HandleSpecialClosures.
                                // Skipping them lets the run continue past them to the modules on
                                // their left.
                                if (currM.IsSpecialClosure)
                                {
                                    continue;
                                }

                                if (currM.ImgTag != LaneTag.LC_RED_CROSS)
                                    break;

                                var prevPanelM = j > 0 ? currPnel.Item3[j - 1] : null;
                                // Protects against a next row that is missing or narrower than
                                // column j.
                                if (copy + 1 >= matrix.Count || j >= matrix[copy + 1].Item3.Count)
                                {
                                    continue;
                                }

                                var currPanelM = matrix[copy + 1].Item3[j];

                                // A cross whose left neighbour is also a cross stays a cross
                                // downstream, and the scan continues leftwards.
                                if (prevPanelM != null && prevPanelM.ImgTag == LaneTag.LC_RED_CROSS)
                                {
                                    currPanelM.ImgTag = LaneTag.LC_RED_CROSS;
                                }
                                else
                                {
                                    // The leftmost cross of the run gives a left arrow in the next
                                    // row, and the scan of this row ends.
                                    if (currPanelM.ImgTag == LaneTag.LC_YELLOW_LEFT_ARROW)
                                        break;
                                    
                                    currPanelM.ImgTag = LaneTag.LC_YELLOW_LEFT_ARROW;
                                    break;
                                }
                            }

                            copy += 1;
                            if (copy >= matrix.Count)
                                break;
                            currPnel = matrix[copy];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Returns the Panel of the first row that contains the module id, or null when no row has
        /// it.
        /// </summary>
        public Panel GetPanelByModule(List<(string, Panel, List<Module>)> matrix,
            string moduleId)
        {
            foreach (var map in matrix)
            {
                var (panelName, panelObject, modules) = map;
                if (modules.Any(m => m.ModuleId == moduleId))
                {
                    return panelObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Derives per-panel speed commands and writes them back as LIMIT_ tags. The stored
        /// commands for these panels are combined with new ones: 60 for a panel with any red cross,
        /// and 80 for a panel with an arrow but no cross. After smoothing, the modules of each
        /// commanded panel that are open and not arrows get LIMIT_&lt;speed&gt;. A panel with a
        /// cross thus shows LIMIT_60 on its open lanes unless the smoother changes the speed.
        /// </summary>
        public void SetSpeedLimits(List<(string, Panel, List<Module>)> matrix, int corridorId)
        {
            
            Console.WriteLine($"Setting speed limits");
            Logger.Debug($"Setting speed limits");

            // new Guid throws FormatException when an Lcs.Guid string is not a valid GUID.
            var allPanelGuids = matrix.Select(m => new Guid(m.Item2.Lcs.Guid)).ToList();
            // Stored commands come first in the list, followed by the new ones. The same panel can
            // appear more than once before smoothing.
            var commands = new List<CorridorCommand>(corridorCommandRepository.GetAll().Where(c => allPanelGuids.Contains(c.PanelGuid)));
            Logger.Debug($"{String.Join("\r\n", commands.Select(p => p.PanelId + "Speed " + p.Speed))}");

            foreach (var (panelName, panelObject, modules) in matrix)
            {
                if ( modules.Any(m => m.ImgTag == LaneTag.LC_RED_CROSS))
                {
                    commands.Add(new CorridorCommand{ 
                        PanelId = panelObject.Lcs.Id, 
                        PanelGuid = new Guid(panelObject.Lcs.Guid),
                        CorridorId = corridorId, 
                        Speed = 60 });
                }
                else if (modules.Any(m => m.ImgTag == LaneTag.LC_YELLOW_RIGHT_ARROW ||
                         m.ImgTag == LaneTag.LC_YELLOW_LEFT_ARROW))
                {
                    // Cross takes priority over arrow: a panel with both gets only the 60 command.
                    commands.Add(new CorridorCommand{ 
                        PanelId = panelObject.Lcs.Id,
                        PanelGuid = new Guid(panelObject.Lcs.Guid),
                        CorridorId = corridorId, 
                        Speed = 80 });
                }
            }
            Logger.Debug($"{String.Join("\r\n", commands.Select(p => p.PanelId + "Speed " + p.Speed))}");

            // ToDictionary throws if the smoother returns two commands for the same panel GUID.
            var finalCommands = corridorCommandsSmoother.Smooth(commands)
                .ToDictionary(c => c.PanelGuid);
            Logger.Debug($"{String.Join("\r\n", finalCommands.Select(p => p.Value.PanelId + "Speed " + p.Value.Speed))}");

            foreach (var (panelName, panelObject, modules) in matrix)
            {
                // Panels without a smoothed command keep their tags unchanged.
                if (finalCommands.TryGetValue(new Guid(panelObject.Lcs.Guid), out CorridorCommand command))
                {
                    foreach (var module in modules)
                    {
                        // IsOpen and IsArrow here are Module properties, not the private IsOpen
                        // method above.
                        if (module.IsOpen && !module.IsArrow )
                        {
                            module.ImgTag = $"LIMIT_{command.Speed}";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs rows and modules by position, not by id. baseMatrix sets the counts, so
        /// propagatedMatrix needs at least as many rows and modules per row, or indexing throws.
        /// New Module objects are built with merged tags, so later tag changes no longer reach
        /// Panel.Lcs.Groups. MapMatrixToDto reads tags from the row list by module id, so it still
        /// sees them.
        /// </summary>
        public List<(string, Panel, List<Module>)> MergeMatrices(List<(string, Panel, List<Module>)> baseMatrix,
            List<(string, Panel, List<Module>)> propagatedMatrix)
        {
            List<(string, Panel, List<Module>)> mergedMatrix = new List<(string, Panel, List<Module>)>();

            for (int i = 0; i < baseMatrix.Count; i++)
            {
                var (panelName, panelObject, baseModules) = baseMatrix[i];
                // Only the module list of the second matrix is used. The name and Panel of each
                // row come from baseMatrix.
                var (_, _, propagatedModules) = propagatedMatrix[i];
                var mergedModules = new List<Module>();
                for (int j = 0; j < baseModules.Count; j++)
                {
                    var baseModule = baseModules[j];
                    var propagatedModule = propagatedModules[j];

                    // Example: base LIMIT_80 with null in the second matrix gives LIMIT_80, and
                    // base null with a left arrow gives the left arrow.
                    var mergedTag = MergeImgTags(baseModule.ImgTag, propagatedModule.ImgTag);

                    // create a new module 
                    var mergedModule = new Module
                    {
                        ModuleId = baseModule.ModuleId,
                        Type = baseModule.Type,
                        Position = baseModule.Position,
                        Tag = baseModule.Tag,
                        ImgTag = mergedTag,
                        IsDivergence = baseModule.IsDivergence,
                        IsSpecialClosure = baseModule.IsSpecialClosure,
                        Destination = baseModule.Destination,
                        Divergence = baseModule.Divergence,
                        IsDestionationDivergence = baseModule.IsDestionationDivergence
                    };

                    mergedModules.Add(mergedModule);
                }

                mergedMatrix.Add((panelName, panelObject, mergedModules));
            }

            return mergedMatrix;
        }

        /// <summary>
        /// Precedence, traced case by case: a red cross on either side wins, and an arrow beats
        /// null or a LIMIT tag on the other side. When both sides hold arrows, the second
        /// argument's arrow is returned, so right over left gives left. A base arrow against any
        /// other non-null second tag returns that tag. Otherwise base is returned, or the second
        /// tag when base is null.
        /// </summary>
        private static string MergeImgTags(string baseTag, string propagatedTag)
        {
            if (baseTag == LaneTag.LC_RED_CROSS || propagatedTag == LaneTag.LC_RED_CROSS)
                return LaneTag.LC_RED_CROSS;

            // An arrow on the first side paired with an open second side (null or LIMIT) keeps the
            // arrow.
            if ((baseTag == LaneTag.LC_YELLOW_RIGHT_ARROW || baseTag == LaneTag.LC_YELLOW_LEFT_ARROW))
            {
                if ((propagatedTag == null || (propagatedTag.Contains("LIMIT"))))
                    return baseTag;
            }

            if ((propagatedTag == LaneTag.LC_YELLOW_RIGHT_ARROW || propagatedTag == LaneTag.LC_YELLOW_LEFT_ARROW))
            {
                if ((baseTag == null || baseTag.Contains("LIMIT")))
                    return propagatedTag;
            }

            // Reached with a base arrow only when the second tag is non-null and neither red,
            // LIMIT nor open, for example another arrow. The second tag then wins.
            if (baseTag == LaneTag.LC_YELLOW_RIGHT_ARROW || baseTag == LaneTag.LC_YELLOW_LEFT_ARROW)
                return propagatedTag ?? baseTag;

            if (propagatedTag == LaneTag.LC_YELLOW_RIGHT_ARROW || propagatedTag == LaneTag.LC_YELLOW_LEFT_ARROW)
                return baseTag ?? propagatedTag;

            // Two non-arrow, non-red tags: the base tag is preferred, so base null with propagated
            // LIMIT_60 gives LIMIT_60.
            return baseTag ?? propagatedTag;
        }

        /// <summary>
        /// Finds rows whose modules are all red crosses and passes them to ActivateFullClosure.
        /// </summary>
        public void VerifyFullClosure(List<(string, Panel, List<Module>)> matrix)
        {
            foreach (var panel in matrix)
            {
                var modules = panel.Item3;
                // All returns true for an empty module list, so an empty row is passed on as well
                // and has nothing to change.
                if (modules.All(m => m.ImgTag == LaneTag.LC_RED_CROSS))
                {
                    ActivateFullClosure(panel);
                }
            }
        }

        /// <summary>
        /// Sets every module of the row to a red cross. The tuple is a copy, but its list and
        /// Module objects are shared, so the change reaches the matrix.
        /// </summary>
        private static void ActivateFullClosure((string, Panel, List<Module>) panel)
        {
            var modules = panel.Item3;
            foreach (var t in modules)
            {
                t.ImgTag = LaneTag.LC_RED_CROSS;
            }
        }


        /// <summary>
        /// For each column of row 0, a red cross in row j turns a left arrow two rows later, at
        /// j+2, into a red cross. matrix[0] throws on an empty matrix, and rows shorter than row 0
        /// throw on indexing.
        /// </summary>
        public static void VerifyTwoPanelsDownstream(List<(string, Panel, List<Module>)> matrix)
        {
            // The column count comes from row 0 only, so all rows need at least that many modules.
            for (int i = 0; i < matrix[0].Item3.Count; i++)
            {
                for (int j = 0; j < matrix.Count - 2; j++)
                {
                    var currentPanel = matrix[j].Item3[i];
                    var twoPanelUp = matrix[j + 2].Item3[i];

                    if (currentPanel.ImgTag == LaneTag.LC_RED_CROSS &&
                        twoPanelUp.ImgTag == LaneTag.LC_YELLOW_LEFT_ARROW)
                    {
                        twoPanelUp.ImgTag = LaneTag.LC_RED_CROSS;
                    }
                }
            }
        }

        /// <summary>
        /// Like VerifyTwoPanelsDownstream, but it looks at row j+1 and changes both arrow
        /// directions into a red cross when row j has a cross in that column.
        /// </summary>
        public static void VerifyOnePanelDownstream(List<(string, Panel, List<Module>)> matrix)
        {
            for (int i = 0; i < matrix[0].Item3.Count; i++)
            {
                for (int j = 0; j < matrix.Count - 1; j++)
                {
                    var currentPanel = matrix[j].Item3[i];
                    if (currentPanel.ImgTag == LaneTag.LC_RED_CROSS)
                    {
                        var onePanelUp = matrix[j + 1].Item3[i];
                        if (onePanelUp.ImgTag == LaneTag.LC_YELLOW_LEFT_ARROW ||
                            onePanelUp.ImgTag == LaneTag.LC_YELLOW_RIGHT_ARROW)
                        {
                            onePanelUp.ImgTag = LaneTag.LC_RED_CROSS;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one StreetData per row, with one Combination per configuration group, and then
        /// keeps only panels with a cross or an arrow. Module tags come from the row list by id,
        /// because merged rows hold new Module objects that the groups do not. A null tag becomes
        /// LIMIT_ followed by the group's MaxDisplayableLimitSpeed, so a null tag in a group with
        /// 100 gives "LIMIT_100".
        /// </summary>
        public List<StreetData> MapMatrixToDto(List<(string, Panel, List<Module>)> matrix)
        {
            var listStreetData = new List<StreetData>();
            foreach (var (panelName, panelObject, modules) in matrix)
            {
                // StreetId and ToggleId fall back to -1 when CreateMatrixFromConfig did not set
                // them.
                var streetPanelToApply = new StreetData
                {
                    StreetId = panelObject.StreetId ?? -1,
                    ToggleId = panelObject.ToggleId ?? -1,
                    PanelId = panelObject.Lcs.Id,
                    Combinations = new List<Combination>()
                };
                foreach (var group in panelObject.Lcs.Groups)
                {
                    var comb = new Combination
                    {
                        GroupId = group.Id,
                        Modules = new List<Module>()
                    };
                    foreach (var module in group.Modules)
                    {
                        // A group module that is missing from the row list is left out, but its
                        // group still adds a Combination, possibly an empty one.
                        if (modules.Any(m => m.ModuleId == module.ModuleId))
                        {
                            comb.Modules.Add(new Module
                            {
                                ModuleId = module.ModuleId,
                                ImgTag = modules.First(m => m.ModuleId == module.ModuleId).ImgTag ??
                                         $"LIMIT_{group.MaxDisplayableLimitSpeed}",
                                Position = module.Position ?? 0
                            });
                        }
                    }

                    streetPanelToApply.Combinations.Add(comb);
                }

                listStreetData.Add(streetPanelToApply);
            }

            // A panel survives if any of its combinations has a red cross or an arrow. Rows of
            // LIMIT_ values only are dropped.
            return listStreetData.Where(s => s.Combinations.Any(c =>
                (c.Modules.Any(m => m.ImgTag == LaneTag.LC_RED_CROSS || m.ImgTag == LaneTag.LC_YELLOW_RIGHT_ARROW ||
                                    m.ImgTag == LaneTag.LC_YELLOW_LEFT_ARROW)))).ToList();
        }

        /// <param name="panelId"> Closest lcs when more than one </param>
        public List<StreetData> GetProposalFromEvent(string eventCode, int streetId, int? panelId = null)
        {
            // For each arc of the event, finds the closest panel and closes the modules marked '1'
            // in the arc's lane bitmask. The matrix then goes through the same left/right, merge,
            // downstream, full-closure, unavailable-panel and speed-limit steps as
            // GenerateProposalScenario.
            var matrix = CreateMatrixFromConfig(streetId);

            // Several arcs can close modules on different panels of the same matrix before the
            // extraction steps run.
            foreach (var ar in laneManagementAgent.GetEventArcs(eventCode))
            {
                var lanes = ar.lanesBitMask;
                var arcId = ar.arcId;
                // The named tuple starts with all members null, which marks "no panel found yet".
                var closestLcs = (panelName: (string)null, panelObject: (Panel)null, modules: (List<Module>)null);
                var closestLcsIndex = 0;
                // A row matches when the arc is between the next row's panel and this row's panel.
                // The counter stays equal to the row's index because it only advances on
                // non-matching rows.
                foreach (var panel in matrix)
                {
                    // The last row has no next row, so it can never be chosen by the arc search.
                    if (closestLcsIndex + 1 >= matrix.Count)
                    {
                        break;
                    }

                    var nextPanel = matrix[closestLcsIndex + 1].Item2;

                    // One agent call per row until a match is found, repeated for every event arc.
                    var arcs = laneManagementAgent.GetArcsBetweenPanels(nextPanel.Lcs.Id, panel.Item2.Lcs.Id)
                        .Select(a => a.id_arc).ToList();

                    if (arcs.Contains(arcId))
                    {
                        closestLcs = panel;
                        break;
                    }

                    closestLcsIndex++;
                }

                (string panelName, Panel panelObject, List<Module> modules) panelToSearch = default;
                // When panelId is supplied and found in the matrix, that panel is used whether the
                // search found another panel or none. An unknown panelId leaves the search result
                // as it was.
                if (panelId != null)
                {
                    panelToSearch = matrix.FirstOrDefault(p => p.Item2.Lcs.Id == panelId);

                    var (panelName, panelObject, modules) = panelToSearch;

                    if (panelName != null || panelObject != null || modules != null)
                    {
                        (panelName, panelObject, modules) = closestLcs;

                        if (panelName != null || panelObject != null || modules != null)
                        {
                            if (panelToSearch.panelObject.Lcs.Id != closestLcs.panelObject.Lcs.Id)
                            {
                                closestLcs = panelToSearch;
                            }
                        }
                        else
                        {
                            closestLcs = panelToSearch;
                        }
                    }
                }

                // With no search match and no usable panelId, the proposal fails and manual
                // selection is required.
                if (closestLcs.panelObject == null)
                {
                    throw new Exception("Error searching for closest LCS. Please select manually");
                }

                // lanesBitMask holds one character per module. A length that differs from the
                // panel's module count is rejected only when the mask contains a '1'.
                if (lanes.Length != closestLcs.panelObject.Lcs.Groups
                        .SelectMany(g => g.Modules).ToList().Count)
                {
                    if (lanes.Any(c => c == '1') )
                    {
                        throw new Exception(
                            "the proposal cannot be generated. Not consistent number of lanes respect to modules have been discovered");
                    }
                }

                // Modules are consumed in group order, one mask character each. Mask "0110" over
                // groups [m1, m2] and [m3, m4] closes m2 and m3.
                foreach (var group in closestLcs.panelObject.Lcs.Groups)
                {
                    foreach (var module in group.Modules)
                    {
                        if (lanes.Length > 0)
                        {
                            if (lanes[0] == '1')
                            {
                                // The cross is set on the row's Module with the same id, which is
                                // the same object as the group's, so the row changes as well.
                                var moduleToClose = closestLcs.modules.FirstOrDefault(m => m.ModuleId == module.ModuleId);
                                if (moduleToClose != null)
                                    moduleToClose.ImgTag = LaneTag.LC_RED_CROSS;
                            }

                            // Drops the character just used. Once the mask runs out, the remaining
                            // modules are left unchanged.
                            lanes = lanes.Substring(1);
                        }
                    }
                }
            }

            // Unlike GenerateProposalScenario, there is no MergeMatrixFromDto step. The closures
            // come only from the event arcs above.
            var leftMatrixRes = ExtractLeftClosures(matrix);
            PrintMatrix(leftMatrixRes.finalMatrix);
            Console.WriteLine("-----------------------------------------------------");
            if (leftMatrixRes.closures > 0)
            {   
                HandleSpecialClosures(leftMatrixRes.finalMatrix);
                ApplyLeftClosure(leftMatrixRes.finalMatrix);
                PrintMatrix(leftMatrixRes.finalMatrix);
            }
            Console.WriteLine("-----------------------------------------------------");
            var rightMatrixRes = ExtractRightClosures(matrix);
            PrintMatrix(rightMatrixRes.finalMatrix);
            Console.WriteLine("-----------------------------------------------------");
            if (rightMatrixRes.closures > 0)
            {
                HandleSpecialClosures(rightMatrixRes.finalMatrix);
                Console.WriteLine("After special cases");
                PrintMatrix(rightMatrixRes.finalMatrix);
                Console.WriteLine("-----------------------------------------------------");
            
                ApplyRightClosure(rightMatrixRes.finalMatrix);
                PrintMatrix(rightMatrixRes.finalMatrix);
            }
            Console.WriteLine("-----------------------------------------------------");
            var currentMatrix = GenerateMatrixFromCurrentScenario(streetId);
            PrintMatrix(currentMatrix);
            Console.WriteLine("-----------------------------------------------------");
            // Same selection as in GenerateProposalScenario: the left result wins if it has any
            // closure, and the right one is used otherwise.
            var matrixToMerge = leftMatrixRes.closures > 0 ? leftMatrixRes.finalMatrix : rightMatrixRes.finalMatrix;
            var mergedMatrix = MergeMatrices(matrixToMerge, currentMatrix);
            PrintMatrix(mergedMatrix);
            Console.WriteLine("-----------------------------------------------------");
            VerifyDownstreamPanel(mergedMatrix);
            VerifyFullClosure(mergedMatrix);
            PrintMatrix(mergedMatrix);
            Console.WriteLine("-----------------------------------------------------");
            // Can throw MultiPanelDownException when more than one panel of the street is
            // unavailable.
            mergedMatrix = HandleFaultManagementProposal(mergedMatrix, streetId);
            SetSpeedLimits(mergedMatrix, streetId);
            return MapMatrixToDto(mergedMatrix);
        }

        /// <summary>
        /// Concatenates every row's module list into one list that holds the same Module objects,
        /// so a flag set through the list shows in the matrix.
        /// </summary>
        public List<Module> ExtractAllModulesFromMatrix(List<(string, Panel, List<Module>)> matrix)
        {
            var modulesList = new List<Module>();
            foreach (var row in matrix)
            {
                modulesList.AddRange(row.Item3);
            }

            return modulesList;
        }

        public List<Braroro.Elvovia.TC.Libs.DataModels.LaneManagement.LM_MODULE_DIVCONV> GetModuleConvDiv(int? moduleId = null)
        {
            return laneManagementAgent.GetModuleConvDiv(moduleId);
        }

        /// <summary>
        /// Fetches the current data JSON with a GET to the configured endpoint, adding
        /// request=currentdata and the street id to the query. A non-success status gives null,
        /// while connection failures throw. A new HttpClient is created and disposed on every call.
        /// </summary>
        private async Task<string> GetCurrentDataJSON(int streetId)
        {
            using (var httpClient = new HttpClient())
            {
                var endpoint = lCSEngineConfig.OmniaWsEndpoint;
                var response = await httpClient.GetAsync($"{endpoint}?request=currentdata&streetId={streetId}");

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync(); // Returns the JSON as a string
                }
            }

            return null; // Returns null if the endpoint cannot be reached
        }

        /// <summary>
        /// Returns the Panels that the availability provider reports as not available. matrix[0]
        /// throws on an empty matrix, and a null StreetId on the first row gives an empty list
        /// without any checks.
        /// </summary>
        public List<Panel> GetDownPanelsFromMatrix(List<(string, Panel, List<Module>)> matrix)
        {
            var streetId = matrix[0].Item2.StreetId;
            if (streetId == null)
                return new List<Panel>();
            var _downPanels = new List<Panel>();
            foreach (var (panelName, panelObject, modules) in matrix)
            {
                var panelGuid = panelObject.Lcs.Guid;
                var isPanelAvailable = panelAvailabilityProvider.PanelAvailableStatus(panelGuid);
                if(!isPanelAvailable.IsPanelAvailable)
                    _downPanels.Add(panelObject);
            }

            return _downPanels;
        }

        /// <summary>
        /// Return the shifted down panel configuration
        /// ONE PANEL DOWN
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public List<(string, Panel, List<Module>)> ShiftDownPanelConfiguration(
            List<(string, Panel, List<Module>)> matrix, Panel _downPanel)
        {
            // Moves an unavailable panel's tags one row on. The panel's group tags are copied by
            // position onto the next row of the clone, and then the panel is blanked. Down panel
            // at index 2 with [RED, LIMIT_80] and a three-module row 3: row 3 becomes [RED,
            // LIMIT_80, unchanged third]. A panel that is missing or in the last row leaves the
            // clone unchanged.
            var result = matrix.Clone();
            var index = result.FindIndex((panel) => panel.Item2.Lcs.Id == _downPanel.Lcs.Id);
            if (index == -1 || index == matrix.Count - 1)
            {
                return result;
            }

            var panelToSet = result[index];
            var previousPanel = result[index + 1];
            // Tags are read from the passed Panel's own groups, not from the row in this matrix.
            // In HandleFaultManagement that Panel comes from the current-scenario matrix and so
            // holds current tags.
            var panelToCopyModules = _downPanel.Lcs.Groups.SelectMany(g => g.Modules).ToList();
            var previosPanelModules = previousPanel.Item3;
            // Only the shorter of the two module counts is copied, so extra modules on either side
            // keep their tags.
            var maxModulesToCopy = Math.Min(panelToCopyModules.Count, previosPanelModules.Count);
            for (int i = 0; i < maxModulesToCopy; i++)
            {
                previosPanelModules[i].ImgTag = panelToCopyModules[i].ImgTag;
            }

            // Sets BLANK on the Module objects of the passed Panel itself, so any other matrix
            // that shares those objects also sees BLANK.
            panelToCopyModules.ForEach(m => { m.ImgTag = LaneTag.BLANK; });
            // Also blanks the row with the same Lcs.Id in the result.
            RemovePanelFromMatrix(result, panelToSet.Item2);
            return result;
        }

        /// <summary>
        /// Return the shifted up panel configuration
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public List<(string, Panel, List<Module>)> ShiftUpPanelConfiguration(List<(string, Panel, List<Module>)> matrix,
            Panel _upPanel)
        {
            // Copies the tags of the row before the panel (index - 1) onto the panel's row, by
            // position. Panel at index 2 of five rows: row 2 takes row 1's tags. Copying happens
            // only when the panel sits strictly between the first and last rows; otherwise the
            // input matrix itself is returned unchanged.
            var result = matrix.Clone();
            var index = result.FindIndex((panel) => panel.Item2.Lcs.Id == _upPanel.Lcs.Id);
            // A missing panel or one in the first row is appended at the end of the clone. Index
            // then points at the last row, so the check below returns the input matrix.
            if (index == -1 || index == 0)
            {
                result.Add((_upPanel.Lcs.Name, _upPanel,
                    _upPanel.Lcs.Groups.SelectMany(g => g.Modules).ToList()));
                index = result.FindLastIndex((panel) => panel.Item2.Lcs.Id == _upPanel.Lcs.Id);
            }

            if (index + 1 >= result.Count)
            {
                return matrix;
            }

            var panelToSet = result[index];
            // index is at least 1 here, so index - 1 is a valid row.
            var nextPanel = result[index - 1];
            var panelToCopyModules = panelToSet.Item2.Lcs.Groups.SelectMany(g => g.Modules).ToList();
            var previosPanelModules = nextPanel.Item3;
            var maxModulesToCopy = Math.Min(panelToCopyModules.Count, previosPanelModules.Count);
            for (int i = 0; i < maxModulesToCopy; i++)
            {
                panelToSet.Item3[i].ImgTag = previosPanelModules[i].ImgTag;
            }

            return result;
        }

        /// <summary>
        /// Set LaneTag.Blank for all modules from matrix
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="panel"></param>
        public void RemovePanelFromMatrix(List<(string, Panel, List<Module>)> matrix, Panel panel,
            bool removeModule = false)
        {
            // Matches the row by Lcs.Id. A missing panel does nothing. With removeModule the row
            // is removed, which shifts later rows down by one index.
            var index = matrix.FindIndex((p) => p.Item2.Lcs.Id == panel.Lcs.Id);
            if (index != -1)
            {
                if (removeModule)
                {
                    matrix.RemoveAt(index);
                    return;
                }

                // Blanks the row's Module objects. They may be shared with the Panel's groups or
                // with other matrices.
                matrix[index].Item3.ForEach(m => m.ImgTag = LaneTag.BLANK);
            }
        }
        
        /// <summary>
        /// Returns -1 when no row has the panel's Lcs.Id.
        /// </summary>
        public int FindPanelIndex(List<(string name, Panel panel, List<Module> modules)> matrix, Panel panel)
        { 
            return matrix.FindIndex((p) => p.Item2.Lcs.Id == panel.Lcs.Id);
        }

        public List<int> GetCorridors()
        {
            return laneManagementAgent.GetCorridors();
        }

        /// <summary>
        /// Checks each corridor's current scenario for unavailable panels and performs at most one
        /// scenario submission per call. With several down panels it throws. With one down panel
        /// meeting the conditions it moves that panel's tags one row on and submits the result.
        /// With none it restores a matrix stored by an earlier call, or shifts a stored case-zero
        /// panel. _downPanels holds the list of the corridor last looked at, and
        /// setScenarioResultDto stays null when nothing was submitted.
        /// </summary>
        public void HandleFaultManagement(out SetScenarioResultDto setScenarioResultDto, out List<Panel> _downPanels)
        {
            var corridors = GetCorridors();
            setScenarioResultDto = null;
            _downPanels = new List<Panel>();

            foreach (var corridor in corridors)
            {
                var corridorDownPanels = new List<Panel>();
                // The configuration matrix receives the shifted tags, while the current matrix
                // supplies what is merged underneath.
                var matrixConfig = CreateMatrixFromConfig(corridor);
                var matrixCurrent = GenerateMatrixFromCurrentScenario(corridor);
                // Made before any blanking below, and reported in the exception or stored for a
                // later restore.
                var matrixCurrentClone = matrixCurrent.Clone();
                foreach (var (panelName, panelObject, modules) in matrixCurrent)
                {
                    var panelGuid = panelObject.Lcs.Guid;
                    var isPanelAvailable = panelAvailabilityProvider.PanelAvailableStatus(panelGuid);
                    // LastStatus is set on every panel, down or not, and is not read again in this
                    // method.
                    panelObject.LastStatus = isPanelAvailable.DiagnosticStatus;
                    if(!isPanelAvailable.IsPanelAvailable)
                        corridorDownPanels.Add(panelObject);
                }

                var _downPanel = corridorDownPanels.FirstOrDefault();
                
                _downPanels = corridorDownPanels;
                var istId = GetScenarioId(corridor);
                // Corridors without an active scenario are skipped entirely.
                if (istId != null)
                {
                    if (corridorDownPanels.Count > 1)
                    {
                        if (istId != null)
                        {
                            Logger.Info($"Multiple panels down in corridor {corridor}. Deleting scenario {istId}");
                            // When deletion is disabled in configuration, the scenario stays and
                            // only the exception is raised.
                            if (faultManagementConfig.DeleteScenarioEnabled)
                                lcsAgent.DeleteScenario((long)istId);
                            else
                                Logger.Info($"Delete scenario disabled");
                        }

                        // Thrown for the first corridor with several down panels, which stops
                        // checking the remaining corridors.
                        throw new MultiPanelDownException(null)
                        {
                            CurrentScenario = matrixCurrentClone,
                            StreetId = corridor,
                            ScenarioId = istId
                        };
                    }

                    if (_downPanel != null)
                    {
                        // The down panel is handled only if its tags are not all BLANK, it has a
                        // Snapshot, and it is in neither the case-zero list nor the
                        // SettedFaultPanel list. The BLANK check stops a panel already blanked by
                        // an earlier shift from being shifted again.
                        if (!_downPanel.Lcs.Groups.All(g => g.Modules.All(m => m.ImgTag == LaneTag.BLANK))
                            && _downPanel.Snapshot != null
                            && !FaultManagementTask.ScenarioMatrixCaseZeroStorage.Contains(_downPanel.Lcs.Id)
                            && !FaultManagementTask.SettedFaultPanel.Contains(_downPanel.Lcs.Id)
                           )
                        {
                            // Shifting into matrixConfig also blanks _downPanel's modules, which
                            // are shared with matrixCurrent.
                            var shiftedPanel = ShiftDownPanelConfiguration(matrixConfig, _downPanel);
                            PrintMatrix(shiftedPanel);
                            Console.WriteLine("---------------------------------------------------------");
                            RemovePanelFromMatrix(matrixCurrent, _downPanel);
                            PrintMatrix(matrixCurrent);
                            Console.WriteLine("---------------------------------------------------------");
                            var leftShiftedResult = ExtractLeftClosures(shiftedPanel);
                            PrintMatrix(leftShiftedResult.finalMatrix);
                            Console.WriteLine("---------------------------------------------------------");
                            // If the shifted matrix has no left closures and no arrows, there is
                            // nothing to submit, and the loop moves on to the next corridor.
                            if (leftShiftedResult.closures <= 0 &&
                                !leftShiftedResult.finalMatrix.Any(p => p.Item3.Any(m =>
                                    m.ImgTag == LaneTag.LC_YELLOW_LEFT_ARROW || m.ImgTag == LaneTag.LC_YELLOW_RIGHT_ARROW)))
                                continue;

                            // Special closures are applied even without left closures, because
                            // arrows alone are enough to continue.
                            HandleSpecialClosures(leftShiftedResult.finalMatrix);
                            if (leftShiftedResult.closures > 0)
                                ApplyLeftClosure(leftShiftedResult.finalMatrix);
                            PrintMatrix(leftShiftedResult.finalMatrix);
                            Console.WriteLine("---------------------------------------------------------");

                            // The shifted proposal is the first argument and the current scenario
                            // with the down panel blanked is the second.
                            var mergedMatrix = MergeMatrices(leftShiftedResult.finalMatrix, matrixCurrent);
                            PrintMatrix(mergedMatrix);
                            Console.WriteLine("-----------------------------------------------------");
                            VerifyDownstreamPanel(mergedMatrix);
                            VerifyFullClosure(mergedMatrix);
                            SetSpeedLimits(mergedMatrix, corridor);
                            PrintMatrix(mergedMatrix);
                            Console.WriteLine("-----------------------------------------------------");
                            var panelList = new List<int>();
                            var modulePanelList = new List<ModulePanelList>();
                            // Only panels with a cross or an arrow are sent, with all their
                            // modules. Module ids that do not parse are sent as 0.
                            var finalPanel = mergedMatrix.Where(p => p.Item3.Any(m =>
                                    m.ImgTag == LaneTag.LC_RED_CROSS || m.ImgTag == LaneTag.LC_YELLOW_RIGHT_ARROW ||
                                    m.ImgTag == LaneTag.LC_YELLOW_LEFT_ARROW))
                                .ToList();

                            finalPanel.ForEach(p =>
                            {
                                panelList.Add(p.Item2.Lcs.Id);
                                p.Item3.ForEach(m => modulePanelList.Add(new ModulePanelList
                                {
                                    PanelId = p.Item2.Lcs.Id,
                                    ModuleId = int.TryParse(m.ModuleId, out var mId) ? mId : 0,
                                    ImgTag = m.ImgTag
                                }));
                            });

                            // Calls the agent directly with istId as the previous scenario. Unlike
                            // SetScenario below, it takes no corridor lock, clears no stored
                            // commands and schedules no deletion.
                            SetScenarioResultDto setScenario 
                                = lcsAgent.SetScenario(istId, panelList,
                                    modulePanelList);
                            if (setScenario.ResMessage == "OK")
                            {
                                TryForceEmpathRun(setScenario.ScenarioId);
                                
                                // Stores the pre-fault matrix only once per corridor, so a later
                                // call can restore it when no panel is down.
                                if (!(FaultManagementTask.ScenarioMatrixStorageDownPanel.Any(m => m.ContainsKey(corridor))))
                                {
                                    FaultManagementTask.ScenarioMatrixStorageDownPanel.Add(
                                        new Dictionary<int, List<(string name, Panel panel, List<Module>
                                            modules
                                            )>>()
                                        {
                                            { corridor, matrixCurrentClone }
                                        });
                                }
                            }

                            setScenarioResultDto = setScenario;

                            // Returns after the first submission attempt, successful or not, so
                            // other corridors wait for the next call.
                            return;
                        }
                    }

                    // A down panel that did not meet the conditions above blocks both restore and
                    // case-zero handling for this corridor.
                    if (_downPanels.Any())
                        continue;

                    // No panel is down and a pre-fault matrix was stored, so it is resubmitted as
                    // it was.
                    if (FaultManagementTask.ScenarioMatrixStorageDownPanel.Any(dict => dict.ContainsKey(corridor)))
                    {
                        var tagsPanel =
                            FaultManagementTask.ScenarioMatrixStorageDownPanel.First(dict =>
                                dict.ContainsKey(corridor));
                        var matrixPanel = tagsPanel.First().Value;
                        // Removes the corridor's entry by replacing the shared bag with a copy of
                        // the other entries.
                        var remainingStorage =
                            new ConcurrentBag<Dictionary<int, List<(string name, Panel panel, List<Module> modules)>>>(
                                FaultManagementTask.ScenarioMatrixStorageDownPanel.Where(dict =>
                                    !dict.ContainsKey(corridor)));
                        var panelList = new List<int>();
                        var modulePanelList = new List<ModulePanelList>();
                        matrixPanel.ForEach(p =>
                        {
                            panelList.Add(p.Item2.Lcs.Id);
                            p.Item3.ForEach(m => modulePanelList.Add(new ModulePanelList
                            {
                                PanelId = p.Item2.Lcs.Id,
                                ModuleId = int.TryParse(m.ModuleId, out var mId) ? mId : 0,
                                ImgTag = m.ImgTag
                            }));
                        });

                        // The restore sends every stored row, not only the rows with crosses or
                        // arrows.
                        var setScenario = lcsAgent.SetScenario(istId, panelList, modulePanelList);
                        if (setScenario.ResMessage == "OK")
                        {
                            TryForceEmpathRun(setScenario.ScenarioId);
                        }

                        setScenarioResultDto = setScenario;
                        FaultManagementTask.ScenarioMatrixStorageDownPanel = remainingStorage;
                        // SettedFaultPanel is cleared for all corridors, not just this one.
                        FaultManagementTask.SettedFaultPanel.Clear();
                        return;
                    }

                    // Runs only when exactly one case-zero panel id is recorded. The storage is
                    // not keyed by corridor.
                    if (FaultManagementTask.ScenarioMatrixCaseZeroStorage.Count != 1)
                        continue;

                    var matrix = GenerateMatrixFromCurrentScenario(corridor);

                    var panelUp = FaultManagementTask.ScenarioMatrixCaseZeroStorage.FirstOrDefault();

                    // An id of 0 is treated as no panel.
                    if (panelUp != 0)
                    {
                        // An id that is not in this corridor's matrix gives a default tuple whose
                        // Panel is null.
                        var panelObj = matrix.FirstOrDefault(p => p.Item2.Lcs.Id == panelUp);
                        // Fills that panel's row with the tags of the row before it. See
                        // ShiftUpPanelConfiguration for when the input matrix comes back
                        // unchanged.
                        var shifted = ShiftUpPanelConfiguration(matrix, panelObj.Item2);

                        PrintMatrix(shifted);

                        var panelList = new List<int>();
                        var modulePanelList = new List<ModulePanelList>();

                        // As in the down-panel branch, only panels with a cross or an arrow are
                        // submitted.
                        shifted = shifted.Where(p => p.Item3.Any(m =>
                            m.ImgTag == LaneTag.LC_RED_CROSS || m.ImgTag == LaneTag.LC_YELLOW_RIGHT_ARROW ||
                            m.ImgTag == LaneTag.LC_YELLOW_LEFT_ARROW)).ToList();

                        shifted.ForEach(p =>
                        {
                            panelList.Add(p.Item2.Lcs.Id);
                            p.Item3.ForEach(m => modulePanelList.Add(new ModulePanelList
                            {
                                PanelId = p.Item2.Lcs.Id,
                                ModuleId = int.TryParse(m.ModuleId, out var mId) ? mId : 0,
                                ImgTag = m.ImgTag
                            }));
                        });


                        lock (_lock)
                        {
                            var setScenario = lcsAgent.SetScenario(istId, panelList,
                                modulePanelList);
                            if (setScenario.ResMessage == "OK")
                            {
                                // Cleared only on an OK result, so a failed submission is retried
                                // on the next call.
                                FaultManagementTask.ScenarioMatrixCaseZeroStorage.Clear();
                                TryForceEmpathRun(setScenario.ScenarioId);
                            }

                            setScenarioResultDto = setScenario;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adapts a proposal matrix to an unavailable panel of streetId. With none down, the input
        /// comes back unchanged, and with several down MultiPanelDownException is thrown. With one
        /// down, the configuration tags are moved one row on and the panel is blanked in the input
        /// matrix itself. If the street is not in GetCorridors, the input is returned untouched.
        /// </summary>
        public List<(string, Panel, List<Module>)> HandleFaultManagementProposal(
            List<(string, Panel, List<Module>)> matrixToApply, int streetId)
        {
            // Filters the corridor list down to the requested street, so the loop below body
            // handles that street only.
            var corridors = GetCorridors().Where(c => c == streetId).ToList();

            foreach (var corridor in corridors)
            {
                var _downPanels = new List<Panel>();
                var matrixConfig = CreateMatrixFromConfig(corridor);
                //matrix to apply is the proposal matrix
                var proposalMatrix = matrixToApply;
                // The clone is made before any blanking and only goes into the exception.
                var matrixtoapplyClone = matrixToApply.Clone();
                // Availability is checked on the proposal's panels, and LastStatus is updated on
                // those Panel objects.
                foreach (var (panelName, panelObject, modules) in proposalMatrix)
                {
                    var panelGuid = panelObject.Lcs.Guid;
                    var isPanelAvailable = panelAvailabilityProvider.PanelAvailableStatus(panelGuid);
                    panelObject.LastStatus = isPanelAvailable.DiagnosticStatus;
                    if(!isPanelAvailable.IsPanelAvailable)
                        _downPanels.Add(panelObject);
                }

                var _downPanel = _downPanels.FirstOrDefault();
                var istId = GetScenarioId(corridor);
                // This exception carries only CurrentScenario. StreetId and ScenarioId are left
                // unset, unlike the one thrown by HandleFaultManagement.
                if (_downPanels.Count > 1)
                {
                    throw new MultiPanelDownException(null)
                    {
                        CurrentScenario = matrixtoapplyClone
                    };
                }
                else
                {
                    // no panel down
                    if (_downPanel == null)
                        return matrixToApply;

                    // downMatrix is the same list as matrixToApply, so the blanking below changes
                    // the caller's matrix.
                    var downMatrix = matrixToApply;
                    
                    // Tags come from the down Panel's groups. When the proposal matrix was built
                    // from configuration, these hold the configuration's tags, not the current
                    // scenario's.
                    var shiftedPanel = ShiftDownPanelConfiguration(matrixConfig, _downPanel);
                    PrintMatrix(shiftedPanel);
                    Console.WriteLine("---------------------------------------------------------");
                    RemovePanelFromMatrix(downMatrix, _downPanel);
                    PrintMatrix(downMatrix);
                    Console.WriteLine("---------------------------------------------------------");
                    // Only left closures are considered in the shifted matrix. Right closures are
                    // not extracted on this path.
                    var leftShiftedResult = ExtractLeftClosures(shiftedPanel);
                    PrintMatrix(leftShiftedResult.finalMatrix);
                    Console.WriteLine("---------------------------------------------------------");
                    // With left closures, the full merge and verification chain runs, including
                    // SetSpeedLimits. The callers call SetSpeedLimits again on the result.
                    if (leftShiftedResult.closures > 0)
                    {
                        HandleSpecialClosures(leftShiftedResult.finalMatrix);
                        ApplyLeftClosure(leftShiftedResult.finalMatrix);
                        PrintMatrix(leftShiftedResult.finalMatrix);
                        Console.WriteLine("---------------------------------------------------------");

                        var mergedMatrix = MergeMatrices(leftShiftedResult.finalMatrix, downMatrix);
                        PrintMatrix(mergedMatrix);
                        Console.WriteLine("-----------------------------------------------------");
                        VerifyDownstreamPanel(mergedMatrix);
                        VerifyFullClosure(mergedMatrix);
                        SetSpeedLimits(mergedMatrix, corridor);
                        PrintMatrix(mergedMatrix);
                        Console.WriteLine("-----------------------------------------------------");

                        return mergedMatrix;
                    }
                    else if (leftShiftedResult.finalMatrix.Any(p => p.Item3.Any(m =>
                                 m.ImgTag == LaneTag.LC_YELLOW_LEFT_ARROW ||
                                 m.ImgTag == LaneTag.LC_YELLOW_RIGHT_ARROW)))
                    {
                        // Arrows but no left closures: the shifted result is merged without
                        // spreading, special closures, verification or speed limits.
                        RemovePanelFromMatrix(downMatrix, _downPanel);
                        return MergeMatrices(leftShiftedResult.finalMatrix, downMatrix);
                    }

                    // Neither closures nor arrows: the proposal comes back with only the down
                    // panel blanked.
                    return downMatrix;
                }
            }

            // Reached only when the street is not among the corridors.
            return matrixToApply;
        }

        /// <summary>
        /// POSTs scenarioStart?id=&lt;scenarioId&gt; to the configured base URI. A slash is added
        /// when the base has none, so base "b" with scenario 42 gives "b/scenarioStart?id=42". It
        /// blocks on the call, and any failure, a non-success status included, is logged and not
        /// rethrown.
        /// </summary>
        public void TryForceEmpathRun(long scenarioId)
        {
            try
            {
                using var httpClient = new HttpClient();
                var endpoint = lCSEngineConfig.EmpathUri +
                               (lCSEngineConfig.EmpathUri.EndsWith("/") ? "" : "/");

                // EnsureSuccessStatusCode throws on non-2xx statuses, so those end in the catch
                // below.
                httpClient.PostAsync($"{endpoint}scenarioStart?id={scenarioId}", null).Result
                    .EnsureSuccessStatusCode();

                Logger.Debug($"TryForceEmpathRun scenario {scenarioId}");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Submits a merged matrix as the corridor's scenario while holding that corridor's lock
        /// from the repository. Calls for the same street are serialized only if the repository
        /// returns the same lock object each time. It returns the agent result, or null when there
        /// was nothing to submit.
        /// </summary>
        public SetScenarioResultDto SetScenario(
            List<(string, Panel, List<Module>)> mergedMatrix, int? prevScenarioId, int streetId)
        {
            SetScenarioResultDto res;
            lock (corridorLocksRepository.GetCorridorLock(streetId))
            {
                var panelList = new List<int>();
                var modulePanelList = new List<ModulePanelList>();
                mergedMatrix.ForEach(p =>
                {
                    var modules = p.Item3;
                    // A panel is listed only if one of its modules has a tag, but every module of
                    // every row goes into the module list. A listed panel always adds at least one
                    // module, so the count check below depends on panelList.
                    if (modules.Any(m => m.ImgTag != null))
                    {
                        panelList.Add(p.Item2.Lcs.Id);
                    }

                    // Module ids that do not parse are sent as 0.
                    p.Item3.ForEach(m => modulePanelList.Add(new ModulePanelList
                    {
                        PanelId = p.Item2.Lcs.Id,
                        ModuleId = int.TryParse(m.ModuleId
                            , out var mId)
                            ? mId
                            : 0,
                        ImgTag = m.ImgTag
                    }));
                });

                res = null;
                // Submits under the "LM" source with prevScenarioId as the scenario to replace.
                if (panelList.Count > 0 && modulePanelList.Count > 0)
                {
                    res = lcsAgent.SetScenario(prevScenarioId, panelList,
                        modulePanelList, "LM");
                }
                else
                {
                    // Nothing is tagged: stored speed commands are cleared and the previous
                    // scenario, if any, is deleted at once. No new scenario exists to wait for.
                    PrintMatrix(mergedMatrix);
                    corridorCommandRepository.RemoveByCorridorId(streetId);
                    //force the deletion of the scenario, not needed to wait for the new scenario to be executed when there isnt any scenario anymore
                    ScheduleDeleteScenario(prevScenarioId, null);
                }

                // A non-OK result is returned as it is, with no cleanup and no scheduled deletion.
                if (res != null && res.ResMessage == "OK")
                {
                    Logger.Debug($"Corridor {streetId} scenario {res.ScenarioId} created");
                    PrintMatrix(mergedMatrix);
                    // Clears the stored speed commands of the corridor, so later SetSpeedLimits
                    // calls no longer combine them with new ones.
                    corridorCommandRepository.RemoveByCorridorId(streetId);
                    TryForceEmpathRun(res.ScenarioId);
                    // The previous scenario is deleted only after the new one shows up in the
                    // queue, or never if that takes ten minutes or more.
                    ScheduleDeleteScenario(prevScenarioId, (int)res.ScenarioId);

                    // Only a first scenario for the corridor, with no previous id, is checked as a
                    // possible case zero, on a background task that does not hold the corridor
                    // lock.
                    if (prevScenarioId == null)
                        Task.Run(() =>
                        {
                            var isSetted = false;
                            // retry runs from 5 down to 0, so there are up to six checks, each
                            // followed by a 2-second sleep. That is about 12 seconds at most,
                            // including after a success.
                            var retry = 5;

                            while (!isSetted && retry >= 0)
                            {
                                try
                                {
                                    Logger.Info(
                                        $"Checking if scenario {res.ScenarioId} is setted as case zero");
                                    // Blocks on the HTTP current data. Exceptions are logged and
                                    // count as a failed attempt.
                                    var istId = GetScenarioId(streetId);
                                    if (istId != null && istId.Value == res.ScenarioId)
                                    {
                                        var casoZeroCurrentMatrix =
                                            GenerateMatrixFromCurrentScenario(streetId);

                                        // Availability is checked on the current scenario's panels
                                        // once the new scenario is active.
                                        var downPanelList = GetDownPanelsFromMatrix(casoZeroCurrentMatrix);

                                        // A new scenario with exactly one unavailable panel is
                                        // recorded as case zero. HandleFaultManagement's shift-up
                                        // branch picks it up later.
                                        if (downPanelList.Count == 1)
                                        {
                                            FaultManagementTask.ScenarioMatrixCaseZeroStorage.Add(downPanelList.First()
                                                .Lcs.Id);
                                            Logger.Info(
                                                $"Scenario {res.ScenarioId} setted as case zero");
                                        }

                                        // Set whenever the scenario is active, even if no panel
                                        // was recorded, which ends the retries.
                                        isSetted = true;
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.Error(e);
                                }

                                retry--;
                                Thread.Sleep(2000);
                            }
                        });
                }

                // Returned from inside the lock, which is released on exit. The background check
                // may still be running.
                return res;
            }
        }
    }
}
