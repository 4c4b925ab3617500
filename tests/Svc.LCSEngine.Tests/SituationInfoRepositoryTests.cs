/*
 * Checks the situation infos that ISituationInfoRepository derives from a scenario posted through
 * the service's HTTP endpoint on the reset seed.
 */
using System.Linq;
using System.Threading.Tasks;
using Braroro.Calvavia.TC.LCSEngine.BusinessLogic;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Svc.LCSEngine.Tests
{
    [Collection(ServiceCollection.Name)]
    public class SituationInfoRepositoryTests
    {
        private readonly ServiceFixture fixture;

        public SituationInfoRepositoryTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
        }

        [Fact]
        public async Task TheMostUpstreamPanel_NamesItsOwnArc_AndTheLowestLimitOfARowCounts()
        {
            // Panel 104 closes lanes 1 and 2 and limits lane 3 to 60; panel 101 shows 100 and 80.
            await this.fixture.SetScenario("[{\"PanelId\":\"104\",\"Modules\":[{\"ModuleId\":\"1041\",\"ImgTag\":\"LC_RED_CROSS\"},{\"ModuleId\":\"1042\",\"ImgTag\":\"LC_RED_CROSS\"},{\"ModuleId\":\"1043\",\"ImgTag\":\"LIMIT_60\"}]},"
                + "{\"PanelId\":\"101\",\"Modules\":[{\"ModuleId\":\"1011\",\"ImgTag\":\"LIMIT_100\"},{\"ModuleId\":\"1012\",\"ImgTag\":\"LIMIT_80\"}]}]");
            var repository = this.fixture.Factory.Services.GetRequiredService<ISituationInfoRepository>();

            // Only one lane-closure situation is expected, named after panel 104 and its arc.
            var closure = repository.GetLaneOpenSituationInfos().Single();
            Assert.Equal("laneClosure_1_104_ARC-205", closure.SituationId);
            // Three lanes with two crosses leave one operational lane.
            Assert.Equal(1, closure.NumberOfOperationalLanes);

            var speeds = repository.GetSpeedReductionSituationInfos().ToDictionary(s => s.SituationId, s => s.MaxSpeed);
            // Each row reports its lowest limit: 60 for panel 104 and 80, not 100, for panel 101.
            Assert.Equal(60, speeds["speedReduction_1_104_ARC-205"]);
            Assert.Equal(80, speeds["speedReduction_1_101_ARC-202"]);
        }
    }
}
