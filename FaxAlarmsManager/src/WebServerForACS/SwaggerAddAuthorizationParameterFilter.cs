/*
 * Adds a required "Authorization" header parameter to the Swagger description of each operation
 * that needs a token, so the Swagger UI offers a field for it. An operation qualifies when neither
 * its controller nor its action has AllowAnonymous and its filter pipeline contains an
 * authorization filter; the global AuthorizeAttribute from Startup counts as such a filter.
 */
using Swashbuckle.Swagger;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Filters;

namespace FaxAlarmsManager.WebServerForACS
{
    /// <summary>
    /// Swagger operation filter
    /// </summary>
    public class SwaggerAddAuthorizationParameterFilter : IOperationFilter
    {
        /// <summary>
        /// Filter function
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="schemaRegistry"></param>
        /// <param name="apiDescription"></param>
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            // Controller and action attributes are collected together, so AllowAnonymous on either
            // level exempts the operation.
            IEnumerable<AllowAnonymousAttribute> attrs = apiDescription.GetControllerAndActionAttributes<AllowAnonymousAttribute>();

            if (!attrs.Any())
            {
                var authenticationFilters = apiDescription.ActionDescriptor.GetFilterPipeline().Where(filter => filter.Instance is IAuthorizationFilter);

                if (authenticationFilters.Any())
                {
                    // Operations without parameters can have a null list, so one is created before
                    // the header is added.
                    if (operation.parameters == null)
                    {
                        operation.parameters = new List<Parameter>();
                    }

                    // The default value shows the expected "bearer <token>" form that Swagger UI
                    // pre-fills.
                    operation.parameters.Add(new Parameter
                    {
                        description = "Authorization token",
                        @in = "header",
                        name = "Authorization",
                        required = true,
                        type = "string",
                        @default = "bearer YourAuthorizationTokenHere"
                    });
                }
            }
        }
    }
}
