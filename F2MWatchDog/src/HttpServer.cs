/*
 * Answers the watchdog's HTTP requests. GetResponse reads the method query parameter and passes
 * the request on to service control, status, clean-up test, batch, printer or SMTP handlers. A
 * missing or unrecognised method goes to the base handler. Each handler builds an XDocument whose
 * data element carries status="ok", and prefixes it with GetXmlHead. serviceWaitTimeout is read
 * once in Init and is given to the start, stop and restart calls. Exceptions are logged, and the
 * reply is then an empty string.
 */
namespace F2MWatchDog
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;
    using System.Net;
    using System.ServiceProcess;
    using System.Diagnostics;
    using System.Collections.Generic;

    using NLog;

    using F2MHelper;

    public class HttpServer : HttpServerBase
    {
        /// <summary>
        /// Keeps 10 when Init fails before the configured value is read.
        /// </summary>
        protected int serviceWaitTimeout = 10;

        public HttpServer() : base() { }

        protected override void Init()
        {
            base.Init();
            try
            {
                string subName = ConfigAppSettings.Instance.web_service_sub_name;
                // Create runs before the timeout is read. If Create throws, serviceWaitTimeout
                // keeps its default.
                Create(subName, SocketData.Instance.HostName, SocketData.Instance.Port);
                serviceWaitTimeout = ConfigAppSettings.Instance.serviceWaitTimeout;
            }
            catch (Exception ex) { logger.Error("Failed to init HTTP Server. Error: '{0}'.", ex.Message); }
        }

        protected override string GetResponse(HttpListenerRequest request)
        {
            // Both values are null when the query lacks them. serviceName may stay null, and
            // GetStatus then treats that as a request for the watchdog's own status.
            string method = request.QueryString[RequestParameters.method.ToString()];
            string serviceName = request.QueryString[RequestParameters.serviceName.ToString()];
            string response = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(method))
                {
                    // Method names are compared with string Equals, which is exact and
                    // case-sensitive. For example, "StartService" falls through to the base
                    // handler.
                    if (method.Equals(WatchMethods.startService.ToString()))
                        response = StartService(serviceName, serviceWaitTimeout);
                    else if (method.Equals(WatchMethods.stopService.ToString()))
                        response = StopService(serviceName, serviceWaitTimeout);
                    else if (method.Equals(WatchMethods.restartService.ToString()))
                        response = RestartService(serviceName, serviceWaitTimeout);
                    else if (method.Equals(Methods.status.ToString()))
                        response = GetStatus(serviceName);
                    else if (method.Equals(WatchMethods.testDeleteInfo.ToString()))
                        response = TestDeleteInfo();
                    else if (method.Equals(WatchMethods.runBatch.ToString()))
                        response = RunBatch(request.QueryString[WatchRequestParameters.fileName.ToString()]);
                    else if (method.Equals(WatchMethods.getInstalledPrinters.ToString()))
                        response = GetInstalledPrinters();
                    else if (method.Equals(WatchMethods.getPrinterStatus.ToString()))
                    {
                        // These are passed on still URL-encoded. GetPrinterStatus decodes them.
                        string printerName = request.QueryString[RequestParameters.printerName.ToString()];
                        string hash = request.QueryString[RequestParameters.hash.ToString()];
                        response = GetPrinterStatus(printerName, hash);
                    }
                    else if (method.Equals(WatchMethods.isValidDefaultPrinter.ToString()))
                        response = IsValidDefaultPriter();
                    else if (method.Equals(WatchMethods.refreshDefaultPrinter.ToString()))
                        response = RefreshDefaultPrinter();
                    else if (method.Equals(WatchMethods.getDefaultPrinter.ToString()))
                        response = GetDefaultPriter();
                    else if (method.Equals(WatchMethods.isValidSmtp.ToString()))
                    {
                        // These stay raw strings here. IsValidSmtp parses port and timeout, with
                        // fallbacks.
                        string hostIp = request.QueryString[WatchRequestParameters.host.ToString()];
                        string port = request.QueryString[WatchRequestParameters.port.ToString()];
                        string timeout = request.QueryString[WatchRequestParameters.timeout.ToString()];
                        response = IsValidSmtp(hostIp, port, timeout);
                    }
                    else
                        response = base.GetResponse(request);
                    // Only requests with a method reach this trace line.
                    logger.Trace("To request method '{0}' was created response XML: {1}", method, response);
                }
                else response = base.GetResponse(request);
            }
            catch (Exception ex) { logger.Error("Failed to create response string. Error: '{0}'.", ex.Message); }            
            // After an exception the reply is whatever was assigned before it. This is usually the
            // empty string.
            return response;
        }

        /// <summary>
        /// Answers with error 400 when RunBatch.Run returns false, and with ok otherwise.
        /// </summary>
        protected string RunBatch(string fileName)
        {
            logger.Debug("Start to handle the run batch file ({0}) request.", fileName);
            RunBatch rb = new RunBatch(fileName);
            bool runned = rb.Run();
            if (!runned) return GetError(HttpError._400);
            return GetOk();
        }

        /// <summary>
        /// Answers ok once Start returns. Nothing of the clean-up's outcome goes into the reply.
        /// </summary>
        protected string TestDeleteInfo()
        {
            F2MTest ed = new F2MTest();
            ed.Start();
            return GetOk();
        }       
        /// <summary>
        /// Builds the watchdog's own status from the shared Status instance. ServiceName is set
        /// before any value is read from it.
        /// </summary>
        protected override string GetStatus()
        {
            try
            {
                Status stat = Status.Instance();
                stat.ServiceName = F2MHelper.AServiceBase.SERVICE_NAME;
                XDocument doc = new XDocument
                (
                    new XElement
                    (
                        new XElement(XmlElements.data.ToString(),
                                    new XAttribute(XmlElements.status.ToString(), XmlStatus.ok.ToString()),
                                        GetStandartItem(XmlElements.state.ToString(), stat.State),
                                            GetStandartItem(XmlElements.startTime.ToString(), stat.StartTime.ToString("d/MM/yyyy, hh:mm:ff")),
                                                GetStandartItem(XmlElements.upTime.ToString(), stat.UpTime),
                                                    GetStandartItem(XmlElements.dllVersion.ToString(), stat.DllVersion),
                                                        GetStandartItem(XmlElements.version.ToString(), stat.Version),
                                                            GetStandartItem(XmlElements.mem.ToString(), stat.GetPrivateMemory()),
                                                                GetStandartItem(XmlElements.wrkMem.ToString(), stat.GetWorkingSet()),
                                                                    GetStandartItem(XmlElements.threads.ToString(), stat.GetThreads()),
                                                                        GetStandartItem(XmlElements.handles.ToString(), stat.GetHandle())

                    )
                    )
                 );
                StringBuilder xml = GetXmlHead();
                xml.Append(doc.ToString());
                return xml.ToString();
            }
            catch (Exception ex) { logger.Error("Failed to get service status. Error: '{0}'.", ex.Message); }
            return string.Empty;
        }

        /// <summary>
        /// Builds one item element for each ServiceStatus that StatusList finds for the given name.
        /// </summary>
        protected override string GetStatus(string serviceName)
        {
            // Without a service name, getStatus answers the watchdog's own status, as the base does.
            if (string.IsNullOrEmpty(serviceName))
                return GetStatus();
            try
            {
                logger.Trace("Start to handle the GetStatus method, with service name = {0}", serviceName);
                StatusList status = new StatusList(serviceName);
                int index = 0;
                // The array is sized to All.Count and filled in order. When GetStatusItem returns
                // null, that slot stays null, and XElement ignores null content, so the item is
                // simply left out.
                XElement[] items = new XElement[status.All.Count];
                logger.Trace("Start to handle the list count {0}, with service name = {1}", status.All.Count, serviceName);
                foreach (ServiceStatus serv in status.All)
                {
                    logger.Trace("Start to create XElement {0}, with service name = {1}", serv.ToString(), serviceName);
                    items[index++] = GetStatusItem(serv);
                }

                logger.Trace("Start to create document of the service name = {1}", status.All.Count, serviceName);
                XDocument doc = new XDocument
                (
                    new XElement
                    (
                        new XElement(XmlElements.data.ToString(),
                        new XAttribute(XmlElements.status.ToString(), XmlStatus.ok.ToString()), items                       
                    )
                ));

                StringBuilder xml = GetXmlHead();
                xml.Append(doc.ToString());
                logger.Debug("Return XML status of th service(s): '{0}'", xml.ToString());
                return xml.ToString(); ;
            }
            catch (Exception ex) { logger.Error("Failed to get status by service name: '{0}'. Error: '{1}'.", serviceName, ex.Message); }
            return string.Empty;
        }
        protected XElement GetStatusItem(ServiceStatus serv)
        {
            try
            {
                logger.Trace("Start to create service status: '{0}'  dictionary", serv.ToString());
                // Each dictionary key becomes an element name. A key that is not a valid XML name
                // makes XElement throw, which is caught below and turns the whole item into null.
                var dic = serv.GetAsArray();
                logger.Trace("Finshed to create service status: '{0}'   dictionary: {1}", serv.ToString(), dic.ToString());
                int index = 0;
                XElement[] items = new XElement[dic.Count];
                foreach (var d in dic)
                {
                    logger.Trace("Start to create XElement by key: '{0}'   and value: {1}", d.Key, d.Value.ToString());
                    items[index++] = new XElement(d.Key, d.Value.ToString());
                }

                logger.Info("Finished to create service ({0}) status XElement : {1}", serv.ServiceName, items.ToString());
                return new XElement(XmlElements.item.ToString(), items);
            }
            catch (Exception ex) { logger.Error("Failed to get status item. Error: '{0}'.", ex.Message); }
            return null;
        }

        /// <summary>
        /// Lists each installed printer as an item with a name attribute and a hash attribute,
        /// inside a result element.
        /// </summary>
        protected string GetInstalledPrinters()
        {
            List<string> printers = Printers.Instance.GetPrinters();
            int count = printers.Count;
            // With no printers the reply is the plain ok answer, without any result element.
            if(count > 0)
            { 
                XElement[] printerXml = new XElement[count];
                int index = 0;
                foreach (string inst in printers)
                {
                    // The hash is the string hash code of the printer name. A client sends it back
                    // with the name to getPrinterStatus.
                    XAttribute[] printerAtt = 
                    {
                        new XAttribute(XmlElements.name.ToString(), inst),
                        new XAttribute(XmlElements.hash.ToString(), inst.GetHashCode())
                    };
                    printerXml[index++] = new XElement(XmlElements.item.ToString(), printerAtt);
                }
                XDocument doc = new XDocument
                (
                    new XElement
                    (
                        new XElement(XmlElements.data.ToString(),
                                new XAttribute(XmlElements.status.ToString(), XmlStatus.ok.ToString()),
                                    new XElement(XmlElements.result.ToString(), printerXml)
                        )
                    )
                );
                StringBuilder xml = GetXmlHead();
                xml.Append(doc.ToString());
                logger.Debug("Return XML of the installed printers: '{0}'", xml.ToString());
                return xml.ToString();
            }
            return GetOk();
        }
         
        /// <summary>
        /// Puts all printer names, joined with commas, into a single item.
        /// </summary>
        protected string GetInstalledPrinters_old()
        {
            List<string> printers = Printers.Instance.GetPrinters();
            string strPrinters = string.Join(",", printers.ToArray());
            XDocument doc = new XDocument
            (
                new XElement
                (
                    new XElement(XmlElements.data.ToString(),
                            new XAttribute(XmlElements.status.ToString(), XmlStatus.ok.ToString()),
                                GetStandartItem(XmlElements.item.ToString(), strPrinters)
                    )
                )
            );
            StringBuilder xml = GetXmlHead();
            xml.Append(doc.ToString());
            logger.Debug("Return XML of the installed printers: '{0}'", xml.ToString());
            return xml.ToString();
        }

        /// <summary>
        /// Reports one printer: its name, playable as 1 or 0, and its status and error state. The
        /// two texts are filled only when GetStatus sets playable.
        /// </summary>
        protected string GetPrinterStatus(string printerName, string hash)
        {
            printerName = System.Web.HttpUtility.UrlDecode(printerName);
            hash = System.Web.HttpUtility.UrlDecode(hash);
            Printers printer = Printers.Instance;
            PrinterDetectedErrorState playablePrinterErrStat = PrinterDetectedErrorState.No_Error;
            bool playable = false;
            // playable and playablePrinterErrStat are ref arguments that GetStatus sets. When it
            // does not, they keep false and No_Error.
            PrinterStatus stat = printer.GetStatus(printerName, hash, ref playable, ref playablePrinterErrStat);
            string statusText = playable ? stat.ToString() : "";
            string errorStateText = playable ? playablePrinterErrStat.ToString() : "";
            XDocument doc = new XDocument
            (
                new XElement
                (
                    new XElement(XmlElements.data.ToString(),
                            new XAttribute(XmlElements.status.ToString(), XmlStatus.ok.ToString()),
                                GetStandartItem(XmlElements.printerName.ToString(), printerName),
                                GetStandartItem(XmlElements.playable.ToString(), playable ? 1 : 0),
                                GetStandartItem(XmlElements.statusByName.ToString(), statusText),
                                GetStandartItem(XmlElements.playableStatus.ToString(), errorStateText)                              
                    )
                )
            );
            StringBuilder xml = GetXmlHead();
            xml.Append(doc.ToString());
            logger.Debug("Return XML status of the printer: {0} =  '{1}'", printerName, xml.ToString());
            return xml.ToString();
        }
        /// <summary>
        /// Asks SPrinter to refresh the default printer and returns its boolean result as the
        /// result item.
        /// </summary>
        protected string RefreshDefaultPrinter()
        {
            SPrinter printer = SPrinter.Instance;
            bool setted = printer.RefreshDefaultPrinter();
            logger.Debug("Refresh to default Neevia printer result {0}.", setted ? "OOOOOOOOOKKKKKKKKKKKKKKKKKK" : "NNNNNNNNNNNNOOOOOOOOOOOOO");
            XDocument doc = new XDocument
            (
                new XElement
                (
                    new XElement(XmlElements.data.ToString(),
                            new XAttribute(XmlElements.status.ToString(), XmlStatus.ok.ToString()),
                                    GetStandartItem(XmlElements.result.ToString(), setted)
                    )
                )
            );
            StringBuilder xml = GetXmlHead();
            xml.Append(doc.ToString());
            logger.Debug("Return refresh to default printer: {0}", xml.ToString());
            return xml.ToString();
        }
        /// <summary>
        /// Returns the default printer name from SPrinter as the result item.
        /// </summary>
        protected string GetDefaultPriter()
        {
            SPrinter printer = SPrinter.Instance;
            string defPrinter = printer.GetDefaultPriter();
            XDocument doc = new XDocument
            (
                new XElement
                (
                    new XElement(XmlElements.data.ToString(),
                            new XAttribute(XmlElements.status.ToString(), XmlStatus.ok.ToString()),
                                    GetStandartItem(XmlElements.result.ToString(), defPrinter)
                    )
                )
            );
            StringBuilder xml = GetXmlHead();
            xml.Append(doc.ToString());
            logger.Debug("Return get default printer: {0}", xml.ToString());
            return xml.ToString();
        }
        /// <summary>
        /// Checks whether a TCP connection to host:port opens within timeout seconds. It answers
        /// result 200 on success and -1 otherwise.
        /// </summary>
        protected string IsValidSmtp(string host, string port, string timeout)
        {
            bool valid = false;
            System.Net.Sockets.TcpClient tcpClient = null;	
            // A missing host or port skips the attempt, so the result is -1.
            if( (!string.IsNullOrEmpty(host)) && (!string.IsNullOrEmpty(port)))
            {
                // A port that does not parse becomes 0 and skips the attempt. A missing or bad
                // timeout becomes 1 second. For example, port "25" with an empty timeout tries
                // port 25 for up to 1 second.
                int smtpPport = Utils.GetInt(port, 0);
                int tout = Utils.GetInt(timeout, 1);
                if (smtpPport > 0)
                {
                    try
                    {
                        tcpClient = new System.Net.Sockets.TcpClient();
                        var result = tcpClient.BeginConnect(host, smtpPport, null, null);
                        // WaitOne returns false when the attempt has not finished within tout
                        // seconds, and valid then stays false.
                        valid = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(tout));
                        if (valid)
                        {
                            // EndConnect raises the error of an attempt that finished without
                            // connecting. That error goes to the catch below.
                            tcpClient.EndConnect(result);
                            logger.Info("Request: IsValidSmtp. Succesfull to connect to SMTP by host = {0} and port = {1}.", host, port);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A refused connection also completes the wait, so it is not valid.
                        valid = false;
                        logger.Error("Failed to connect to SMTP by host = {0} and port = {1}. Error = {2}.", host, port, ex.Message);
                    }
                    finally
                    {
                        try
                        {
                            if (tcpClient != null)
                            {
                                // Close is called only when the client is connected. A timed-out
                                // or refused attempt leaves the client unclosed here.
                                if (tcpClient.Connected) tcpClient.Close();
                            }
                        }
                        catch (Exception exfinall) { logger.Error("Finally failed (IsValidSmtp) to close TCP by host = {0} and port = {1}. Error: {2}", host, port, exfinall.Message); }
                    }
                }
            }
            XDocument doc = new XDocument
            (
                new XElement
                (
                    new XElement(XmlElements.data.ToString(),
                            new XAttribute(XmlElements.status.ToString(), XmlStatus.ok.ToString()),
                                    GetStandartItem(XmlElements.result.ToString(), valid ? 200 : -1)
                    )
                )
            );
            StringBuilder xml = GetXmlHead();
            xml.Append(doc.ToString());
            return xml.ToString();
        }
        /// <summary>
        /// Returns SPrinter's check of the default printer as a boolean result item.
        /// </summary>
        protected string IsValidDefaultPriter()
        {
            SPrinter printer = SPrinter.Instance;
            bool valid = printer.IsValidDefaultPriter();
            XDocument doc = new XDocument
            (
                new XElement
                (
                    new XElement(XmlElements.data.ToString(),
                            new XAttribute(XmlElements.status.ToString(), XmlStatus.ok.ToString()),
                                GetStandartItem(XmlElements.result.ToString(), valid)
                    )
                )
            );
            StringBuilder xml = GetXmlHead();
            xml.Append(doc.ToString());
            logger.Debug("Return is default printer: {0}", xml.ToString());
            return xml.ToString();
        }        
    }
}
