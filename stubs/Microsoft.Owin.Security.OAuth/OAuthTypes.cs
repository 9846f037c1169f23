// Replacement for Katana's Microsoft.Owin.Security and .OAuth types: tickets, the options, the
// authorization server provider and the token provider, with the contexts they are handed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        public DateTimeOffset? IssuedUtc { get; set; }
        public DateTimeOffset? ExpiresUtc { get; set; }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    /// <summary>
    /// Stands in for Katana's data protection of tickets: a ticket is kept in this process and its
    /// token is a random key to it, so tokens end with the process.
    /// </summary>
    internal static class TicketStore
    {
        private static readonly ConcurrentDictionary<string, AuthenticationTicket> Tickets = new ConcurrentDictionary<string, AuthenticationTicket>();

        public static string Protect(AuthenticationTicket ticket)
        {
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            Tickets[token] = ticket;
            return token;
        }

        public static AuthenticationTicket Unprotect(string token)
        {
            return token != null && Tickets.TryGetValue(token, out AuthenticationTicket ticket) ? ticket : null;
        }
    }
}

namespace Microsoft.Owin.Security.Infrastructure
{
    public interface IAuthenticationTokenProvider
    {
        Task CreateAsync(AuthenticationTokenCreateContext context);
        Task ReceiveAsync(AuthenticationTokenReceiveContext context);
    }

    public class AuthenticationTokenCreateContext
    {
        public AuthenticationTokenCreateContext(IOwinContext context, AuthenticationTicket ticket)
        {
            OwinContext = context;
            Ticket = ticket;
        }

        public IOwinContext OwinContext { get; }
        public AuthenticationTicket Ticket { get; }
        public string Token { get; private set; }

        public void SetToken(string tokenValue) => Token = tokenValue;
    }

    public class AuthenticationTokenReceiveContext
    {
        public AuthenticationTokenReceiveContext(IOwinContext context, string token)
        {
            OwinContext = context;
            Token = token;
        }

        public IOwinContext OwinContext { get; }
        public string Token { get; }
        public AuthenticationTicket Ticket { get; private set; }

        public void SetTicket(AuthenticationTicket ticket) => Ticket = ticket;
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions
    {
        public PathString TokenEndpointPath { get; set; }
        public OAuthAuthorizationServerProvider Provider { get; set; }
        public Infrastructure.IAuthenticationTokenProvider RefreshTokenProvider { get; set; }
        public bool AllowInsecureHttp { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromMinutes(20);
        public string AuthenticationType { get; set; } = "Bearer";
    }

    public class OAuthBearerAuthenticationOptions
    {
    }

    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context) => Task.FromResult(0);

        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            context.SetError("unsupported_grant_type");
            return Task.FromResult(0);
        }
    }

    public abstract class BaseValidatingContext
    {
        protected BaseValidatingContext(IOwinContext context, OAuthAuthorizationServerOptions options)
        {
            OwinContext = context;
            Options = options;
        }

        public IOwinContext OwinContext { get; }
        public OAuthAuthorizationServerOptions Options { get; }
        public bool IsValidated { get; private set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        public bool Validated() => IsValidated = true;

        public void SetError(string error, string errorDescription = null)
        {
            IsValidated = false;
            Error = error;
            ErrorDescription = errorDescription;
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options, string clientId)
            : base(context, options)
        {
            ClientId = clientId;
        }

        public string ClientId { get; }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options, string clientId, string userName, string password)
            : base(context, options)
        {
            ClientId = clientId;
            UserName = userName;
            Password = password;
        }

        public string ClientId { get; }
        public string UserName { get; }
        public string Password { get; }
        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(ClaimsIdentity identity)
        {
            Ticket = new AuthenticationTicket(identity, new AuthenticationProperties());
            return Validated();
        }
    }
}
