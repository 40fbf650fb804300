// Stand-in for GSF.Web.Model: the read routes of a model's API controller. It has no write routes.
using System;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Web.Http;
using GSF.Data;
using GSF.Data.Model;

namespace GSF.Web.Model
{
    // Marks a controller as read-only.
    [AttributeUsage(AttributeTargets.Class)]
    public class ViewOnlyAttribute : Attribute
    {
    }

    public class ModelController<T> : ApiController where T : class, new()
    {
        protected string Connection { get; } = "systemSettings";

        [HttpGet]
        [Route("")]
        public IHttpActionResult Get()
        {
            if (!Authorized())
                return Unauthorized();

            using (AdoDataConnection connection = new AdoDataConnection(Connection))
                return Ok(new TableOperations<T>(connection).QueryRecordsWhere("1 = 1").ToList());
        }

        // Lists the records whose [ParentKey] property equals parentID.
        [HttpGet]
        [Route("{parentID}")]
        public IHttpActionResult Get(string parentID)
        {
            PropertyInfo parentKey = typeof(T).GetProperties().FirstOrDefault(property => property.IsDefined(typeof(ParentKeyAttribute)));

            if (parentKey == null)
                return NotFound();

            if (!Authorized())
                return Unauthorized();

            using (AdoDataConnection connection = new AdoDataConnection(Connection))
                return Ok(new TableOperations<T>(connection).QueryRecordsWhere($"{TableOperations<T>.Escape(parentKey)} = {{0}}", Convert.ChangeType(parentID, parentKey.PropertyType)).ToList());
        }

        // The user must hold every claim that the model names for GET.
        private bool Authorized() => typeof(T).GetCustomAttributes<ClaimAttribute>()
            .Where(claim => claim.Verb == "GET")
            .All(claim => User is ClaimsPrincipal principal && principal.HasClaim(claim.ClaimType, claim.ClaimValue));
    }
}
