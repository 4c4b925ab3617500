using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Calvavia.TC.LCSEngine.Tasks;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine;
using Braroro.Elvovia.TC.Libs.DataLayer.Mistic;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Svc.LCSEngine.Tests
{
    [Collection(ServiceCollection.Name)]
    public class FaultManagementTaskTests
    {
        private readonly ServiceFixture fixture;
        private readonly FaultManagementTask task;

        public FaultManagementTaskTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
            // The task is resolved from the shared host and run by hand through ForceExecuteTask,
            // so each test controls exactly when a pass happens.
            this.task = fixture.Factory.Services.GetRequiredService<FaultManagementTask>();

            // a left closure on panel 102, announced by an arrow on 103
            var modules = new List<ModulePanelList>
            {
                new ModulePanelList { PanelId = 102, ModuleId = 1021, ImgTag = "LC_RED_CROSS" },
                new ModulePanelList { PanelId = 103, ModuleId = 1031, ImgTag = "LC_YELLOW_RIGHT_ARROW" }
            };
            // The scenario is stored directly through the agent, with a null first argument,
            // rather than through the HTTP endpoint.
            fixture.Factory.Services.GetRequiredService<ILCSEngineAgent>().SetScenario(null, new List<int> { 102, 103 }, modules);
        }

        /// <summary>
        /// Runs one pass and returns everything written to the console during it. The text is read
        /// before the using scope ends, because Dispose puts the previous Console.Out back.
        /// </summary>
        private string Tick()
        {
            using var console = new ConsoleCapture();
            this.task.ForceExecuteTask();
            return console.Text;
        }

        [Fact]
        public async Task OnePanelDown_MovesItsClosureUpstream_AndRestoresItWhenBack()
        {
            // Only panel 102 goes down.
            this.fixture.SetPanelsStatus(2, 102);

            var log = Tick();

            var tags = await this.fixture.ModuleTags();
            // Each item moves one panel upstream: the cross leaves 1021 for 1031 on panel 103, and
            // the arrow goes from 1031 to 1041 on panel 104.
            Assert.Equal("LC_RED_CROSS", tags[1031]);
            Assert.Equal("LC_YELLOW_RIGHT_ARROW", tags[1041]);
            Assert.False(tags.ContainsKey(1021));
            // The notification for a single down panel carries SubTypeCode 1 and the panel id as a
            // string parameter.
            Assert.Contains("\"SubTypeCode\":1,\"Parameters\":[{\"Name\":\"PanelId\",\"Value\":\"102\"}", log);

            // Panel 102 is back, and the next pass is expected to put the original layout back.
            this.fixture.SetPanelsStatus(1, 102);
            Tick();

            tags = await this.fixture.ModuleTags();
            Assert.Equal("LC_RED_CROSS", tags[1021]);
            Assert.Equal("LC_YELLOW_RIGHT_ARROW", tags[1031]);
        }

        [Fact]
        public async Task AFirstCorridorWithNothingToRestore_LeavesTheNextOneChecked()
        {
            // a corridor of one panel before the seed one, showing a scenario
            this.fixture.Factory.Services.GetRequiredService<MisticDatabase>().Update(data =>
            {
                ((JArray)data["Corridors"]).Insert(0, JObject.Parse("{'StreetName':'A4 Westbound','StreetId':-2147483641,'Toggles':[{'Id':2,'Panels':[{'Offset':1000," +
                    "'Snapshot':'snapshots/lcs501.png','Lcs':{'Id':501,'Guid':'3f2a1c10-5b6e-4d7a-9c01-a1b2c3d4e501','Name':'A4 Westbound LCS km 1.0'," +
                    "'Groups':[{'Id':5011,'Position':1,'MaxDisplayableLimitSpeed':120,'Modules':[{'ModuleId':'5011','Position':1}]}]}}]}]}"));
                ((JArray)data["DiagnosticStatuses"]).Add(JObject.Parse("{'AssociatedAsset':'3f2a1c10-5b6e-4d7a-9c01-a1b2c3d4e501','Status':1,'Description':'Operational'}"));
                return data;
            });
            // Panel 501 shows a scenario and stays operational, so this corridor has nothing to
            // restore.
            this.fixture.Factory.Services.GetRequiredService<ILCSEngineAgent>().SetScenario(null, new List<int> { 501 },
                new List<ModulePanelList> { new ModulePanelList { PanelId = 501, ModuleId = 5011, ImgTag = "LIMIT_80" } });
            this.fixture.SetPanelsStatus(2, 102);

            Tick();

            // The seed corridor, with 102 down, must still have its closure moved to 103 even
            // though a corridor with nothing to do comes first.
            Assert.Equal("LC_RED_CROSS", (await this.fixture.ModuleTags())[1031]);
        }

        [Fact]
        public async Task ACaseZeroScenarioOnTheFirstPanel_IsSetAgainWhenThePanelIsBack()
        {
            // ScenarioMatrixCaseZeroStorage is static, so the test writes to it through the class
            // rather than the task instance; here it marks panel 101, the first seed panel.
            FaultManagementTask.ScenarioMatrixCaseZeroStorage.Add(101);

            Tick();

            // With 101 operational, one pass empties the storage and leaves the constructor's
            // cross on 1021 in place.
            Assert.Empty(FaultManagementTask.ScenarioMatrixCaseZeroStorage);
            Assert.Equal("LC_RED_CROSS", (await this.fixture.ModuleTags())[1021]);
        }

        [Fact]
        public async Task TwoPanelsDown_DeleteTheScenario_AndNotifyNoFaultManagement()
        {
            // Two adjacent panels, 102 and 103, are down.
            this.fixture.SetPanelsStatus(2, 103, 102);

            var log = Tick();

            // No module shows anything, so the scenario is expected to be deleted instead of
            // moved.
            Assert.Empty(await this.fixture.ModuleTags());
            Assert.Contains("Message sent on Notifications.Situations", log);
            // The panel ids come out as "102,103" although they were marked down as 103 then 102.
            // SubTypeCode 2 and the corridor name are sent to the Notifications.Situations topic.
            Assert.Contains("\"SubTypeCode\":2,\"Parameters\":[{\"Name\":\"PanelId\",\"Value\":\"102,103\"},{\"Name\":\"CorridorName\",\"Value\":\"A4 Eastbound LCS km 2.0\"}]", log);
            // Exactly one entry of ScenarioMatrixStorageDownPanel must be keyed by the seed
            // corridor.
            Assert.Single(FaultManagementTask.ScenarioMatrixStorageDownPanel, s => s.ContainsKey(ServiceFixture.StreetId));
        }
    }
}
