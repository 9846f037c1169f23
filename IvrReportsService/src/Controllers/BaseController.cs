/*
 * Base Web API controller whose ThrowErrorResponse turns a failure into an HTTP error reply
 * carrying a message, an error code and the label the subclass passed to its constructor.
 */
using NLog;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using IvrReportsService.ServerLogic;

namespace IvrReportsService.Controllers
{
    public class BaseController : ApiController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private string _methodname;
        
        public BaseController(string methodname)
        {
            _methodname = methodname;
        }
        /// <summary>
        /// Never returns normally: the HttpResponseException makes Web API send the dictionary as
        /// the body with the given status, which is 500 unless the caller passes another.
        /// </summary>
        protected void ThrowErrorResponse(int errcode, string message, HttpStatusCode httpStatusCode= HttpStatusCode.InternalServerError)
        {
            var errObj = new Dictionary<string, object>
            {
                {"message", message},
                {"errcode", errcode},
                {"method", _methodname}
            };
            var baseResponse = Request.CreateResponse(errObj);
            baseResponse.StatusCode = httpStatusCode;
            throw new HttpResponseException(baseResponse);
        }
    }
}
