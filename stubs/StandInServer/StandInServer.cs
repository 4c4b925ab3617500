// Stand-in for the outside servers that the service calls:
// - Omnia web service: GET /omnia?request=currentdata&streetId=N answers what each panel of the corridor shows,
//   computed through the data layer stand-in from the working file of the stand-in database;
// - Empath, which drives the panels: POST /empath/scenarioStart?id=N is answered 200 and logged.
using System.Data;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine.LaneManagement;
using Braroro.Elvovia.TC.Libs.DataLayer.Mistic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    public static class StandInServer
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton<MisticDatabase>();
            builder.Services.AddSingleton<MisticAgent>();

            var app = builder.Build();
            app.MapGet("/omnia", (string request, int streetId, MisticAgent agent) =>
                request == "currentdata" ? Results.Text(CurrentData(agent, streetId).ToString(), "application/json") : Results.BadRequest());
            app.MapPost("/empath/scenarioStart", (long id) =>
            {
                app.Logger.LogInformation("Empath: scenario {ScenarioId} started", id);
                return Results.Ok();
            });
            return app;
        }

        /// <summary>
        /// For each panel of the corridor: its status, snapshot, the current scenario when the panel is in it, and its modules' tags.
        /// </summary>
        private static JArray CurrentData(ILaneManagementAgent agent, int streetId)
        {
            var moduleTags = agent.GetModulesTagByStreet(streetId);
            var scenarioPanels = agent.GetScenarioPanel(streetId).ToList();

            return new JArray(agent.GetCurrentLCSData(streetId).Rows.Cast<DataRow>().Select(row =>
            {
                var panelId = row.Field<int>("panelId");
                return new JObject
                {
                    { "PanelId", panelId },
                    { "Status", row.Field<string>("VmsStatusDescription") },
                    { "Scenario", scenarioPanels.FirstOrDefault(s => s.PanelId == panelId)?.ScenarioId },
                    { "Snapshot", row.Field<string>("Snapshot") },
                    { "Modules", new JArray(moduleTags.Where(t => t.PanelId == panelId).Select(t => new JObject { { "ModuleId", t.ModuleId }, { "ImgTag", t.ImgTag } })) }
                };
            }));
        }
    }
}
