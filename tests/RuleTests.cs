/*
 * Covers the rules DataController's actions keep: key checks, the lower time limit, tenant
 * isolation, and how ConsolidationMode, CitrixMode and a missing site collection change what gets
 * stored. Each test sets up its rows through Call, calls the actions, and then checks the database
 * directly or through reloaded Workers. Because ConsolidationMode is static and shared, tests that
 * rely on it set it before each step.
 */
using IxraVex;
using IxraVex.Controllers;
using Shared;
using Shared.SmartScale;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The rules, branches and error paths that DataController's actions rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void UnknownOrInactiveKeysGet401AndAMissingHeader400()
        {
            // An unknown key and an inactive key are both expected to get 401 from all six
            // actions.
            foreach (string apiKey in new[] { "unknown", Call.Key(isActive: false).ApiKey })
            {
                DataController c = Call.Controller(new DataController(), apiKey);
                Assert.All(new[] { c.SetSessionState(new SessionState()), c.SetCitrixWorkerInfo(new List<CitrixWorkerInfo>()), c.SetWorkerInfo(new Worker()), c.SetSessionActive(new SessionActive()), c.GetAgentConfiguration(null), c.GetPowerState(null) }, r => Assert.Equal(401, Call.Status(r)));
            }
            // The time is valid here, so this 400 comes from the missing header and not from the
            // time rule.
            Assert.Equal(400, Call.Status(Call.Controller(new DataController(), null).SetSessionState(new SessionState() { LocalTime = Call.Now })));
        }

        [Fact]
        public void TimesNotAfter2010AreRefusedAndNotStored()
        {
            // Mode 0 stores session reports, so a refused report would otherwise leave a row.
            MvcApplication.ConsolidationMode = 0;
            EndPointKey key = Call.Key();
            DataController c = Call.Controller(new DataController(), key.ApiKey);
            // The boundary value itself is refused, so accepted times lie strictly after it.
            DateTime early = new DateTime(2010, 1, 1);
            Worker first = Call.Worker(key.Tenant), last = Call.Worker(key.Tenant);

            Assert.Equal(400, Call.Status(c.SetSessionState(new SessionState() { WorkerId = first.Id, LocalTime = early })));
            Assert.Equal(400, Call.Status(c.SetSessionActive(new SessionActive() { LocalTime = early })));
            Assert.Equal(400, Call.Status(c.SetWorkerInfo(new Worker() { Id = Guid.NewGuid(), SiteCollection = "sc", LastUpdateUtc = early })));
            // The second item is too early. The first item is expected to be saved, and the third,
            // though valid, is expected not to be applied, so processing stops at the bad item.
            Assert.Equal(400, Call.Status(c.SetCitrixWorkerInfo(new List<CitrixWorkerInfo>() { new CitrixWorkerInfo() { Id = first.Id, Name = "first", LastUpdateUtc = Call.Now }, new CitrixWorkerInfo() { Id = last.Id, Name = "last", LastUpdateUtc = early }, new CitrixWorkerInfo() { Id = last.Id, Name = "after", LastUpdateUtc = Call.Now } })));

            // "first" shows the earlier item was saved; "vm" shows neither later item renamed the
            // second worker.
            Assert.Equal(new[] { "first", "vm" }, new[] { new Worker(first.Id).Name, new Worker(last.Id).Name });
            Assert.Empty(Call.SessionTimes(key.Tenant));
            using (ScContext ctx = new ScContext())
            {
                Assert.False(ctx.SessionActives.Any(s => s.Tenant == key.Tenant));
                // Only the two workers set up by Call exist, so the refused new worker was not
                // inserted.
                Assert.Equal(2, ctx.Workers.Count(w => w.Tenant == key.Tenant));
            }
        }

        [Fact]
        public void SetSessionStateFollowsTheConsolidationMode()
        {
            EndPointKey key = Call.Key(), otherKey = Call.Key();
            DataController c = Call.Controller(new DataController(), key.ApiKey);
            Worker worker = Call.Worker(key.Tenant), other = Call.Worker(otherKey.Tenant);

            // Below 2: stored under the key's tenant, with no gap row where a row is.
            MvcApplication.ConsolidationMode = 1;
            // A row at Now already exists, so the report at Now plus one minute is expected to add
            // no gap row.
            Call.Store(new SessionState() { Tenant = key.Tenant, WorkerId = worker.Id, LocalTime = Call.Now });
            // The posted Tenant names the other tenant but is expected to be ignored; the row goes
            // under the key's tenant.
            c.SetSessionState(new SessionState() { Tenant = otherKey.Tenant, WorkerId = worker.Id, LocalTime = Call.Now.AddMinutes(1) });
            Assert.Equal(new[] { Call.Now, Call.Now.AddMinutes(1) }, Call.SessionTimes(key.Tenant));
            Assert.Empty(Call.SessionTimes(otherKey.Tenant));

            // 2: no session row, but the worker's values; a worker of another tenant stays as it is.
            MvcApplication.ConsolidationMode = 2;
            c.SetSessionState(new SessionState() { WorkerId = worker.Id, LocalTime = Call.Now.AddMinutes(5), SessionCountAll = 4, SessionCountConnected = 4 });
            c.SetSessionState(new SessionState() { WorkerId = other.Id, LocalTime = Call.Now.AddMinutes(5), SessionCountAll = 4 });
            // The counts are expected on the key's own worker.
            Assert.Equal(4, new Worker(worker.Id).LastSessionCountConnected);
            // The other tenant's worker keeps its counts.
            Assert.Equal(0, new Worker(other.Id).LastSessionCountAll);

            // 3: counts only from a report under 90 seconds old with the same total.
            MvcApplication.ConsolidationMode = 3;
            // This worker's last report is five minutes old and totals 4.
            Worker stale = Call.Worker(key.Tenant, w => { w.LastSessionDataUtc = DateTime.UtcNow.AddMinutes(-5); w.LastSessionCountAll = 4; });
            // Total 5 differs from the mode-2 report's 4, so connected is expected to stay 4.
            c.SetSessionState(new SessionState() { WorkerId = worker.Id, LocalTime = Call.Now, SessionCountAll = 5, SessionCountConnected = 5 });
            // The total matches, but the last report is older than 90 seconds, so connected is
            // expected to stay 0.
            c.SetSessionState(new SessionState() { WorkerId = stale.Id, LocalTime = Call.Now, SessionCountAll = 4, SessionCountConnected = 1 });
            Assert.Equal(new[] { 4, 0 }, new[] { new Worker(worker.Id).LastSessionCountConnected, new Worker(stale.Id).LastSessionCountConnected });
            // Total 4 matches the recent mode-2 report, so connected 1 is expected to be taken.
            c.SetSessionState(new SessionState() { WorkerId = worker.Id, LocalTime = Call.Now, SessionCountAll = 4, SessionCountConnected = 1 });
            Assert.Equal(1, new Worker(worker.Id).LastSessionCountConnected);
            // The two rows are those from mode 1, so neither mode 2 nor mode 3 added a session
            // row.
            Assert.Equal(2, Call.SessionTimes(key.Tenant).Count);
        }

        [Fact]
        public void SetCitrixWorkerInfoSkipsOtherTenantsAndKeepsAnUnmetRequest()
        {
            EndPointKey key = Call.Key();
            // The request is "Off" while the report below says On, so it is unmet. The foreign
            // worker belongs to another tenant.
            Worker unmet = Call.Worker(key.Tenant, w => w.UpdatePowerState = "Off"), foreign = Call.Worker(Call.Key().Tenant);

            Call.Controller(new DataController(), key.ApiKey).SetCitrixWorkerInfo(new List<CitrixWorkerInfo>() { new CitrixWorkerInfo() { Id = unmet.Id, Name = "host", CurrentPowerState = "On", LastUpdateUtc = Call.Now }, new CitrixWorkerInfo() { Id = foreign.Id, Name = "taken", LastUpdateUtc = Call.Now } });

            // The unmet request is expected to stay, and the foreign worker is expected not to be
            // renamed.
            Assert.Equal(new[] { "Off", "host", "vm" }, new[] { new Worker(unmet.Id).UpdatePowerState, new Worker(unmet.Id).Name, new Worker(foreign.Id).Name });
        }

        [Fact]
        public void SetWorkerInfoFollowsCitrixModeSiteCollectionAndConsolidationMode()
        {
            MvcApplication.ConsolidationMode = 0;
            EndPointKey key = Call.Key(), citrixKey = Call.Key(1);
            Worker known = Call.Worker(key.Tenant), citrixKnown = Call.Worker(citrixKey.Tenant);
            DataController c = Call.Controller(new DataController(), key.ApiKey);

            // Only CitrixMode 0 lets the agent set maintenance.
            c.SetWorkerInfo(new Worker() { Id = known.Id, Name = "vm", SiteCollection = "sc", IsInMaintenance = true, LastUpdateUtc = Call.Now });
            // The key has CitrixMode 1, so the agent's maintenance flag is expected to be ignored.
            Call.Controller(new DataController(), citrixKey.ApiKey).SetWorkerInfo(new Worker() { Id = citrixKnown.Id, SiteCollection = "sc", IsInMaintenance = true, LastUpdateUtc = Call.Now });
            Assert.Equal(new[] { true, false }, new[] { new Worker(known.Id).IsInMaintenance, new Worker(citrixKnown.Id).IsInMaintenance });

            // Without a site collection neither a known nor a new worker is saved.
            Guid newId = Guid.NewGuid();
            c.SetWorkerInfo(new Worker() { Id = known.Id, Name = "renamed", LastUpdateUtc = Call.Now });
            c.SetWorkerInfo(new Worker() { Id = newId, Name = "new", LastUpdateUtc = Call.Now });
            Assert.Equal("vm", new Worker(known.Id).Name);
            // Id staying Guid.Empty after loading means no row exists for newId.
            Assert.Equal(Guid.Empty, new Worker(newId).Id);

            // 3: known workers only.
            MvcApplication.ConsolidationMode = 3;
            c.SetWorkerInfo(new Worker() { Id = known.Id, Domain = "corp", SiteCollection = "sc", LastUpdateUtc = Call.Now });
            // In mode 3, only the known worker is expected to be updated; the new one is not
            // inserted.
            c.SetWorkerInfo(new Worker() { Id = newId, SiteCollection = "sc", LastUpdateUtc = Call.Now });
            Assert.Equal("corp", new Worker(known.Id).Domain);
            Assert.Equal(Guid.Empty, new Worker(newId).Id);
        }

        [Fact]
        public void GetAgentConfigurationRefusesABrokenConfiguration()
        {
            // Malformed JSON and an object with no site collections are both expected to be
            // refused.
            foreach (string configuration in new[] { "{not json", "{}" })
                Assert.Equal(400, Call.Status(Call.Controller(new DataController(), Call.Key(0, configuration).ApiKey).GetAgentConfiguration(null)));
        }

        [Fact]
        public void GetPowerStateLeavesOutOtherTenantsEmptyAndOldRequests()
        {
            EndPointKey key = Call.Key();
            // Three requests that are each expected to be left out: one from another tenant, one
            // with an empty state, and one dated four days ago.
            Call.Worker(Call.Key().Tenant, w => { w.UpdatePowerState = "On"; w.UpdatePowerStateDate = DateTime.UtcNow; });
            Call.Worker(key.Tenant, w => { w.UpdatePowerState = ""; w.UpdatePowerStateDate = DateTime.UtcNow; });
            Call.Worker(key.Tenant, w => { w.UpdatePowerState = "On"; w.UpdatePowerStateDate = DateTime.UtcNow.AddDays(-4); });

            // The tenant's only requests are the empty and the old one, so the list is expected to
            // be empty.
            Assert.Empty((List<WorkerPowerState>)Call.Data(Call.Controller(new DataController(), key.ApiKey).GetPowerState(null)));
        }
    }
}
