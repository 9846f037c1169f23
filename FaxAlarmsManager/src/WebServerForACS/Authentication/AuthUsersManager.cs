using System;
using System.Collections.Concurrent;

namespace FaxAlarmsManager.WebServerForACS.Authentication
{
    /// <summary>
    /// The Windows users that got a token, by user name. ImpersonationMiddleware looks the
    /// request's user up here.
    /// </summary>
    public class AuthUsersManager : ConcurrentDictionary<string, AuthUserInfo>
    {
        public static AuthUsersManager Instance { get; } = new AuthUsersManager();

        private AuthUsersManager()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
