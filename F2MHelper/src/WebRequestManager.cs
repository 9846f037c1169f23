/*
 * Static entry points that each build one request for a specific server method and either return
 * it unsent or send it and reduce the reply to a bool, a string, a dictionary or an XML document.
 * Each wrapper supplies a RequestMethods value and optional parameters, passes the caller's
 * UriBuilder, and lets SWebRequest build the query and parse the reply. The caller's UriBuilder is
 * shared state, because building a request overwrites its Query. Methods marked Synchronized lock
 * on the WebRequestManager type, so those calls run one at a time with respect to each other; the
 * unmarked ones do not take that lock.
 */
namespace F2MHelper
{
    public class WebRequestManager
    {

        #region local methods

        /// <summary>
        /// Static logger used by every method below; failures are logged here and returned as null
        /// or false.
        /// </summary>
        static protected NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        static SXmlWebRequest GetConfig(System.UriBuilder _UriBuilder, RequestMethods method)
        {
            if (_UriBuilder == null)
            {
                logger.Warn("Try to get configuration : {0}, by empty UriBuilder", method.ToString());
                return null;
            }
            try
            {
                // Passing null parameters gives a query of only "method=<name>".
                return new SXmlWebRequest(_UriBuilder, method, null);
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to create <GetConfig({4})> web request by ip: {0}, port: {1}, sub: {2}. Error: {3}.",
                    _UriBuilder.Host, _UriBuilder.Port, _UriBuilder.Path, ex.Message, method.ToString());
            }
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        static bool IsResponseOk(System.UriBuilder _UriBuilder, RequestMethods method, System.Collections.Generic.Dictionary<string, object> query_dict)
        {
            if(_UriBuilder == null)
            {
                logger.Warn("IsResponseOk ({0}) failed. Empty _UriBuilder", method.ToString());
                return false;
            }
            try
            {
                SXmlWebRequest WebRequest = new SXmlWebRequest(_UriBuilder, method, query_dict);
                // IsValid is called only to send the request and load the reply; its return value
                // is ignored, and the status check on the next line decides the result.
                WebRequest.IsValid();
                return WebRequest.IsResponseOk();
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to create <faxstatus> web request by web_url: {0}. Error: {1}.", _UriBuilder.ToString(), ex.Message);
            }
            return false;
        }
        #endregion

        #region GetConfig


        public static SXmlWebRequest FaxServiceGetConfig(System.UriBuilder _UriBuilder)
        {
            return GetConfig(_UriBuilder, RequestMethods.faxServiceGetConfig);
        }

        /// <summary>
        /// No null check here: a null builder makes the constructor throw, and the catch returns
        /// null. The returned request has not been sent yet.
        /// </summary>
        public static SXmlWebRequest GetUser(System.UriBuilder _UriBuilder, string phone)
        {
            try
            {
                System.Collections.Generic.Dictionary<string, object> query_dict = new System.Collections.Generic.Dictionary<string, object>()
                    {
                        {RequestParameters.phone.ToString(), phone }
                    };
                return new SXmlWebRequest(_UriBuilder, RequestMethods.getuser, query_dict);
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to create <getuser> web request by phone: {0}. Error: {1}.", phone, ex.Message);
            }
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool FaxStatus(System.UriBuilder _UriBuilder, System.Collections.Generic.Dictionary<string, object> query_dict)
        {
            return IsResponseOk(_UriBuilder, RequestMethods.faxstatus, query_dict);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool FaxOutStatus(System.UriBuilder _UriBuilder, System.Collections.Generic.Dictionary<string, object> query_dict)
        {
            return IsResponseOk(_UriBuilder, RequestMethods.m2fStatus, query_dict);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool DeleteFaxOut(System.UriBuilder _UriBuilder, System.Collections.Generic.Dictionary<string, object> query_dict)
        {
            return IsResponseOk(_UriBuilder, RequestMethods.deletefaxout, query_dict);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool DeleteFaxOutChild(System.UriBuilder _UriBuilder, System.Collections.Generic.Dictionary<string, object> query_dict)
        {
            return IsResponseOk(_UriBuilder, RequestMethods.deletefaxoutchild, query_dict);
        }

        public static SXmlWebRequest GetHMailServerConfig(System.UriBuilder _UriBuilder)
        {
            return GetConfig(_UriBuilder, RequestMethods.getHMailServerConfig);
        }

        /// <summary>
        /// Validate the user by email address
        /// </summary>
        /// <param name="key">Should be from string type: EmailKeys.email</param>
        /// <param name="FromAddress">The sender email address</param>
        /// <returns>The user last Fax status</returns>
        public static string ValidateFaxSender(System.UriBuilder _UriBuilder, string key, string FromAddress)
        {
            // All three inputs are required; any missing one returns null before a request is
            // built.
            if (_UriBuilder == null || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(FromAddress))
            {
                logger.Warn("ValidateFaxSender failed. Invalid key ({0}) or email address value ({1}) or web_url ({2})", key, FromAddress, _UriBuilder == null ? string.Empty : _UriBuilder.ToString());
                return null;
            }
            try
            {
                logger.Info("Start validate user by email = {0}", FromAddress);
                // The caller's key becomes the parameter name, e.g. key "email" gives
                // "method=validateFaxSender&email=<encoded address>".
                System.Collections.Generic.Dictionary<string, object> query_dict = new System.Collections.Generic.Dictionary<string, object>()
                    {
                        {key, FromAddress }
                    };
                SXmlWebRequest WebRequest = new SXmlWebRequest(_UriBuilder, RequestMethods.validateFaxSender, query_dict);
                if (WebRequest == null || !WebRequest.IsValid())
                {
                    logger.Warn("Failed to get web admin HTTP response to user validation: {0}.", WebRequest.ResponseFromServer);
                    return null;
                }
                // The result is the text of the rsp child named after Columns.error, which the
                // summary calls the user's last fax status. A missing or empty child gives null.
                string key_error = Columns.error.ToString();
                if (!WebRequest.Items.ContainsKey(key_error))
                {
                    logger.Warn("Failed to get web admin HTTP ERROR KEY to user validation: {0}.", WebRequest.ResponseFromServer);
                    return null;
                }
                string result_status = Utils.GetString(WebRequest.Items[key_error], string.Empty);
                if (string.IsNullOrEmpty(result_status))
                {
                    logger.Warn("Failed to get web admin HTTP status (empty) to user validation: {0}.", WebRequest.ResponseFromServer);
                    return null;
                }
                logger.Info("Response validate user by email: {0} -> result status = : {1}", FromAddress, result_status);
                return result_status;
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to create <faxstatus> web request by web_url: {0}. Error: {1}.", _UriBuilder.ToString(), ex.Message);
            }
            
            return null;
        }

        /// <summary>
        /// Returns the reply's Items, a map of rsp child names to their text. It returns null for a
        /// null builder, empty parameters, a failed request, or a reply with no children.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, object> GetFaxDetails(System.UriBuilder _UriBuilder, System.Collections.Generic.Dictionary<string, object> query_dict)
        {
            if (_UriBuilder == null || query_dict == null || query_dict.Count == 0)
            {
                logger.Warn("ValidateFaxSender failed. Invalid _UriBuilder == null or parameters == 0");
                return null;
            }
            try
            {
                SXmlWebRequest WebRequest = new SXmlWebRequest(_UriBuilder, RequestMethods.getFaxDetails, query_dict);

                if (WebRequest == null)
                {
                    logger.Warn("Failed to get the user fax details from. Request is NULL");
                    return null;
                }
                if (!WebRequest.IsValid())
                {
                    logger.Warn("Failed to get the user fax details from : {0}, response: {1}.", WebRequest.Request.RequestUri, WebRequest.ResponseFromServer);
                    return null;
                }
                System.Collections.Generic.Dictionary<string, object>   result = WebRequest.Items;
                // IsValid accepts an rsp with no children, so an empty dictionary is possible here
                // and is turned into null.
                if (result == null || result.Count == 0)
                {
                    logger.Warn("Failed to get the user fax details (EMPTY ITEMS) from : {0}, response: {1}.", WebRequest.Request.RequestUri, WebRequest.ResponseFromServer);
                    return null;
                }
                return result;
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to create <faxstatus> web request by web_url: {0}. Error: {1}.",  _UriBuilder.ToString(), ex.Message);
            }

            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool FaxSendStart(System.UriBuilder _UriBuilder)
        {
            return IsResponseOk(_UriBuilder, RequestMethods.faxsendstart, null);
        }

        /// <summary>
        /// Get the server license status
        /// </summary>
        /// <param name="_UriBuilder"></param>
        /// <returns>The license response document</returns>
        public static System.Xml.Linq.XDocument GetLicense(System.UriBuilder _UriBuilder)
        {
            if (_UriBuilder == null)
            {
                logger.Warn("GetLicense failed. Invalid _UriBuilder == null");
                return null;
            }
            try
            {
                SXmlWebRequest WebRequest = new SXmlWebRequest(_UriBuilder, RequestMethods.getlicense, null);
                // IsValid runs only to send the request and load the reply; the stat check below
                // decides between returning the document and returning null.
                WebRequest.IsValid();
                if (!WebRequest.IsResponseOk())
                {
                    logger.Warn("Failed to get license. HTTP Response failed status.");
                    return null;
                }
                return WebRequest.Document;
                
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to create <faxstatus> web request by web_url: {0}. Error: {1}.", _UriBuilder.ToString(), ex.Message);
            }
            return null;
        }

        public static SXmlWebRequest GetWatchServiceConfig(System.UriBuilder _UriBuilder)
        {
            return GetConfig(_UriBuilder, RequestMethods.getWatchServiceConfig);
        }

        /// <summary>
        /// The builder is not checked here; IsResponseOk returns false for a null one.
        /// </summary>
        public static bool TestSendFaxResult(System.UriBuilder _UriBuilder, string error)
        {
            // A null error value is passed to the query builder, which may append it as an empty
            // "error=".
            System.Collections.Generic.Dictionary<string, object> query_dict = new System.Collections.Generic.Dictionary<string, object>()
                    {
                        {RequestParameters.error.ToString(), error }
                    };
            return IsResponseOk(_UriBuilder, RequestMethods.testSendFaxResult, query_dict);
        }

        /// <summary>
        /// Uses SXmlAttrWebRequest, whose Items is read as an XElement array. The request is sent
        /// immediately, and the method returns null when IsValid fails or when anything throws.
        /// </summary>
        public static System.Xml.Linq.XElement[] GetDeleteInfo(System.UriBuilder _UriBuilder)
        {
            try
            {
                logger.Trace("Start to create web admin request by method: {0}", RequestMethods.getDeleteInfo.ToString());
                SXmlAttrWebRequest WebRequest = new SXmlAttrWebRequest(_UriBuilder, RequestMethods.getDeleteInfo, null);
                return WebRequest.IsValid() ? WebRequest.Items : null;
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to get response VML elaments. Error:  '{0}'.", ex.Message);
            }
            return null;
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static SXmlAttrWebRequest FaxReceiveFail(System.UriBuilder _UriBuilder)
        {
            if (_UriBuilder == null)
            {
                logger.Warn("GetLicense failed. Invalid _UriBuilder == null");
                return null;
            }
            try
            {
                return new SXmlAttrWebRequest(_UriBuilder, RequestMethods.faxreceivefail, null);
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to create <faxstatus> web request by web_url: {0}. Error: {1}.", _UriBuilder.ToString(), ex.Message);
            }
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool StopReceive(System.UriBuilder _UriBuilder)
        {
            return IsResponseOk(_UriBuilder, RequestMethods.stopreceive, null);
        }

        #endregion GetConfig

        #region methods

        /// <summary>
        /// An instance method that changes the given dictionary in place and returns that same
        /// object, or null when the dictionary is null. An existing key has its value replaced, and
        /// a new key is added. A null column makes ContainsKey throw; the catch logs it and the
        /// dictionary comes back unchanged.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> AddOrUpdate(System.Collections.Generic.Dictionary<string, object> query_dict, string column, object value)
        {
            if (query_dict == null)
            {
                return null;
            }
            try
            {
                if (query_dict.ContainsKey(column))
                {
                    query_dict[column] = value;
                }
                else
                {
                    query_dict.Add(column, value);
                }
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to add or update the key: {0} and value: {1}. Error: {2}", column, value, ex.Message);
            }
            return query_dict;
        }
        #endregion methods
    }
}
