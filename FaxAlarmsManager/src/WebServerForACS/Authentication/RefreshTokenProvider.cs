/*
 * Refresh-token store for the OWIN OAuth server. CreateAsync saves the ticket in a static
 * dictionary, shared by every instance, under a new GUID in "n" format (32 hex digits, no
 * hyphens). ReceiveAsync removes the entry as it reads it, so each token can be exchanged only
 * once. Both methods complete synchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;

namespace FaxAlarmsManager.WebServerForACS.Authentication
{
    /// <summary>
    /// Issues a one-time refresh token with each access token. Tokens live in memory, so a restart
    /// invalidates them.
    /// </summary>
    class RefreshTokenProvider : IAuthenticationTokenProvider
    {
        private static readonly ConcurrentDictionary<string, AuthenticationTicket> _refreshTokens = new ConcurrentDictionary<string, AuthenticationTicket>();

        public Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            string token = Guid.NewGuid().ToString("n");
            _refreshTokens[token] = context.Ticket;
            context.SetToken(token);
            return Task.FromResult(0);
        }

        public Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            AuthenticationTicket ticket;
            // Because of TryRemove, a second request with the same token finds nothing, and no
            // ticket is set.
            if (context.Token != null && _refreshTokens.TryRemove(context.Token, out ticket))
            {
                context.SetTicket(ticket);
            }
            return Task.FromResult(0);
        }
    }
}
