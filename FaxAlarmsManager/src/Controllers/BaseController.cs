/*
 * Base for the Web API controllers, keeping a name given by each subclass that is echoed in error
 * bodies. ThrowErrorResponse builds a body with message, errcode and method entries, sets the
 * chosen status code and throws HttpResponseException, which Web API sends as the response in
 * place of a result.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using NLog;
using System.Net;
using FaxAlarmsManager.Model.Rest;

namespace FaxAlarmsManager.Controllers
{
    public class BaseController : ApiController
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        string _methodname;

        public BaseController(string methodname)
        {
            _methodname = methodname;
        }

        protected void ThrowErrorResponse(int errcode, string message, HttpStatusCode httpStatusCode = HttpStatusCode.InternalServerError)
        {
            var errResult = new Dictionary<string, object>
            {
                { "message", message },
                { "errcode", errcode },
                { "method", _methodname }
            };

            // CreateResponse needs the current Request, so this works only while a request is
            // being handled.
            var response = Request.CreateResponse(errResult);
            response.StatusCode = httpStatusCode;
            throw new HttpResponseException(response);
        }
    }
}
