using Shared;
using System;
using System.Configuration;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace IxraVex
{
    public class MvcApplication : HttpApplication
    {
        // How session data is consolidated: below 2 this back end stores the session reports, 2
        // leaves them to the controller, 3 is the hybrid that puts the emphasis on V3.
        public static int ConsolidationMode;

        protected void Application_Start()
        {
            ConsolidationMode = Convert.ToInt32(ConfigurationManager.AppSettings["ConsolidationMode"]);
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Home", action = "Index", id = UrlParameter.Optional });
            using (ScContext ctx = new ScContext())
            {
                ctx.Database.EnsureCreated();
            }
        }
    }
}
