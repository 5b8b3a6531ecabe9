using System.Web;
using System.Web.Mvc;

namespace IxraVex.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            // Sends this host to its portal counterpart by replacing every "-data" in the URL with
            // "-portal".
            return RedirectPermanent(Request.Url.AbsoluteUri.Replace("-data", "-portal"));
        }
    }
}
