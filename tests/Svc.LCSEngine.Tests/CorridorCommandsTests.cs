/*
 * Exercises the speed-command path of the service through its container and HTTP client: the
 * smoother's stepping of speeds upstream, removal of stored commands by corridor, and what one run
 * of CorridorCommandsTask does with pending commands. Each test starts from the fixture's reset
 * data and an empty command repository, and drives the task by calling RunTask directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Calvavia.TC.LCSEngine.BusinessLogic;
using Braroro.Calvavia.TC.LCSEngine.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Svc.LCSEngine.Tests
{
    /// <summary>
    /// Speed commands: the smoother, the command repository and the branches of CorridorCommandsTask.
    /// </summary>
    [Collection(ServiceCollection.Name)]
    public class CorridorCommandsTests
    {
        private readonly ServiceFixture fixture;
        private readonly ICorridorCommandRepository repository;

        /// <summary>
        /// The fixture is shared by every test class of the collection, so its data is reset first
        /// and then every stored command is removed, leaving no commands from an earlier test to be
        /// counted here.
        /// </summary>
        public CorridorCommandsTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
            this.repository = fixture.Factory.Services.GetRequiredService<ICorridorCommandRepository>();
            this.repository.Remove(this.repository.GetAll());
        }

        /// <summary>
        /// The guid comes from ServiceFixture.PanelGuid, so it matches the seed panel with that id,
        /// and the corridor defaults to the seed corridor; Command(102, 60, 7) is the one a removal
        /// for the seed corridor must leave.
        /// </summary>
        private static CorridorCommand Command(int panelId, int speed, long corridorId = ServiceFixture.StreetId)
        {
            return new CorridorCommand(panelId, new Guid(ServiceFixture.PanelGuid(panelId)), speed) { CorridorId = corridorId };
        }

        // panel 104 shows at most 100, the others 120
        [Theory]
        [InlineData("102:60", "104:100,103:80,102:60")]
        [InlineData("103:80", "104:100,103:80")]
        [InlineData("103:100", "103:100")]
        [InlineData("101:60", "103:100,102:80,101:60")]
        [InlineData("104:60,103:100,102:60", "104:60,103:60,102:60")]
        public void Smooth_StepsTheSpeedsUpstream(string commands, string smoothed)
        {
            // Higher ids lie upstream and are listed first. In "102:60", 103 gets 80 and 104 gets
            // 100, each 20 above the panel below it. In "103:100" and "101:60", no command is
            // added where the next step would reach 120. In the last case, 103 sits between two
            // panels asked for 60 and is lowered from 100 to 60.
            var smoother = this.fixture.Factory.Services.GetRequiredService<ICorridorCommandsSmoother>();
            // "104:60,103:100" becomes two commands for the seed corridor, one per comma-separated
            // "panel:speed" pair.
            var input = commands.Split(',').Select(c => c.Split(':')).Select(c => Command(int.Parse(c[0]), int.Parse(c[1])));

            var result = smoother.Smooth(input);

            // The result is joined back into "panel:speed" text, so both the speeds and their
            // order are compared.
            Assert.Equal(smoothed, string.Join(",", result.Select(c => $"{c.PanelId}:{c.Speed}")));
        }

        [Fact]
        public void RemoveByCorridorId_RemovesThatCorridorsCommandsOnly()
        {
            this.repository.Add(Command(102, 60));
            this.repository.Add(Command(102, 60, 7));

            this.repository.RemoveByCorridorId(ServiceFixture.StreetId);

            // Single throws unless exactly one command is left, and that command must belong to
            // corridor 7.
            Assert.Equal(7, this.repository.GetAll().Single().CorridorId);
        }

        [Fact]
        public async Task ACommandForOnePanel_WaitsTenSecondsBeforeItIsProcessed()
        {
            await this.fixture.PostSpeed(102, 60);

            // One run right after a single panel's command is posted: the test expects nothing
            // shown on any module and the command still stored for a later run.
            this.fixture.Factory.Services.GetRequiredService<CorridorCommandsTask>().RunTask();

            Assert.Empty(await this.fixture.ModuleTags());
            Assert.Single(this.repository.GetAll());
        }

        [Fact]
        public async Task AnUnchangedScenario_IsRefreshedNotSetAgain()
        {
            var task = this.fixture.Factory.Services.GetRequiredService<CorridorCommandsTask>();
            // Both rounds post 100 to all four seed panels and run the task, so the second round
            // finds the first round's speeds already applied.
            foreach (var round in new[] { 1, 2 })
            {
                foreach (var panelId in new[] { 101, 102, 103, 104 })
                {
                    await this.fixture.PostSpeed(panelId, 100);
                }

                task.RunTask();
            }

            var scenarios = JObject.Parse(File.ReadAllText(this.fixture.DataFile))["Scenarios"];
            Assert.Equal(JTokenType.Date, scenarios.Single()["StopTime"].Type);
            // The commands of both rounds are gone from the repository, so the unchanged round was
            // still consumed.
            Assert.Empty(this.repository.GetAll());
        }
    }
}
