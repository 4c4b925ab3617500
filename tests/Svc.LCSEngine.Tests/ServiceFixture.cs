using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Braroro.Calvavia.TC.LCSEngine;
using Braroro.Calvavia.TC.LCSEngine.Tasks;
using Braroro.Elvovia.TC.Libs.DataLayer.Mistic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Svc.LCSEngine.Tests
{
    /// <summary>
    /// The service as Program.Main starts it (DependencyFactory, appsettings.json), on a working copy of the seed,
    /// with the Omnia/Empath stand-in server on a free loopback port. Timers are pushed out: tests run the tasks themselves.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const int StreetId = -2147483642;

        /// <summary>
        /// Five levels up from bin/&lt;configuration&gt;/&lt;framework&gt;/ of the test project. A
        /// change to the output path moves this root.
        /// </summary>
        private static readonly string repositoryRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        private readonly string seedFile = Path.Combine(repositoryRoot, "stubs/data/mistic-seed.json");
        private readonly WebApplication standInServer;

        public ServiceFixture()
        {
            // A fresh temp directory per fixture, so the seed file itself is never written and
            // runs don't share a working file.
            this.DataFile = Path.Combine(Path.GetTempPath(), $"lcsengine-tests-{Guid.NewGuid():N}", "mistic.json");
            // Port 0 lets the OS pick a free port. Urls holds the real one only after StartAsync.
            this.standInServer = StandInServer.StandInServer.Create(new[]
            {
                "--contentRoot", Path.Combine(repositoryRoot, "stubs/StandInServer"), "--urls", "http://127.0.0.1:0", "--Mistic:DataFile", this.DataFile
            });
            // Waited on because a constructor can't await.
            this.standInServer.StartAsync().Wait();
            var standInUrl = this.standInServer.Urls.First();

            // Program.Main takes no arguments, so the content root (src/, with appsettings.json) comes from the environment.
            Environment.SetEnvironmentVariable("ASPNETCORE_CONTENTROOT", Path.Combine(repositoryRoot, "src"));
            // Added after appsettings.json, so these keys override it. Due times of one hour keep
            // the timers from firing during a run.
            this.Factory = new WebApplicationFactory<DependencyFactory>().WithWebHostBuilder(builder =>
                builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["Mistic:DataFile"] = this.DataFile,
                    ["LCSEngine:OmniaWsEndpoint"] = standInUrl + "/omnia",
                    ["LCSEngine:EmpathUri"] = standInUrl + "/empath/",
                    ["LCSEngine:Timer:DueTime"] = "01:00:00",
                    ["FaultManagementTask:Timer:DueTime"] = "01:00:00"
                })));
            this.Client = this.Factory.CreateClient();
        }

        public string DataFile { get; }

        public WebApplicationFactory<DependencyFactory> Factory { get; }

        public HttpClient Client { get; }

        /// <summary>
        /// Back to the seed: no scenario, every panel up, nothing kept by the fault management.
        /// </summary>
        public void Reset()
        {
            var seed = JObject.Parse(File.ReadAllText(this.seedFile));
            this.EditData(data =>
            {
                // The seed replaces the content of the same object, since Update stores what the
                // delegate returns.
                data.RemoveAll();
                data.Merge(seed);
            });
            // These stores are static and outlive each test, so they are emptied here too.
            FaultManagementTask.ScenarioMatrixStorageDownPanel.Clear();
            FaultManagementTask.ScenarioMatrixCaseZeroStorage.Clear();
        }

        /// <summary>
        /// Puts panels down (status 2) or up (status 1) as a user does, by editing the working file.
        /// </summary>
        public void SetPanelsStatus(int status, params int[] panelIds)
        {
            this.EditData(data =>
            {
                foreach (var diagnostic in data["DiagnosticStatuses"].Where(s => panelIds.Any(id => ((string)s["AssociatedAsset"]).EndsWith(id.ToString()))))
                {
                    diagnostic["Status"] = status;
                }
            });
        }

        /// <summary>
        /// Edits the working file under the lock of the database stand-in, so that no read of the service sees half of it.
        /// </summary>
        private void EditData(Action<JObject> edit)
        {
            this.Factory.Services.GetRequiredService<MisticDatabase>().Update(data =>
            {
                edit(data);
                return data;
            });
        }

        /// <summary>
        /// The tag of each module in the corridor's current scenario, as the service answers it.
        /// </summary>
        public async Task<Dictionary<int, string>> ModuleTags()
        {
            // The service answers in camelCase.
            var tags = JArray.Parse(await this.Client.GetStringAsync($"/LCS/GetModulesTagByStreet?streetId={StreetId}"));
            return tags.ToDictionary(t => (int)t["moduleId"], t => (string)t["imgTag"]);
        }

        /// <summary>
        /// The last GUID group needs 12 hex digits, so the id must have exactly three digits, as
        /// 101 to 104 do.
        /// </summary>
        public static string PanelGuid(int panelId) => $"3f2a1c10-5b6e-4d7a-9c01-a1b2c3d4e{panelId}";

        public async Task<string> SetScenario(string modulesPanel)
        {
            var response = await this.Client.PostAsync("/LCS/SetScenario", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["streetId"] = StreetId.ToString(),
                ["ModulesPanel"] = modulesPanel
            }));
            // The body comes back whatever the status code, so tests can check error texts.
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Posts SPEED_CONTROL commands for a panel, as a client of CommandActivations does.
        /// </summary>
        public Task<HttpResponseMessage> PostSpeed(int panelId, params int[] speeds)
        {
            var activations = string.Join(",", speeds.Select(s =>
                $"{{\"CommandType\":\"SPEED_CONTROL\",\"StartTime\":\"2026-01-01T00:00:00Z\",\"StopTime\":\"2026-01-01T01:00:00Z\",\"CommandParameters\":[{{\"Parameter\":\"SPEED\",\"Value\":\"{s}\"}}]}}"));
            return this.Client.PostAsync($"/LCS/{PanelGuid(panelId)}/CommandActivations",
                new StringContent($"{{\"CommandActivations\":[{activations}]}}", Encoding.UTF8, "application/json"));
        }

        public void Dispose()
        {
            this.Factory.Dispose();
            this.standInServer.DisposeAsync().AsTask().Wait();
        }
    }

    /// <summary>
    /// Every class in this collection shares one fixture, and xUnit runs them one after another, so
    /// the shared working file and static stores aren't raced.
    /// </summary>
    [CollectionDefinition(Name)]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
        public const string Name = "service";
    }
}
