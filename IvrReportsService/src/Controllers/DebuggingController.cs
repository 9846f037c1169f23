/*
 * Debug endpoints under api/debuging that insert generated CDR and presence records through
 * CdrReports and accept anonymous callers. Each action runs synchronously and returns an already
 * completed task holding 200 OK; any exception becomes an error reply whose errcode is the
 * exception's HResult.
 */
using IvrReportsService.Model.Rest.Requets;
using IvrReportsService.ServerLogic;
using NLog;
using System;
using System.Threading.Tasks;
using System.Web.Http;
using FaxAlarmsManager.WebServerForACS.Validation;

namespace IvrReportsService.Controllers
{
    [RoutePrefix("api/debuging")]
    public class DebuggingController : BaseController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// "debuging" appears as the method field of every error body this controller produces.
        /// </summary>
        public DebuggingController () : base ("debuging")
        {
        }
        [HttpPost]
        [Route("addDummyCdr")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> AddDummyCdr([FromBody] DebugAddCdrRequest debugRequest)
        {
            log.Info("DebuggingController: Going to Add Cdr to DB");
            try
            {
                // The request body is passed on unchanged; what gets generated is decided inside
                // CdrReports.
                CdrReports.Instance.AddDummyCdrs(debugRequest);
            }
            catch (Exception ex)
            {
                // ThrowErrorResponse throws, so the completion log and Ok below run only when the
                // insertion succeeded.
                ThrowErrorResponse(ex.HResult, "Failed to add dummy CDRs " + ex.Message);
            }
            log.Info("DebuggingController: Add Cdr to DB completed");
            return Task.FromResult((IHttpActionResult)Ok());
        }
        [HttpPost]
        [Route("addDummyPresence")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> AddDummyPresence([FromBody] DebugAddPresenceRequest debugRequest)
        {
            log.Info("DebuggingController: Going to Add Presence to DB");
            try
            {
                CdrReports.Instance.AddDummyPresences(debugRequest);
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed to add dummy Presences " + ex.Message);
            }
            log.Info("DebuggingController: Add Presence to DB completed");
            return Task.FromResult((IHttpActionResult)Ok());
        }
    }
}
