// Stand-in for ServiceStack v3's host contracts (ServiceStack.ServiceHost): the request, response,
// uploaded file and request context of one HTTP call, over System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace ServiceStack.ServiceHost
{
    public interface IFile
    {
        string FileName { get; }
        long ContentLength { get; }
        string ContentType { get; }
        Stream InputStream { get; }
    }

    public interface IHttpRequest
    {
        object OriginalRequest { get; }
        string HttpMethod { get; }
        string AbsoluteUri { get; }
        string PathInfo { get; }
        string ContentType { get; }
        string ResponseContentType { get; set; }
        NameValueCollection QueryString { get; }
        NameValueCollection FormData { get; }
        IFile[] Files { get; }
        string GetRawBody();
    }

    public interface IHttpResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
        Stream OutputStream { get; }
        bool IsClosed { get; }
        void AddHeader(string name, string value);
        void Write(string text);
        void End();
        void Close();
    }

    public interface IRequestContext : IDisposable
    {
        T Get<T>() where T : class;
        IFile[] Files { get; }
    }

    public interface IServiceStackHttpHandler
    {
        void ProcessRequest(IHttpRequest httpReq, IHttpResponse httpRes, string operationName);
    }

    public interface IServiceBase
    {
        IRequestContext RequestContext { get; }
        T TryResolve<T>();
    }

    public class HttpRequestContext : IRequestContext
    {
        readonly IHttpRequest httpReq;
        readonly IHttpResponse httpRes;

        /// <summary>
        /// requestDto is dropped here, whereas ServiceStack's request context keeps it as the
        /// request's DTO.
        /// </summary>
        public HttpRequestContext(IHttpRequest httpReq, IHttpResponse httpRes, object requestDto)
        {
            this.httpReq = httpReq;
            this.httpRes = httpRes;
        }

        public IFile[] Files { get { return httpReq.Files; } }

        public T Get<T>() where T : class
        {
            return (httpReq as T) ?? (httpRes as T);
        }

        public void Dispose() { }
    }

    internal class HttpFile : IFile
    {
        public string FileName { get; set; }
        public long ContentLength { get; set; }
        public string ContentType { get; set; }
        public Stream InputStream { get; set; }
    }

    /// <summary>An HttpListenerRequest with its body read once: JSON text, url-encoded or multipart form.</summary>
    internal class ListenerRequest : IHttpRequest
    {
        readonly HttpListenerRequest request;
        readonly byte[] body;

        public ListenerRequest(HttpListenerRequest request, string pathInfo)
        {
            this.request = request;
            PathInfo = pathInfo;
            using (var ms = new MemoryStream())
            {
                if (request.HasEntityBody) request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            QueryString = HttpUtility.ParseQueryString(request.Url.Query);
            FormData = new NameValueCollection();
            Files = new IFile[0];
            var contentType = ContentType ?? "";
            if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                FormData = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
            else if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                ParseMultipart(contentType);
            // Only JSON replies are written here, whatever ?format= or Accept ask for.
            ResponseContentType = "application/json";
        }

        void ParseMultipart(string contentType)
        {
            var boundaryPart = contentType.Split(';').Select(s => s.Trim()).FirstOrDefault(s => s.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase));
            if (boundaryPart == null) return;
            var boundary = Encoding.ASCII.GetBytes("--" + boundaryPart.Substring(9).Trim('"'));
            var files = new List<IFile>();
            int pos = IndexOf(body, boundary, 0);
            while (pos >= 0)
            {
                int start = pos + boundary.Length + 2; // skip CRLF after the boundary
                int next = IndexOf(body, boundary, start);
                if (next < 0 || start >= body.Length) break;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                var headers = Encoding.UTF8.GetString(body, start, headerEnd - start).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                int dataStart = headerEnd + 4, dataLength = next - 2 - dataStart;
                string name = null, fileName = null, partType = null;
                foreach (var h in headers)
                {
                    if (h.StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                    {
                        name = HeaderValue(h, "name");
                        fileName = HeaderValue(h, "filename");
                    }
                    else if (h.StartsWith("Content-Type", StringComparison.OrdinalIgnoreCase))
                        partType = h.Substring(h.IndexOf(':') + 1).Trim();
                }
                if (fileName != null)
                {
                    var data = new byte[dataLength];
                    Array.Copy(body, dataStart, data, 0, dataLength);
                    files.Add(new HttpFile { FileName = fileName, ContentLength = dataLength, ContentType = partType, InputStream = new MemoryStream(data) });
                }
                else if (name != null)
                    FormData.Add(name, Encoding.UTF8.GetString(body, dataStart, dataLength));
                pos = next;
            }
            Files = files.ToArray();
        }

        static string HeaderValue(string header, string key)
        {
            foreach (var part in header.Split(';').Select(p => p.Trim()))
                if (part.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    return part.Substring(key.Length + 1).Trim('"');
            return null;
        }

        static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        public object OriginalRequest { get { return request; } }
        public string HttpMethod { get { return request.HttpMethod; } }
        public string AbsoluteUri { get { return request.Url.AbsoluteUri; } }
        public string PathInfo { get; private set; }
        public string ContentType { get { return request.ContentType; } }
        public string ResponseContentType { get; set; }
        public NameValueCollection QueryString { get; private set; }
        public NameValueCollection FormData { get; private set; }
        public IFile[] Files { get; private set; }
        public string GetRawBody() { return Encoding.UTF8.GetString(body); }
    }

    internal class ListenerResponse : IHttpResponse
    {
        readonly HttpListenerResponse response;

        public ListenerResponse(HttpListenerResponse response)
        {
            this.response = response;
            response.StatusCode = 200;
        }

        public int StatusCode { get { return response.StatusCode; } set { response.StatusCode = value; } }
        public string ContentType { get { return response.ContentType; } set { response.ContentType = value; } }
        public Stream OutputStream { get { return response.OutputStream; } }
        public bool IsClosed { get; private set; }
        public void AddHeader(string name, string value) { response.AddHeader(name, value); }

        public void Write(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void End() { Close(); }

        public void Close()
        {
            if (IsClosed) return;
            IsClosed = true;
            try { response.Close(); } catch (ObjectDisposedException) { }
        }
    }
}
