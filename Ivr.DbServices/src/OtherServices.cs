/*
 * Holds a response type carrying only a ResponseStatus, and an HTTP handler that logs a warning
 * and replies 404 with the request's method and URI.
 */
using Funq;
using ServiceStack.WebHost.Endpoints;
using ServiceStack.WebHost.Endpoints.Support;

using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.ServiceInterface.Formats;
using ServiceStack.ServiceHost;
using ServiceStack.Common.Utils;
using ServiceStack.Common.Web;
using ServiceStack.WebHost.Endpoints.Formats;
using System.Web;
using Ivr.ServiceInterface;
using Ivr.ServiceModel;
using Ivr.Common;
using NLog;



namespace Ivr.DbServices
{
    internal class OutsideServiceErrorRsp
    {
        public ResponseStatus ResponseStatus { get; set; }
    }

    public class MethodNotFoundHandler : IServiceStackHttpHandler, IHttpHandler
    {
        // ロガーを取得する
        private static Logger log = LogManager.GetCurrentClassLogger();

        #region IHttpHandler メンバ

        /// <summary>
        /// Returning true lets the host reuse one instance; the handler keeps no per-request state,
        /// only the static logger.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(IHttpRequest request, IHttpResponse response, string operationName)
        {
            string msg = string.Format("'{0}' : '{1}'. error: method not found", request.HttpMethod, request.AbsoluteUri);
            log.Warn(msg);

            response.StatusCode = 404;
            response.Write(msg);

        }

        /// <summary>
        /// This ASP.NET entry point writes nothing, so only the ServiceStack overload sends the
        /// 404.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
        }

        #endregion
    }
}
