/*
 * Hosts a small HTTP management endpoint. Create builds the listener for one prefix, and Start
 * opens it and runs ClientListener on a dedicated thread, which blocks on GetContext and queues
 * each request to the thread pool for ProcessRequest. GetResponse dispatches on the method query
 * parameter, and each handler returns a complete XML string: an XML declaration followed by an rsp
 * element whose stat attribute is ok or fail. ProcessRequest sends that string as 200, or as 500
 * when it is empty. Create must run before Start, because Start uses http_listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using NLog;


namespace F2MHelper
{
    /// <summary>
    /// HttpServerBase - a base class,  that handling HTTPServer infrastructure
    /// Web Server Module - Http communication server with next Get methods:
    ///    - getStatus (xml with status and service information)
    ///    - getRoot (xml with the executable path)
    ///    - getLogLevels, getLogLevel, setLogLevel
    ///    - getSystemInfo (xml with system information)
    /// </summary>
    public class HttpServerBase : ABase
    {   

        /// <summary>
        /// Set by Create; null until then, and again after Dispose.
        /// </summary>
        protected HttpListener http_listener;
        protected string prefix;
        /// <summary>
        /// Backing field of Global; it is read and written under a lock on the type.
        /// </summary>
        protected static HttpServerBase global;
        /// <summary>
        /// The accept thread running ClientListener. Stop aborts it because GetContext blocks.
        /// </summary>
        protected System.Threading.Thread t;

        public HttpServerBase()
            : base()
        {
            Init();
        }


        /// <summary>
        /// Creates http prefix and http listener.
        /// Prefix example: http://localhost:9898/sub/
        /// </summary>
        /// <param name="_sub">_sub - sub URL.</param>
        /// <param name="_hostName">_hostName - machine name.</param>
        /// <param name="_port">_port - port name.</param>
        protected virtual void Create(string _sub, string _hostName, int _port)
        {
            // Errors are only logged, so a failed Create can leave http_listener null or without a
            // prefix, and Start then fails in its catch.
            try
            {
                this.prefix = Utils.FormatString("http://{0}:{1}/{2}/", _hostName, _port, _sub);

                logger.Info("HTTP listener prefix: {0}.", prefix);

                // The maximum is set before the minimum because SetMinThreads fails when the
                // minimum would exceed the current maximum. With both worker values at 50, up to
                // 50 requests run at once without waiting for the pool to add threads.
                ThreadPool.SetMaxThreads(50, 1000);
                ThreadPool.SetMinThreads(50, 50);

                this.http_listener = new HttpListener();
                this.http_listener.Prefixes.Add(prefix);
                // Write failures to a client that has gone away are then not raised as exceptions
                // from the response stream.
                this.http_listener.IgnoreWriteExceptions = true;
            }
            catch (Exception e)
            {
                logger.Error("Failed to create http listener. Error: '{0}'.", e.Message);
            }
        }

        public override bool Start()
        {
            // Opens the listener only when the base start succeeds. A null listener left by a
            // skipped Create throws here and lands in the catch.
            if (base.Start())
            {
                try
                {
                    this.http_listener.Start();
                    logger.Info("Start HTTP listening: {0}", prefix);


                    this.t = new Thread(new ThreadStart(ClientListener));
                    this.t.Start();
                    return true;
                }
                catch (Exception e)
                {
                    // Clearing LoopFlag ends the accept loop, whose while condition it is.
                    this.LoopFlag = false;
                    logger.Error("Failed to start thread listener. Error: '{0}'.", e.Message);
                }
            }
            return false;
        }


        public override bool Stop()
        {
            if (base.Stop())
            {
                try
                {
                    logger.Debug("Stop HTTP listening: {0}", prefix);

                    // The thread is aborted because it normally sits blocked inside GetContext and
                    // would not re-check LoopFlag until a request arrived.
                    if ((t != null) && t.IsAlive)
                    {
                        logger.Trace("Stop HTTP listening thread is alive: {0}. Abort it.", prefix);
                        t.Abort();
                    }
                    else
                        logger.Warn("Thread is == {0}.", t == null ? "null" : "is not active");

                    if ((http_listener != null) && (http_listener.IsListening))
                    {
                        logger.Trace("Stop HTTP listener is Listening: {0}. Stop listening.", prefix);
                        // Removing the prefix, stopping and then aborting, in that order, releases
                        // the listener.
                        http_listener.Prefixes.Remove(prefix);
                        http_listener.Stop();
                        http_listener.Abort();
                    }
                    else
                        logger.Warn("HTTP listener is == {0}.", http_listener == null ? "null" : "is not listeneing");

                    return true;
                }
                catch (Exception e)
                {
                    // Sets LoopFlag back to true, since the stop did not complete.
                    this.LoopFlag = true;
                    logger.Error("Failed to stop thread listener. Error: '{0}'.", e.Message);
                }
            }
            return false;
        }

        public override bool Dispose()
        {
            // Only clears the references once base.Dispose succeeds; stopping the thread and
            // listener happens in Stop, not here.
            if (base.Dispose())
            {
                http_listener = null;
                t = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Socket method threading execution 
        /// </summary>
        protected void ClientListener()
        {
            // Runs on the thread from Start until LoopFlag is false or the thread is aborted.
            while (LoopFlag)
            {
                try
                {
                    // A listener found not listening is restarted before waiting, so the loop
                    // recovers from a stopped listener while LoopFlag holds; the request itself is
                    // handed to the pool so this thread returns to accepting at once.
                    if (!http_listener.IsListening)
                    {
                        logger.Warn("Http listener is not in listeninig state. Start listening.");
                        http_listener.Start();
                    }
                    // (Block)Get client's request
                    HttpListenerContext context = http_listener.GetContext();
                    // Use thread to process the request
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessRequest), context);

                }
                catch (Exception e)
                {
                    // Errors, including those from GetContext, are logged and the loop tries
                    // again.
                    logger.Fatal("Clent listener failed: {0}", e.Message);
                }
            }
        }


        /// <summary>
        /// Process input request
        /// </summary>
        protected void ProcessRequest(object listenerContext)
        {
            // Declared outside the try so the catch can set a status and the finally can release
            // whatever was acquired.
            HttpListenerResponse response = null;
            Stream output = null;
            string url = "";
            try
            {
                HttpListenerContext context = (HttpListenerContext)listenerContext;

                HttpListenerRequest request = context.Request;
                url = request.Url.ToString();

                // Get response string
                logger.Info("Start to create response by request URL'{0}'.", url);
                string responseString = GetResponse(request);
                
                if (!string.IsNullOrEmpty(responseString))
                {
                    logger.Info("URL = {0}. Start to write response. responseString = '{1}'.", url, responseString);
                    response = context.Response;
                    response.StatusCode = (int)HttpStatusCode.OK;      // 200

                    // ContentLength64 must be the UTF-8 byte count, not the character count: a
                    // one-character body of é is 2 bytes.
                    byte[] buffer = Encoding.UTF8.GetBytes(responseString);

                    response.ContentLength64 = buffer.Length;

                    output = response.OutputStream;
                    if (output.CanWrite)
                    {
                        logger.Info("CanWrite response by request URL'{0}'.", url);
                        output.Write(buffer, 0, buffer.Length);
                        output.Flush();
                    }
                    else
                    {
                        logger.Warn("CAN'T write output stream.");
                    }
                    logger.Info("Finish to write response by request URL'{0}'.", url);
                }
                else
                {
                    // An empty string from GetResponse, which also covers its own caught failures,
                    // becomes a 500 with no body.
                    logger.Warn("Failed to write response. Empty response string of the request URL: {0}", url);
                    response = context.Response;
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;      // 500
                    response.ContentLength64 = 0;
                    output = response.OutputStream;
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to write HTTP response (URL = {0}). Error: {1}.", url, e.Message);
                if (response != null)
                {
                    // Status 403 is set only if the response object was already taken; an
                    // exception before that leaves the status untouched.
                    response.StatusCode = (int)HttpStatusCode.Forbidden;
                }
            }
            finally
            {
                // Output and response are cleaned in separate try blocks so a failure in one does
                // not skip the other. The stream is flushed and closed before the response is
                // aborted and closed.
                try
                {
                    if (output != null)
                    {
                        output.Flush();
                        output.Close();
                        output.Dispose();
                    }
                }
                catch (Exception oe) { logger.Error("Finally failed to clean output stream. Error: {0}", oe.Message); }

                try
                {
                    if (response != null)
                    {
                        response.Abort();
                        response.Close();
                    }
                }
                catch (Exception oe) { logger.Error("Finally failed to clean response. Error: {0}", oe.Message); }
            }
        }


        protected virtual string GetResponse(HttpListenerRequest request)
        {
            string responseString = string.Empty;
            string method = string.Empty;
            try
            {
                // Enum ToString gives the member name, so the query key is method and the values
                // compared are getStatus, getRoot and so on; the match is case-sensitive.
                method = request.QueryString[RequestParameters.method.ToString()];

                logger.Info("Start to handle method : {0}", method);

                // A missing method gives 400 and an unrecognised one 405. An exception leaves
                // responseString empty, which ProcessRequest answers with 500.
                if (!string.IsNullOrEmpty(method))
                {
                    if (method.Equals(Methods.getStatus.ToString()))
                    {
                        // The serviceName parameter chooses between the long and the short status
                        // form.
                        responseString = GetStatus(request.QueryString[RequestParameters.serviceName.ToString()]);
                    }
                    else if (method.Equals(Methods.getRoot.ToString()))
                    {
                        responseString = GetRoot();
                    }
                    else if (method.Equals(Methods.getLogLevels.ToString()))
                    {
                        responseString = GetLogLevels();
                    }
                    else if (method.Equals(Methods.getLogLevel.ToString()))
                    {
                        responseString = GetLogLevel();
                    }
                    else if (method.Equals(Methods.setLogLevel.ToString()))
                    {
                        responseString = SetLogLevel(request.QueryString[RequestParameters.logLevel.ToString()]);
                    }                    
                    else if (method.Equals(Methods.getSystemInfo.ToString()))
                    {
                        responseString = GetSystemInfo();
                    }
                    else
                    {
                        responseString = GetError();
                    }
                }
                else
                {
                    responseString = GetError(400, F2MHelper.Properties.Resources.DllResources._400);
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to get response data. Error: '{0}'.", e.Message);
            }
            logger.Info("To request method '{0}' was created response XML: {1}", method, responseString);
            return responseString;
        }

        /// <summary>
        /// false maps to the 424 failure document, true to a bare ok.
        /// </summary>
        protected string GetResult(bool ok)
        {
            if(!ok)
            {
                return GetFailed();
            }else
            {
                return GetOk();
            }
        }
        /// <summary>
        /// Every code other than _200 yields the same 405 document; the specific HttpError is not
        /// carried into the XML.
        /// </summary>
        protected string GetResult(HttpError err)
        {
            if(err != HttpError._200)
            {
                return GetError();
            }
            else
            {
                return GetOk();
            }
        }       
        /// <summary>
        /// Gets the current NLog log level
        /// </summary>
        /// <returns>Xml response to Http Get method</returns>
        protected string GetLogLevel()
        {
            string level = NlogConfig.Instance().GetLogLevel();
            // An empty level from NlogConfig is reported as 424.
            if (string.IsNullOrEmpty(level))
                return GetError(HttpError._424);
            try
            {
                // Produces rsp stat="ok" with a level child. The outer XElement(XElement)
                // constructor copies the rsp element, so rsp itself is the document root; the
                // other handlers rely on the same pattern.
                XDocument doc = new XDocument(
                    new XElement(
                        new XElement(XmlElements.rsp.ToString(),
                            new XAttribute(XmlElements.stat.ToString(), XmlStatus.ok.ToString()),
                            GetStandartItem(XmlElements.level.ToString(), level)
                            )
                        )
                    );
                StringBuilder sb = GetXmlHead();
                sb.Append(doc.ToString());

                return sb.ToString();
            }
            catch (Exception e)
            {
                logger.Error("Failed to get log levels. Error: '{0}'.", e.Message);
            }
            return string.Empty;

        }
        /// <summary>
        /// Gets the NLog log levels
        /// </summary>
        /// <returns>Xml response to Http Get method</returns>
        protected string GetLogLevels()
        {
            // GetArray returns null only for a null dictionary, which becomes 424. An empty
            // dictionary still gives an ok response with no children.
            XElement[] levels = GetArray(NlogConfig.Instance().GetLogLevels());
            if (levels == null)
                return GetError(HttpError._424);

            try
            {

                XDocument doc = new XDocument(
                    new XElement(
                        new XElement(XmlElements.rsp.ToString(),
                            new XAttribute(XmlElements.stat.ToString(), XmlStatus.ok.ToString()),
                            levels)
                        )
                    );

                StringBuilder sb = GetXmlHead();
                sb.Append(doc.ToString());
                return sb.ToString();
            }
            catch (Exception e)
            {
                logger.Error("Failed to get log levels. Error: '{0}'.", e.Message);
            }
            return string.Empty;
        }


        

        /// <summary>
        /// Sets a new NLog log level 
        /// </summary>
        /// <returns>HTTP response: Ok or Error </returns>
        protected string SetLogLevel(string level)
        {
            // Every failure path answers 400, whether the level is missing, unknown, or the setter
            // throws.
            const HttpError err = HttpError._400;
            string logWarning = "No level defined";
            try
            {
                if (string.IsNullOrEmpty(level))
                {
                    logger.Warn("Get method to set new log level failed. Error: {0}.", logWarning);
                }
                else
                {
                    LogLevel slevel = LogLevel.FromString(level);

                    // logWarning is replaced only after FromString returns, so the message carries
                    // either No level defined or this list of valid names.
                    logWarning = Utils.FormatString("Invalid level name: {0}. Correct names are: {1}, {2}, {3}, {4}, {5}, {6}, {7}.", level,
                        LogLevel.Trace, LogLevel.Debug, LogLevel.Info, LogLevel.Warn, LogLevel.Error, LogLevel.Fatal, LogLevel.Off);
                    if (slevel != null)
                    {
                        NlogConfig.Instance().SetLogLevel(slevel);
                        return GetOk();
                    }
                    else
                        logger.Warn("Get method to set new log level failed. Invalid level name: {0}.", level);
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to set log levels. Error: '{0}'.", e.Message);
            }
            // The message is the resource text for 400, a period, and then the warning.
            return GetError((int)err, Utils.FormatString("{0}. {1}", DllEnums.GetResource(err), logWarning));
        }

        protected string GetRoot()
        {
            var doc = GetDocument(GetStandartItem(XmlElements.root.ToString(), AppInfo.Instance().ExecutablePath), XmlStatus.ok);

            StringBuilder sb = GetXmlHead();
            sb.Append(doc.ToString());

            return sb.ToString();
        }
        /// <summary>
        /// Collect the service status
        /// state    startTime   uptime   dllVersion   memory  threads    handles
        /// Derived classes may override this method.
        /// </summary>
        /// <returns></returns>
        protected virtual string GetStatus(string serviceName)
        {
            // No name gives the short form; a name gives the long form, which adds state, memory,
            // threads and handles.
            if (string.IsNullOrEmpty(serviceName))
                return GetStatus();
            else
            {
                StatusBase sb = StatusBase.Global;
                // Writes the requested name onto the shared StatusBase.Global instance before its
                // values are read.
                sb.ServiceName = serviceName;
                XDocument doc = new XDocument(
                    new XElement(
                        new XElement(XmlElements.rsp.ToString(),
                            new XAttribute(XmlElements.stat.ToString(), XmlStatus.ok.ToString()),
                            GetStandartItem(XmlElements.f2m.ToString(), sb.State),
                            GetStandartItem(XmlElements.startTime.ToString(), sb.StartTime),
                            GetStandartItem(XmlElements.uptime.ToString(), sb.UpTime),
                            GetStandartItem(XmlElements.dllVersion.ToString(), sb.DllVersion),
                            GetStandartItem(XmlElements.privateMemory.ToString(), sb.GetPrivateMemory()),
                            GetStandartItem(XmlElements.workingSet.ToString(), sb.GetWorkingSet()),
                            GetStandartItem(XmlElements.threads.ToString(), sb.GetThreads()),
                            GetStandartItem(XmlElements.handles.ToString(), sb.GetHandle())
                            )
                        )
                    );
                StringBuilder stb = GetXmlHead();
                stb.Append(doc.ToString());
                return stb.ToString();
            }
        }
        /// <summary>
        /// The short form labels the DLL version as version, where the long form uses dllVersion.
        /// </summary>
        protected virtual string GetStatus()
        {
            StatusBase sb = StatusBase.Global;
            XDocument doc = new XDocument(
                new XElement(
                    new XElement(XmlElements.rsp.ToString(),
                        new XAttribute(XmlElements.stat.ToString(), XmlStatus.ok.ToString()),                        
                        GetStandartItem(XmlElements.startTime.ToString(), sb.StartTime),
                        GetStandartItem(XmlElements.uptime.ToString(), sb.UpTime),
                        GetStandartItem(XmlElements.version.ToString(), sb.DllVersion)
                        )
                    )
                );
            StringBuilder stb = GetXmlHead();
            stb.Append(doc.ToString());
            return stb.ToString();
        }

        protected XElement[] GetGeneralSystemInfo()
        {
            SystemInfo si = SystemInfo.Instance();
            // The array size must equal the number of assignments below (12); adding an item
            // without raising the size throws IndexOutOfRangeException.
            XElement[] items = new XElement[12];
            int i = 0;
            items[i++] = GetStandartItem(XmlElements.systemDirectory.ToString(), si.SystemDirectory);
            items[i++] = GetStandartItem(XmlElements.machineName.ToString(), si.MachineName);
            items[i++] = GetStandartItem(XmlElements.workingSet.ToString(), si.WorkingSet);
            items[i++] = GetStandartItem(XmlElements.uptime.ToString(), si.UpTime);
            items[i++] = GetStandartItem(XmlElements.osVersion.ToString(), si.OSVersion);
            items[i++] = GetStandartItem(XmlElements.version.ToString(), si.Version);

            items[i++] = GetStandartItem(XmlElements.userName.ToString(), si.UserName);
            items[i++] = GetStandartItem(XmlElements.userDomainName.ToString(), si.UserDomainName);
            items[i++] = GetStandartItem(XmlElements.processorName.ToString(), si.ProcessorName);

            items[i++] = GetStandartItem(XmlElements.ip.ToString(), si.IP);
            items[i++] = GetStandartItem(XmlElements.hostName.ToString(), si.HostName);
            items[i++] = GetStandartItem(XmlElements.isNetworkAvailable.ToString(), si.IsNetworkAvailable.ToString());

            return items;
        }

        protected string GetSystemInfo()
        {
            SystemInfo si = SystemInfo.Instance();
            si.GetOS();
            // Four sections: general, operatingSystem, processor and computerSystem. A null
            // dictionary from GetArray leaves its section as an empty element, since XElement
            // ignores null content.
            XDocument doc = new XDocument(
                new XElement(
                    new XElement(XmlElements.rsp.ToString(),
                        new XAttribute(XmlElements.stat.ToString(), XmlStatus.ok.ToString()),
                        new XElement(XmlElements.general.ToString(), GetGeneralSystemInfo()),
                        new XElement(XmlElements.operatingSystem.ToString(), GetArray(si.GetOS())),
                        new XElement(XmlElements.processor.ToString(), GetArray(si.GetProcessor())),
                        new XElement(XmlElements.computerSystem.ToString(), GetArray(si.GetCS()))
                        )
                    )
                );
            StringBuilder sb = GetXmlHead();
            sb.Append(doc.ToString());
            return sb.ToString();
        }




        /// <summary>
        /// Elements follow the dictionary's enumeration order, one per entry, with each value
        /// rendered through ToString.
        /// </summary>
        protected XElement[] GetArray(Dictionary<string, object> dict)
        {
            XElement[] arr = null;
            if (dict != null)
            {
                arr = new XElement[dict.Count];
                int i = 0;
                foreach (var sp in dict)
                {
                    arr[i++] = GetStandartItem(sp.Key, sp.Value.ToString());
                    logger.Trace("sp.Name = {0}. sp.Value = {1}. Sp = {2}",sp.Key, sp.Value.ToString(), sp);
                }
            }
            return arr;
        }
        /// <summary>
        /// Builds the same rsp shape the handlers build inline, with one child and the given
        /// status.
        /// </summary>
        protected XDocument GetDocument(XElement element, XmlStatus status)
        {
            return new XDocument( // array of types
                new XElement(//doc name
                    new XElement(XmlElements.rsp.ToString(), // root name
                        new XAttribute(XmlElements.stat.ToString(), status.ToString()),
                        element// <-- children
                        )
                    )
                );
        }

        /// <summary>
        /// Non-string values go through this overload; anything Utils.IsNullOrEmpty reports as
        /// empty becomes an empty element.
        /// </summary>
        protected XElement GetStandartItem(string name, object value)
        {
            return GetStandartItem(name, Utils.IsNullOrEmpty(value) ? "" : value.ToString());
        }
        protected XElement GetStandartItem(string name, string value)
        {
            return new XElement(name, value);
        }
        /// <summary>
        /// Returns null instead of throwing, for example on a null value, which XAttribute rejects.
        /// </summary>
        protected XAttribute[] GetStandardAttributes(string name, string value)
        {
            try
            {
                return new XAttribute[]
                {
                    new XAttribute(XmlElements.name.ToString(), name),
                    new XAttribute(XmlElements.value.ToString(), value),
                };
            }
            catch { };
            return null;
        }

        protected string GetFailed()
        {
            return GetError(424, F2MHelper.Properties.Resources.DllResources._424);
        }
        protected string GetError()
        {
            return GetError(405, F2MHelper.Properties.Resources.DllResources._405);
        }
        protected string GetError(HttpError err)
        {
            return GetError((int)err, DllEnums.GetResource(err));
        }
        /// <summary>
        /// Failure shape: rsp stat="fail" with an err child carrying code and msg attributes.
        /// </summary>
        protected string GetError(int code, string error)
        {
            XDocument doc = new XDocument(
                new XElement(
                    new XElement(XmlElements.rsp.ToString(),
                        new XAttribute(XmlElements.stat.ToString(), XmlStatus.fail.ToString()),
                        new XElement(XmlElements.err.ToString(),
                            new XAttribute(XmlElements.code.ToString(), code),
                            new XAttribute(XmlElements.msg.ToString(), error)
                            )
                        )
                    )
                );
            StringBuilder sb = GetXmlHead();
            sb.Append(doc.ToString());
            return sb.ToString();
        }
        protected string GetOk()
        {
            XDocument doc = new XDocument(
                new XElement(
                    new XElement(XmlElements.rsp.ToString(),
                        new XAttribute(XmlElements.stat.ToString(), XmlStatus.ok.ToString())
                        )
                    )
                );
            StringBuilder sb = GetXmlHead();
            sb.Append(doc.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// XDocument.ToString omits the XML declaration, so every response is this fixed header and
        /// a newline, followed by the document.
        /// </summary>
        protected StringBuilder GetXmlHead()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=");
            sb.Append("\"");
            sb.Append("1.0");
            sb.Append("\"");
            sb.Append(" encoding=");
            sb.Append("\"");
            sb.Append("utf-8");
            sb.Append("\"");
            sb.Append("?>");
            sb.Append(Environment.NewLine);
            return sb;
        }

        /// <summary>
        /// The three wrappers differ only in the action they pass to ServiceAction.
        /// </summary>
        protected virtual string StartService(string serviceName, int serviceWaitTimeout)
        {
            return ServiceAction(ServiceControlAction.start, serviceName, serviceWaitTimeout);
        }
        protected virtual string StopService(string serviceName, int serviceWaitTimeout)
        {
            return ServiceAction(ServiceControlAction.stop, serviceName, serviceWaitTimeout);
        }
        protected virtual string RestartService(string serviceName, int serviceWaitTimeout)
        {
            return ServiceAction(ServiceControlAction.restart, serviceName, serviceWaitTimeout);
        }

        
        /// <summary>
        /// Accepts comma-separated names: a,b runs the action on a and then on b. Names are not
        /// trimmed, so a space after a comma stays part of the next name.
        /// </summary>
        protected virtual string ServiceAction(ServiceControlAction action, string serviceName, int serviceWaitTimeout)
        {
            if (string.IsNullOrEmpty(serviceName))
                return GetResult(HttpError._400);

            string[] serviceNames;
            if (serviceName.Contains(','))
                serviceNames = serviceName.Split(',');
            else
                serviceNames = new string[] { serviceName };
            int length = serviceNames.Length;

            logger.Info("Handling {0} {1} service(s) ({2}) action.", action.ToString(), length, string.Join(",", serviceNames));

            HttpError err;
            HttpError res = HttpError._200;
            string result;
            // Every name is attempted even after a failure; res keeps the last failing code.
            foreach (string svcName in serviceNames)
            {
                if (action == ServiceControlAction.restart)
                    err = Utils.RestartService(svcName, serviceWaitTimeout);
                else if (action == ServiceControlAction.start)
                    err = Utils.StartService(svcName, serviceWaitTimeout);
                else
                    err = Utils.StopService(svcName, serviceWaitTimeout);

                if (err == HttpError._200)
                {
                    logger.Info("Succeeded to {0} the service: '{1}'.", action.ToString(), svcName);
                }
                else 
                {
                    result = GetResult(err);
                    res = err;
                    logger.Error("Failed to {0} the service: '{1}'. Error: {2}", action.ToString(), svcName, result);
                }
            }

            // With several names, any failure becomes _1068. In either case GetResult turns any
            // non-200 code into the 405 document, so the caller sees only ok or that error.
            if ((res != HttpError._200) && (length > 1))
            {
                logger.Warn("Failed to {0} one or more services.", action.ToString());
                res = HttpError._1068;
            }
            return GetResult(res);
        }


        #region Properties 

        /// <summary>
        /// ServerListenerBase singleton. Thread safety.
        /// </summary>
        public static HttpServerBase Global
        {
            get
            {
                // The check and the creation both happen inside the lock, so concurrent first
                // reads create a single instance.
                lock (typeof(HttpServerBase))
                {
                    if (global == null)
                        global = new HttpServerBase();
                }
                return global;
            }
            // The setter replaces the shared instance for all later reads.
            set
            {
                lock (typeof(HttpServerBase))
                {
                    global = value;
                }
            }
        }

        #endregion
    }
}
