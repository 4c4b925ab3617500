/*
 * Checks that /Events/Events publishes the scenario now shown on the seed corridor as a
 * lane-closure record and a speed-reduction record. It expects JSON by default, and a DATEX II
 * d2LogicalModel when the request asks for XML.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xunit;

namespace Svc.LCSEngine.Tests
{
    [Collection(ServiceCollection.Name)]
    public class EventsControllerTests
    {
        private readonly ServiceFixture fixture;

        public EventsControllerTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
        }

        [Fact]
        public async Task Events_PublishTheClosureAndTheSpeedReductionShownNow()
        {
            // Panel 102 has module 1021 crossed and modules 1022 and 1023 limited to 60; as the
            // first scenario after Reset it gets id 1.
            await this.fixture.SetScenario("[{\"PanelId\":\"102\",\"Modules\":[{\"ModuleId\":\"1021\",\"ImgTag\":\"LC_RED_CROSS\"},{\"ModuleId\":\"1022\",\"ImgTag\":\"LIMIT_60\"},{\"ModuleId\":\"1023\",\"ImgTag\":\"LIMIT_60\"}]}]");

            var json = await (await this.fixture.Client.PostAsync("/Events/Events", null)).Content.ReadAsStringAsync();
            // The record ids join scenario id 1, panel 102 and ARC-203, the externalId asserted in
            // the XML below. With one of the three modules crossed, two operational lanes are
            // expected.
            Assert.Contains("\"laneClosure_1_102_ARC-203\"", json);
            Assert.Contains("\"numberOfOperationalLanes\":2", json);
            Assert.Contains("\"speedReduction_1_102_ARC-203\"", json);
            Assert.Contains("\"temporarySpeedLimit\":60", json);

            // This is the same POST, with an Accept header of application/xml, which ASP.NET Core
            // content negotiation uses to choose the XML formatter.
            var request = new HttpRequestMessage(HttpMethod.Post, "/Events/Events");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
            var xml = await (await this.fixture.Client.SendAsync(request)).Content.ReadAsStringAsync();
            Assert.Contains("<d2LogicalModel", xml);
            Assert.Contains("<situationRecord xsi:type=\"RoadOrCarriagewayOrLaneManagement\" id=\"laneClosure_1_102_ARC-203\"", xml);
            Assert.Contains("externalId=\"ARC-203\"", xml);
        }
    }
}
