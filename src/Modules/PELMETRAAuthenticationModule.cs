/*
 * Builds a claims principal on each request from server variables named HTTP_*, which IIS fills
 * from the matching request headers. Every request with a context gets a Viewer role, and each
 * variable present adds its own "Federation" identity holding one claim. An anonymous identity is
 * always appended last. The principal is placed on the thread before any claims are added, and on
 * HttpContext.User once the Viewer identity exists. Because both hold the same object, identities
 * added later show up through either.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Web;

namespace DisturbanceLibraryWebPortal.Modules
{
    public class PELMETRAAuthenticationModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.AuthenticateRequest += Context_AuthenticateRequest;
        }

        private void Context_AuthenticateRequest(object sender, EventArgs e)
        {
            HttpContext context = HttpContext.Current;

            // Create a new principal with no claims to set as initial principal
            ClaimsPrincipal principal = new ClaimsPrincipal();
            // Set first so code on this thread always sees a principal; without an HTTP context it
            // ends up holding only the anonymous identity.
            Thread.CurrentPrincipal = principal;

            if (context != null)
            {
                ClaimsIdentity claimsIdentity;

                // Add base claim for user to be valid
                claimsIdentity = new ClaimsIdentity("Federation");
                // The Viewer role is granted unconditionally, matching the Claim attributes on the
                // model classes, so every request with a context may GET them.
                claimsIdentity.AddClaim(new Claim(ClaimTypes.Role, "Viewer"));
                // The "Federation" authentication type makes this identity report IsAuthenticated
                // true. As the first identity added, it becomes principal.Identity.
                principal.AddIdentity(claimsIdentity);
                // Assigned before the optional claims; since context.User refers to this same
                // principal, the identities added below appear there too.
                context.User = principal;

                // Add login ID
                string loginID = context.Request.ServerVariables["HTTP_CUSTID"];

                // A missing variable reads as null and is skipped, but a present empty value still
                // produces a claim with an empty string.
                if (loginID != null)
                {
                    claimsIdentity = new ClaimsIdentity("Federation");
                    claimsIdentity.AddClaim(new Claim(ClaimTypes.Name, loginID));
                    principal.AddIdentity(claimsIdentity);
                }

                // Add user ID
                string userID = context.Request.ServerVariables["HTTP_USERID"];

                if (userID != null)
                {
                    claimsIdentity = new ClaimsIdentity("Federation");
                    claimsIdentity.AddClaim(new Claim(ClaimTypes.NameIdentifier, userID));
                    principal.AddIdentity(claimsIdentity);
                }

                // Add user roles
                string roles = context.Request.ServerVariables["HTTP_ROLES"];

                if (roles != null)
                {
                    // Add claim for roles
                    claimsIdentity = new ClaimsIdentity("Federation");
                    // Roles are kept as one raw string under a custom claim type rather than split
                    // into ClaimTypes.Role claims, so IsInRole checks do not see them.
                    claimsIdentity.AddClaim(new Claim("PELMETRA_Roles", roles));
                    principal.AddIdentity(claimsIdentity);
                }

                // Add user title
                string title = context.Request.ServerVariables["HTTP_TITLE"];

                if (title != null)
                {
                    claimsIdentity = new ClaimsIdentity("Federation");
                    claimsIdentity.AddClaim(new Claim("Title", title));
                    principal.AddIdentity(claimsIdentity);
                }

                // Add user name
                string firstName = context.Request.ServerVariables["HTTP_FIRSTNAME"];
                string lastName = context.Request.ServerVariables["HTTP_LASTNAME"];

                // Set only when both parts exist; for example, firstName "A" and lastName "B"
                // become the GivenName "A B".
                if (firstName != null && lastName != null)
                {
                    claimsIdentity = new ClaimsIdentity("Federation");
                    claimsIdentity.AddClaim(new Claim(ClaimTypes.GivenName, $"{firstName} {lastName}"));
                    principal.AddIdentity(claimsIdentity);
                }

                // Add contact / person ID
                string contactID = context.Request.ServerVariables["HTTP_CONTACTID"];

                if (contactID != null)
                {
                    claimsIdentity = new ClaimsIdentity("Federation");
                    claimsIdentity.AddClaim(new Claim("ContactID", contactID));
                    principal.AddIdentity(claimsIdentity);
                }

                // Add user email address
                string emailID = context.Request.ServerVariables["HTTP_EMAILID"];

                if (emailID != null)
                {
                    claimsIdentity = new ClaimsIdentity("Federation");
                    claimsIdentity.AddClaim(new Claim(ClaimTypes.Email, emailID));
                    principal.AddIdentity(claimsIdentity);
                }

                // Add user company
                string companyName = context.Request.ServerVariables["HTTP_COMPANYNAME"];

                if (companyName != null)
                {
                    claimsIdentity = new ClaimsIdentity("Federation");
                    claimsIdentity.AddClaim(new Claim("Company", companyName));
                    principal.AddIdentity(claimsIdentity);
                }

                // Add user list membership
                string lists = context.Request.ServerVariables["HTTP_LISTS"];

                if (lists != null)
                {
                    claimsIdentity = new ClaimsIdentity("Federation");
                    claimsIdentity.AddClaim(new Claim("Lists", lists));
                    principal.AddIdentity(claimsIdentity);
                }
            }

            // Add anonymous user claims 
            ClaimsIdentity anonymousIdentity = new ClaimsIdentity();
            // Created without an authentication type, so this identity reports IsAuthenticated
            // false. It is appended on every request, whether or not a context exists.
            anonymousIdentity.AddClaim(new Claim(ClaimTypes.Name, "anonymous"));
            principal.AddIdentity(anonymousIdentity);
        }

        public void Dispose()
        {
        }
    }
}
