/*
 * Serves the current list of active alarms and basic system identity (product type, assembly
 * version and serial number). Alarms come from a static list shared by all instances, and each
 * handler turns any failure into a 404 HttpError.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using IvrLicense;
using Ivr.ServiceModel.Operations;
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;


namespace Ivr.ServiceInterface
{
    // ReSharper disable once InconsistentNaming
    public class OvocService : Service
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by all requests; the response refers to this same list object, and a null list
        /// gives null Alarms rather than an error.
        /// </summary>
        public static List<ActiveAlarm> ActiveAlarms;

        //GET /ActiveAlarms
        public GetActiveAlarmsResponse Get(GetActiveAlarms request)
        {
            var res = new GetActiveAlarmsResponse();
            try
            {
                res.Alarms = ActiveAlarms;
            }
            catch (Exception exp)
            {
                OvocService.log.WarnException("error in GetActiveAlarms", exp);
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetActiveAlarms", exp));
            }
            return res;
        }

        //GET /GetSystemInfo
        public GetSystemInfoResponse Get(GetSystemInfo request)
        {
            var res = new GetSystemInfoResponse();
            try
            {
                res.ProductType = "IVR";
                // The version is that of the assembly holding this service, written as
                // major.minor.build.revision.
                res.ProductVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // Comes from the same source as the serial number in the license service's
                // GetSerialNumber.
                res.SerialNum = LicenseLocal.GenerateSerialNumber();
            }
            catch (Exception exp)
            {
                OvocService.log.WarnException("error in GetSystemInfo", exp);
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetSystemInfo", exp));
            }
            return res;
        }

    }
}
