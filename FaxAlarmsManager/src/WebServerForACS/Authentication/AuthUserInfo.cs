using System;
using System.Security.Principal;

namespace FaxAlarmsManager.WebServerForACS.Authentication
{
    /// <summary>
    /// Contains information about a Windows-authenticated user.
    /// </summary>
    public class AuthUserInfo
    {
        /// <summary>
        /// Set once in the constructor and never null.
        /// </summary>
        private WindowsIdentity _windowsIdentity;

        /// <summary>
        /// Gets the identity object that represents the Windows-authenticated user name.
        /// </summary>
        public WindowsIdentity WindowsIdentity { get { return _windowsIdentity; } }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="windowsIdentity"></param>
        public AuthUserInfo(WindowsIdentity windowsIdentity)
        {
            // Rejecting null here lets ImpersonationMiddleware call Impersonate without checking.
            if (windowsIdentity == null)
            {
                throw new ArgumentNullException("windowsIdentity");
            }

            _windowsIdentity = windowsIdentity;
        }
    }
}
