/*
 * OWIN middleware that lets the rest of the pipeline handle a request first and then writes one
 * log line for it. The line holds the user name, method, URI without query string, content length,
 * status code and reason phrase. Statuses above 299 are logged as warnings and the others as info.
 */
using Microsoft.Owin;
using NLog;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace AlarmsAgent.Core.RestServer
{
    class LoggingMiddleware : OwinMiddleware
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public LoggingMiddleware(OwinMiddleware next) : base(next)
        {         
        }

        public async override Task Invoke(IOwinContext context)
        {
            // Awaited first so the status code and length are final when logged; if a later stage
            // throws, the exception propagates and no line is written.
            await Next.Invoke(context);

            string user = "{Unknown user}";
            var principal = context.Request.User;
            if ( principal != null && principal.Identity != null)
            {
                user = principal.Identity.Name;
            }

            if (context.Response != null)
            {
                // For example, 200 logs at Info, while 301 and 404 log at Warn.
                var logLevel = context.Response.StatusCode > 299 ? LogLevel.Warn : LogLevel.Info;

                log.Log(logLevel, "'{0}', {1}, {2}, {3}, {4}, '{5}'",
                                user,
                                context.Request.Method, 
                                UriForLog(context.Request.Uri),
                                context.Response.ContentLength.HasValue ? context.Response.ContentLength.Value.ToString() : "-",
                                context.Response.StatusCode,
                                context.Response.ReasonPhrase);
            }
            else
            {                
                log.Warn("No response to '{0}', {1}, {2}", user, context.Request.Method, UriForLog(context.Request.Uri));
            }
        }        

        private static string UriForLog(Uri uri)
        {
            // GetLeftPart with UriPartial.Path keeps scheme, authority and path, and drops the
            // query string and fragment before logging.
            return uri == null ? null : uri.GetLeftPart(UriPartial.Path);
        }
    }
}
