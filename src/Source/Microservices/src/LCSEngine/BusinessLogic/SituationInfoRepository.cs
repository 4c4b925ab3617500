/*
 * Builds lane-closure and speed-reduction situation records from the lane control matrices of
 * every corridor that has a scenario id. Both public methods follow the same path: they take a
 * corridor's current matrix from LaneManagementService, choose rows, ask the agent which arcs lie
 * between a row's panel and the next row's panel, and resolve each arc guid through the status
 * map's assets. Only arcs found in the status map produce a record. Each record's SituationId
 * joins the scenario, the panel id and the asset's ExternalId.
 */
namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    using global::Braroro.Calvavia.TC.LCSEngine.Services;
    using global::Braroro.Elvovia.TC.Libs.Abstractions;
    using global::Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using global::Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine;
    using global::Braroro.Elvovia.TC.Libs.StatusMap;
    using global::Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class SituationInfoRepository : ISituationInfoRepository
    {
        /// <summary>
        /// Supplies the corridors, their matrices, scenario ids and left and right closure
        /// extraction.
        /// </summary>
        private readonly LaneManagementService laneManagementService;

        private readonly IStatusMap statusMap;

        /// <summary>
        /// Maps a pair of panel ids to the set of arc guids between them.
        /// </summary>
        private readonly ILCSEngineAgent agent;

        public SituationInfoRepository(LaneManagementService laneManagementService, IStatusMap statusMap, ILCSEngineAgent agent)
        {
            this.laneManagementService = laneManagementService;
            this.statusMap = statusMap;
            this.agent = agent;
        }

        /// <summary>
        /// Returns one record per (closed panel, arc) pair across all corridors, stamped with the
        /// current clock time.
        /// </summary>
        public IReadOnlyList<LaneOpenSituationInfo> GetLaneOpenSituationInfos()
        {
            var corridors = this.laneManagementService.GetCorridors();
            var laneClosures = new List<LaneOpenSituationInfo>();
            foreach (var corridorId in corridors)
            {
                // A failure in one corridor is logged and only that corridor is skipped; records
                // already added from it stay in the result.
                try
                {
                    // Runs before the matrix is generated from current data; the speed-reduction
                    // path does not call it.
                    this.laneManagementService.CreateMatrixFromConfig(corridorId);

                    // Blocks on the asynchronous call.
                    var matrix = this.laneManagementService.GenerateMatrixFromCurrentDataAsync(corridorId).Result;
                    var scenario = this.laneManagementService.GetScenarioId(corridorId);
                    if (scenario == null)
                    {
                        continue;
                    }
                    // The counts returned by the two extractions are not used here.
                    var (leftClosures, _count, leftModulesClosure) = this.laneManagementService.ExtractLeftClosures(matrix);
                    var (rightClosures, _rightCount, rightModulesClosure) = this.laneManagementService.ExtractRightClosures(matrix);
                    var modulesClosure = new List<Module>(leftModulesClosure);
                    modulesClosure.AddRange(rightModulesClosure);
                    var modulesClosureToDelete = modulesClosure.GroupBy(x => x.ModuleId).Select(x => x.First()).ToList();
                    // A left closure is kept only if the module id of its first module appears
                    // among the left closure modules; right closures are filtered the same way
                    // against the right modules.
                    var closures = leftClosures.Where(x => leftModulesClosure.Any(y => y.ModuleId == x.Item3.First().ModuleId)).ToList();
                    closures.AddRange(rightClosures.Where(x => rightModulesClosure.Any(y => y.ModuleId == x.Item3.First().ModuleId)));

                    // Keeps the first closure for each panel id, so a panel found on both sides
                    // yields one set of records.
                    var closuresClean = closures.GroupBy(x => x.Item2.Lcs.Id).Select(x => x.First()).ToList();

                    foreach (var closure in closuresClean)
                    {
                        // Panels without an arc guid produce no records.
                        if (closure.Item2.Lcs.ArcGuid != null)
                        {
                            // Finds the last matrix row for this panel's guid; the row after it is
                            // the neighbour used for the arc lookup.
                            var idx = matrix.FindLastIndex(r => r.Item2.Lcs.Guid.Equals(closure.Item2.Lcs.Guid));
                            var beforeClosure = matrix.ElementAtOrDefault(idx + 1).Item2;
                            var device = new HashSet<Guid>();
                            // With no panel in the following row, only the panel's own arc is
                            // used; otherwise the agent supplies the arcs between the two panels.
                            if (beforeClosure == null)
                            {
                                device = new HashSet<Guid> { closure.Item2.Lcs.ArcGuid.Value };
                            }
                            else
                            {
                                device = this.agent.GetArcsBetweenPanels(beforeClosure.Lcs.Id, closure.Item2.Lcs.Id);
                            }

                            foreach (var devId in device)
                            {
                                // Status map keys are lowercase guid strings.
                                var assetArc = this.statusMap.Asset.Get(devId.ToString().ToLower());
                                if (assetArc != null)
                                {
                                    // Operational lanes are all modules on the row minus those
                                    // showing LC_RED_CROSS, e.g. 3 modules with 1 red cross gives
                                    // 2.
                                    var laneClosure = new LaneOpenSituationInfo
                                    {
                                        StartTime = Clock.Now,
                                        NumberOfOperationalLanes = closure.Item3.Count - closure.Item3.Count(x => x.ImgTag == "LC_RED_CROSS"),
                                        Arc = assetArc,
                                        SituationId = $"laneClosure_{scenario}_{closure.Item2.Lcs.Id}_{assetArc.ExternalId}",
                                    };
                                    laneClosures.Add(laneClosure);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message);
                }
            }

            // Returns a new list.
            return laneClosures.ToList();
        }

        /// <summary>
        /// Unlike the lane-closure path, there is no per-corridor try/catch, so an exception ends
        /// the whole call, and the scenario id is checked before the matrix is generated.
        /// </summary>
        public IReadOnlyList<SpeedReductionSituationInfo> GetSpeedReductionSituationInfos()
        {
            var corridors = this.laneManagementService.GetCorridors();
            var speedReductions = new List<SpeedReductionSituationInfo>();
            foreach (var corridorId in corridors)
            {
                var scenario = this.laneManagementService.GetScenarioId(corridorId);
                if (scenario == null)
                {
                    continue;
                }

                var matrix = this.laneManagementService.GenerateMatrixFromCurrentDataAsync(corridorId).Result;
                for (int i = 0; i < matrix.Count; i++)
                {
                    var row = matrix[i];
                    if (row.Item2.Lcs.ArcGuid != null)
                    {
                        // Takes the lowest speed limit set on any module of the row, despite the
                        // variable name; for limits 80, none and 60 the value is 60, and with no
                        // limits set it is null and the row is skipped.
                        var maxSpeedRow = row.Item3.Select(m => m.SpeedLimit).Where(m => m.HasValue).OrderBy(m => m.Value).FirstOrDefault();

                        if (maxSpeedRow != null)
                        {
                            // The neighbour is the next row by position, i + 1, in the same way as
                            // the closure path.
                            var beforeRow = matrix.ElementAtOrDefault(i + 1).Item2;
                            var device = new HashSet<Guid>();
                            if (beforeRow == null)
                            {
                                device = new HashSet<Guid> { row.Item2.Lcs.ArcGuid.Value };
                            }
                            else
                            {
                                device = this.agent.GetArcsBetweenPanels(beforeRow.Lcs.Id, row.Item2.Lcs.Id);
                            }

                            foreach (var devId in device)
                            {
                                var assetArc = this.statusMap.Asset.Get(devId.ToString().ToLower());
                                if (assetArc != null)
                                {
                                    // MaxSpeed receives that lowest limit, and one record is made
                                    // per arc found in the status map.
                                    var speedReduction = new SpeedReductionSituationInfo()
                                    {
                                        StartTime = Clock.Now,
                                        MaxSpeed = maxSpeedRow.Value,
                                        Arc = assetArc,
                                        SituationId = $"speedReduction_{scenario}_{row.Item2.Lcs.Id}_{assetArc.ExternalId}",
                                    };

                                    speedReductions.Add(speedReduction);
                                }
                            }
                        }
                    }
                }
            }

            return speedReductions;
        }
    }
}
