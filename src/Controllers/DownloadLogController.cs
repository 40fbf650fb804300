/*
 * Publishes the download log table as a read-only web API under api/DownloadLog, using only the
 * routes inherited from the generic model controller.
 */
using System.Web;
using System.Web.Http;
using GSF;
using GSF.Data;
using GSF.Data.Model;
using GSF.Web.Model;
using DisturbanceLibraryWebPortal.Model;

namespace DisturbanceLibraryWebPortal.Controllers
{
    [RoutePrefix("api/DownloadLog")]
    [ViewOnly]
    public class DownloadLogController : ModelController<DownloadLog>
    {
        // No additional, customized routes needed!
    }
}
