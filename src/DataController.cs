/*
 * Takes agent reports about workers and sessions, and serves agent configuration and pending power
 * changes. Each authenticated action reads the Authorization header and resolves it with
 * Access.GetEnpointKey, answering 401 when that yields null. The key's Tenant then replaces any
 * tenant the client sent, and stored workers are only touched when their tenant matches it. Posted
 * timestamps must be later than the fixed cutoff or the request gets 400.
 * MvcApplication.ConsolidationMode, read on every request, decides whether raw session rows are
 * stored and how worker session counters are refreshed.
 */
using Newtonsoft.Json;
using Shared;
using Shared.SmartScale;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace IxraVex.Controllers
{
    /// <summary>
    /// AllowAnonymous skips MVC authorization filters for every action here, so the actions that
    /// check the Authorization header rely only on that check.
    /// </summary>
    [AllowAnonymous]
    public class DataController : Controller
    {
        /// <summary>
        /// Reports only how many active tenants GetAllActiveTenants returns, and works without an
        /// Authorization header.
        /// </summary>
        public ActionResult Test()
        {
            // List defined active tenants for this access key
            return Json("Active EndPoint configurations: " + new EndPointKey().GetAllActiveTenants().Count, JsonRequestBehavior.AllowGet);
        }

        public ActionResult Index()
        {
            return View();
        }

        [HttpPost]
        public ActionResult SetSessionState(SessionState model)
        {
            try
            {
                // GetValues returns null when the header is absent, so FirstOrDefault throws; the
                // surrounding catch turns that into 400 rather than 401.
                var apiKey = Request.Headers.GetValues("Authorization").FirstOrDefault();
                var endPointKey = Access.GetEnpointKey(apiKey);
                if (endPointKey == null)
                {
                    Log.Error("Unauthorized access to SetSessionState", "SetSessionState");
                    return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
                }
                System.Diagnostics.Trace.TraceInformation(JsonConvert.SerializeObject(model));
                // The cutoff rejects default(DateTime) values from missing or unparsable fields as
                // well as clocks set far in the past.
                if (model.LocalTime > Convert.ToDateTime("2010/1/1"))
                {
                    // Tenant comes from the key, never from the posted body, so one key can only
                    // write into its own tenant.
                    model.Tenant = endPointKey.Tenant;

                    // Bypass this method for storing VM session information so that the Controller can avoid dupliacate/missing values
                    if (MvcApplication.ConsolidationMode < 2)
                        model.SaveChanges();

                    Worker worker = new Worker(model.WorkerId);
                    // The Guid.Empty check covers an id with no stored worker; the tenant check
                    // stops a key updating another tenant's worker.
                    if (worker.Id != Guid.Empty && worker.Tenant == endPointKey.Tenant)
                    {
                        if (MvcApplication.ConsolidationMode == 3)
                        {
                            // A missing LastSessionDataUtc becomes DateTime.MinValue, giving a
                            // huge gap that fails the test. Example: data 30 s old and matching
                            // SessionCountAll updates the counters; 120 s old or a different total
                            // leaves the worker unchanged.
                            if (Math.Abs(((worker.LastSessionDataUtc ?? DateTime.MinValue) - DateTime.UtcNow).TotalSeconds) < 90 && worker.LastSessionCountAll == model.SessionCountAll)
                            {
                                worker.LastSessionCountConnected = model.SessionCountConnected;
                                worker.LastSessionCountDiconnected = model.SessionCountDiconnected;
                                worker.LastSessionLoad = model.Load;
                                worker.SaveChanges();
                                Log.Info($"Updating session details in V3 for {worker.Name}", "SetSessionState");
                            }
                        }
                        else
                        {
                            // Update Worker LastSession* values so that Controller knows when there actually are sessions (LastUpdateUtc if for worker and agent itself, and this is for all over there)
                            worker.LastSessionDataUtc = DateTime.UtcNow;
                            // Outside mode 3 every report overwrites the counters and stamps
                            // LastSessionDataUtc, which the mode 3 freshness test above relies on.
                            worker.LastSessionCountAll = model.SessionCountAll;
                            worker.LastSessionCountConnected = model.SessionCountConnected;
                            worker.LastSessionCountDiconnected = model.SessionCountDiconnected;
                            worker.LastSessionLoad = model.Load;
                            worker.SaveChanges();
                        }

                        // Bypass this method for storing VM session information so that the Controller can avoid dupliacate/missing values
                        if (MvcApplication.ConsolidationMode < 2)
                        {
                            using (ScContext ctx = new ScContext())
                            {
                                // Backfill: if no row exists for this worker exactly one minute
                                // before this report, a copy of this report is stored at that
                                // minute so the per-minute series has no gap.
                                var checkDateTime = model.LocalTime.AddMinutes(-1);
                                // The match is on exact LocalTime equality, so reports that are
                                // not on whole-minute steps will always look like they have a gap.
                                if (!ctx.SessionStates.Where(v => v.Tenant == model.Tenant && v.LocalTime == checkDateTime && v.WorkerId == model.WorkerId).ToList().Any())
                                {
                                    System.Diagnostics.Trace.TraceWarning("MISSING VALUE --- " + model.WorkerName + " --- " + checkDateTime.ToString("o"));
                                    // sessionState is the same object as model, not a copy;
                                    // model's Guid and LocalTime change too, after model was
                                    // already saved above.
                                    SessionState sessionState = model;
                                    sessionState.Guid = Guid.Empty;
                                    sessionState.LocalTime = checkDateTime;
                                    sessionState.SaveChanges();
                                }
                            }
                        }
                    }
                    else
                    {
                        // The response is still Success; only a warning records that no worker
                        // matched this id and tenant.
                        Log.Warning($"Couldn't update LastSessionDataUtc for worker {model.WorkerId}", "SetSessionState");
                    }
                    return Json("Success");
                }
                System.Diagnostics.Trace.TraceError("Model not in time");
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            catch (Exception e)
            {
                // Any exception, including storage failures, is reported to the caller as 400 with
                // only the message traced.
                System.Diagnostics.Trace.TraceError(e.Message);
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
        }

        [HttpPost]
        public ActionResult SetCitrixWorkerInfo(List<CitrixWorkerInfo> models)
        {
            // There is no try here, so a missing header or a failure while saving propagates as an
            // unhandled exception.
            var apiKey = Request.Headers.GetValues("Authorization").FirstOrDefault();
            var endPointKey = Access.GetEnpointKey(apiKey);
            if (endPointKey == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
            }
            else
            {
                // Entries are saved one by one; a stale entry returns 400 at once, leaving earlier
                // entries in the list already saved.
                foreach (var model in models)
                {
                    if (model.LastUpdateUtc > Convert.ToDateTime("2010/1/1"))
                    {
                        Worker worker = new Worker(model.Id);

                        // Entries whose id resolves to a worker of another tenant are skipped
                        // silently and still count toward Success.
                        if (worker.Tenant == endPointKey.Tenant)
                        {
                            worker.Tenant = endPointKey.Tenant;
                            worker.IsInMaintenance = model.IsInMaintenance;
                            // Strips a domain prefix: "DOMAIN\VM01" becomes "VM01". Only the
                            // second segment is kept, so "A\B\C" becomes "B".
                            worker.Name = model.Name.Contains("\\") ? model.Name.Split('\\')[1] : model.Name;

                            worker.LastUpdateUtc = DateTime.UtcNow;

                            // When the reported power state equals the requested one, the request
                            // has been fulfilled, so all pending-change fields are reset and
                            // GetPowerState stops returning this worker.
                            if (model.CurrentPowerState == worker.UpdatePowerState)
                            {
                                worker.UpdatePowerStateDate = null;
                                worker.UpdatePowerState = null;
                                worker.UpdatePowerRetryCount = 0;
                                worker.UpdatePowerStateErrorMessage = null;
                                worker.UpdatePowerStateStarted = false;
                            }

                            worker.SaveChanges();
                        }
                    }
                    else
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                    }
                }
                return Json("Success");
            }
        }

        /// <summary>
        /// No verb attribute is applied, so any HTTP method reaches this action.
        /// </summary>
        public ActionResult SetWorkerInfo(Worker model)
        {
            try
            {
                var apiKey = Request.Headers.GetValues("Authorization").FirstOrDefault();
                var endPointKey = Access.GetEnpointKey(apiKey);
                if (endPointKey == null)
                {
                    Log.Error("Unauthorized access to SetWorkerInfo", "SetWorkerInfo");
                    return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
                }
                else
                {
                    if (model.LastUpdateUtc > Convert.ToDateTime("2010/1/1"))
                    {
                        Worker worker = new Worker(model.Id);

                        // In mode 3 only existing workers of this tenant are updated; unknown ids
                        // are ignored and nothing new is created.
                        if (MvcApplication.ConsolidationMode == 3) // Hybrid + Emphasis on V3
                        {
                            // VM could have been added at any time, so we will update the values for the existing ones (from v2).
                            if (worker.Id != Guid.Empty && worker.Tenant == endPointKey.Tenant)
                            {
                                // Same freshness rule as in SetSessionState: session counters are
                                // copied only if session data arrived under 90 s ago and the total
                                // count matches.
                                if (Math.Abs(((worker.LastSessionDataUtc ?? DateTime.MinValue) - DateTime.UtcNow).TotalSeconds) < 90 && worker.LastSessionCountAll == model.LastSessionCountAll)
                                {
                                    // If we don't have data session from either the v3 api or v2, do nothing!
                                    worker.LastSessionCountConnected = model.LastSessionCountConnected;
                                    worker.LastSessionCountDiconnected = model.LastSessionCountDiconnected;
                                    worker.LastSessionLoad = model.LastSessionLoad;
                                }
                                // These descriptive fields are written whenever the worker exists
                                // for this tenant, even when the counter test above fails.
                                worker.Tenant = endPointKey.Tenant;
                                worker.Domain = model.Domain;
                                worker.IsAzure = model.IsAzure;
                                worker.VmSize = model.VmSize;
                                worker.Location = model.Location;

                                worker.SaveChanges();
                                Log.Info($"Updating worker details in V3 for {worker.Name}", "SetWorkerInfo");
                            }
                        }
                        else
                        {
                            // A worker that does not exist or belongs to another tenant falls
                            // through to the else branch and is stored from the posted model as a
                            // new worker.
                            if (worker.Tenant == endPointKey.Tenant)
                            {
                                worker.Tenant = endPointKey.Tenant;
                                worker.Domain = model.Domain;
                                worker.IsAzure = model.IsAzure;
                                // Don't overrule maintenance mode from controller through WorkerInfo endpoint
                                if (endPointKey.CitrixMode == 0)
                                {
                                    worker.IsInMaintenance = model.IsInMaintenance;
                                }
                                worker.LocalTimeZoneId = model.LocalTimeZoneId;
                                worker.VmSize = model.VmSize;
                                worker.Name = model.Name;
                                worker.Location = model.Location;
                                worker.SiteCollection = model.SiteCollection; // This does not change, but the GET controller call needs this to fetch the proper agent until the next update
                                worker.LastUpdateUtc = DateTime.UtcNow;

                                // A null SiteCollection skips the save, yet the caller still
                                // receives Success.
                                if (worker.SiteCollection == null)
                                {
                                    System.Diagnostics.Trace.TraceWarning($"Worker {model.Name} reported a NULL sitecollection name. Skipping!");
                                }
                                else
                                {
                                    worker.SaveChanges();
                                }
                            }
                            else
                            {
                                // Fields the agent should not control are reset: tenant from the
                                // key, no session data yet, fresh update time and no pending power
                                // change date.
                                model.Tenant = endPointKey.Tenant;
                                model.LastSessionDataUtc = null;
                                model.LastUpdateUtc = DateTime.UtcNow;
                                model.UpdatePowerStateDate = null;


                                if (model.SiteCollection == null)
                                {
                                    System.Diagnostics.Trace.TraceWarning($"New worker {model.Name} reported a NULL sitecollection name. Skipping!");
                                }
                                else
                                {
                                    model.SaveChanges();
                                }
                            }
                        }

                        // Success is returned for every branch above, whether or not anything was
                        // saved.
                        return Json("Success");
                    }
                    else
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                    }
                }
            }
            catch
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Stores the posted session record as is, after stamping the key's tenant; no worker
        /// lookup or duplicate check happens here.
        /// </summary>
        public ActionResult SetSessionActive(SessionActive model)
        {
            try
            {
                var apiKey = Request.Headers.GetValues("Authorization").FirstOrDefault();
                var endPointKey = Access.GetEnpointKey(apiKey);
                if (endPointKey == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
                }
                else
                {
                    if (model.LocalTime > Convert.ToDateTime("2010/1/1"))
                    {
                        model.Tenant = endPointKey.Tenant;
                        model.SaveChanges();
                        return Json("Success");
                    }
                    else
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                    }
                }
            }
            catch
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
        }

        [HttpGet]
        public ActionResult GetMasterUtcTime()
        {
            // The "O" format gives an ISO 8601 round-trip string with seven fractional-second
            // digits and a trailing Z, so agents can parse it exactly and compare clocks.
            return Content(DateTime.UtcNow.ToString("O"));
        }

        [HttpGet]
        public ActionResult GetAgentConfiguration(string id)
        {
            try
            {
                var apiKey = Request.Headers.GetValues("Authorization").FirstOrDefault();
                var endPointKey = Access.GetEnpointKey(apiKey);

                if (endPointKey == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
                }
                else
                {
                    // The response is rebuilt rather than returned as stored, so only CitrixMode
                    // and, for each site collection, its name, logoff conditions and scale
                    // parameters leave the server.
                    TenantConfiguration tenantConfiguration = new TenantConfiguration()
                    {
                        CitrixMode = endPointKey.CitrixMode,
                        SiteCollectionConfigurations = new List<TenantConfiguration.SiteCollectionConfiguration>()
                    };
                    try
                    {
                        // A null or malformed Configuration, or a missing
                        // SiteCollectionConfigurations list, throws and ends in 400.
                        TenantConfiguration t = JsonConvert.DeserializeObject<TenantConfiguration>(endPointKey.Configuration);
                        foreach (var siteConfiguration in t.SiteCollectionConfigurations)
                        {
                            tenantConfiguration.SiteCollectionConfigurations.Add(new TenantConfiguration.SiteCollectionConfiguration() { Name = siteConfiguration.Name, ActiveLogoffConditions = new List<TenantConfiguration.SiteCollectionConfiguration.ActiveLogoffCondition>(), ScaleParameters = new TenantConfiguration.SiteCollectionConfiguration.ScaleParameter() });
                            // Find returns the first entry with the name, so site collection names
                            // are expected to be distinct; duplicates would merge into the first
                            // entry.
                            tenantConfiguration.SiteCollectionConfigurations.Find(n => n.Name == siteConfiguration.Name).ActiveLogoffConditions.AddRange(siteConfiguration.ActiveLogoffConditions);
                            tenantConfiguration.SiteCollectionConfigurations.Find(n => n.Name == siteConfiguration.Name).ScaleParameters = siteConfiguration.ScaleParameters;
                        }
                        return Json(tenantConfiguration, JsonRequestBehavior.AllowGet);
                    }
                    catch (Exception)
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
                    }
                }
            }
            catch
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
        }

        [HttpGet]
        public ActionResult GetPowerState(string id)
        {
            try
            {
                var apiKey = Request.Headers.GetValues("Authorization").FirstOrDefault();
                var endPointKey = Access.GetEnpointKey(apiKey);

                if (endPointKey == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Unauthorized);
                }
                else
                {
                    List<WorkerPowerState> workerPowerStates = new List<WorkerPowerState>();
                    // Pending power changes older than three days are dropped from the reply.
                    // Example: a request made 80 hours ago is excluded, one made 10 hours ago is
                    // included.
                    DateTime minDateTime = DateTime.UtcNow.AddDays(-3);
                    using (ScContext ctx = new ScContext())
                    {
                        // Both null and empty UpdatePowerState mean no change is pending; ToList
                        // runs the query before the context is disposed.
                        foreach (var worker in ctx.Workers.Where(v => v.Tenant == endPointKey.Tenant && (!(v.UpdatePowerState == null || v.UpdatePowerState.Equals("")) && v.UpdatePowerStateDate > minDateTime)).ToList())
                        {
                            WorkerPowerState workerPowerState = new WorkerPowerState()
                            {
                                Id = worker.Id,
                                SiteCollection = worker.SiteCollection,
                                UpdatePowerStateDate = worker.UpdatePowerStateDate,
                                Name = worker.Name,
                                ShouldPowerState = worker.UpdatePowerState
                            };
                            workerPowerStates.Add(workerPowerState);
                        }
                    }
                    // Only workers with a pending change are listed; an empty array means nothing
                    // to do.
                    return Json(workerPowerStates, JsonRequestBehavior.AllowGet);
                }
            }
            catch
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
        }
    }
}
