using System;
using System.Web;
using System.Web.Mvc;

namespace IxraVex.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            // Sends this host to its portal counterpart by replacing "-data" in the host name with
            // "-portal"; path and query stay as they are.
            return RedirectPermanent(new UriBuilder(Request.Url) { Host = Request.Url.Host.Replace("-data", "-portal") }.Uri.AbsoluteUri);
        }
    }
}
