using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;
using NLog;

namespace FaxAlarmsManager.WebServerForACS.Authentication
{
    /// <summary>
    /// Token endpoint provider: a token is granted to a user whose Windows logon succeeds, and the
    /// user is kept in AuthUsersManager for impersonation.
    /// </summary>
    class WindowsAuthOauthServerProvider : OAuthAuthorizationServerProvider
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private AuthUsersManager _authUsersManager;

        public WindowsAuthOauthServerProvider(AuthUsersManager authUsersManager)
        {
            _authUsersManager = authUsersManager;
        }

        /// <summary>
        /// Clients are not authenticated, only users.
        /// </summary>
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            context.Validated();
            return Task.FromResult(0);
        }

        public override Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            WindowsIdentity windowsIdentity = LogonWindowsUser(context.UserName, context.Password);
            if (windowsIdentity == null)
            {
                log.Warn("Windows logon failed for user '{0}'", context.UserName);
                context.SetError("invalid_grant", "The user name or password is incorrect.");
                return Task.FromResult(0);
            }

            _authUsersManager[windowsIdentity.Name] = new AuthUserInfo(windowsIdentity);
            var identity = new ClaimsIdentity(context.Options.AuthenticationType);
            identity.AddClaim(new Claim(ClaimTypes.Name, windowsIdentity.Name));
            context.Validated(identity);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Stand-in for the Windows logon (a sign-in service, not rebuilt here): there is no
        /// Windows account database on this machine, so every logon is refused.
        /// </summary>
        private static WindowsIdentity LogonWindowsUser(string userName, string password)
        {
            return null;
        }
    }
}
