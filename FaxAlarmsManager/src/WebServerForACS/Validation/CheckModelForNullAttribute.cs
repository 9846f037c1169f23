using System;
using System.Collections.Generic;

using System.Web.Http.Filters;
using System.Management.Automation;
using System.Net.Http;
using System.Net;

using System.Web.Http;
using System.Web.Http.Controllers;

namespace FaxAlarmsManager.WebServerForACS.Validation
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using NLog;

    /// <summary>
    /// Action filter Attribute to check for null action arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public class CheckModelForNullAttribute : System.Web.Http.Filters.ActionFilterAttribute
    {
        // Precondition for action arguments.
        private readonly Func<Dictionary<String, Object>, Boolean> _validate;

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="CheckModelForNullAttribute"/> class.
        /// This constructor checks for null action arguments ONLY.
        /// </summary>
        public CheckModelForNullAttribute()
            : this(arguments => arguments.ContainsValue(null))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CheckModelForNullAttribute"/> class.
        /// This constructor checks for action arguments that meet the specified condition
        /// specific in the <paramref name="checkCondition"/> delegate. Arguments that cause
        /// the delegate to return true will cause the action filter to return a BadRequest
        /// HTTP response.
        /// </summary>
        /// <param name="checkCondition">The condition that must not be true for any action arguments</param>
        public CheckModelForNullAttribute(Func<Dictionary<String, Object>, Boolean> checkCondition)
        {
            // The delegate receives the action's arguments as name-to-value pairs. Returning true
            // rejects the request.
            _validate = checkCondition;
        }

        /// <summary>
        /// This is the method that is called before the action method is executed.
        /// </summary>
        /// <param name="actionContext">Contains the action context.</param>
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            // The same message is used whichever argument was null, and the argument's name is not
            // logged.
            const string errorMessage = "The argument cannot be null";

            // With the default check, any null argument gives 400. This includes a missing body
            // and an optional parameter left null. An action with no arguments always passes.
            if (_validate(actionContext.ActionArguments))
            {
                // Setting Response short-circuits the request, so the action does not run.
                actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.BadRequest, errorMessage);
                log.Warn(errorMessage);
            }
        }
    }
}
