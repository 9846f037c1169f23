/*
 * Sends one form-encoded POST to a REST method on a log server and reports only whether an HTTP
 * 200 came back. A caller builds an HttpPost from a base URL, a method path and name/value pairs,
 * and may raise _displayInfoLevel. It then calls Request, which runs Init to copy the pairs into
 * _nvcRequest and passes that collection to GetPostResponse. Failures go to the NLog logger and
 * are not thrown out of Request, and _displayInfoLevel decides which of them are logged.
 */
using System;
using System.Threading;
using System.Net;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using System.Web;
using System.Collections.Generic;
using NLog;

namespace IvrLogMonitor
{
    // Optional levels of information about post failure
    public enum DebugLevel
    {
        /// <summary>
        /// Levels are compared with &gt;=, so each higher value also enables the messages of the
        /// lower ones.
        /// </summary>
        Error = 1, // Only errors
        Warning = 2, // Error + warning
        Mesages = 3 // Some messages
    };

    class HttpPost
    {
        private String _serverUrl;
        private HttpWebRequest _webRequest;

        private String _method;
        private NameValueCollection _nvcRequest;
        private List<NameValuePair> _pairs;

        /// <summary>
        /// Applies both to opening the request stream and to waiting for the response; when it
        /// expires, the WebException is caught and the post counts as failed.
        /// </summary>
        private int _webTimeoutMs = 15000;

        static private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The constructor sets this to Error, and at that level GetPostResponse logs nothing on
        /// failure, because it needs Warning or higher.
        /// </summary>
        public DebugLevel _displayInfoLevel;

        public NameValueCollection NvcRequest
        {
            get { return _nvcRequest; }
        }

        /// <summary>
        /// Handles a POST request.
        /// </summary>
        /// <param name="serverUrl">Url to server</param>
        /// <param name="method">Service method</param>
        /// <param name="pairs">Pairs of  name, value to be included in the request body</param>
        public HttpPost(String serverUrl, String method, List<NameValuePair> pairs)
        {
            _displayInfoLevel = DebugLevel.Error;
            _serverUrl = serverUrl;
            _method = method;
            _pairs = pairs;
            _nvcRequest = new NameValueCollection();
        }
 
        /// <summary>
        /// Fills _nvcRequest based on pairs
        /// </summary>
        public void Init()
        {
           try
            {
                foreach (NameValuePair pair in _pairs)
                {
                    // NameValueCollection.Add appends, so a name repeated in the pairs keeps all
                    // its values under one key, and each value is later sent as its own
                    // name=value; calling Init twice would duplicate every value.
                    _nvcRequest.Add(pair.Name, pair.Value);
                }               
            }
           catch (Exception ex)
           {
               if (_displayInfoLevel >= DebugLevel.Error) log.ErrorException("Error creating HttpWebRequest", ex);
               throw;
           }
        }

        /// <summary>
        /// Sends request via POST and returns true/false if the connection was established
        /// </summary>
        /// <param name="nvc">request body</param>
        /// <returns></returns>
        public bool GetPostResponse(NameValueCollection nvc)
        {
            try
            {
                if(_displayInfoLevel >= DebugLevel.Mesages)
                {
                    log.Info("Send HttpWebRequest with following parameters:");

                    foreach (string key in nvc.AllKeys)
                    {
                        foreach (string val in nvc.GetValues(key))
                        {
                            log.Info("'{0}'='{1}'", key, val);
                        }
                    }
                }

                /* 
                    IIS services should be define with 'localhost' as IP address as safety. IVR services 
                    should be define other's IP (address of IVR server)
                 */
                NameValueCollection parameters = HttpUtility.ParseQueryString(String.Empty);
                // ParseQueryString(String.Empty) returns a collection whose ToString URL-encodes
                // its entries, e.g. Port=11001 and level=Debug become Port=11001&level=Debug.
                parameters.Add(nvc);
                string postData = parameters.ToString();
                
                // create web request
                Uri uri = new System.Uri(new Uri(_serverUrl), _method);
                // Relative resolution keeps the base path only up to its last '/'. A base ending
                // in '/' plus ivrs/addUdpLogTarget therefore ends in /ivrs/addUdpLogTarget, and
                // /?format=json is appended after that.
                string fullUrl = uri.AbsoluteUri + "/?format=json";
 
                _webRequest = (HttpWebRequest)WebRequest.Create(fullUrl);

                _webRequest.Method = "POST";
                _webRequest.ContentType = "application/x-www-form-urlencoded";
                byte[] data = new System.Text.UTF8Encoding().GetBytes(postData);
                _webRequest.ContentLength = data.Length;
                _webRequest.Timeout = _webTimeoutMs;

                using (Stream stream = _webRequest.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (HttpWebResponse webResponse = _webRequest.GetResponse() as HttpWebResponse)
                {
                    // Error statuses make GetResponse throw a WebException, which the catch below
                    // handles; any other success code falls through to false.
                    if (webResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                // Every failure, including timeouts and unreachable hosts, ends here as false; the
                // exception is logged only at Warning or above.
                if (_displayInfoLevel >= DebugLevel.Warning) log.WarnException("Error getting web response", ex);

                return false;
            }
        }

        /// <summary>
        /// Request never throws: an Init failure is logged here, GetPostResponse catches its own
        /// errors, and the outcome is reported only through the log.
        /// </summary>
        public void Request()
        {
           try
           {
               Init();
           }

           catch (Exception ex)
           {
               if (_displayInfoLevel >= DebugLevel.Error) log.ErrorException("Error creating HttpPost", ex);
               log.ErrorException("error in Request. you can exit and try again...", ex);
           }

           // Send request, get response
           if (GetPostResponse(_nvcRequest))
           {
               log.Info("Got OK response");
           }
           else
           {
               log.Warn("Error: Null/empty response.");
               log.Warn("    You should, close the Log Monitor application.");
               log.Warn("    Ensure '{0}' is legal hostname.", _serverUrl);
               log.Warn("    Ensure that IVR Log Server is running, then try again.\n");
           }
        }
    }
}
