using Shared;
using Shared.SmartScale;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Xunit;

// The tests change MvcApplication.ConsolidationMode, which all of them share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// Joins a controller to a request that carries an Authorization header and a URL, and stores
    /// rows through ScContext. Every test works under a tenant of its own.
    /// </summary>
    public static class Call
    {
        public static readonly DateTime Now = new DateTime(2026, 12, 13, 10, 0, 0);

        static Call()
        {
            using (ScContext ctx = new ScContext())
            {
                ctx.Database.EnsureCreated();
            }
        }

        public static T Controller<T>(T controller, string apiKey, string url = "http://scale-data.example.com/") where T : Controller
        {
            controller.ControllerContext = new ControllerContext(new Context(new Request(apiKey, new Uri(url))), new RouteData(), controller);
            return controller;
        }

        // Stores an access key of a new tenant.
        public static EndPointKey Key(int citrixMode = 0, string configuration = null, bool isActive = true)
        {
            EndPointKey key = new EndPointKey() { ApiKey = Guid.NewGuid().ToString(), Tenant = Guid.NewGuid().ToString(), CitrixMode = citrixMode, Configuration = configuration, IsActive = isActive };
            Store(key);
            return key;
        }

        // Stores a worker of this tenant, with what set gives it.
        public static Worker Worker(string tenant, Action<Worker> set = null)
        {
            Worker worker = new Worker() { Id = Guid.NewGuid(), Tenant = tenant, Name = "vm", SiteCollection = "sc", LastUpdateUtc = Now };
            set?.Invoke(worker);
            Store(worker);
            return worker;
        }

        public static void Store(params object[] rows)
        {
            using (ScContext ctx = new ScContext())
            {
                ctx.AddRange(rows);
                ctx.SaveChanges();
            }
        }

        // The times of this tenant's stored session reports, in order.
        public static List<DateTime> SessionTimes(string tenant)
        {
            using (ScContext ctx = new ScContext())
            {
                return ctx.SessionStates.Where(s => s.Tenant == tenant).Select(s => s.LocalTime).OrderBy(t => t).ToList();
            }
        }

        public static object Data(ActionResult result)
        {
            return Assert.IsType<JsonResult>(result).Data;
        }

        public static int Status(ActionResult result)
        {
            return Assert.IsType<HttpStatusCodeResult>(result).StatusCode;
        }

        class Context : HttpContextBase
        {
            readonly HttpRequestBase request;

            public Context(HttpRequestBase request)
            {
                this.request = request;
            }

            public override HttpRequestBase Request => request;
        }

        class Request : HttpRequestBase
        {
            readonly NameValueCollection headers = new NameValueCollection();
            readonly Uri url;

            public Request(string apiKey, Uri url)
            {
                if (apiKey != null)
                    headers.Add("Authorization", apiKey);
                this.url = url;
            }

            public override NameValueCollection Headers => headers;
            public override Uri Url => url;
        }
    }
}
