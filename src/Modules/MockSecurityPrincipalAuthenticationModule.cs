/*
 * Replaces authentication on every request with a fixed security principal built from one
 * hard-coded SID, so every caller runs as that user no matter who sends the request. The principal
 * is placed on both the thread and the current HTTP context, so code reading either one sees the
 * same user.
 */
using System;
using System.Threading;
using System.Web;
using GSF.Security;

namespace DisturbanceLibraryWebPortal.Modules
{
    public class MockSecurityPrincipalAuthenticationModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.AuthenticateRequest += Context_AuthenticateRequest;
        }

        private void Context_AuthenticateRequest(object sender, EventArgs e)
        {
            const string OverrideUserSID = "S-1-5-21-4100281765-940110593-2650863885-4619";
            AdoSecurityProvider securityProvider = new AdoSecurityProvider(OverrideUserSID);
            SecurityIdentity securityIdentity = new SecurityIdentity(securityProvider);
            SecurityPrincipal securityPrincipal = new SecurityPrincipal(securityIdentity);

            Thread.CurrentPrincipal = securityPrincipal;

            // The thread principal is set even when no HTTP context is available.
            if (HttpContext.Current != null)
                HttpContext.Current.User = securityPrincipal;
        }

        public void Dispose()
        {
        }
    }
}
