/*
 * Receives event notifications that the fax server POSTs under api/faxServer and hands each to the
 * AlarmsManager singleton: restart, keep-alive with a serial number, license expiration with a
 * date string, license violation, fax result with a success flag, and channel timeout. No action
 * reads a request body; arguments come from route segments. Each action logs its name, returns 200
 * OK once the manager call returns, and turns any exception into a 500 response through
 * ThrowErrorResponse, with the exception's HResult as errcode.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using FaxAlarmsManager.ServerLogic;
using FaxAlarmsManager.WebServerForACS.Validation;

namespace FaxAlarmsManager.Controllers
{
    [RoutePrefix("api/faxServer")]
    public class FaxServerCallsController : BaseController
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public FaxServerCallsController()
            : base("faxServerCalls")
        {
        }

        [HttpPost]
        [Route("handleRestart")]
        [ValidateModel, CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> HandleRestart()
        {
            log.Info("FaxServerCallsController: HandleRestart");

            try
            {
                AlarmsManager.Instance.HandleFaxServerRestart();
            }
            catch (Exception e)
            {
                ThrowErrorResponse(e.HResult, "Failed to handle fax server restart " + e.Message, System.Net.HttpStatusCode.InternalServerError);
            }

            // Ok() is wrapped in an already completed task; the manager call ran synchronously
            // above.
            return Task.FromResult((IHttpActionResult)Ok());
        }

        [HttpPost]
        [Route("keepAlive/{serialNumber}")]
        [ValidateModel, CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> KeepAlive([FromUri]string serialNumber)
        {
            log.Info("FaxServerCallsController: KeepAlive");

            try
            {
                AlarmsManager.Instance.KeepAlive(serialNumber);
            }
            catch (Exception e)
            {
                ThrowErrorResponse(e.HResult, "Failed to handle fax server restart " + e.Message, System.Net.HttpStatusCode.InternalServerError);
            }

            return Task.FromResult((IHttpActionResult)Ok());
        }

        [HttpPost]
        [Route("handleLicenseExpiration/{expirationDate}")]
        [ValidateModel, CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> HandleLicenseExpiration([FromUri]string expirationDate)
        {
            log.Info("FaxServerCallsController: HandleLicenseExpiration");

            try
            {
                AlarmsManager.Instance.HandleLicenseExpiration(expirationDate);
            }
            catch (Exception e)
            {
                ThrowErrorResponse(e.HResult, "Failed to handle license expiration " + e.Message, System.Net.HttpStatusCode.InternalServerError);
            }

            return Task.FromResult((IHttpActionResult)Ok());
        }

        [HttpPost]
        [Route("handleLicenseViolation")]
        [ValidateModel, CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> HandleLicenseViolation()
        {
            log.Info("FaxServerCallsController: HandleLicenseViolation");

            try
            {
                AlarmsManager.Instance.HandleLicenseViolation();
            }
            catch (Exception e)
            {
                ThrowErrorResponse(e.HResult, "Failed to handle license Violation " + e.Message, System.Net.HttpStatusCode.InternalServerError);
            }

            return Task.FromResult((IHttpActionResult)Ok());
        }

        [HttpPost]
        [Route("handleFaxResult/{isSucceed}")]
        [ValidateModel, CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> HandleFaxResult([FromUri]bool isSucceed)
        {
            log.Info("FaxServerCallsController: HandleFaxResult");

            try
            {
                AlarmsManager.Instance.HandleFaxResult(isSucceed);
            }
            catch (Exception e)
            {
                ThrowErrorResponse(e.HResult, "Failed to handle fax result" + e.Message, System.Net.HttpStatusCode.InternalServerError);
            }

            return Task.FromResult((IHttpActionResult)Ok());
        }

        [HttpPost]
        [Route("handleFaxChannelTimeout/{channelNumber}")]
        [ValidateModel, CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> HandleFaxChannelTimeout([FromUri]int channelNumber)
        {
            log.Info("FaxServerCallsController: HandleFaxChannelTimeout");

            try
            {
                AlarmsManager.Instance.HandleFaxChannelTimeout();
            }
            catch (Exception e)
            {
                ThrowErrorResponse(e.HResult, "Failed to handle fax channel timeout " + e.Message, System.Net.HttpStatusCode.InternalServerError);
            }

            return Task.FromResult((IHttpActionResult)Ok());
        }

    }
}
