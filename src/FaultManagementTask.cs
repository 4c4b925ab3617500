/*
 * Runs fault management as a periodic hosted service. Each tick asks LaneManagementService to
 * handle faults, which returns a scenario result and the panels found down. When the result is
 * "OK" and panels are down, it sends a "FaultManagement" situation message to the configured
 * notification topic. When the service throws MultiPanelDownException, it records the street's
 * current scenario in the static ScenarioMatrixStorageDownPanel store and sends a
 * "NoFaultManagement" message instead. The static collections are shared by every instance, and
 * ForceExecuteTask runs the same tick on demand.
 */
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.LCSEngine.Config;
using Braroro.Calvavia.TC.LCSEngine.BusinessLogic;
using Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement;
using Braroro.Calvavia.TC.LCSEngine.Services;
using Braroro.Calvavia.TC.LCSEngine.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Calvavia.TC.LCSEngine.Tasks
{
    /// <summary>
    /// Monitor the Panels that are not in default Scenario and not Faulty
    /// </summary>
    public class FaultManagementTask : HostedServiceBase
    {
        private readonly LaneManagementService laneManagementService;
        private readonly IFaultManagementConfig config;
        private readonly IMessageBroker messageBroker;

        /// <summary>
        /// Storage dei panel a stato down (Scenario in MatrixStorageDownPanel ripristinato al putconfig)
        /// </summary>
        public static ConcurrentBag<Dictionary<int, List<(string sourceType, Panel panel, List<Module> moduleList)>>> ScenarioMatrixStorageDownPanel = new ConcurrentBag<Dictionary<int, List<(string sourceType, Panel panel, List<Module> moduleList)>>>();

        /// <summary>
        /// Storage dei panel a stato down con CaseZero (Scenario non ripristinato a zero al putconfig)
        /// </summary>
        public static HashSet<int> ScenarioMatrixCaseZeroStorage = new HashSet<int>();

        public static HashSet<int> SettedFaultPanel = new HashSet<int>();

        public FaultManagementTask(LaneManagementService laneManagementService, IFaultManagementConfig faultManagementConfig, IMessageBroker messageBroker)
        {
            this.laneManagementService = laneManagementService;
            config = faultManagementConfig;
            this.messageBroker = messageBroker;
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // When fault management is disabled, no timer is scheduled, so ticks happen only
            // through ForceExecuteTask.
            if (config.IsEnabled)
            {
                StartTimer(config.Timer);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// This method force the task to start to simulate a periodic task
        /// </summary>
        public void ForceExecuteTask()
        {
            // Passes a null sender, which OnTimerElapsed never reads.
            OnTimerElapsed(null);
        }

        /// <summary>
        /// Handle method called each timerElapsed to perform Alternative switch if needed according to the business logic
        /// </summary>
        protected override void OnTimerElapsed(object sender)
        {
            // The list starts empty so the catch path still has a list to sort if the call throws
            // before assigning it. Because it is passed as an out argument, any value the service
            // wrote before throwing is kept.
            List<Panel> panelDownList = new List<Panel>();
            SetScenarioResultDto data = null;
            try
            {
                laneManagementService.HandleFaultManagement(out data, out panelDownList);

                // A message is sent only when the service reports "OK" and at least one panel is
                // down.
                if (data != null && data.ResMessage == "OK" && panelDownList.Any())
                {
                    // Sorting by Offset sets the order of the PanelId list and picks the corridor
                    // name from the lowest-offset panel. For example, offsets 30, 10 and 20 list
                    // the offset-10 panel first.
                    panelDownList = panelDownList.OrderBy(x => x.Offset).ToList();

                    var corridorDescription = panelDownList.FirstOrDefault()?.Lcs.Name;
                    // The hash of the panels' last statuses becomes the deduplication key prefix,
                    // so the same set of statuses yields the same key.
                    var message = BuildSituationMessage("FaultManagement",
                        new List<Parameter>()
                        {
                        new Parameter("PanelId", string.Join(",", panelDownList.Select(p=>p.Lcs.Id).ToArray())),
                        new Parameter("CorridorName", corridorDescription)
                        },
                        panelDownList.Select(p => p.LastStatus).GetDiagnosticsHash());

                    messageBroker.Send(config.NotificationTopic, new SituationCollection(new[] { message }));
                }
            }
            catch (Exception ex)
            {
                // Any other exception is only logged below.
                if (ex is MultiPanelDownException multiPanelDownEx)
                {
                    try
                    {
                        var streetId = multiPanelDownEx.StreetId;
                        var scenarioId = multiPanelDownEx.ScenarioId;
                        panelDownList = panelDownList.OrderBy(x => x.Offset).ToList();

                        // The scenario is stored only when the exception carries a street id and
                        // no dictionary already in the bag holds that id.
                        if (streetId != null && ScenarioMatrixStorageDownPanel.FirstOrDefault(x => x.ContainsKey(streetId.Value)) == null)
                        {
                            ScenarioMatrixStorageDownPanel.Add(new Dictionary<int, List<(string sourceType, Panel panel, List<Module> moduleList)>> { { streetId.Value, multiPanelDownEx.CurrentScenario } });
                        }

                        var message = BuildSituationMessage("NoFaultManagement",
                        new List<Parameter>()
                        {
                        new Parameter("PanelId", string.Join(",", panelDownList.Select(p=>p.Lcs.Id).ToArray())),
                        new Parameter("CorridorName", panelDownList.FirstOrDefault()?.Lcs.Name)
                        }, panelDownList.Select(p => p.LastStatus).GetDiagnosticsHash());

                        // A failure while building or sending this message is caught and logged
                        // separately, so the original exception is still logged afterwards.
                        messageBroker.Send(config.NotificationTopic, new SituationCollection(new[] { message }));
                    }
                    catch (Exception utilsex)
                    {
                        Logger.Error(utilsex, "Error in FaultManagementTask");
                    }
                }
                // Runs for every exception, including a MultiPanelDownException that was already
                // handled above.
                Logger.Error(ex, "Error in FaultManagementTask");
            }
        }

        /// <summary>
        /// DeduplicationKey is uniqueKey followed by useCase, for example "abc" + "FaultManagement"
        /// gives "abcFaultManagement". A null uniqueKey concatenates as empty, which leaves just
        /// the use case. Type and subtype come from the first NotificationConfigs entry whose
        /// UseCase matches. If no entry matches, FirstOrDefault returns null and reading its
        /// property throws.
        /// </summary>
        private SituationMessage BuildSituationMessage(string useCase, List<Parameter> @params, string uniqueKey = null)
        {
            return new SituationMessage
            {
                Sender = new Sender
                {
                    Id = 1,
                    Description = "LcsEngine",
                    Type = new SenderType
                    {
                        Name = "LcsEngine",
                        Description = "LcsEngine"
                    }
                },
                DeduplicationKey = uniqueKey + useCase,
                SituationTime = Clock.Now,
                TypeCode = config.NotificationConfigs.FirstOrDefault(x => x.UseCase == useCase).SituationMessageType,
                SubTypeCode = config.NotificationConfigs.FirstOrDefault(x => x.UseCase == useCase).SituationMessageSubType,
                Parameters = @params,
                UsersId = new List<int>()
            };
        }
    }
}
