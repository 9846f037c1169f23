/*
 * Authenticates one fixed account by comparing the supplied user name and password with literals
 * in the code, and on success saves the session with the provider's SessionExpiry so later
 * requests can reuse it.
 */
using System;
using System.Collections.Generic;
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.Auth;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.WebHost.Endpoints.Support;
using ServiceStack.ServiceHost;

namespace Ivr.DbServices
{
   public class CustomCredentialsAuthProvider : CredentialsAuthProvider
   {
      public override bool TryAuthenticate(IServiceBase authService, string userName, string password)
      {
         // The user name is compared case-sensitively by ordinal, and a null userName throws
         // instead of returning false.
         if (userName.Equals("Admin", StringComparison.Ordinal) && password.Equals("PASSWORD_PLACEHOLDER"))
         {
            return true;
         }
         return false;
      }

      public override void OnAuthenticated(IServiceBase authService, IAuthSession session, IOAuthTokens tokens,
                                           Dictionary<string, string> authInfo)
      {
         authService.SaveSession(session, SessionExpiry);
      }
   }
}
