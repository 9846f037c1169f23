// Replacement for Katana's OAuth authorization server and bearer authentication middleware: the
// token endpoint grants "password" and "refresh_token" requests through the provider, and a
// "Bearer" Authorization header with a token it issued sets the request's user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class OAuthAuthorizationServerExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            return app.Use(new Func<AppFunc, AppFunc>(next => env => TokenEndpoint(new OwinContext(env), options, next)));
        }

        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            return app.Use(new Func<AppFunc, AppFunc>(next => env =>
            {
                var context = new OwinContext(env);
                if (context.Request.Headers.TryGetValue("Authorization", out string[] values)
                    && values[0].StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    AuthenticationTicket ticket = TicketStore.Unprotect(values[0].Substring(7).Trim());
                    if (ticket != null && ticket.Properties.ExpiresUtc > DateTimeOffset.UtcNow)
                    {
                        context.Request.User = new ClaimsPrincipal(ticket.Identity);
                    }
                }
                return next(env);
            }));
        }

        private static async Task TokenEndpoint(IOwinContext context, OAuthAuthorizationServerOptions options, AppFunc next)
        {
            if (context.Request.Method != "POST" || context.Request.Path != options.TokenEndpointPath
                || (!options.AllowInsecureHttp && !context.Request.IsSecure))
            {
                await next(context.Environment);
                return;
            }

            Dictionary<string, string> form = ReadForm(await new StreamReader(context.Request.Body).ReadToEndAsync());
            form.TryGetValue("client_id", out string clientId);
            form.TryGetValue("grant_type", out string grantType);
            AuthenticationTicket ticket = null;
            string error = "unsupported_grant_type", errorDescription = null;

            if (grantType == "password")
            {
                var clientContext = new OAuthValidateClientAuthenticationContext(context, options, clientId);
                await options.Provider.ValidateClientAuthentication(clientContext);
                if (!clientContext.IsValidated)
                {
                    error = clientContext.Error ?? "invalid_client";
                    errorDescription = clientContext.ErrorDescription;
                }
                else
                {
                    form.TryGetValue("username", out string userName);
                    form.TryGetValue("password", out string password);
                    var grantContext = new OAuthGrantResourceOwnerCredentialsContext(context, options, clientId, userName, password);
                    await options.Provider.GrantResourceOwnerCredentials(grantContext);
                    ticket = grantContext.IsValidated ? grantContext.Ticket : null;
                    error = grantContext.Error ?? "invalid_grant";
                    errorDescription = grantContext.ErrorDescription;
                }
            }
            else if (grantType == "refresh_token" && options.RefreshTokenProvider != null)
            {
                form.TryGetValue("refresh_token", out string refreshToken);
                var receiveContext = new AuthenticationTokenReceiveContext(context, refreshToken);
                await options.RefreshTokenProvider.ReceiveAsync(receiveContext);
                ticket = receiveContext.Ticket;
                error = "invalid_grant";
            }

            var response = new Dictionary<string, object>();
            if (ticket == null)
            {
                context.Response.StatusCode = 400;
                response["error"] = error;
                if (errorDescription != null)
                {
                    response["error_description"] = errorDescription;
                }
            }
            else
            {
                var issued = new AuthenticationTicket(ticket.Identity, new AuthenticationProperties
                {
                    IssuedUtc = DateTimeOffset.UtcNow,
                    ExpiresUtc = DateTimeOffset.UtcNow + options.AccessTokenExpireTimeSpan,
                });
                response["access_token"] = TicketStore.Protect(issued);
                response["token_type"] = "bearer";
                response["expires_in"] = (long)options.AccessTokenExpireTimeSpan.TotalSeconds;
                if (options.RefreshTokenProvider != null)
                {
                    var createContext = new AuthenticationTokenCreateContext(context, issued);
                    await options.RefreshTokenProvider.CreateAsync(createContext);
                    if (createContext.Token != null)
                    {
                        response["refresh_token"] = createContext.Token;
                    }
                }
            }
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.Headers["Cache-Control"] = new[] { "no-cache" };
            await context.Response.WriteAsync(JsonConvert.SerializeObject(response));
        }

        private static Dictionary<string, string> ReadForm(string body)
        {
            return body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .GroupBy(pair => Unescape(pair[0]))
                .ToDictionary(g => g.Key, g => Unescape(g.First().Length > 1 ? g.First()[1] : ""));
        }

        private static string Unescape(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));
    }
}
