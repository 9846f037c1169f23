// Replacement for Web API's OWIN adapter (System.Web.Http.Owin): UseWebApi hands each OWIN request
// to an HttpServer for the configuration and copies its response back. A request that no route
// matched goes on to the next middleware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Routing;
using Microsoft.Owin;

namespace System.Web.Http.Owin
{
    public class HttpMessageHandlerAdapter : OwinMiddleware
    {
        private readonly HttpServer _server;
        private readonly HttpMessageInvoker _invoker;

        public HttpMessageHandlerAdapter(OwinMiddleware next, HttpServer server) : base(next)
        {
            _server = server;
            _invoker = new HttpMessageInvoker(server, false);
        }

        public override async Task Invoke(IOwinContext context)
        {
            IOwinRequest owinRequest = context.Request;
            using (var request = new HttpRequestMessage(new HttpMethod(owinRequest.Method), owinRequest.Uri))
            {
                request.Content = new StreamContent(owinRequest.Body ?? Stream.Null);
                foreach (KeyValuePair<string, string[]> header in owinRequest.Headers)
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                request.Properties["MS_OwinEnvironment"] = context.Environment;
                request.Properties["MS_OwinContext"] = context;
                request.SetRequestContext(new HttpRequestContext
                {
                    Configuration = _server.Configuration,
                    Principal = owinRequest.User,
                    IsLocal = context.Environment.TryGetValue("server.IsLocal", out object isLocal) && isLocal is bool b && b,
                    Url = new UrlHelper(request),
                    VirtualPathRoot = owinRequest.PathBase.HasValue ? owinRequest.PathBase.Value : "/",
                });

                // CancellationToken.None means a client that disconnects does not cancel the Web
                // API pipeline; Web API's own adapter passes the OWIN request's CallCancelled
                // token here.
                HttpResponseMessage response = await _invoker.SendAsync(request, CancellationToken.None);
                using (response)
                {
                    if (response.StatusCode == Net.HttpStatusCode.NotFound && request.Properties.ContainsKey("MS_NoRouteMatched"))
                    {
                        await Next.Invoke(context);
                        return;
                    }
                    IOwinResponse owinResponse = context.Response;
                    owinResponse.StatusCode = (int)response.StatusCode;
                    owinResponse.ReasonPhrase = response.ReasonPhrase;
                    foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers)
                    {
                        owinResponse.Headers[header.Key] = header.Value.ToArray();
                    }
                    if (response.Content != null)
                    {
                        byte[] body = await response.Content.ReadAsByteArrayAsync();
                        foreach (KeyValuePair<string, IEnumerable<string>> header in response.Content.Headers)
                        {
                            owinResponse.Headers[header.Key] = header.Value.ToArray();
                        }
                        owinResponse.ContentLength = body.Length;
                        await owinResponse.Body.WriteAsync(body, 0, body.Length);
                    }
                    else
                    {
                        owinResponse.ContentLength = 0;
                    }
                }
            }
        }
    }
}

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, System.Web.Http.HttpConfiguration configuration)
        {
            return builder.Use(typeof(System.Web.Http.Owin.HttpMessageHandlerAdapter), new System.Web.Http.HttpServer(configuration));
        }
    }
}
