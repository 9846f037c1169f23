// Replacement for Swashbuckle.Application (Swashbuckle 5): EnableSwagger maps
// swagger/docs/{apiVersion} to the document built from Web API's ApiExplorer, and EnableSwaggerUi
// maps swagger/ui/index to a plain page listing the operations of that document.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Xml.Linq;
using Newtonsoft.Json;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure = null)
        {
            var config = new SwaggerDocsConfig();
            configure?.Invoke(config);
            httpConfig.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null, new SwaggerDocsHandler(config));
            return new SwaggerEnabledConfiguration(httpConfig, config);
        }
    }

    public class SwaggerDocsConfig
    {
        internal string Version = "v1";
        internal string Title = "API";
        internal readonly List<Func<IOperationFilter>> OperationFilters = new List<Func<IOperationFilter>>();
        internal readonly List<string> XmlCommentsPaths = new List<string>();

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }

        public void OperationFilter<TFilter>() where TFilter : IOperationFilter, new()
        {
            OperationFilters.Add(() => new TFilter());
        }

        public void IncludeXmlComments(string xmlCommentsPath)
        {
            XmlCommentsPaths.Add(xmlCommentsPath);
        }
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _docsConfig;

        internal SwaggerEnabledConfiguration(HttpConfiguration httpConfig, SwaggerDocsConfig docsConfig)
        {
            _httpConfig = httpConfig;
            _docsConfig = docsConfig;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure = null)
        {
            var config = new SwaggerUiConfig();
            configure?.Invoke(config);
            // Only swagger/ui/index is mapped, to a fixed page, and the SwaggerUiConfig set above
            // is never read; Swashbuckle serves its embedded swagger-ui files under swagger/ui/
            // and redirects plain swagger to the UI.
            _httpConfig.Routes.MapHttpRoute("swagger_ui", "swagger/ui/index", null, null, new SwaggerUiHandler(_docsConfig.Version));
        }
    }

    public class SwaggerUiConfig
    {
        /// <summary>The plain UI page calls no schema validator in any case.</summary>
        internal bool ValidatorEnabled = true;

        public void DisableValidator()
        {
            ValidatorEnabled = false;
        }
    }

    internal class SwaggerDocsHandler : HttpMessageHandler
    {
        private readonly SwaggerDocsConfig _config;

        public SwaggerDocsHandler(SwaggerDocsConfig config)
        {
            _config = config;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!string.Equals((string)request.GetRouteData().Values["apiVersion"], _config.Version, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(request.CreateErrorResponse(HttpStatusCode.NotFound, "Unknown API version"));
            }
            string json = JsonConvert.SerializeObject(BuildDocument(request), new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return Task.FromResult(new HttpResponseMessage { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }

        private SwaggerDocument BuildDocument(HttpRequestMessage request)
        {
            var registry = new SchemaRegistry();
            Dictionary<string, string> summaries = ReadXmlSummaries();
            var document = new SwaggerDocument
            {
                info = new Info { version = _config.Version, title = _config.Title },
                host = request.RequestUri.Authority,
                basePath = request.GetRequestContext()?.VirtualPathRoot ?? "/",
                schemes = new[] { request.RequestUri.Scheme },
            };

            foreach (ApiDescription description in request.GetConfiguration().Services.GetApiExplorer().ApiDescriptions)
            {
                string path = "/" + description.RelativePath.Split('?')[0];
                string controller = description.ActionDescriptor.ControllerDescriptor.ControllerName;
                var operation = new Operation
                {
                    tags = new[] { controller },
                    operationId = controller + "_" + description.ActionDescriptor.ActionName,
                    consumes = description.SupportedRequestBodyFormatters.SelectMany(f => f.SupportedMediaTypes).Select(m => m.MediaType).Distinct().ToList(),
                    produces = description.SupportedResponseFormatters.SelectMany(f => f.SupportedMediaTypes).Select(m => m.MediaType).Distinct().ToList(),
                    parameters = description.ParameterDescriptions.Select(p => CreateParameter(p, path, registry)).ToList(),
                    responses = new Dictionary<string, Response> { ["200"] = CreateResponse(description, registry) },
                    deprecated = false,
                };
                var action = description.ActionDescriptor as System.Web.Http.Controllers.ReflectedHttpActionDescriptor;
                if (action != null && summaries.TryGetValue("M:" + action.MethodInfo.DeclaringType.FullName + "." + action.MethodInfo.Name, out string summary))
                {
                    operation.summary = summary;
                }
                foreach (Func<IOperationFilter> filter in _config.OperationFilters)
                {
                    filter().Apply(operation, registry, description);
                }

                if (!document.paths.TryGetValue(path, out PathItem item))
                {
                    document.paths[path] = item = new PathItem();
                }
                // Actions with any other method, such as HEAD or OPTIONS, get no entry, although
                // Swashbuckle's path item also has head and options operations.
                switch (description.HttpMethod.Method.ToLowerInvariant())
                {
                    case "get": item.get = operation; break;
                    case "put": item.put = operation; break;
                    case "post": item.post = operation; break;
                    case "delete": item.delete = operation; break;
                    case "patch": item.patch = operation; break;
                }
            }
            document.definitions = registry.Definitions;
            return document;
        }

        private static Parameter CreateParameter(ApiParameterDescription description, string path, SchemaRegistry registry)
        {
            Type type = description.ParameterDescriptor?.ParameterType ?? typeof(string);
            var parameter = new Parameter
            {
                name = description.Name,
                description = description.Documentation,
                required = description.ParameterDescriptor == null || !description.ParameterDescriptor.IsOptional,
            };
            if (description.Source == ApiParameterSource.FromBody)
            {
                parameter.@in = "body";
                parameter.schema = registry.GetOrRegister(type);
            }
            else
            {
                parameter.@in = path.Contains("{" + description.Name + "}") ? "path" : "query";
                Schema schema = registry.GetOrRegister(type);
                parameter.type = schema.type ?? "string";
                parameter.format = schema.format;
            }
            return parameter;
        }

        private static Response CreateResponse(ApiDescription description, SchemaRegistry registry)
        {
            Type type = description.ResponseDescription.ResponseType ?? description.ResponseDescription.DeclaredType;
            bool hasBody = type != null && type != typeof(void) && type != typeof(Task)
                && !typeof(IHttpActionResult).IsAssignableFrom(type) && type != typeof(Task<IHttpActionResult>)
                && type != typeof(HttpResponseMessage) && type != typeof(Task<HttpResponseMessage>);
            // Every action gets a single 200 "OK" response, with no schema when it has no body;
            // Swashbuckle instead gives an action with no response type a 204 "No Content"
            // response.
            return new Response { description = "OK", schema = hasBody ? registry.GetOrRegister(type) : null };
        }

        private Dictionary<string, string> ReadXmlSummaries()
        {
            var summaries = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string file in _config.XmlCommentsPaths)
            {
                foreach (XElement member in XDocument.Load(file).Descendants("member"))
                {
                    string name = (string)member.Attribute("name");
                    string summary = member.Element("summary")?.Value.Trim();
                    if (name != null && name.StartsWith("M:") && summary != null)
                    {
                        // The parameter list is cut off, so overloads of one method share
                        // whichever summary is read last, and param, remarks and returns are
                        // ignored; Swashbuckle matches the full member name with its parameter
                        // types and also uses param text for parameter descriptions.
                        summaries[name.Split('(')[0]] = summary;
                    }
                }
            }
            return summaries;
        }
    }

    internal class SwaggerUiHandler : HttpMessageHandler
    {
        private readonly string _version;

        public SwaggerUiHandler(string version)
        {
            _version = version;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string docsUrl = (request.GetRequestContext()?.VirtualPathRoot ?? "/").TrimEnd('/') + "/swagger/docs/" + _version;
            string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>API</title></head><body><h1 id=\"t\"></h1><ul id=\"ops\"></ul>"
                + "<p><a href=\"" + docsUrl + "\">" + docsUrl + "</a></p><script>fetch('" + docsUrl + "').then(r => r.json()).then(d => {"
                + "document.getElementById('t').textContent = d.info.title + ' ' + d.info.version;"
                + "for (const p in d.paths) for (const m in d.paths[p]) { const li = document.createElement('li');"
                + "li.textContent = m.toUpperCase() + ' ' + p + (d.paths[p][m].summary ? ' - ' + d.paths[p][m].summary : '');"
                + "document.getElementById('ops').appendChild(li); } });</script></body></html>";
            return Task.FromResult(new HttpResponseMessage { Content = new StringContent(html, Encoding.UTF8, "text/html") });
        }
    }
}
