/*
 * Exposes HTTP endpoints for LCS panels: listing them, describing the speeds a panel can show,
 * queuing speed commands, and relaying lane-management data and scenario operations. Panel and LCS
 * lookups go through the engine agent. An accepted speed command is only added to the corridor
 * command repository, not applied here. Street and scenario actions forward to the lane management
 * service; they return 400 when a required query value is null and turn any exception into a
 * logged 500 problem response. When the service returns JSON text, it is parsed into a JsonElement
 * first, so the body is written as JSON rather than as a quoted string.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Braroro.Calvavia.TC.LCSEngine.BusinessLogic;
using Braroro.Elvovia.TC.LCSEngine.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using Braroro.Calvavia.TC.LCSEngine.Tasks;
using Braroro.Calvavia.TC.LCSEngine.Services;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement;
using Braroro.Calvavia.TC.LCSEngine.Utils;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;

namespace Braroro.Calvavia.TC.LCSEngine.Controllers
{
    public class LCSController : HostedControllerBase
    {

        private readonly ILCSEngineAgent lcsAgent;
        private readonly ICorridorCommandRepository corridorCommandRepository;
        private readonly ILCSEngineConfig config;
        private readonly LaneManagementService laneManagementService;
        private readonly ISituationInfoRepository situationInfoRepository;
        private readonly FaultManagementTask faultManagementTask;
        private readonly CorridorCommandsTask corridorCommandsTask;
        private readonly IDependencyResolver dependencyResolver;

        public LCSController(ILCSEngineAgent lcsAgent, ICorridorCommandRepository corridorCommandRepository, ILCSEngineConfig config, LaneManagementService laneManagementService, ISituationInfoRepository situationInfoRepository, IDependencyResolver dependencyResolver, CorridorCommandsTask corridorCommandsTask)
        {
            this.lcsAgent = lcsAgent;
            this.corridorCommandRepository = corridorCommandRepository;
            this.config = config;
            this.laneManagementService = laneManagementService;
            this.situationInfoRepository = situationInfoRepository;
            this.dependencyResolver = dependencyResolver;
            this.corridorCommandsTask = corridorCommandsTask;
            // The fault management task is looked up by its full type name as an IHostedService
            // and then cast, so the cast throws if another service type is registered under that
            // name.
            faultManagementTask = (FaultManagementTask)dependencyResolver.Resolve<IHostedService>(typeof(FaultManagementTask).FullName);
        }

        [HttpGet]
        [Route("[controller]/{guid?}")]
        [EnableCors("allowAny")]
        public IActionResult LCS(Guid? guid)
        {
            // Both sides are lowercased before comparing, so stored GUID strings match whatever
            // their case, provided they use the hyphenated form that Guid.ToString produces. When
            // nothing matches, null is passed to Ok.
            if (guid != null)
                return Ok(lcsAgent.SelectLCS().FirstOrDefault(c => c.GUID.ToLowerInvariant() == guid.Value.ToString().ToLowerInvariant()));
            return Ok(lcsAgent.SelectLCS());
        }

        [HttpGet()]
        [Route("[controller]/{guid}/[action]")]
        [EnableCors("allowAny")]
        public ActionResult<IEnumerable<SupportedCommand>> SupportedCommands(Guid guid)
        {
            var supportedCommands = new List<SupportedCommand>();

            // There are three outcomes. An unknown guid or a null maximum gives an empty list. A
            // known maximum gives one SPEED_CONTROL command whose SPEED values run from 60 upward
            // in SpeedsStep increments.
            if (lcsAgent.SelectMaxDisplayableLimitSpeedByPanel().TryGetValue(guid, out int? maxDisplayableLimitSpeed))
            {
                if (!maxDisplayableLimitSpeed.HasValue)
                    return supportedCommands;

                var supportedCommand = new SupportedCommand
                {
                    CommandType = "SPEED_CONTROL"
                };

                var parameter = new SupportedCommandParameter
                {
                    Parameter = "SPEED",
                    ParameterType = "INTEGER"
                };

                parameter.SupportedValues = new List<SupportedValue>();
                var speed = 60;

                // For example, a maximum of 90 with SpeedsStep 10 gives 60, 70, 80 and 90. A
                // maximum below 60 leaves the value list empty. SpeedsStep must be positive for
                // the loop to advance.
                while (speed <= maxDisplayableLimitSpeed.Value)
                {
                    parameter.SupportedValues.Add(new SupportedValue { Value = speed.ToString() });

                    speed += config.SpeedsStep;
                }

                supportedCommand.SupportedCommandParameters.Add(parameter);

                supportedCommands.Add(supportedCommand);

#pragma warning disable CA1062 // La convalida dell'argomento per il parametro applicabile non è esclusa
                // Only this populated result goes through serializerOptions, which keeps
                // PascalCase property names and drops null Detail values. The empty-list returns
                // use the default serialization.
                return Json(supportedCommands, serializerOptions);
#pragma warning restore CA1062 // La convalida dell'argomento per il parametro applicabile non è esclusa
            }

            return supportedCommands;
        }

        [HttpPost]
        [Route("[controller]/{guid}/[action]")]
        public ActionResult CommandActivations(Guid guid, [FromBody] CommandActivationsContainer commandActivationsContainer)
        {
            bool ok = false;
            string errorLog = "";

            var panel = lcsAgent.SelectCorridorPanels().FirstOrDefault(cp => cp.PanelGuid == guid);

            // -1 stands in for a missing panel, so the chain below reports a missing panel before
            // anything else is checked.
            var panelId = panel?.PanelId ?? -1;
            var corridorId = panel?.CorridorId ?? -1;

            if (panelId == -1)
                errorLog = $"Panel not found for <{guid}>";
            else if (corridorId == -1)
                errorLog = $"Corridor not found for panel <{guid}> <{panelId}";
            else if (commandActivationsContainer.CommandActivations.Count != 1)
                errorLog = $"Only one command is possible to activate";
            else
            {
                Logger.Debug($"Received command {JsonSerializer.Serialize(commandActivationsContainer.CommandActivations[0])}");

                // Takes the first parameter named exactly "SPEED" (case-sensitive). A missing
                // parameter list, a missing SPEED entry, or a value such as "80.5" all fail the
                // parse. This returns directly and does not go through the ok flag.
                if (!int.TryParse(commandActivationsContainer.CommandActivations[0].CommandParameters?.FirstOrDefault(p => p.Parameter.Equals("SPEED"))?.Value, out var speed))
                    return Problem("No numeric SPEED parameter in the command");

                // The command is only stored here, stamped with the receive time from Clock.Now.
                // Its start and stop times are copied unchanged from the request.
                corridorCommandRepository.Add(new CorridorCommand
                {
                    Speed = speed,
                    StartTime = commandActivationsContainer.CommandActivations[0].StartTime,
                    StopTime = commandActivationsContainer.CommandActivations[0].StopTime,
                    CorridorId = corridorId,
                    PanelGuid = guid,
                    PanelId = panelId,
                    ReceiveTimestampUTC = Clock.Now
                });

                ok = true;
            }

            // Problem with no status gives a 500 ProblemDetails response that carries the message
            // chosen above.
            if (!ok)
            {
                return Problem(errorLog);
            }
            else
            {
                return Ok();
            }
        }

        [HttpGet]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        public IActionResult GetConfiguration([FromQuery] int? streetId)
        {
            try
            {
                // A streetId that is missing, or that does not bind to a number, arrives as null.
                if (streetId == null)
                {
                    return BadRequest("StreetId is missing or invalid");
                }

                // The service returns JSON text. Deserializing it to JsonElement lets Ok write it
                // as structured JSON. Malformed text throws and ends up in the catch as a 500.
                var response = JsonSerializer.Deserialize<JsonElement>(laneManagementService.GetConfiguration(streetId.Value));
                return Ok(response);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Error while getting configuration");
                return Problem("Error while getting configuration");
            }
        }

        [HttpGet]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        public IActionResult GetCombinations([FromQuery] int? streetId)
        {
            try
            {
                if (streetId == null)
                {
                    return BadRequest("StreetId is missing or invalid");
                }

                // Follows the same pattern as GetConfiguration, including its log text and 500
                // message.
                var response = JsonSerializer.Deserialize<JsonElement>(laneManagementService.GetCombinations(streetId.Value));
                return Ok(response);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while getting configuration");
                return Problem("Error while getting configuration");
            }
        }

        [HttpGet]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        public IActionResult GetSequences()
        {
            try
            {
                // Takes no street filter. The sequences text is parsed and returned just like the
                // configuration.
                var response = JsonSerializer.Deserialize<JsonElement>(laneManagementService.GetSequences());
                return Ok(response);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while getting configuration");
                return Problem("Error while getting configuration");
            }
        }

        [HttpGet]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        public IActionResult GetModulesTagByStreet([FromQuery] int? streetId)
        {
            try
            {
                if (streetId == null)
                {
                    return BadRequest("StreetId is missing or invalid");
                }

                // The service result is returned as an object and serialized by the default
                // formatter, with no JSON text parsing.
                var response = laneManagementService.GetModulesTagByStreet(streetId.Value);
                return Ok(response);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while getting configuration");
                return Problem("Error while getting configuration");
            }
        }

        [HttpGet]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        public IActionResult GetScenarioPanelsByStreet([FromQuery] int? streetId)
        {
            try
            {
                if (streetId == null)
                {
                    return BadRequest("StreetId is missing or invalid");
                }

                // Same validation and error handling as the other street-based actions. Only the
                // service call differs.
                var response = laneManagementService.GetScenarioPanel(streetId.Value);
                return Ok(response);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while getting configuration");
                return Problem("Error while getting configuration");
            }
        }

        [HttpGet]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        public IActionResult GetPanelsByCorridor([FromQuery] int? streetId)
        {
            try
            {
                if (streetId == null)
                {
                    return BadRequest("StreetId is missing or invalid");
                }

                // The query value is named streetId, and it is what gets passed as the corridor
                // lookup key.
                var response = laneManagementService.GetPanelsByCorridor(streetId.Value);
                return Ok(response);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while getting configuration");
                return Problem("Error while getting configuration");
            }
        }

        [HttpGet]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        public async Task<IActionResult> GetCurrentData([FromQuery] int? streetId)
        {
            try
            {
                if (streetId == null)
                {
                    return BadRequest("StreetId is missing or invalid");
                }

                // The call is awaited inside the try, so a faulted service task is caught and
                // logged like the synchronous failures.
                var response = await laneManagementService.GetCurrentData(streetId.Value);
                return Ok(response);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while getting configuration");
                return Problem("Error while getting configuration");
            }
        }

        [HttpPost]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        [Consumes("application/x-www-form-urlencoded")]
        public IActionResult SetScenario([FromForm] Dto.LaneManagement.SetScenarioDto body)
        {
            try
            {
                // Form fields that fail binding or validation come back as a 400 carrying the
                // ModelState errors.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Starts from the street's configured matrix and only overrides module image tags
                // that the form supplies.
                var matrix = laneManagementService.CreateMatrixFromConfig(body.streetId);
                // ModulesPanel is JSON text for a list of panels, keyed here by PanelId parsed as
                // an int. A non-numeric id, a duplicate id or null JSON throws, and the catch
                // turns that into a 500.
                var panelDtos = Newtonsoft.Json.JsonConvert.DeserializeObject<List<PanelDto>>(body.ModulesPanel).ToDictionary(dto => Int32.Parse(dto.PanelId));

                // Each matrix entry is a tuple: Item2 carries the LCS and Item3 its modules.
                foreach (var panel in matrix)
                {
                    var lcs = panel.Item2;
                    var modules = panel.Item3;
                    Dictionary<int, Module> moduleDtos = null;

                    // Panels absent from the form keep every module tag from the configuration.
                    if(panelDtos.ContainsKey(lcs.Lcs.Id))   moduleDtos = panelDtos[lcs.Lcs.Id].Modules.ToDictionary(dto => Int32.Parse(dto.ModuleId));

                    if (moduleDtos != null)
                    {
                        foreach (var m in modules)
                        {
                            // For example, if the form has panel 12 with module 3 tagged "X",
                            // module 3 of the LCS with Id 12 takes "X". Its other modules keep
                            // their tags.
                            if (moduleDtos.TryGetValue(Int32.Parse(m.ModuleId), out var moduleDto))
                            {
                                m.ImgTag = moduleDto.ImgTag;
                            }
                        }
                    }
                }

                // The edited matrix, not the form data, is what the service stores. The response
                // reports the resulting scenario id as "OK-<id>".
                SetScenarioResultDto res = laneManagementService.SetScenario(matrix, body.scenarioId, body.streetId);

                return Ok(new { message = $"OK-{res.ScenarioId}" });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SetScenario");
                return Problem("Error during manage scenario");
            }
        }

        [HttpGet]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        public IActionResult ForceUpdateScenario([FromQuery] long scenarioId)
        {
            try
            {
                // A non-numeric scenarioId invalidates ModelState. A missing one binds as 0 and
                // still reaches the service.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The service call's outcome does not reach the response; any call that does not
                // throw returns 200.
                laneManagementService.TryForceEmpathRun(scenarioId);

                return Ok();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ForceUpdateScenario");
                return Problem("Error during manage scenario");
            }
        }

        [HttpPost]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        [Consumes("application/x-www-form-urlencoded")]
        public IActionResult ProposalScenario([FromForm] ProposalRequestDto body)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                var proposalData = laneManagementService.GenerateProposalScenario(body);

                return Ok(new { data = proposalData });
            }
            catch (MultiPanelDownException ex)
            {
                Logger.Error(ex, "ProposalScenario");
                return Problem(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProposalScenario");
                return Problem("Error during manage scenario");
            }
        }

        [HttpGet]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        public IActionResult DeleteScenario([FromQuery] int? scenarioId)
        {
            try
            {
                if (scenarioId == null)
                {
                    return BadRequest("ScenarioId is missing or invalid");
                }

                // Deletion is triggered by a GET. The service's return value is sent back
                // unchanged.
                var response = laneManagementService.DeleteScenario(scenarioId.Value);
                return Ok(response);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while getting configuration");
                return Problem("Error while getting configuration");
            }
        }

        [HttpGet]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        public IActionResult GetProposalFromEvent([FromQuery] string eventCode, int? corridorId, int? panelId)
        {
            try
            {
                if (string.IsNullOrEmpty(eventCode))
                {
                    return BadRequest("EventCode is missing or invalid");
                }

                // corridorId is required. panelId is optional and is passed to the service as null
                // when absent.
                if (corridorId == null)
                {
                    return BadRequest("CorridorId is missing or invalid");
                }

                var proposalData = laneManagementService.GetProposalFromEvent(eventCode, corridorId.Value, panelId);
                return Ok(new { data = proposalData });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "GetProposalFromEvent");
                // Unlike most actions here, the exception message is appended to the 500 problem
                // text.
                return Problem("Error during generate proposal: " + ex.Message);
            }
        }

        [HttpGet]
        [Route("[controller]/[action]")]
        [EnableCors("allowAny")]
        public IActionResult Test([FromQuery] bool start = false)
        {
            // When start is true, the corridor commands task is run first, within this request.
            if(start)
            {
                corridorCommandsTask.RunTask();
            }

            // Builds the matrix for a fixed scenario id, logs a header line and prints the matrix.
            // There is no try/catch, so any failure propagates out of the action.
            var matrix = laneManagementService.GenerateMatrixFromCurrentScenario(-2147483642);
            Logger.Debug($"Current matrix scenario");
            laneManagementService.PrintMatrix(matrix);

            return Ok();
        }

        /// <summary>
        /// This is a static instance shared by every request. Only SupportedCommands uses it.
        /// </summary>
        private static readonly JsonSerializerOptions serializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
    }
}
