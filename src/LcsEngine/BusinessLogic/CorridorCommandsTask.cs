/*
 * Runs on a timer and turns the queued corridor commands into lane-control scenarios, one corridor
 * at a time, each under that corridor's lock. For each corridor it drops commands for unavailable
 * panels and adds commands for modules that already show a closure or an arrow. It smooths the
 * commands and writes the resulting speeds as `LIMIT_` image tags into the corridor's lane matrix.
 * If a scenario exists and the matrix did not change, it refreshes that scenario's expiry;
 * otherwise it sets the new matrix as the scenario.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Calvavia.TC.LCSEngine.Controllers;
using Braroro.Calvavia.TC.LCSEngine.Services;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.LCSEngine.Config;
using Braroro.Elvovia.Libs.Serialization;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public class CorridorCommandsTask : HostedServiceBase
    {
        private readonly ICorridorCommandRepository corridorCommandRepository;
        private readonly ILCSEngineAgent lcsAgent;
        private readonly ICorridorCommandsSmoother corridorCommandsSmoother;
        private readonly ILCSEngineConfig config;
        private readonly IFaultManagementConfig faultManagementConfig;
        private readonly IMessageBroker messageBroker;
        private readonly ICorridorLocksRepository corridorLocksRepository;
        private readonly IJsonSerializer jsonSerializer;

        private readonly IPanelAvailabilityProvider panelAvailabilityProvider;
        private readonly LaneManagementService laneManagementService;

        public CorridorCommandsTask(ICorridorCommandRepository corridorCommandRepository, ILCSEngineAgent lcsAgent,
            ICorridorCommandsSmoother corridorCommandsSmoother, ILCSEngineConfig config, IJsonSerializer jsonSerializer, IPanelAvailabilityProvider panelAvailabilityProvider, LaneManagementService laneManagementService, ICorridorLocksRepository corridorLocksRepository, IFaultManagementConfig faultManagementConfig, IMessageBroker messageBroker)
        {
            this.corridorCommandRepository = corridorCommandRepository;
            this.lcsAgent = lcsAgent;
            this.corridorCommandsSmoother = corridorCommandsSmoother;
            this.config = config;
            this.jsonSerializer = jsonSerializer;
            this.panelAvailabilityProvider = panelAvailabilityProvider;
            this.laneManagementService = laneManagementService;
            this.faultManagementConfig = faultManagementConfig;
            this.messageBroker = messageBroker;
            this.corridorLocksRepository = corridorLocksRepository;
        }

        /// <summary>
        /// Only starts the timer and completes at once; each pass runs in OnTimerElapsed.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            this.StartTimer(this.config.Timer);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs one pass on the calling thread, without waiting for the timer.
        /// </summary>
        public void RunTask()
        {
            this.OnTimerElapsed(null);
        }

        protected override void OnTimerElapsed(object state)
        {
            // A lookup returns an empty sequence for a missing key, so a corridor with no panels
            // yields no panels rather than an error.
            var corridorPanels = this.lcsAgent.SelectCorridorPanels().ToLookup(c => c.CorridorId);

            // GetAll returns a snapshot list, so commands added during this pass wait for the next
            // tick.
            var corridorCommandsByCorridor = corridorCommandRepository.GetAll().ToLookup(c => c.CorridorId);


            var moduleIds = this.lcsAgent.SelectModuleIdsByPanelIds();

            var closeLimit = this.lcsAgent.SelectMaxDisplayableLimitSpeedByModule();

            var limitSpeedByPanels = this.lcsAgent.SelectCloseLimitSpeedByPanel();

            // The try sits inside the loop, so a failure in one corridor does not stop the others
            // from being processed.
            foreach (var corridorGroup in corridorCommandsByCorridor)
            {
                try
                {
                    var corridorId = corridorGroup.Key;

                    // Holds the shared per-corridor lock for the whole build-and-apply step, so
                    // other code taking the same lock cannot change this corridor's scenario
                    // mid-pass.
                    lock (corridorLocksRepository.GetCorridorLock((int)corridorId))
                    {
                        var panels = corridorPanels[corridorId]; // all panels inside corridor
                        var corridorDownPanels = panels.OrderBy(p => p.PanelCorridorIndex)
                                .Select(c =>
                                {
                                    var panelAvailable = panelAvailabilityProvider.PanelAvailableStatus(c.PanelGuid.ToString());
                                    return new { Panel = c, Diagnostic = panelAvailable };
                                })
                                .Where(x => !x.Diagnostic.IsPanelAvailable)
                                .ToList();

                        // Keeps only the queued commands whose panel is not in the unavailable
                        // list, so a down panel never receives a speed.
                        var commands = corridorGroup.Where(c => !corridorDownPanels.Any(dp => dp.Panel.PanelGuid.Equals(c.PanelGuid))).ToList();  // all panels inside corridor currently signaled with a new command

                        var startTime = commands.Min(c => c.StartTime);
                        var stopTime = commands.Max(c => c.StopTime);

                        var corridorScenarioId = laneManagementService.GetScenarioId((int)corridorId);
                        var newMatrix = laneManagementService.GenerateMatrixFromCurrentScenario((int)corridorId);
                        // The copy is taken before any sign is edited, so it serves as the
                        // baseline for the equality check further down.
                        var oldMatrix = newMatrix.Clone();

                        laneManagementService.PrintMatrix(oldMatrix);

                        var oldMatrixCommand = new List<CorridorCommand>();

                        foreach (var module in newMatrix)
                        {
                            // A null close-limit speed falls back to 60; arrow modules get one
                            // step above it, so with SpeedsStep 10 a null gives 60 for a closure
                            // and 70 for an arrow.
                            var speed = limitSpeedByPanels[new Guid(module.Item2.Lcs.Guid)] ?? 60;
                            var limitSpeed = speed + config.SpeedsStep;

                            if (module.Item3.Any(m => m.IsClose))
                            {
                                // The added commands carry a timestamp 10 seconds in the past, so
                                // they already pass the quiet-period check and never hold
                                // processing back by themselves.
                                commands.Add(new CorridorCommand(module.Item2.Lcs.Id, new Guid(module.Item2.Lcs.Guid), speed)
                                {
                                    StartTime = startTime,
                                    StopTime = stopTime,
                                    ReceiveTimestampUTC = Clock.Now.SubtractSeconds(10)
                                });
                            }
                            else if (module.Item3.Any(m => m.IsArrow))
                            {
                                commands.Add(new CorridorCommand(module.Item2.Lcs.Id, new Guid(module.Item2.Lcs.Guid), limitSpeed)
                                {
                                    StartTime = startTime,
                                    StopTime = stopTime,
                                    ReceiveTimestampUTC = Clock.Now.SubtractSeconds(10)
                                });
                            }
                        }

                        // True once the group holds at least as many commands as the corridor has
                        // panels; for example, 5 queued commands for 5 panels are processed at
                        // once instead of waiting.
                        var isNewCommand = corridorGroup.Count() >= corridorPanels[corridorId].Count();

                        // The group is processed when its newest command is at least 10 seconds
                        // old, that is, after a 10-second quiet period, or at once when it is a
                        // full set.
                        if (Clock.Now - commands.OrderBy(c => c.ReceiveTimestampUTC).Last().ReceiveTimestampUTC >= TimeSpan.FromSeconds(10) || isNewCommand)
                        {
                            Logger.Debug($"Corridor {corridorId} to process \n" +
                                string.Join(",", commands.Select(c => $"Panel {c.PanelId} Speed: {c.Command.CommandParameters.First().Value} Start: {c.Command.StartTime} End: {c.Command.StopTime} \n")));

                            var isDeleteOperation = commands.Any(c => c.IsDeleteCommand);

                            // Clears every existing speed-limit tag, so after this pass only
                            // panels that receive a smoothed command show a limit.
                            foreach (var module in newMatrix)
                            {
                                foreach (var m in module.Item3)
                                {
                                    if (m.IsSpeedLimit)
                                    {
                                        m.ImgTag = null;
                                    }
                                }
                            }


                            // Delete commands never reach the smoother. ToDictionary needs one
                            // smoothed command per panel GUID; a duplicate throws and lands in the
                            // catch, which drops the whole group.
                            var cleanedCommands = corridorCommandsSmoother.Smooth(commands.Where(c => !c.IsDeleteCommand)).ToDictionary(c => c.PanelGuid);

                            Logger.Debug($"Corridor {corridorId} smoothed \n" +
                                string.Join(",", cleanedCommands.Values.Select(c => $"Panel {c.PanelId} Speed: {c.Command.CommandParameters.First().Value} Start: {c.Command.StartTime} End: {c.Command.StopTime} \n")));


                            foreach (var module in newMatrix)
                            {
                                if (cleanedCommands.TryGetValue(new Guid(module.Item2.Lcs.Guid), out CorridorCommand command))
                                {
                                    foreach (var m in module.Item3)
                                    {
                                        // Only open signs that are not arrows get the limit; a
                                        // smoothed speed of 80 gives the tag `LIMIT_80`.
                                        if ((m.IsOpen && !m.IsArrow))
                                        {
                                            m.ImgTag = $"LIMIT_{command.Speed}";
                                        }
                                    }

                                }
                            }

                            Logger.Debug($"Corridor {corridorId} new matrix smoothed \n");

                            laneManagementService.PrintMatrix(newMatrix);

                            // An unchanged matrix for an existing scenario only extends that
                            // scenario. Any left or right closure pushes its expiry five years
                            // ahead instead of using the commands' latest stop time.
                            if (corridorScenarioId != null && newMatrix.IsEqual(oldMatrix))
                            {
                                Logger.Debug($"Corridor {corridorId} scenario {corridorScenarioId.Value} is equal to the new matrix");

                                if (laneManagementService.ExtractLeftClosures(newMatrix).Item2 > 0 || laneManagementService.ExtractRightClosures(newMatrix).Item2 > 0)
                                {
                                    stopTime = Clock.Now.AddYears(5);
                                }

                                lcsAgent.RefreshScenario(corridorScenarioId.Value, stopTime);

                                Logger.Debug($"Corridor {corridorId} scenario {corridorScenarioId.Value} refreshed stopTime {stopTime}");

                                // The group's commands leave the repository only here and in the
                                // catch; after SetScenario they stay queued.
                                corridorCommandRepository.Remove(corridorGroup.ToList());
                            }
                            else
                            {
                                laneManagementService.SetScenario(newMatrix, corridorScenarioId, (int)corridorId);
                            }
                        }
                    }
                }

                catch (Exception ex)
                {
                    // Logs the failing group as JSON, using System.Text.Json rather than the
                    // injected serializer.
                    Logger.Error("Cannot aggregate commands: " + JsonSerializer.Serialize(corridorGroup.ToList()));
                    Logger.Error(ex.Message + ".\n" + (ex.InnerException != null ? ex.InnerException.Message : "") + ".\n" + ex.StackTrace);

                    // Removing the group keeps the same failing commands from being retried on
                    // every tick.
                    corridorCommandRepository.Remove(corridorGroup.ToList());
                }
            }
        }
    }
}
