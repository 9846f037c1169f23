/*
 * Answers a monitoring agent's GET requests under the "api" route prefix. activeAlarms returns the
 * alarms currently held by the AlarmsManager singleton, and adminInfo returns a fixed product type
 * of "Fax" with that manager's serial number and version. Any exception becomes an HTTP 500
 * response through ThrowErrorResponse, whose body carries the exception's HResult and message.
 * GetSerialNumber derives a numeric identifier from one network adapter's MAC address and the
 * machine's system UUID, both read through WMI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Threading.Tasks;
using FaxAlarmsManager.WebServerForACS.Validation;
using FaxAlarmsManager.Model.Rest;
using FaxAlarmsManager.ServerLogic;
using System.Net.NetworkInformation;
using System.Management;

namespace FaxAlarmsManager.Controllers
{
    [RoutePrefix("api")]
    public class AppMonitorAgentController : BaseController
    {
        public AppMonitorAgentController()
            : base("appMonitorAgent")
        {
        }
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        [HttpGet]
        [Route("activeAlarms")]
        [ValidateModel, CheckModelForNull]
        [AllowAnonymous]
        public Task<AdminAlarms> GetActiveAlarms()

        {
            log.Info("AppMonitorAgentController: GetActiveAlarms");

            var aa = new AdminAlarms();

            try
            {
                aa.Alarms = AlarmsManager.Instance.ActiveAlarms;
            }
            catch (Exception e)
            {
                // ThrowErrorResponse always throws, so on failure the return below is not reached.
                ThrowErrorResponse(e.HResult, "Failed to retrieve active alarms " + e.Message, HttpStatusCode.InternalServerError);
            }

            // The work is done synchronously; Task.FromResult only wraps the finished result for
            // the Task-returning signature.
            return Task.FromResult(aa);
        }

        [HttpGet]
        [Route("adminInfo")]
        [ValidateModel, CheckModelForNull]
        [AllowAnonymous]
        public Task<AdminInfo> GetAdminInfo()

        {
            log.Info("AppMonitorAgentController: GetAdminInfo");

            var adminInfo = new AdminInfo();

            try
            {
                adminInfo.ProductType = "Fax";
                adminInfo.SerialNum = AlarmsManager.Instance.SerialNumber;
                adminInfo.ProductVer = AlarmsManager.Instance.GetVersion();
            }
            catch (Exception e)
            {
                ThrowErrorResponse(e.HResult, "Failed to retrieve admin info " + e.Message, HttpStatusCode.InternalServerError);
            }

            return Task.FromResult(adminInfo);
        }

        private string GetSerialNumber()
        {
            string mac = "";
            string serial = "";

            try
            {
                #region NIC
                // Get an instance of the Win32_NetworkAdapter class by
                // using a SELECT statement.
                var networkAdapterSearcher = new ManagementObjectSearcher($@"SELECT * 
                                     FROM   Win32_NetworkAdapter 
                                     WHERE  Manufacturer != 'Microsoft' 
                                            AND NOT PNPDeviceID LIKE 'ROOT\\%'");

                // Sorting by Index makes the pick below independent of WMI enumeration order; the
                // matching adapter with the lowest Index wins.
                List<ManagementObject> networkAdapters2 = networkAdapterSearcher.Get().Cast<ManagementObject>().OrderBy(p => Convert.ToUInt32(p.Properties["Index"].Value)).ToList();
                string adaptermacaddr = "";

                foreach (ManagementObject networkAdapter in networkAdapters2)
                {
                    // Only the first adapter is read; with no matching adapter, mac stays empty.
                    adaptermacaddr = (string)networkAdapter["MacAddress"];
                    break;
                }
                // Removing colons turns "00:1A:2B:3C:4D:5E" into the 12-character "001A2B3C4D5E",
                // of which the last 8, "2B3C4D5E", are used below.
                mac = adaptermacaddr.Replace(":", string.Empty);
                #endregion
                #region Chasis
                string uuid = "";
                string strComputer = "localhost";
                ManagementScope scope = new ManagementScope($@"\\{strComputer}\root\CIMV2");
                scope.Connect();

                ObjectQuery query = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                ManagementObjectSearcher moSearch = new ManagementObjectSearcher(scope, query);
                // If several rows come back, the last row's UUID is kept.
                foreach (ManagementObject x in moSearch.Get())
                {
                    uuid = (string)x["UUID"];
                }

                // A 36-character UUID loses its four hyphens, leaving 32 characters, of which the
                // last 16 are used below.
                serial = uuid.Replace("-", string.Empty);
                #endregion
            }
            catch (Exception e)
            {
                log.Error("AppMonitorAgentController: GetSerialNumber failed {0}", e.Message);
                throw;
            }

            // Joins the MAC tail (up to 8 characters) and the UUID tail (up to 16), takes the
            // string hash and clears the sign bit with int.MaxValue, so the text is always a
            // non-negative decimal number.
            return ($"{(mac.Length > 8 ? mac.Substring(mac.Length - 8) : mac)}{(serial.Length > 16 ? serial.Substring(serial.Length - 16) : serial)}".GetHashCode() & int.MaxValue).ToString();
        }
    }
}
