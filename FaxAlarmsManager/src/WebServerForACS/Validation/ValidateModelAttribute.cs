using System;
using System.Collections.Generic;

using System.Linq;
using System.Web.Http.Filters;
using System.Web.Http.Controllers;
using System.Management.Automation;
using System.Net.Http;
using System.Net;
using System.Web.Http.ModelBinding;

using NLog;

namespace FaxAlarmsManager.WebServerForACS.Validation
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http.Controllers;
    using System.Web.Http.Filters;

    /// <summary>
    /// Action filter to perform model validation on the arguments of an invoked action.
    /// </summary>
    public class ValidateModelAttribute : System.Web.Http.Filters.ActionFilterAttribute
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Perform the model validation and return a bad request response on an invalid state.
        /// </summary>
        /// <param name="actionContext">Contains the action context.</param>
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            // Return 400 Bad Request.
            if (!actionContext.ModelState.IsValid)
            {
               
                // Collects the errors of every model-state entry.
                IEnumerable<ModelError> modelerrors = actionContext.ModelState.Values.SelectMany(v => v.Errors);

                // Each error shows its message, or else its exception's message, joined with "|",
                // e.g. "Name is required|Input string was not in a correct format."
                string all = string.Join("|", modelerrors.Select(e => !string.IsNullOrEmpty(e.ErrorMessage) ? e.ErrorMessage : 
                                                                      e.Exception != null ? e.Exception.Message : 
                                                                      "unknown error"));


                log.Warn(all);
                // The response body carries the full per-field ModelState. The joined string only
                // goes to the log.
                actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.BadRequest, actionContext.ModelState);
            }
        }
    }
}
