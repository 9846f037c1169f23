/*
 * Builds an HTTP GET request whose query starts with "method=<enum name>" followed by URL-encoded
 * parameters, sends it, and reads the reply as UTF-8 XML shaped as an rsp root with a stat
 * attribute. The constructor only writes the query into the given UriBuilder, and nothing is sent
 * until IsValid runs LoadResponse. LoadResponse fills ResponseFromServer, then Document through
 * GetXDocument, then Elements and Items through LoadItems, and stops at the first stage that
 * fails. Callers must call IsValid before reading those properties. Every failure is logged and
 * shows up as a null property instead of an exception.
 */
namespace F2MHelper
{
    public class SWebRequest
    {
        #region members

        /// <summary>
        /// Shared by all instances and subclasses; every failure path writes here instead of
        /// throwing.
        /// </summary>
        static protected NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// _UriBuilder.Query = GetQuery(method, query_dict);
        /// Example: "http://localhost:6640?method=validateurl&url=542"
        /// </summary>
        public System.UriBuilder UriRequest { get; protected set; }
        /// <summary>
        /// System.Net.WebRequest.Create(url);
        /// </summary>
        public System.Net.WebRequest Request { get; protected set; }
        /// <summary>
        /// WebResponse response =  Request.GetResponse();
        /// </summary>
        public System.Net.WebResponse Response { get; protected set; }
        /// <summary>
        /// (string) Response_Data
        /// </summary>
        public string ResponseFromServer { get; protected set; }
        /// <summary>
        /// Child elements of "rsp" by name and value
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> Items { get; protected set; }
        /// <summary>
        /// Response.GetResponseStream()
        /// </summary>
        protected System.IO.Stream DataStream { get; set; }

        /// <summary>
        /// Parsed reply, or null when the body was empty, did not parse, or no request has been
        /// made yet.
        /// </summary>
        public System.Xml.Linq.XDocument Document { get; protected set; }

        /// <summary>
        /// Child elements of "rsp"
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> Elements { get; protected set; }

        #endregion members

        #region Constructors

        /// <summary>
        /// Builds the request url query
        /// </summary>
        /// <param name="_UriBuilder"></param>
        /// <param name="method"></param>
        /// <param name="query_dict"></param>
        public SWebRequest(System.UriBuilder _UriBuilder, System.Enum method, System.Collections.Generic.Dictionary<string, object> query_dict)
        {
            // The caller's UriBuilder instance itself is stored, not a copy, so setting Query
            // below also changes the caller's builder; reusing one builder for several requests
            // overwrites its query each time.
            this.UriRequest = _UriBuilder;
            this.UriRequest.Query = this.GetQuery(method, query_dict);
        }

        #endregion Constructors

        #region methods

        /// <summary>
        /// Convert dictionary into url query
        /// </summary>
        /// <param name="method"></param>
        /// <param name="query_dict"></param>
        /// <returns></returns>
        protected string GetQuery(System.Enum method, System.Collections.Generic.Dictionary<string, object> query_dict)
        {
            // Builds the query without the leading "?". For example, method validateurl with {url:
            // 542} gives "method=validateurl&url=" followed by the encoded form of "542".
            System.Text.StringBuilder QueryResult = new System.Text.StringBuilder();
            QueryResult.Append("method=");
            QueryResult.Append(method.ToString());

            // With a null or empty dictionary the query is only the method pair, e.g.
            // "method=faxsendstart".
            if (query_dict == null || query_dict.Count == 0)
            {
                return QueryResult.ToString();
            }
            try
            {
                string key, value;
                foreach (System.Collections.Generic.KeyValuePair<string, object> item in query_dict)
                {
                    key = item.Key;
                    // Keys are appended as given and are not encoded; only non-empty values go
                    // through GetEncoded. A value that GetString turns into an empty string still
                    // yields "key=" with nothing after it.
                    value = Utils.GetString(item.Value, string.Empty);
                    if (!string.IsNullOrEmpty(value))
                    {
                        value = Utils.GetEncoded(value);
                    }
                    logger.Trace("Start to add new request URL parameters: {0} = {1}.", key, value);
                    QueryResult.Append("&");
                    QueryResult.Append(key);
                    QueryResult.Append("=");
                    QueryResult.Append(value);
                }
            }
            catch (System.Exception ex)
            {
                // An exception partway through the loop is only logged, and the pairs appended
                // before it are kept in the returned query.
                logger.Error("Failed to create string from List. Error: '{0}'.", ex.Message);
            }
            return QueryResult.ToString();
        }
        # region request and response

        /// <summary>
        /// Init Request parameters from UriBuilder
        /// Initializes a new Request instance.
        /// .Method = GET       (set method)
        /// .ContentType = GetContentType()
        /// .Timeout = ConfigurationsBase.Global.HttpRequestTimeout;
        /// </summary>
        protected virtual void LoadResponse()
        {
            // These are cleared first so that an early return or a failure below leaves them null,
            // and IsValid then reports false instead of reusing results from an earlier call.
            this.Elements = null;
            this.Document = null;
            this.Items = null;

            string url = this.UriRequest.ToString();

            try
            {


                logger.Trace("URL = {0}.", url);
                this.Request = System.Net.WebRequest.Create(url);
                logger.Info("Finished to create  Request: '{0}'.", this.Request.RequestUri.Query);
                this.Request.Method = "GET";
                // Timeout comes from global configuration; WebRequest.Timeout counts milliseconds.
                this.Request.Timeout = ConfigurationsBase.Global.HttpRequestTimeout;
                this.Request.ContentType = this.GetContentType();


                System.IO.StreamReader responseReader = null;
                this.ResponseFromServer = null;
                try
                {
                    logger.Trace("Start to load response from base class.");
                    this.Response = this.Request.GetResponse();
                    logger.Trace("Got response from base class: '{0}'.", this.Response);

                    // The cast assumes an HTTP(S) URL; for any other response type it throws and
                    // is caught by the inner catch, which leaves ResponseFromServer null.
                    var HttpResponseStatusDescription = ((System.Net.HttpWebResponse)this.Response).StatusDescription;
                    logger.Trace("Got response status from base class: '{0}'.", HttpResponseStatusDescription);
                    this.DataStream = this.Response.GetResponseStream();
                    logger.Trace("Got response  DataStream from base class: '{0}'.", this.DataStream);
                    responseReader = new System.IO.StreamReader(this.DataStream, System.Text.Encoding.UTF8);
                    this.ResponseFromServer = responseReader.ReadToEnd();

                    if (string.IsNullOrEmpty(this.ResponseFromServer))
                    {
                        logger.Error(Utils.FormatString("Failed to get the response string data: {0}.", url));
                        // The finally block below still closes the reader and response before this
                        // return, and Document stays null.
                        return;
                    }

                    logger.Debug("Response string from server: {0}.", this.ResponseFromServer);
                }
                catch (System.Exception ex)
                {
                    logger.Error("Failed to read HTTP web response: {0}. Error: {1}", url, ex.Message);
                }
                finally
                {
                    // Each close has its own try, so a failure closing one object does not stop
                    // the others from being closed.
                    try { if (responseReader != null) responseReader.Close(); }
                    catch { }
                    try { if (this.DataStream != null) this.DataStream.Close(); }
                    catch { }
                    try { if (Response != null) this.Response.Close(); }
                    catch { }

                }

                // Runs even after a failed read; a null ResponseFromServer makes GetXDocument
                // return null, and IsResponseOk then returns false.
                this.Document = this.GetXDocument();
                if ( !this.IsResponseOk())
                {
                    return;
                }

                // IsResponseOk has already found the rsp element when it returns true, so this
                // check only covers a later change to the document.
                var element = this.Document.Element(XmlElements.rsp.ToString());

                if (element == null)
                {
                    return;
                }
                // Only direct children of rsp are taken; in <rsp stat="ok"><a>1</a><b>2</b></rsp>
                // they are a and b.
                this.Elements = element.Elements();
                this.LoadItems();
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to create HTTP web request: {0}. Error: {1}", url, ex.Message);
            }
            return;
        }

        /// <summary>
        /// Load element values from Xml
        /// </summary>
        protected virtual void LoadItems()
        {
            // Items stays null when there are no elements, and IsValid reads that as failure.
            this.Items = null;
            if (this.Elements == null)
            {
                return;
            }
            // An rsp with no children still yields an empty, non-null dictionary, which IsValid
            // counts as valid.
            this.Items = new System.Collections.Generic.Dictionary<string, object>();
            try
            {
                foreach (var item in this.Elements)
                {
                    try
                    {
                        // The key is the element name and the value is its text content. A
                        // duplicate name makes Add throw; that is logged, and the first value for
                        // that name is kept.
                        this.Items.Add(item.Name.ToString(), item.Value);
                    }
                    catch (System.Exception ex)
                    {
                        logger.Error(Utils.FormatString("Failed to add node: {0} = {1}. Error: {2}", item.Name.ToString(), item.Value, ex.Message));
                    }
                }
            }
            catch (System.Exception ex)
            {
                logger.Error(Utils.FormatString("Failed to Deserialize XML response ITEM node {0}. Error: {1}", this.ResponseFromServer, ex.Message));
            }
        }

        public System.Xml.Linq.XDocument GetXDocument()
        {
            if (string.IsNullOrEmpty(this.ResponseFromServer))
            {
                logger.Warn("Failed to parse response string < EMPTY >  to XML document.");
                return null;
            }
            try
            {
                logger.Trace("Start to create XDocument from response: '{0}' .", this.ResponseFromServer);
                // Parse throws on malformed XML instead of returning null, so that case ends in
                // the catch below.
                System.Xml.Linq.XDocument XResult = System.Xml.Linq.XDocument.Parse(this.ResponseFromServer);
                if (XResult == null)
                {
                    logger.Warn("Failed to parse response string {0} to XML document.", this.ResponseFromServer);
                    return null;
                }
                logger.Debug("Succeeded to parse response string {0} to XML document: '{1}'.", this.ResponseFromServer, XResult);

                return XResult;
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to get XML document. Error: '{0}'.", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// "(rsp) stat" should be ok
        /// </summary>
        /// <returns></returns>
        public bool IsResponseOk()
        {
            if (this.Document == null)
            {
                return false;
            }
            try
            {
                System.Xml.Linq.XElement xElement = this.Document.Element(XmlElements.rsp.ToString());
                // A missing rsp element or stat attribute throws a NullReferenceException here;
                // the catch turns it into false.
                string statusValue = System.Convert.ToString(xElement.Attribute(XmlElements.stat.ToString()).Value);
                // The comparison ignores case, so "OK" and "Ok" pass, while "fail" or any other
                // value gives false.
                bool isOK = statusValue.ToLower().Equals("ok");

                if (isOK)
                {
                    logger.Debug(Utils.FormatString("Get status {0} from the request: {1}", statusValue.ToUpper(), this.UriRequest.ToString()));
                    return true;
                }
                logger.Warn(Utils.FormatString("Get status {0} from the request: {1}", statusValue.ToUpper(), this.UriRequest.ToString()));
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to check response status. Error: '{0}'.", ex.Message);
            }
            return false;
        }


        /// <summary>
        /// Request parameter 
        /// Get @"application/x-www-form-urlencoded"; for default.
        /// </summary>
        /// <returns></returns>
        protected virtual string GetContentType()
        {
            return @"application/x-www-form-urlencoded";
        }
        /// <summary>
        /// Sends the request and reports whether Items were produced. That needs a non-empty body,
        /// valid XML, stat equal to "ok" in any case, and an rsp element. Each call sends the
        /// request again.
        /// </summary>
        public virtual bool IsValid()
        {
            this.LoadResponse();
            bool result = this.Items != null;
            logger.Trace("Finished to load web request: {0}. Return: IsValid = {1}", this.UriRequest.ToString(), result.ToString());
            return result;
        }

        # endregion request and response

        #endregion methods
    }
}
