/*
 * Sends one synchronous HTTP request with an optional JSON body and authorization header, and
 * returns the response text or throws ExternalException. SendRestRequest records any failure in a
 * local flag and logs through NLog. Only after the try block does it turn that flag into one of
 * two error codes. TLS checks go through AcceptAllCertifications, which lets host name mismatches
 * through. RestApiDefs holds method strings callers can pass in.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using NLog;


namespace FaxAlarmsManager.RestApiClient
{
    public class RestApiDefs
    {
        public static string MethodGet = "GET";
        public static string MethodPut = "PUT";

        public RestApiDefs()
        {
        }

    }

    public class RestApiAccess
    {
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Returns the whole response body as a string, which may be empty; url must be a full
        /// address that WebRequest.Create can map to a request type.
        /// </summary>
        public static string SendRestRequest(string url, string method, String body, String cred)
        {
            int error = 0;
            HttpStatusCode httpCode = HttpStatusCode.OK;
            string strContent = null;
            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Method = method;
        
                // cred goes verbatim into the Authorization header, so it must already include its
                // scheme word.
                if (cred != null)
                    request.Headers.Add(HttpRequestHeader.Authorization, cred);

                // Accept certificates whose only problem is the host name, as we are only working with IP addresses.
                var httpRequest = request as HttpWebRequest;
                // Only HTTP(S) requests get the callback; other WebRequest kinds skip it.
                if (httpRequest != null)
                    httpRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);

                log.Info("RestClient: Sending HTTP {0} Request: {1}", method, url);

                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);

                    request.ContentType = "application/json";
                    // ContentLength is the UTF-8 byte count, not the character count, so non-ASCII
                    // text still matches the bytes written.
                    request.ContentLength = bytes.Length;

                    var stream = request.GetRequestStream();
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();

                    log.Debug("RestClient: The content of the request: {0}", body);
                }

                var response = request.GetResponse();

                if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                {
                    log.Info("RestClient: Response Status Code is OK and StatusDescription is: {0}", ((HttpWebResponse)response).StatusDescription);

                }
                else
                {
                    log.Warn("RestClient: Request failed: {0}", ((HttpWebResponse)response).StatusDescription);

                    // A non-OK status reached here, such as 204, is recorded with its code; the
                    // body is still read before the exception is raised below.
                    error = 1;
                    httpCode = ((HttpWebResponse)response).StatusCode;
                }
  
                var responseStream = response.GetResponseStream();

                var reader = new StreamReader(responseStream);
                strContent = reader.ReadToEnd();
                if (strContent != "")
                {
                    log.Debug("RestClient: The content of the response: {0}", strContent);
                }

                reader.Close();
                responseStream.Close();
                response.Close();

            }
            catch (WebException we)
            {
                // Statuses like 404 or 500 normally arrive as WebException, leaving httpCode at
                // OK, so they end up as ActionFailed rather than NoContent.
                error = 1;
                log.Warn("RestClient: A problem occured while accessing {0}: {1}", url, we.Message);

                var webResponse = we.Response as HttpWebResponse;
                if (webResponse != null)
                    log.Error("RestClient: Server responded with status code: {0} ", webResponse.StatusCode);
            }
            catch (Exception e)
            {
                error = 1;
                log.Warn("RestClient: The following Exception was raised: {0}", e.Message);
            }

            if (error != 0)
            {
                // Only a 204 returned without an exception maps to NoContent; any other failure,
                // e.g. a refused connection, becomes ActionFailed with the url in the message.
                if (httpCode == HttpStatusCode.NoContent)
                    throw new ExternalException("S/N is wrong or not found", ErrorCodes.NoContent);

                throw new ExternalException(string.Format("A problem occured while accessing {0}", url), ErrorCodes.ActionFailed);
            }

            return strContent;
            
        }

        public static bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Any other error, such as an untrusted chain, rejects the certificate.
            return sslPolicyErrors == SslPolicyErrors.None || sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch;
        }
    }
}
