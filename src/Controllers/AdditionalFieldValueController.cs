/*
 * Exposes read-only web API endpoints for additional field values and their field definitions. On
 * top of the inherited model routes, it adds one query that lists the distinct values stored for a
 * given field.
 */
using System.Web.Http;
using GSF.Data;
using GSF.Data.Model;
using GSF.Web.Model;

namespace DisturbanceLibraryWebPortal.Controllers
{
    [RoutePrefix("api/AdditionalFieldValue")]
    [ViewOnly]
    public class AdditionalFieldValueController : ModelController<Model.AdditionalFieldValue>
    {
        [HttpGet]
        [Route("Options/{id:int}")]
        public IHttpActionResult GetOptions(int id)
        {
            // RetrieveData fills {0} with id. DISTINCT collapses repeated values across files, and
            // an id with no rows yields an empty result.
            const string Query =
                "SELECT DISTINCT Value " +
                "FROM AdditionalFieldValue " +
                "WHERE AdditionalFieldID = {0}";

            using (AdoDataConnection connection = new AdoDataConnection(Connection))
                return Ok(connection.RetrieveData(Query, id));
        }
    }

    [RoutePrefix("api/AdditionalField")]
    [ViewOnly]
    public class AdditionalFieldController : ModelController<DisturbanceLibraryWebPortal.Model.AdditionalField>
    {
    }
}
