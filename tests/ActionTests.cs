/*
 * Runs one xUnit test per back-end action by calling the controller directly through Call, which
 * fakes a request carrying the API key in its Authorization header. Each test creates its own key,
 * and so its own tenant, so rows from other tests never match its queries. Results are read back
 * through ScContext or by reloading a Worker by id. Tests that store sessions or workers first set
 * the shared static MvcApplication.ConsolidationMode to 0, because that value changes what the
 * actions store.
 */
using IxraVex;
using IxraVex.Controllers;
using Newtonsoft.Json;
using Shared;
using Shared.SmartScale;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// One test for each action of the back end.
    /// </summary>
    public class ActionTests
    {
        [Fact]
        public void HomeRedirectsToThePortal()
        {
            // The path of the data-host URL is expected to be kept on the portal host, as a
            // permanent redirect.
            var result = Assert.IsType<RedirectResult>(Call.Controller(new HomeController(), null, "http://scale-data.example.com/Home/Index").Index());

            Assert.True(result.Permanent);
            Assert.Equal("http://scale-portal.example.com/Home/Index", result.Url);
        }

        [Fact]
        public void IndexShowsThePage()
        {
            // A null key sends no Authorization header, so the page is expected to need none.
            Assert.IsType<ViewResult>(Call.Controller(new DataController(), null).Index());
        }

        [Fact]
        public void TestCountsTheActiveKeys()
        {
            // One active and one inactive key make sure the count is filtered. The expected number
            // is read from the database because keys from other tests share the table.
            Call.Key();
            Call.Key(isActive: false);
            int active;
            using (ScContext ctx = new ScContext())
            {
                active = ctx.EndPointKeys.Count(k => k.IsActive);
            }

            Assert.Equal("Active EndPoint configurations: " + active, Call.Data(Call.Controller(new DataController(), null).Test()));
        }

        [Fact]
        public void GetMasterUtcTimeSendsTheUtcTime()
        {
            string content = Assert.IsType<ContentResult>(Call.Controller(new DataController(), null).GetMasterUtcTime()).Content;

            // RoundtripKind keeps the kind the string states, so only a time written with a
            // trailing Z parses as Utc and passes the next check.
            DateTime time = DateTime.Parse(content, null, System.Globalization.DateTimeStyles.RoundtripKind);
            Assert.Equal(DateTimeKind.Utc, time.Kind);
            Assert.True(Math.Abs((DateTime.UtcNow - time).TotalSeconds) < 10);
        }

        [Fact]
        public void SetSessionStateStoresTheReportAndTheGapRow()
        {
            MvcApplication.ConsolidationMode = 0;
            EndPointKey key = Call.Key();
            Worker worker = Call.Worker(key.Tenant);

            // Mode 0 is below 2, so the back end itself is expected to store the report.
            var result = Call.Controller(new DataController(), key.ApiKey).SetSessionState(new SessionState() { WorkerId = worker.Id, LocalTime = Call.Now, SessionCountAll = 3, SessionCountConnected = 2, SessionCountDiconnected = 1, Load = 500 });

            Assert.Equal("Success", Call.Data(result));
            // The tenant has no earlier row, so a gap row one minute before the report is expected
            // alongside it.
            Assert.Equal(new[] { Call.Now.AddMinutes(-1), Call.Now }, Call.SessionTimes(key.Tenant));
            Worker stored = new Worker(worker.Id);
            // The report's four counts are also expected on the worker's Last fields.
            Assert.Equal(new[] { 3, 2, 1, 500 }, new[] { stored.LastSessionCountAll, stored.LastSessionCountConnected, stored.LastSessionCountDiconnected, stored.LastSessionLoad });
            Assert.NotNull(stored.LastSessionDataUtc);
        }

        [Fact]
        public void SetCitrixWorkerInfoUpdatesTheWorkerAndClearsAMetRequest()
        {
            EndPointKey key = Call.Key();
            // A pending "On" request with two retries; the report below says the worker is On, so
            // the request counts as met.
            Worker worker = Call.Worker(key.Tenant, w => { w.UpdatePowerState = "On"; w.UpdatePowerStateDate = DateTime.UtcNow; w.UpdatePowerRetryCount = 2; });

            var result = Call.Controller(new DataController(), key.ApiKey).SetCitrixWorkerInfo(new List<CitrixWorkerInfo>() { new CitrixWorkerInfo() { Id = worker.Id, Name = "CORP\\host1", IsInMaintenance = true, CurrentPowerState = "On", LastUpdateUtc = Call.Now } });

            Assert.Equal("Success", Call.Data(result));
            Worker stored = new Worker(worker.Id);
            // The domain prefix before the backslash is expected to be dropped: "CORP\host1"
            // becomes "host1".
            Assert.Equal("host1", stored.Name);
            Assert.True(stored.IsInMaintenance);
            // A met request is expected to be cleared completely: state, date and retry count.
            Assert.Null(stored.UpdatePowerState);
            Assert.Null(stored.UpdatePowerStateDate);
            Assert.Equal(0, stored.UpdatePowerRetryCount);
        }

        [Fact]
        public void SetWorkerInfoStoresANewWorkerAndUpdatesItNextTime()
        {
            MvcApplication.ConsolidationMode = 0;
            EndPointKey key = Call.Key();
            Guid id = Guid.NewGuid();
            DataController controller = Call.Controller(new DataController(), key.ApiKey);

            // The same id is posted twice: the first call inserts the worker and the second
            // updates it.
            Assert.Equal("Success", Call.Data(controller.SetWorkerInfo(new Worker() { Id = id, Name = "vm1", SiteCollection = "sc", LastUpdateUtc = Call.Now })));
            Assert.Equal("Success", Call.Data(controller.SetWorkerInfo(new Worker() { Id = id, Name = "vm2", SiteCollection = "sc", Domain = "corp", LastUpdateUtc = Call.Now })));

            Worker stored = new Worker(id);
            Assert.Equal(key.Tenant, stored.Tenant);
            Assert.Equal("vm2", stored.Name);
            Assert.Equal("corp", stored.Domain);
            // LastUpdateUtc is expected to be the time the server received the post, not the
            // posted value.
            Assert.True(Math.Abs((DateTime.UtcNow - stored.LastUpdateUtc).TotalSeconds) < 10);
        }

        [Fact]
        public void SetSessionActiveStoresTheRecordUnderTheTenant()
        {
            EndPointKey key = Call.Key();

            // The posted Tenant "other" is expected to be ignored; Single checks that exactly one
            // row is stored, under the key's tenant.
            Assert.Equal("Success", Call.Data(Call.Controller(new DataController(), key.ApiKey).SetSessionActive(new SessionActive() { Tenant = "other", LocalTime = Call.Now })));

            using (ScContext ctx = new ScContext())
            {
                Assert.Equal(Call.Now, ctx.SessionActives.Single(s => s.Tenant == key.Tenant).LocalTime);
            }
        }

        [Fact]
        public void GetAgentConfigurationSendsTheSiteCollections()
        {
            // The key's CitrixMode 2 differs from the JSON's 0, and "Extra" has no property, so
            // the output shows which values win and what is dropped.
            EndPointKey key = Call.Key(2, "{\"CitrixMode\":0,\"SiteCollectionConfigurations\":[{\"Name\":\"sc\",\"Extra\":1,\"ActiveLogoffConditions\":[{\"IdleMinutes\":30}],\"ScaleParameters\":{\"Min\":2,\"Mode\":\"day\"}}]}");

            object data = Call.Data(Call.Controller(new DataController(), key.ApiKey).GetAgentConfiguration(null));

            // CitrixMode is expected to come from the key. The conditions and scale parameters are
            // expected to pass through unchanged, since they are dictionaries.
            Assert.Equal("{\"CitrixMode\":2,\"SiteCollectionConfigurations\":[{\"Name\":\"sc\",\"ActiveLogoffConditions\":[{\"IdleMinutes\":30}],\"ScaleParameters\":{\"Min\":2,\"Mode\":\"day\"}}]}", JsonConvert.SerializeObject(data));
        }

        [Fact]
        public void GetPowerStateSendsThePendingRequests()
        {
            EndPointKey key = Call.Key();
            // A request dated one day ago is still expected to be sent; RuleTests shows that one
            // four days old is not.
            Worker worker = Call.Worker(key.Tenant, w => { w.UpdatePowerState = "Off"; w.UpdatePowerStateDate = DateTime.UtcNow.AddDays(-1); });

            var states = Assert.IsType<List<WorkerPowerState>>(Call.Data(Call.Controller(new DataController(), key.ApiKey).GetPowerState(null)));

            WorkerPowerState state = Assert.Single(states);
            Assert.Equal(new object[] { worker.Id, "vm", "sc", "Off" }, new object[] { state.Id, state.Name, state.SiteCollection, state.ShouldPowerState });
        }
    }
}
