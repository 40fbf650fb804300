// Stand-in for GSF.Security, the sign-in service, which is not rebuilt: the provider looks nothing
// up, and the identity it gives is authenticated under the user's name with no roles.
using System.Security.Claims;

namespace GSF.Security
{
    public class AdoSecurityProvider
    {
        public AdoSecurityProvider(string userName) => UserName = userName;

        public string UserName { get; }
    }

    public class SecurityIdentity : ClaimsIdentity
    {
        public SecurityIdentity(AdoSecurityProvider provider) : base(new[] { new Claim(ClaimTypes.Name, provider.UserName) }, "Stand-in")
        {
        }
    }

    public class SecurityPrincipal : ClaimsPrincipal
    {
        public SecurityPrincipal(SecurityIdentity identity) : base(identity)
        {
        }
    }
}
