/*
 * Lets a client start or stop receiving this process's NLog output over UDP at the client's own
 * address. GetHost derives that address from the incoming HttpListener request. The two operations
 * pass it, with a port that defaults to 8017, to NlogUtils to add or remove a network log target.
 * Failures are logged and returned as a 400 HttpError.
 */
using Ivr.ServiceModel.Operations;
using NLog;
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceHost;
using System;
using System.Net;
using Ivr.Common.Config;
using Ivr.Common.Logging;

namespace Ivr.ServiceInterface
{
    internal class IvrLogMonitorService : Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public EmptyAnswer Post(AddUdpLogTarget request)
        {
            try
            {
                string host = GetHost();

                int port = 8017;
                // Any port of zero or less falls back to 8017, so a negative port is not an error
                // here, unlike in RemoveUdpLogTarget.
                if (request.Port > 0)
                    port = request.Port;

                string level = "info";
                if (!String.IsNullOrEmpty(request.Level))
                    level = request.Level;

                String layout = AppConfig.Instance.SystemConfig.nlogNetworkLayout;
                if (!String.IsNullOrEmpty(request.Layout))
                    layout = request.Layout;

                // An unrecognised level name throws here and ends as a 400 from the catch below.
                LogLevel logLevel = LogLevel.FromString(level);

                NlogUtils.AddUdpNetworkTarget(host, port, logLevel, layout);

                return new EmptyAnswer();
            }
            catch (Exception ex)
            {
                String error = "Error adding udp network target";
                log.ErrorException(error, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(error, ex));
            }
        }

        public EmptyAnswer Post(RemoveUdpLogTarget request)
        {
            try
            {
                string host = GetHost();

                int port = request.Port;

                // Zero selects the default 8017, matching the default used when adding. A negative
                // port is refused, and the catch below rewraps that HttpError.
                if (port.Equals(0))
                    port = 8017;
                else if (port < 0)
                {
                    string err = String.Format($"Invalid port '{port}'");
                    log.Error(err);
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(err));
                }

                NlogUtils.RemoveUdpNetworkTarget(host, port);

                return new EmptyAnswer();
            }
            catch (Exception ex)
            {
                string error = "Error in 'RemoveUdpLogTarget'";
                log.ErrorException(error, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(error, ex));
            }
        }

        /// <summary>
        /// return the ip address of the user pinging the service 
        /// </summary>
        /// <returns></returns>
        private string GetHost()
        {
            // The cast requires the service to be hosted on HttpListener. Any other request type
            // makes it throw, which both callers report as 400.
            HttpListenerRequest r = (HttpListenerRequest)base.RequestContext.Get<IHttpRequest>().OriginalRequest;

            //take both ip addresses. if they are equals us localhost
            string ip2 = r.LocalEndPoint.Address.ToString();
            string ip1 = r.RemoteEndPoint.Address.ToString();

            //sanity
            if (String.IsNullOrEmpty(ip1))
                throw new Exception("host null or empty");

            if (String.Compare(ip2, ip1) == 0)
                ip1 = "localhost";
            else
            {
                //make sure we have an IP, other wise throw exception 
                System.Net.IPAddress ip = null;
                if (!System.Net.IPAddress.TryParse(ip1, out ip))
                {
                    string err = String.Format($"host '{ip1}' is not valid IP Address");
                    log.Warn(err);
                    throw new Exception(err);
                }
            }

            return ip1;
        }
    }
}
