/*
 * Sends HTTP requests to the REST host and turns every reply, including error statuses, into a
 * status, a parsed JSON body and the raw text. IvrHost derives from it and sets BaseUrl once the
 * port is known. Ok wraps Call for requests expected to succeed.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IvrServiceInterface.Tests
{
    /// <summary>Requests to the IVR REST host at <see cref="BaseUrl"/>.</summary>
    public abstract class RestClient
    {
        /// <summary>
        /// Set only by a derived class; every path is appended to it.
        /// </summary>
        public string BaseUrl { get; protected set; }

        /// <summary>Sends one request (JSON body when given) and returns the status and the parsed reply.</summary>
        public (int Status, JToken Body, string Text) Call(string method, string path, object body = null, string contentType = "application/json")
        {
            // A leading slash is trimmed, so "x" and "/x" reach the same URL.
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl + path.TrimStart('/'));
            request.Method = method;
            // A bodiless POST or PUT gets an explicit zero length so the request still carries a
            // Content-Length header.
            if (body == null && method != "GET" && method != "DELETE")
                request.ContentLength = 0;
            if (body != null)
            {
                // A byte array is sent unchanged and a string as UTF-8. Any other object is
                // serialized to JSON, which is why form and multipart bodies are passed as string
                // or bytes with their own content type.
                var bytes = body as byte[] ?? Encoding.UTF8.GetBytes(body as string ?? JToken.FromObject(body).ToString());
                request.ContentType = contentType;
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            // A non-2xx status raises WebException with a Response; it is unwrapped so callers can
            // assert on 400 or 404. Failures with no response, such as a refused connection, still
            // throw.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var text = reader.ReadToEnd();
                JToken json = null;
                // Empty or non-JSON text leaves Body null, while Text keeps the raw reply for
                // substring checks.
                try { json = text.Length > 0 ? JToken.Parse(text) : null; } catch (Exception) { }
                return ((int)response.StatusCode, json, text);
            }
        }

        /// <summary>Call that must succeed (2xx); returns the parsed reply.</summary>
        public JToken Ok(string method, string path, object body = null, string contentType = "application/json")
        {
            var reply = Call(method, path, body, contentType);
            // The failure message carries method, path, status and reply text, so a failed step
            // shows the server's error.
            Assert.True(reply.Status >= 200 && reply.Status < 300, method + " " + path + ": " + reply.Status + " " + reply.Text);
            return reply.Body;
        }
    }
}
