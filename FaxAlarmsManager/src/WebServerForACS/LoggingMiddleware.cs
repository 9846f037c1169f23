/*
 * Logs one line per HTTP request after the rest of the pipeline has produced its response. The
 * line holds the user, method, URI, content length (or "-"), status code and reason phrase.
 * Statuses above 299, such as 302, 401 or 404, are logged as warnings and all others as info.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Owin;
using NLog;

namespace FaxAlarmsManager.WebServerForACS
{
    /// <summary>
    /// Middleware for logging
    /// </summary>
    class LoggingMiddleware : OwinMiddleware  
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public LoggingMiddleware(OwinMiddleware next)
            : base(next)
        {

        }

        public override async Task Invoke(IOwinContext context)
        {
            // The log runs after the downstream call, so it sees the final status and the user set
            // by authentication. If the call throws, nothing is logged for that request.
            await Next.Invoke(context);
            var response = context.Response;

            string user = "{Unknown user}";
            var principal = context.Request.User;
            if (principal != null && principal.Identity != null)
            {
                // An anonymous identity can have an empty or null name, which is then logged as
                // ''.
                user = principal.Identity.Name;
            }

            if (response != null)
            {
                LogLevel level = (response.StatusCode > 299) ? LogLevel.Warn : LogLevel.Info;

                log.Log(level, "'{0}', {1}, {2}, {3}, {4}, '{5}'", 
                                user, context.Request.Method, context.Request.Uri,
                                response.ContentLength.HasValue ? response.ContentLength.Value.ToString() : "-",
                                response.StatusCode, response.ReasonPhrase);
            }
            else
            {
                log.Warn("No response to '{0}', {1}, {2}", user, context.Request.Method, context.Request.Uri);
            }
        }
    }
}
