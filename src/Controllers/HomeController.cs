/*
 * Serves the site's landing page by rendering the default Index view.
 */
using System.Web.Mvc;

namespace DisturbanceLibraryWebPortal.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }
    }
}
