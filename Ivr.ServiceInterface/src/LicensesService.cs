/*
 * Exposes license operations as web endpoints by passing each request to a static delegate that
 * the hosting code supplies, so the license logic itself lives behind those delegates. Every
 * handler follows the same pattern: any exception is logged as a warning and rethrown as an HTTP
 * 400 HttpError wrapping an ArgumentException that carries the original error.
 */
using System;
using System.Net;
using IvrLicense;
using Ivr.ServiceModel.Operations;
using ServiceStack.Common.Web;
using ServiceStack.OrmLite;
using ServiceStack.ServiceInterface;


namespace Ivr.ServiceInterface
{
    // ReSharper disable once InconsistentNaming
    public class LicensesService : Service
    {
        /// <summary>
        /// These delegates are shared by every service instance and must be assigned before the
        /// first request arrives; invoking one that is still null throws, and the handler's catch
        /// reports that as a 400.
        /// </summary>
        public static LicenseInfoDelegate LicenseInfoCallback;
        public static SetLicenseDelegate SetLicenseCallback;
        public static HaspIdDelegate HaspIdCallback;

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        //GET /Licenses/GetLicenseInfo
        public GetLicenseInfoResponse Get(GetLicenseInfo request)
        {
            try
            {
                // The delegate's result is returned unchanged as the response.
                return LicenseInfoCallback();
            }
            catch (Exception exp)
            {
                var msg = "error in GetLicenseInfo";
                LicensesService.log.Warn(msg, exp);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(msg, exp));
            }
        }


        // Post/Licenses/SetLicense
        public SetLicenseResponse Post(SetLicense request)
        {
                try
                {
                    // The whole request object is passed through, so any validation of the license
                    // data belongs to the delegate.
                    return SetLicenseCallback(request);
                }
                catch (Exception exp)
                {
                    var msg = "error in SetLicenseInfo";
                    LicensesService.log.Warn(msg, exp);
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(msg, exp));
                }
            }

        //GET /Licenses/GetSerialNumber
        public GetSerialNumberResponse Get(GetSerialNumber request)
        {
            try
            {

                // The serial number comes from LicenseLocal and HaspID from the callback; if
                // either throws, no partial response is sent.
                return new GetSerialNumberResponse
                {
                    SerialNumber = LicenseLocal.GenerateSerialNumber(),
                    HaspID = HaspIdCallback()
                };
            }
            catch (Exception exp)
            {
                var msg = "error in GetSerialNumber";
                LicensesService.log.Warn(msg, exp);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(msg, exp));
            }
        }
    }
}
