/*
 * Action filter that authorises each Web API call and then checks its input before the action
 * runs. A request is authorised by an Authorization header with the expected scheme and key or,
 * failing that, by an api_key query parameter equal to the server password. Authorised requests
 * are rejected with 400 if any bound argument is null or the model state is invalid, and
 * unauthorised ones get 401. Setting actionContext.Response stops the action from running;
 * otherwise the request is logged and proceeds.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Http.ModelBinding;
using NLog;
using System.Linq;

namespace AlarmsAgent.Core.RestServer.Validators
{
    public class ValidateModelStateAttribute : ActionFilterAttribute
    {
        const string c_ServerPass = "YOUR_API_KEY";
        public const string c_AuthorizationSchema = "bearer";
        public const string c_AuthorizationKey = "YOUR_AUTHORIZATION_KEY";
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Checks run in a fixed order, and each rejection returns at once: authorisation, then
        /// null arguments, then model state. A request that passes all three gets no Response set,
        /// so the action executes.
        /// </summary>
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            bool isAuthorized = CheckAuthorizationHeader(actionContext.Request);

            bool hackerTrigger = false;
            if (!isAuthorized)
            {
                // The query string is consulted only when the header check fails, so a valid
                // header is enough even if the query carries a wrong key.
                hackerTrigger = CheckApiKey(actionContext);                                
            }

            if (isAuthorized || hackerTrigger)
            {
                // Runs before the model-state check, so a null argument produces this message
                // instead of any model-state errors.
                if (actionContext.ActionArguments.Any(kv => kv.Value == null))
                {
                    actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Arguments cannot be null");
                    log.Warn("Arguments cannot be null, for Request: '{0}', Method: '{1}'", UriForLog(actionContext.Request.RequestUri), actionContext.Request.Method);
                    return;
                }

                if (!actionContext.ModelState.IsValid)
                {
                    string createErrorMessage = CreateErrorMessage(actionContext.ModelState);
                    
                    log.Warn("Model State is invalid, for Request: '{0}', Method: '{1}', reason: '{2}'",
                                UriForLog(actionContext.Request.RequestUri), actionContext.Request.Method,createErrorMessage);
                    // The response body carries the model state itself, while the log gets the
                    // flattened text built by CreateErrorMessage.
                    actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.BadRequest, actionContext.ModelState);
                    return;
                }

                // don't log ping
                if (!actionContext.Request.RequestUri.AbsolutePath.Contains("status/ping"))
                {
                    // Contains matches the substring anywhere in the path, so any path that
                    // includes status/ping goes unlogged, not only an exact match.
                    log.Info("Request: '{0}', Method: '{1}'", UriForLog(actionContext.Request.RequestUri), actionContext.Request.Method);
                }
                
            }
            else
            {
                NotAuthorized(actionContext);
            }
            
        }

        private static string UriForLog(Uri uri)
        {
            return uri == null ? null : uri.GetLeftPart(UriPartial.Path);
        }

        /// <summary>
        /// The scheme must equal c_AuthorizationSchema exactly, case included, because
        /// string.Compare without options is case-sensitive, so a header with scheme "Bearer" is
        /// refused. The parameter must match c_AuthorizationKey in the same way. A missing header,
        /// scheme or parameter yields false.
        /// </summary>
        private bool CheckAuthorizationHeader(HttpRequestMessage httpRequestMessage)
        {
            bool answer = false;

            //Get the Authorization header            
            var authorization = httpRequestMessage.Headers.Authorization;
            if (authorization != null)
            {
                //Check that the authorization and schema are correct
                if (authorization.Scheme != null)
                {
                    if (string.Compare(authorization.Scheme, c_AuthorizationSchema) == 0 && authorization.Parameter != null)
                    {
                        if (string.Compare(authorization.Parameter, c_AuthorizationKey) == 0)
                        {
                            answer = true;
                        }                        
                    }         
                }         
            }

            return answer;
        }
       
        /// <summary>
        /// Joins every error message from every model-state entry, each followed by a newline; for
        /// example, errors "A" and "B" give "A", newline, "B", newline. A null or empty dictionary
        /// gives an empty string.
        /// </summary>
        private string CreateErrorMessage(ModelStateDictionary modelStateDictionary)
        {
            var sb = new System.Text.StringBuilder();
            if (modelStateDictionary != null && modelStateDictionary.Values.Count > 0)
            {
                foreach (var modelState in modelStateDictionary.Values)
                {
                    if (modelState.Errors != null && modelState.Errors.Count > 0)
                    {
                        foreach (var error in modelState.Errors)
                        {
                            sb.Append(error.ErrorMessage);
                            sb.Append(System.Environment.NewLine);
                        }
                    }
                }
            }

            return sb.ToString();
        }

        private void NotAuthorized(HttpActionContext actionContext)
        {
            log.Warn("request not authorized!!!");
            // Returns 401 with a fixed message; the log line records no details of the rejected
            // request.
            actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.Unauthorized, "authentication failed");
        }

        /// <summary>
        /// Looks for a query pair whose key is exactly "api_key", case included, and whose value
        /// equals c_ServerPass. The loop stops at the first match, so a repeated api_key parameter
        /// passes if any occurrence matches.
        /// </summary>
        private bool CheckApiKey(HttpActionContext actionContext)
        {
            var answer = false;

            var queryNameValuePairs = actionContext.Request.GetQueryNameValuePairs();
            
            if (queryNameValuePairs != null)
            {
                foreach (var pair in queryNameValuePairs)
                {
                    if (pair.Key == "api_key" && pair.Value == c_ServerPass)
                    {
                        answer = true;
                        break;
                    }
                }
            }
            
            return answer;
        }
        private bool CheckIfRequestAuthorized(string pass)
        {
            if (String.Compare(CalculateSha256Hash(c_ServerPass), pass, StringComparison.OrdinalIgnoreCase) == 0)
            {                
                return true;
            }
            
            return false;
        }

        private string CalculateSha256Hash(string input)
        {
            // step 1, calculate SHA-256 hash from input
            System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = sha256.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
