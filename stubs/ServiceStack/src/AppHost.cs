// Stand-in for ServiceStack v3's self-host (ServiceStack.WebHost.Endpoints): AppHostHttpListenerBase
// on System.Net.HttpListener. Requests are routed by the [Route] attributes of the request DTOs and
// their verbs to the Get/Post/Put/Delete/Any methods of the registered services; DTOs are bound
// from JSON, form and query values and path variables (names case-insensitive); replies are JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Funq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using ServiceStack.Common.Web;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;

namespace ServiceStack.WebHost.Endpoints
{
    public delegate object HandleServiceExceptionDelegate(IHttpRequest httpReq, object request, Exception ex);
    public delegate void HandleUncaughtExceptionDelegate(IHttpRequest httpReq, IHttpResponse httpRes, string operationName, Exception ex);
    public delegate void ResponseSerializerDelegate(IRequestContext requestContext, object dto, IHttpResponse httpRes);

    public interface IPlugin
    {
        void Register(IAppHost appHost);
    }

    public interface IContentTypeFilter
    {
        ResponseSerializerDelegate GetResponseSerializer(string contentType);
    }

    public interface IAppHost
    {
        Container Container { get; }
        IContentTypeFilter ContentTypeFilters { get; }
        List<Action<IHttpRequest, IHttpResponse, object>> RequestFilters { get; }
        List<Action<IHttpRequest, IHttpResponse, object>> ResponseFilters { get; }
        void RegisterService(Type serviceType, params string[] atRestPaths);
        T TryResolve<T>();
    }

    public class EndpointHostConfig
    {
        public EndpointHostConfig()
        {
            CustomHttpHandlers = new Dictionary<HttpStatusCode, IServiceStackHttpHandler>();
        }

        public Dictionary<HttpStatusCode, IServiceStackHttpHandler> CustomHttpHandlers { get; set; }
        public bool DebugMode { get; set; }
    }

    public static class EndpointHost
    {
        public static IAppHost AppHost { get; internal set; }
        public static EndpointHostConfig Config { get; internal set; }
        public static bool DebugMode { get { return Config != null && Config.DebugMode; } }
    }

    /// <summary>Writes DTOs as JSON: enums by name, dates in ISO 8601.</summary>
    public class ContentTypeFilters : IContentTypeFilter
    {
        /// <summary>
        /// In this stub, dates are serialized by Json.NET in ISO 8601 form. ServiceStack v3
        /// serializes with ServiceStack.Text, which writes dates as "/Date(...)/" by default.
        /// </summary>
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };

        public ResponseSerializerDelegate GetResponseSerializer(string contentType)
        {
            // In this stub, only content types that start with application/json get a serializer,
            // and any other type gives null. ServiceStack v3 also has built-in serializers for
            // XML, JSV and CSV.
            if (contentType == null || !contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) return null;
            return (ctx, dto, res) =>
            {
                res.ContentType = "application/json; charset=utf-8";
                res.Write(JsonConvert.SerializeObject(dto, Settings));
            };
        }
    }

    internal class RestRoute
    {
        public string[] Segments;
        public string[] Verbs;
        public Type RequestType;
        public Type ServiceType;

        public int LiteralCount { get { return Segments.Count(s => !s.StartsWith("{")); } }

        public bool Matches(string verb, string[] parts, Dictionary<string, string> vars)
        {
            if (Verbs != null && !Verbs.Contains(verb, StringComparer.OrdinalIgnoreCase)) return false;
            bool wildcard = Segments.Length > 0 && Segments.Last().EndsWith("*}");
            if (parts.Length != Segments.Length && !(wildcard && parts.Length >= Segments.Length - 1)) return false;
            for (int i = 0; i < Segments.Length; i++)
            {
                var seg = Segments[i];
                if (seg.StartsWith("{"))
                {
                    var name = seg.Trim('{', '}', '*');
                    if (seg.EndsWith("*}")) { vars[name] = string.Join("/", parts.Skip(i)); break; }
                    vars[name] = parts[i];
                }
                else if (!string.Equals(seg, parts[i], StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        public MethodInfo FindMethod(string verb)
        {
            var methods = ServiceType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == RequestType).ToList();
            return methods.FirstOrDefault(m => string.Equals(m.Name, verb, StringComparison.OrdinalIgnoreCase))
                ?? methods.FirstOrDefault(m => m.Name == "Any");
        }
    }

    public abstract class AppHostHttpListenerBase : Support.HttpListenerBase
    {
        protected AppHostHttpListenerBase(string serviceName, params Assembly[] assembliesWithServices)
            : base(serviceName, assembliesWithServices) { }
    }
}

namespace ServiceStack.WebHost.Endpoints.Support
{
    using ServiceStack.WebHost.Endpoints;

    public abstract class HttpListenerBase : IAppHost, IDisposable
    {
        readonly List<RestRoute> routes = new List<RestRoute>();
        readonly Assembly[] serviceAssemblies;
        HttpListener listener;
        string prefixPath = "/";

        protected HttpListenerBase(string serviceName, params Assembly[] assembliesWithServices)
        {
            ServiceName = serviceName;
            serviceAssemblies = assembliesWithServices;
            Container = new Container();
            Plugins = new List<IPlugin>();
            RequestFilters = new List<Action<IHttpRequest, IHttpResponse, object>>();
            ResponseFilters = new List<Action<IHttpRequest, IHttpResponse, object>>();
            ContentTypeFilters = new ContentTypeFilters();
            Config = new EndpointHostConfig();
        }

        public string ServiceName { get; private set; }
        public Container Container { get; private set; }

        public T TryResolve<T>()
        {
            return Container.TryResolve<T>();
        }
        public List<IPlugin> Plugins { get; private set; }
        public IContentTypeFilter ContentTypeFilters { get; private set; }
        public List<Action<IHttpRequest, IHttpResponse, object>> RequestFilters { get; private set; }
        public List<Action<IHttpRequest, IHttpResponse, object>> ResponseFilters { get; private set; }
        public HandleServiceExceptionDelegate ServiceExceptionHandler { get; set; }
        public HandleUncaughtExceptionDelegate ExceptionHandler { get; set; }
        public EndpointHostConfig Config { get; private set; }

        public abstract void Configure(Container container);

        public void SetConfig(EndpointHostConfig config)
        {
            Config = config;
            EndpointHost.Config = config;
        }

        public void Register<T>(T instance)
        {
            Container.Register(instance);
        }

        /// <summary>Adds the routes of every request DTO that the service's methods take, once per service.</summary>
        public void RegisterService(Type serviceType, params string[] atRestPaths)
        {
            // In this stub, atRestPaths is ignored, so routes come only from the [Route]
            // attributes of the request DTOs. ServiceStack v3 also adds a route for each path
            // passed here.
            var requestTypes = serviceType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.DeclaringType != typeof(Service) && m.GetParameters().Length == 1)
                .Select(m => m.GetParameters()[0].ParameterType).Distinct();
            lock (routes)
            {
                if (routes.Any(r => r.ServiceType == serviceType))
                    return;
                foreach (var requestType in requestTypes)
                    foreach (RouteAttribute route in requestType.GetCustomAttributes(typeof(RouteAttribute), true))
                        routes.Add(new RestRoute
                        {
                            Segments = route.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries),
                            Verbs = string.IsNullOrWhiteSpace(route.Verbs) ? null : route.Verbs.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries),
                            RequestType = requestType,
                            ServiceType = serviceType,
                        });
            }
        }

        public void Init()
        {
            EndpointHost.AppHost = this;
            EndpointHost.Config = Config;
            foreach (var type in serviceAssemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Service)) && !t.IsAbstract))
                RegisterService(type);
            Configure(Container);
            foreach (var plugin in Plugins.ToList())
                plugin.Register(this);
        }

        public void Start(string urlBase)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(urlBase);
            prefixPath = new Uri(urlBase.Replace("*", "localhost").Replace("+", "localhost")).AbsolutePath;
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = ServiceName }.Start(listener);
        }

        void Listen(object state)
        {
            var l = (HttpListener)state;
            while (l.IsListening)
            {
                HttpListenerContext context;
                try { context = l.GetContext(); }
                catch (Exception) { if (!l.IsListening) return; continue; }
                ThreadPool.QueueUserWorkItem(c => ProcessRequest((HttpListenerContext)c), context);
            }
        }

        public void Stop()
        {
            if (listener == null) return;
            listener.Stop();
            listener.Close();
            listener = null;
        }

        public virtual void Dispose()
        {
            Stop();
        }

        RestRoute FindRoute(string verb, string pathInfo, Dictionary<string, string> vars)
        {
            var parts = pathInfo.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            lock (routes)
                foreach (var route in routes.OrderByDescending(r => r.LiteralCount).ThenBy(r => r.Verbs == null))
                {
                    var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (route.Matches(verb, parts, found) && route.FindMethod(verb) != null)
                    {
                        foreach (var v in found) vars[v.Key] = v.Value;
                        return route;
                    }
                }
            return null;
        }

        void ProcessRequest(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var pathInfo = path.StartsWith(prefixPath, StringComparison.OrdinalIgnoreCase) ? path.Substring(prefixPath.Length) : path;
            IHttpRequest req = null;
            var res = new ListenerResponse(context.Response);
            string operationName = null;
            try
            {
                req = new ListenerRequest(context.Request, "/" + pathInfo);
                var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var route = FindRoute(req.HttpMethod, pathInfo, vars);
                if (route == null)
                {
                    IServiceStackHttpHandler notFound;
                    if (Config.CustomHttpHandlers != null && Config.CustomHttpHandlers.TryGetValue(HttpStatusCode.NotFound, out notFound))
                        notFound.ProcessRequest(req, res, req.HttpMethod);
                    else
                    {
                        res.StatusCode = 404;
                        res.Write("Handler for Request not found: " + req.HttpMethod + " " + req.AbsoluteUri);
                    }
                    return;
                }
                operationName = route.RequestType.Name;
                var dto = RequestBinder.Bind(route.RequestType, req, vars);
                foreach (var filter in RequestFilters.ToList())
                {
                    filter(req, res, dto);
                    if (res.IsClosed) return;
                }
                WriteResponse(req, res, Execute(route, req, res, dto));
            }
            catch (Exception ex)
            {
                if (res.IsClosed) return;
                if (ExceptionHandler != null && req != null)
                    ExceptionHandler(req, res, operationName, ex);
                else
                {
                    res.StatusCode = 500;
                    res.Write(ex.Message);
                }
            }
            finally
            {
                res.Close();
            }
        }

        object Execute(RestRoute route, IHttpRequest req, IHttpResponse res, object dto)
        {
            // In this stub, the service is created by reflection and given only the container and
            // the request context. ServiceStack v3 resolves services through the Funq container,
            // which also autowires their public properties.
            var service = (Service)Activator.CreateInstance(route.ServiceType, true);
            service.Container = Container;
            service.RequestContext = new HttpRequestContext(req, res, dto);
            try
            {
                return route.FindMethod(req.HttpMethod).Invoke(service, new[] { dto });
            }
            catch (Exception ex)
            {
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                if (ServiceExceptionHandler != null)
                    return ServiceExceptionHandler(req, dto, inner) ?? DtoUtils.CreateErrorResponse(dto, inner, inner.ToResponseStatus());
                return DtoUtils.CreateErrorResponse(dto, inner, inner.ToResponseStatus());
            }
            finally
            {
                service.Dispose();
            }
        }

        void WriteResponse(IHttpRequest req, IHttpResponse res, object response)
        {
            if (res.IsClosed) return;
            var error = response as HttpError;
            var file = response as HttpResult;
            if (error != null) res.StatusCode = (int)error.StatusCode;
            else if (file != null) res.StatusCode = (int)file.StatusCode;
            else if (response == null && res.StatusCode == 200) res.StatusCode = 204;
            foreach (var filter in ResponseFilters.ToList())
                filter(req, res, response);
            if (res.IsClosed) return;
            if (file != null)
            {
                res.ContentType = file.ContentType;
                foreach (var header in file.Headers) res.AddHeader(header.Key, header.Value);
                using (var stream = file.FileInfo.OpenRead())
                    stream.CopyTo(res.OutputStream);
                return;
            }
            if (response == null) return;
            var body = error != null ? error.Response ?? new ErrorResponse { ResponseStatus = error.ToResponseStatus() } : response;
            ContentTypeFilters.GetResponseSerializer(req.ResponseContentType)(new HttpRequestContext(req, res, body), body, res);
        }
    }

    /// <summary>Builds a request DTO from the JSON body, then form and query values, then path variables.</summary>
    internal static class RequestBinder
    {
        public static object Bind(Type type, IHttpRequest req, Dictionary<string, string> pathVars)
        {
            object dto = null;
            var contentType = req.ContentType ?? "";
            var body = contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0 ? req.GetRawBody() : null;
            if (!string.IsNullOrWhiteSpace(body))
                dto = JsonConvert.DeserializeObject(body, type, ContentTypeFilters.Settings);
            dto = dto ?? Activator.CreateInstance(type, true);
            foreach (var values in new[] { req.QueryString, req.FormData })
                foreach (string key in values.AllKeys.Where(k => k != null && !k.Equals("format", StringComparison.OrdinalIgnoreCase)))
                    SetValue(dto, key, values[key]);
            foreach (var v in pathVars)
                SetValue(dto, v.Key, v.Value);
            return dto;
        }

        static void SetValue(object dto, string name, string value)
        {
            var prop = dto.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null || !prop.CanWrite) return;
            prop.SetValue(dto, Convert(value, prop.PropertyType));
        }

        static object Convert(string value, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string)) return value;
            if (string.IsNullOrEmpty(value)) return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            var trimmed = value.Trim();
            // In this stub, complex query or form values that start with [ or { are read as JSON.
            // ServiceStack v3 reads such values in its JSV format.
            if (trimmed.StartsWith("[") || trimmed.StartsWith("{"))
                return JsonConvert.DeserializeObject(trimmed, type, ContentTypeFilters.Settings);
            if (t.IsEnum) return Enum.Parse(t, value, true);
            if (t == typeof(Guid)) return Guid.Parse(value);
            if (t == typeof(TimeSpan)) return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
            if (t != typeof(string) && typeof(IEnumerable).IsAssignableFrom(t))
            {
                var itemType = t.IsArray ? t.GetElementType() : t.GetGenericArguments().FirstOrDefault() ?? typeof(string);
                var items = value.Split(',').Select(s => Convert(s.Trim(), itemType)).ToList();
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                foreach (var item in items) list.Add(item);
                if (t.IsArray) { var arr = Array.CreateInstance(itemType, list.Count); list.CopyTo(arr, 0); return arr; }
                return list;
            }
            if (t.IsPrimitive || t == typeof(decimal) || t == typeof(DateTime))
                return System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(value), type);
        }
    }
}
