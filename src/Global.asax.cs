/*
 * Wires the application at startup: MVC areas are registered, then Web API configuration is
 * applied, then conventional MVC routes are added to the global route table.
 */
using System;
using System.Web.Http;
using System.Web.Routing;
using System.Web.Mvc;

namespace DisturbanceLibraryWebPortal
{
    public class Global : System.Web.HttpApplication
    {
        private void Application_Start(object sender, EventArgs e)
        {
            AreaRegistration.RegisterAllAreas();
            GlobalConfiguration.Configure(WebApiConfig.Register);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }
    }
}
