using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Calvavia.TC.LCSEngine.Tasks;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine;
using Microsoft.Extensions.DependencyInjection;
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
            this.task = fixture.Factory.Services.GetRequiredService<FaultManagementTask>();

            // a left closure on panel 102, announced by an arrow on 103
            var modules = new List<ModulePanelList>
            {
                new ModulePanelList { PanelId = 102, ModuleId = 1021, ImgTag = "LC_RED_CROSS" },
                new ModulePanelList { PanelId = 103, ModuleId = 1031, ImgTag = "LC_YELLOW_RIGHT_ARROW" }
            };
            fixture.Factory.Services.GetRequiredService<ILCSEngineAgent>().SetScenario(null, new List<int> { 102, 103 }, modules);
        }

        private string Tick()
        {
            using var console = new ConsoleCapture();
            this.task.ForceExecuteTask();
            return console.Text;
        }

        [Fact]
        public async Task OnePanelDown_MovesItsClosureUpstream_AndRestoresItWhenBack()
        {
            this.fixture.SetPanelsStatus(2, 102);

            var log = Tick();

            var tags = await this.fixture.ModuleTags();
            Assert.Equal("LC_RED_CROSS", tags[1031]);
            Assert.Equal("LC_YELLOW_RIGHT_ARROW", tags[1041]);
            Assert.False(tags.ContainsKey(1021));
            Assert.Contains("\"SubTypeCode\":1,\"Parameters\":[{\"Name\":\"PanelId\",\"Value\":\"102\"}", log);

            this.fixture.SetPanelsStatus(1, 102);
            Tick();

            tags = await this.fixture.ModuleTags();
            Assert.Equal("LC_RED_CROSS", tags[1021]);
            Assert.Equal("LC_YELLOW_RIGHT_ARROW", tags[1031]);
        }

        [Fact]
        public async Task TwoPanelsDown_DeleteTheScenario_AndNotifyNoFaultManagement()
        {
            this.fixture.SetPanelsStatus(2, 103, 102);

            var log = Tick();

            Assert.Empty(await this.fixture.ModuleTags());
            Assert.Contains("Message sent on Notifications.Situations", log);
            Assert.Contains("\"SubTypeCode\":2,\"Parameters\":[{\"Name\":\"PanelId\",\"Value\":\"102,103\"},{\"Name\":\"CorridorName\",\"Value\":\"A4 Eastbound LCS km 2.0\"}]", log);
            Assert.Single(FaultManagementTask.ScenarioMatrixStorageDownPanel, s => s.ContainsKey(ServiceFixture.StreetId));
        }
    }
}
