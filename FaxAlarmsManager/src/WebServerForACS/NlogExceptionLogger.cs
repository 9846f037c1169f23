/*
 * Registered by Startup as a Web API exception logger, it records unhandled controller exceptions
 * at Warn level with the request method and URI. It only logs and does not change the response.
 */
using NLog;
using System.Web.Http.ExceptionHandling;

using FaxAlarmsManager.Extensions;
using System.Management.Automation;


using System.Net.Http;
namespace FaxAlarmsManager.WebServerForACS
{
    class NlogExceptionLogger : ExceptionLogger
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public override void Log(ExceptionLoggerContext context)
        {
            // A PowerShell RuntimeException also carries an ErrorRecord, whose text is added to
            // the message to show what the script reported.
            RuntimeException psex = context.Exception as RuntimeException;
            if (psex != null)
            {
                log.WarnException(psex, "Web API PowerShell exception '{0}' at '{1}' '{2}'",
                                            psex.ErrorRecord.ToString(), context.Request.Method, context.Request.RequestUri.ToString());
            }
            else
            {
                log.WarnException(context.Exception, "Web API unhandled exception at '{0}' '{1}'",
                                            context.Request.Method, context.Request.RequestUri.ToString());
            }
        }
    }
}
