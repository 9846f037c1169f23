/*
 * Lets an IVR script make an HTTP request and receive the result through a callback. Get, Send and
 * PostJson start the work with async void, so they return to the script at the first await. Errors
 * reach the script in one of two ways: with ReturnErr set, the callback gets (message, null);
 * otherwise the exception is set as the IVR script error. A successful request passes (null, body)
 * to the callback, with the body read as UTF-8.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Ivr.IvrTree;
using Ivr.Util;

namespace Ivr.Scripting
{
    class HostHttpWebRequest
    {
        IvrScript _ivr;
        HttpWebRequest _req;
        /// <summary>
        /// Defaults in milliseconds, used by the two-argument constructor.
        /// </summary>
        public const int ConnectTimeoutMsDefault = 1000;
        public const int ResponseTimeoutMsDefault = 3000;
        public int ConnectTimeout { get; set; }
        public int ResponseTimeout { get; set; }
        /// <summary>
        /// Chooses where failures go: to the callback's first argument, or to the IVR's script
        /// error.
        /// </summary>
        public bool ReturnErr { get; set; }
        /// <summary>
        /// Get and Send use this same instance, so changes made to it before those calls apply to
        /// the request.
        /// </summary>
        public HttpWebRequest Req { get { return _req; } }

        internal HostHttpWebRequest(IvrScript ivr, string uri)
            : this(ivr, uri, ConnectTimeoutMsDefault, ResponseTimeoutMsDefault, false)
        { }

        internal HostHttpWebRequest(IvrScript ivr, string uri, int connectTimeout, int responseTimeout, bool returnErr)
        {
            _ivr = ivr;
            _req = (HttpWebRequest)System.Net.HttpWebRequest.Create(uri);
            ConnectTimeout = connectTimeout;
            ResponseTimeout = responseTimeout;
            ReturnErr = returnErr;
        }

        /// <summary>
        /// If the callback throws, the error is logged and reported as a script error.
        /// </summary>
        void InvokeScriptCallback(dynamic callback, string errorStr, string responseStr)
        {
            try
            {
                // The callback is called dynamically with the error text first and the response
                // body second.
                callback(errorStr, responseStr);
            }
            catch (Exception excp)
            {
                // The exception is logged and stored here rather than rethrown, so a faulty
                // callback cannot reach the callers' catch blocks and be called a second time.
                _ivr.CallSession.IvrEndpoint.IvrApplication.ScriptErrorLogger.AddError(excp, _ivr.Name, _ivr.Id, _ivr.CallSession.Id);
                _ivr.SetScriptError(excp);
            }
        }

        async Task GetAsync(object callback)
        {
            // ResponseTimeout is applied twice: once to getting the response and once to reading
            // its body.
            using (WebResponse response = await _req.GetResponseAsync().TimeoutAfter(ResponseTimeout))
            {
                using (System.IO.Stream responeStream = response.GetResponseStream())
                {
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(responeStream, System.Text.Encoding.UTF8))
                    {
                        string respStr = await streamReader.ReadToEndAsync().TimeoutAfter(ResponseTimeout);
                        InvokeScriptCallback(callback, null, respStr);
                    }
                }
            }
        }

        async Task SendAsync(string method, string contentType, string reqStr, object callback)
        {
            _req.Method = method;
            // With a null or empty reqStr, no body is written and the request goes out with only
            // the method set.
            if (!string.IsNullOrEmpty(reqStr))
            {
                // A body is not sent without a content type.
                if (string.IsNullOrEmpty(contentType)) throw new ArgumentNullException("contentType");
                _req.ContentType = contentType;
                var reqData = System.Text.Encoding.UTF8.GetBytes(reqStr);
                // The length is the UTF-8 byte count, not the character count; for example, "é"
                // counts as 2.
                _req.ContentLength = reqData.Length;
                // Opening and writing the request stream are each limited by ConnectTimeout, not
                // ResponseTimeout.
                using (System.IO.Stream reqStream = await _req.GetRequestStreamAsync().TimeoutAfter(ConnectTimeout))
                {
                    await reqStream.WriteAsync(reqData, 0, reqData.Length).TimeoutAfter(ConnectTimeout);
                }
            }

            using (WebResponse response = await _req.GetResponseAsync().TimeoutAfter(ResponseTimeout))
            {
                using (System.IO.Stream reqStream = response.GetResponseStream())
                {
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(reqStream, System.Text.Encoding.UTF8))
                    {
                        string respStr = await streamReader.ReadToEndAsync().TimeoutAfter(ResponseTimeout);
                        InvokeScriptCallback(callback, null, respStr);
                    }
                }
            }
        }

        /// <summary>
        /// The script gets no result from this call; the outcome is delivered only through the
        /// callback or the script error.
        /// </summary>
        public async void Get(object callback)
        {
            try
            {
                if (callback == null) throw new ArgumentNullException("Null callback");
                await GetAsync(callback);
            }
            catch (Exception excp)
            {
                if (ReturnErr)
                {
                    InvokeScriptCallback(callback, excp.Message, null);
                }
                else
                {   // let IVR handle ScriptError
                    _ivr.SetScriptError(excp);
                }
            }
        }

        public async void Send(string method, string contentType, string reqStr, object callback)
        {
            try
            {
                if (string.IsNullOrEmpty(method)) throw new ArgumentNullException("method");
                if (callback == null) throw new ArgumentNullException("callback");
                await SendAsync(method, contentType, reqStr, callback);
            }
            catch (Exception excp)
            {
                if (ReturnErr)
                {
                    InvokeScriptCallback(callback, excp.Message, null);
                }
                else
                {   // let IVR handle ScriptError
                    _ivr.SetScriptError(excp);
                }
            }
        }

        /// <summary>
        /// Sends a POST as application/json; with an empty reqStr, no body is written.
        /// </summary>
        public async void PostJson(string reqStr, object callback)
        {
            try
            {
                await SendAsync("POST", "application/json", reqStr, callback);
            }
            catch (Exception excp)
            {
                if (ReturnErr)
                {
                    InvokeScriptCallback(callback, excp.Message, null);
                }
                else
                {   // let IVR handle ScriptError
                    _ivr.SetScriptError(excp);
                }
            }
        }
    }
}
