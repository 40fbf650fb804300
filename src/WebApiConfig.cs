/*
 * Configures Web API at startup. Exception logging is sent to LocalFileExceptionLogger, and
 * attribute routes are mapped through a provider that also honors route attributes inherited from
 * base controller classes.
 */
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Routing;

namespace DisturbanceLibraryWebPortal
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.Services.Replace(typeof(IExceptionLogger), new LocalFileExceptionLogger());
            config.MapHttpAttributeRoutes(new CustomDirectRouteProvider());
        }

        public class CustomDirectRouteProvider : DefaultDirectRouteProvider
        {
            protected override IReadOnlyList<IDirectRouteFactory> GetActionRouteFactories(HttpActionDescriptor actionDescriptor)
            {
                // Passing inherit: true makes route attributes declared on base-class actions
                // apply to derived controllers, which the default provider does not do.
                return actionDescriptor.GetCustomAttributes<IDirectRouteFactory>(inherit: true);
            }
        }
    }
}
