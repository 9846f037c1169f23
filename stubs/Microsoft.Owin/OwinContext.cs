// Replacement for Katana's Microsoft.Owin context types (IOwinContext, IOwinRequest, IOwinResponse
// and their OwinContext/OwinRequest/OwinResponse views): typed access to the OWIN environment
// dictionary that the host builds for each request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IDictionary<string, object> Environment { get; }
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public interface IOwinRequest
    {
        IDictionary<string, object> Environment { get; }
        string Method { get; set; }
        string Scheme { get; set; }
        PathString PathBase { get; set; }
        PathString Path { get; set; }
        string QueryString { get; set; }
        Uri Uri { get; }
        IDictionary<string, string[]> Headers { get; }
        Stream Body { get; set; }
        IPrincipal User { get; set; }
        string RemoteIpAddress { get; }
        bool IsSecure { get; }
        string ContentType { get; }
    }

    public interface IOwinResponse
    {
        IDictionary<string, object> Environment { get; }
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        long? ContentLength { get; set; }
        string ContentType { get; set; }
        IDictionary<string, string[]> Headers { get; }
        Stream Body { get; set; }
        Task WriteAsync(string text);
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment ?? throw new ArgumentNullException(nameof(environment));
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
        }

        public IDictionary<string, object> Environment { get; }
        public IOwinRequest Request { get; }
        public IOwinResponse Response { get; }

        /// <summary>
        /// A stored value of another type gives default(T) in this stub, whereas Katana's
        /// OwinContext.Get casts the value and throws InvalidCastException.
        /// </summary>
        public T Get<T>(string key) => Environment.TryGetValue(key, out object value) && value is T t ? t : default(T);

        public IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }

    public class OwinRequest : IOwinRequest
    {
        public OwinRequest(IDictionary<string, object> environment)
        {
            Environment = environment;
        }

        public IDictionary<string, object> Environment { get; }

        private T Get<T>(string key) => Environment.TryGetValue(key, out object value) && value is T t ? t : default(T);

        public string Method { get => Get<string>("owin.RequestMethod"); set => Environment["owin.RequestMethod"] = value; }
        public string Scheme { get => Get<string>("owin.RequestScheme"); set => Environment["owin.RequestScheme"] = value; }
        public PathString PathBase { get => new PathString(Get<string>("owin.RequestPathBase")); set => Environment["owin.RequestPathBase"] = value.Value ?? ""; }
        public PathString Path { get => new PathString(Get<string>("owin.RequestPath")); set => Environment["owin.RequestPath"] = value.Value ?? ""; }
        public string QueryString { get => Get<string>("owin.RequestQueryString"); set => Environment["owin.RequestQueryString"] = value; }
        public IDictionary<string, string[]> Headers => Get<IDictionary<string, string[]>>("owin.RequestHeaders");
        public Stream Body { get => Get<Stream>("owin.RequestBody"); set => Environment["owin.RequestBody"] = value; }
        public IPrincipal User { get => Get<IPrincipal>("server.User"); set => Environment["server.User"] = value; }
        public string RemoteIpAddress => Get<string>("server.RemoteIpAddress");
        public bool IsSecure => string.Equals(Scheme, "https", StringComparison.OrdinalIgnoreCase);
        public string ContentType => Headers != null && Headers.TryGetValue("Content-Type", out string[] v) ? string.Join(",", v) : null;

        public Uri Uri
        {
            get
            {
                // Without a Host header this stub falls back to "localhost", whereas Katana builds
                // the host from server.LocalIpAddress and server.LocalPort.
                string host = Headers != null && Headers.TryGetValue("Host", out string[] h) ? h[0] : "localhost";
                string query = string.IsNullOrEmpty(QueryString) ? "" : "?" + QueryString;
                return new Uri(Scheme + "://" + host + PathBase.Value + Path.Value + query);
            }
        }
    }

    public class OwinResponse : IOwinResponse
    {
        public OwinResponse(IDictionary<string, object> environment)
        {
            Environment = environment;
        }

        public IDictionary<string, object> Environment { get; }

        public int StatusCode
        {
            get => Environment.TryGetValue("owin.ResponseStatusCode", out object v) && v is int i ? i : 200;
            set => Environment["owin.ResponseStatusCode"] = value;
        }

        public string ReasonPhrase
        {
            get => Environment.TryGetValue("owin.ResponseReasonPhrase", out object v) ? v as string : null;
            set => Environment["owin.ResponseReasonPhrase"] = value;
        }

        public IDictionary<string, string[]> Headers => (IDictionary<string, string[]>)Environment["owin.ResponseHeaders"];

        public long? ContentLength
        {
            get => Headers.TryGetValue("Content-Length", out string[] v) && long.TryParse(v[0], out long l) ? l : (long?)null;
            set { if (value.HasValue) Headers["Content-Length"] = new[] { value.Value.ToString() }; else Headers.Remove("Content-Length"); }
        }

        public string ContentType
        {
            // Only the first header value is returned here, whereas Katana joins all the values
            // with commas.
            get => Headers.TryGetValue("Content-Type", out string[] v) ? v[0] : null;
            // Setting null stores a one-element array holding null in this stub, whereas Katana
            // removes the Content-Type header when the value is null or blank.
            set => Headers["Content-Type"] = new[] { value };
        }

        public Stream Body { get => (Stream)Environment["owin.ResponseBody"]; set => Environment["owin.ResponseBody"] = value; }

        public Task WriteAsync(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return Body.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
