/*
 * Calls the service's HTTP endpoints through the fixture's client against the seed corridor, with
 * panels 101 to 104 and street id -2147483642. It covers device listing and supported commands,
 * corridor queries, storing and deleting scenarios, proposals built from a closure or from an
 * event, speed commands, and their error answers. Every test starts from reset data, and some mark
 * panels down through the fixture before calling.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Braroro.Calvavia.TC.LCSEngine.BusinessLogic;
using Braroro.Calvavia.TC.LCSEngine.Tasks;
using Braroro.Elvovia.TC.LCSEngine.Config;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Svc.LCSEngine.Tests
{
    [Collection(ServiceCollection.Name)]
    public class LCSControllerTests
    {
        /// <summary>
        /// This is the ModulesPanel JSON shape with ids as strings: panel 102 with module 1021
        /// crossed, which is a left closure.
        /// </summary>
        private const string LeftClosureOn102 = "[{\"PanelId\":\"102\",\"Modules\":[{\"ModuleId\":\"1021\",\"ImgTag\":\"LC_RED_CROSS\"}]}]";

        private readonly ServiceFixture fixture;

        public LCSControllerTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
        }

        /// <summary>
        /// The status is asserted before parsing, so a failing endpoint is reported by its status
        /// code rather than by a parse error.
        /// </summary>
        private async Task<JToken> GetJson(string url)
        {
            var response = await this.fixture.Client.GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        private Task<HttpResponseMessage> PostForm(string url, Dictionary<string, string> form)
        {
            return this.fixture.Client.PostAsync(url, new FormUrlEncodedContent(form));
        }

        [Fact]
        public async Task Start_HostsBothTasksAndListsTheDevices()
        {
            // Both background tasks must be registered as hosted services of the running host.
            var hosted = this.fixture.Factory.Services.GetServices<IHostedService>().ToList();
            Assert.Contains(hosted, s => s is CorridorCommandsTask);
            Assert.Contains(hosted, s => s is FaultManagementTask);

            var devices = await GetJson("/LCS");
            // The seed panels are listed in order as 101, 102, 103, 104.
            Assert.Equal(new[] { 101, 102, 103, 104 }, devices.Select(d => (int)d["id"]));

            var device = await GetJson("/LCS/" + ServiceFixture.PanelGuid(103));
            Assert.Equal(103, (int)device["id"]);
        }

        [Fact]
        public async Task SupportedCommands_StepFrom60UpToTheMaxDisplayableSpeed()
        {
            // Panel 104 shows at most 100, so the values step by 20 from 60 and stop at 100.
            var commands = await GetJson($"/LCS/{ServiceFixture.PanelGuid(104)}/SupportedCommands");
            var values = commands.Single()["SupportedCommandParameters"].Single()["SupportedValues"].Select(v => (string)v["Value"]);
            Assert.Equal(new[] { "60", "80", "100" }, values);

            // An unknown guid is expected to give an empty array, not an error status.
            Assert.Empty(await GetJson("/LCS/00000000-0000-0000-0000-000000000001/SupportedCommands"));
        }

        [Theory]
        [InlineData("/LCS/GetConfiguration?streetId=-2147483642", "$.Toggles[0].Panels[3].Lcs.Id", "104")]
        [InlineData("/LCS/GetCombinations?streetId=-2147483642", "$[0].Modules[0].ImgTag", "LC_RED_CROSS")]
        [InlineData("/LCS/GetSequences", "$[1].SequenceId", "2")]
        [InlineData("/LCS/GetPanelsByCorridor?streetId=-2147483642", "$[1]", "102")]
        public async Task CorridorQueries_AnswerFromTheDatabase(string url, string path, string expected)
        {
            // Each path is a JSONPath into the answer. For example, the fourth panel of the first
            // toggle is LCS 104, and the second panel of the corridor is 102.
            Assert.Equal(expected, (string)(await GetJson(url)).SelectToken(path));
        }

        [Theory]
        [InlineData("/LCS/GetConfiguration")]
        [InlineData("/LCS/GetModulesTagByStreet")]
        [InlineData("/LCS/GetCurrentData")]
        [InlineData("/LCS/DeleteScenario")]
        [InlineData("/LCS/GetProposalFromEvent?corridorId=-2147483642")]
        public async Task Queries_WithoutTheirKey_AreBadRequests(string url)
        {
            // Each URL lacks a required parameter. GetProposalFromEvent has a corridorId but no
            // eventCode.
            Assert.Equal(HttpStatusCode.BadRequest, (await this.fixture.Client.GetAsync(url)).StatusCode);
        }

        [Fact]
        public async Task SetScenario_StoresANewScenario()
        {
            // As the first scenario after Reset, it is answered with id 1.
            Assert.Equal("{\"message\":\"OK-1\"}", await this.fixture.SetScenario(LeftClosureOn102));

            // A streetId that is not a number makes the request a 400.
            var invalid = await PostForm("/LCS/SetScenario", new Dictionary<string, string> { ["streetId"] = "x" });
            Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        }

        [Fact]
        public async Task GetModulesTagByStreet_ShowsTheCurrentScenario()
        {
            await this.fixture.SetScenario(LeftClosureOn102);

            Assert.Equal("LC_RED_CROSS", (await this.fixture.ModuleTags())[1021]);
        }

        [Fact]
        public async Task GetScenarioPanelsByStreet_ShowsTheCurrentScenario()
        {
            await this.fixture.SetScenario(LeftClosureOn102);

            var panel = await GetJson($"/LCS/GetScenarioPanelsByStreet?streetId={ServiceFixture.StreetId}");
            Assert.Equal(1, (int)panel["scenarioId"]);
            Assert.Equal(102, (int)panel["panelId"]);
        }

        [Fact]
        public async Task GetCurrentData_ShowsWhatEachPanelShows()
        {
            await this.fixture.SetScenario(LeftClosureOn102);

            var panels = await GetJson($"/LCS/GetCurrentData?streetId={ServiceFixture.StreetId}");
            Assert.Equal(4, panels.Count());
            var panel102 = panels.Single(p => (int)p["PanelId"] == 102);
            Assert.Equal(1, (int)panel102["Scenario"]);
            Assert.Equal("LC_RED_CROSS", (string)panel102["Modules"][0]["ImgTag"]);
            // Panel 101 is outside the scenario, so its Scenario key must be present with a JSON
            // null value; a missing key would make the Type access throw.
            Assert.Equal(JTokenType.Null, panels.Single(p => (int)p["PanelId"] == 101)["Scenario"].Type);
        }

        [Fact]
        public async Task ForceUpdateScenario_StartsItThroughEmpath()
        {
            // The console is captured because the expected line is only written to the log.
            using var console = new ConsoleCapture();

            var response = await this.fixture.Client.GetAsync("/LCS/ForceUpdateScenario?scenarioId=7");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("TryForceEmpathRun scenario 7", console.Text);
        }

        [Fact]
        public async Task DeleteScenario_RemovesIt()
        {
            await this.fixture.SetScenario(LeftClosureOn102);

            // The first delete answers true and clears every tag; the second finds no scenario 1
            // and answers false.
            Assert.True((bool)await GetJson("/LCS/DeleteScenario?scenarioId=1"));
            Assert.Empty(await this.fixture.ModuleTags());
            Assert.False((bool)await GetJson("/LCS/DeleteScenario?scenarioId=1"));
        }

        /// <summary>
        /// Maps each panelId in the proposal's data to all the imgTags of its combinations,
        /// flattened in order. JToken keys are case-sensitive, so the lower-case names must match
        /// the answer.
        /// </summary>
        private static Dictionary<int, string[]> Tags(JToken proposal)
        {
            return proposal["data"].ToDictionary(p => (int)p["panelId"], p => p["combinations"].SelectMany(c => c["modules"]).Select(m => (string)m["imgTag"]).ToArray());
        }

        [Fact]
        public async Task ProposalScenario_CarriesTheClosureUpstreamWithSpeedLimits()
        {
            // A left closure on 102 is sent as form fields.
            var response = await PostForm("/LCS/ProposalScenario", new Dictionary<string, string>
            {
                ["StreetId"] = ServiceFixture.StreetId.ToString(),
                ["ModulesPanel"] = LeftClosureOn102
            });

            var tags = Tags(JToken.Parse(await response.Content.ReadAsStringAsync()));
            Assert.Equal(new[] { 102, 103 }, tags.Keys);
            // Panel 102 keeps its cross and limits its other two modules to 60, and panel 103 gets
            // the arrow and 80, one 20 step higher.
            Assert.Equal(new[] { "LC_RED_CROSS", "LIMIT_60", "LIMIT_60" }, tags[102]);
            Assert.Equal(new[] { "LC_YELLOW_RIGHT_ARROW", "LIMIT_80", "LIMIT_80" }, tags[103]);
        }

        [Fact]
        public async Task ProposalScenario_ErrorPaths()
        {
            var form = new Dictionary<string, string> { ["StreetId"] = ServiceFixture.StreetId.ToString() };
            // Without ModulesPanel the request is a 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await PostForm("/LCS/ProposalScenario", form)).StatusCode);

            // Panels 101 and 104 are down, so with the closure added, the proposal fails with a
            // 500 and the message below.
            this.fixture.SetPanelsStatus(2, 101, 104);
            form["ModulesPanel"] = LeftClosureOn102;
            var response = await PostForm("/LCS/ProposalScenario", form);

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Two or more devices are currently not available", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ProposalScenario_IsMadeWhenOmniaAnswersAnError()
        {
            // The config singleton is cast to its concrete class so the Omnia endpoint can be
            // changed for this test only.
            var config = (LCSEngineConfig)this.fixture.Factory.Services.GetRequiredService<ILCSEngineConfig>();
            var omnia = config.OmniaWsEndpoint;
            config.OmniaWsEndpoint = omnia + "/missing";
            try
            {
                var response = await PostForm("/LCS/ProposalScenario", new Dictionary<string, string>
                {
                    ["StreetId"] = ServiceFixture.StreetId.ToString(),
                    ["ModulesPanel"] = LeftClosureOn102
                });

                // The proposal is still made when Omnia answers with an error.
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }
            finally
            {
                // The endpoint is put back in finally because later tests share the same config
                // instance.
                config.OmniaWsEndpoint = omnia;
            }
        }

        [Fact]
        public async Task ProposalScenario_WorksAroundOneDownPanel()
        {
            // With 102 down, the closure is expected one panel upstream.
            this.fixture.SetPanelsStatus(2, 102);

            var response = await PostForm("/LCS/ProposalScenario", new Dictionary<string, string>
            {
                ["StreetId"] = ServiceFixture.StreetId.ToString(),
                ["ModulesPanel"] = LeftClosureOn102
            });

            var tags = Tags(JToken.Parse(await response.Content.ReadAsStringAsync()));
            Assert.Equal(new[] { 103, 104 }, tags.Keys);
            // Panel 103 takes the cross and the 60 limits, and panel 104 shows the arrow.
            Assert.Equal(new[] { "LC_RED_CROSS", "LIMIT_60", "LIMIT_60" }, tags[103]);
            Assert.Equal("LC_YELLOW_RIGHT_ARROW", tags[104][0]);
        }

        [Fact]
        public async Task GetProposalFromEvent_ClosesTheEventLanesAtTheClosestPanel()
        {
            // Event EV-ACC-001 is expected to close its lanes at panel 102, with the arrow one
            // panel upstream on 103.
            var tags = Tags(await GetJson($"/LCS/GetProposalFromEvent?eventCode=EV-ACC-001&corridorId={ServiceFixture.StreetId}"));

            Assert.Equal("LC_RED_CROSS", tags[102][0]);
            Assert.Equal("LC_YELLOW_RIGHT_ARROW", tags[103][0]);

            var noPanel = await this.fixture.Client.GetAsync($"/LCS/GetProposalFromEvent?eventCode=EV-ACC-002&corridorId={ServiceFixture.StreetId}");
            // For EV-ACC-002 no closest panel is found, and the answer carries that error text.
            Assert.Contains("Error searching for closest LCS", await noPanel.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SpeedCommands_ForEveryPanel_AreSmoothedIntoAScenarioByTheTestRun()
        {
            // Panels 101, 103 and 104 are asked for 120 and panel 102 for 60, one command per
            // panel.
            foreach (var panelId in new[] { 101, 103, 104 })
            {
                Assert.Equal(HttpStatusCode.OK, (await this.fixture.PostSpeed(panelId, 120)).StatusCode);
            }

            Assert.Equal(HttpStatusCode.OK, (await this.fixture.PostSpeed(102, 60)).StatusCode);
            // The Test endpoint with start=true processes the pending commands at once.
            Assert.Equal(HttpStatusCode.OK, (await this.fixture.Client.GetAsync("/LCS/Test?start=true")).StatusCode);

            var tags = await this.fixture.ModuleTags();
            // Panels 103 and 104 are stepped to 80 and 100 upstream of 102's 60, replacing the 120
            // asked for them; panel 101, downstream, keeps 120.
            Assert.Equal(new[] { "LIMIT_120", "LIMIT_60", "LIMIT_80", "LIMIT_100" }, new[] { tags[1011], tags[1021], tags[1031], tags[1041] });
            // Every command was consumed by that run.
            Assert.Empty(this.fixture.Factory.Services.GetRequiredService<ICorridorCommandRepository>().GetAll());
        }

        [Fact]
        public async Task CommandActivations_ErrorPaths()
        {
            var unknown = await this.fixture.Client.PostAsync("/LCS/00000000-0000-0000-0000-000000000001/CommandActivations",
                new StringContent("{\"CommandActivations\":[]}", Encoding.UTF8, "application/json"));
            // An unknown panel guid is refused even with an empty activation list.
            Assert.Contains("Panel not found", await unknown.Content.ReadAsStringAsync());

            // Two speeds sent in one request are refused with a 500.
            var twice = await this.fixture.PostSpeed(102, 60, 80);
            Assert.Equal(HttpStatusCode.InternalServerError, twice.StatusCode);
            Assert.Contains("Only one command is possible to activate", await twice.Content.ReadAsStringAsync());
        }
    }
}
