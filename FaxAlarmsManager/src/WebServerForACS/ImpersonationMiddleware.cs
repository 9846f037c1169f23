/*
 * Runs the rest of the OWIN pipeline under the Windows identity that AuthUsersManager holds for
 * the request's user name. Startup creates one instance and adds it with app.Use; the host then
 * calls Initialize once with the next stage, and calls Invoke for each request. Users with no
 * stored identity are cleared from the request, so later stages see no authenticated user.
 */
using FaxAlarmsManager.WebServerForACS.Authentication;
using Microsoft.Owin;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;

namespace FaxAlarmsManager.WebServerForACS
{
    /// <summary>
    /// Runs the rest of the pipeline impersonating the authenticated Windows user.
    /// </summary>
    class ImpersonationMiddleware
    {
        /// <summary>
        /// Set only by Initialize, so Invoke must not run before the host has called Initialize.
        /// </summary>
        private Func<IDictionary<string, object>, Task> _next;
        private AuthUsersManager _authUsersManager;

        public ImpersonationMiddleware(AuthUsersManager authUsersManager)
        {
            _authUsersManager = authUsersManager;
        }

        public void Initialize(Func<IDictionary<string, object>, Task> next)
        {
            this._next = next;
        }

        public async Task Invoke(IDictionary<string, object> environment)
        {
            var context = new OwinContext(environment);

            bool nextInvoked = false;
            // Requests with no user, or with a nameless identity, skip the lookup and go straight
            // to the call at the end without impersonation.
            if (context.Request.User != null)
            {
                IIdentity identity = context.Request.User.Identity;
                if (identity != null && !string.IsNullOrEmpty(identity.Name))
                {
                    AuthUserInfo userInfo;
                    if (_authUsersManager.TryGetValue(identity.Name, out userInfo))
                    {
                        // The impersonation context is disposed when the using block ends, after
                        // the awaited rest of the pipeline has finished, so the whole downstream
                        // pipeline runs as that user.
                        using (userInfo.WindowsIdentity.Impersonate())
                        {
                            await this._next.Invoke(environment);
                            nextInvoked = true;
                        }

                    }
                    else
                    {
                        // Clearing the user makes the global AuthorizeAttribute treat a name with
                        // no stored identity as unauthenticated.
                        context.Request.User = null;
                    }
                }
            }

            // The flag makes sure the next stage runs exactly once. If the impersonated call
            // throws, the flag stays false, but the exception leaves Invoke before this line.
            if (!nextInvoked)
            {
                await this._next.Invoke(environment);
            }

        }
    }
}
