/*
 * HTTP endpoint built on HttpServerBase. Init creates the listener from the configured virtual
 * directory name and the socket host and port. GetResponse passes a request to the base handler
 * only when it carries a method query parameter. GetStatus renders the service status as XML.
 * Failures are logged and produce an empty string instead of an exception.
 */
using System;
using System.Linq;
using System.Text;
using F2MHelper;
using System.Net;
using System.Xml.Linq;

namespace M2FHM
{
    public  class HttpServer : HttpServerBase
    {
        protected int serviceWaitTimeout = 10;
        public HttpServer()
        { 
        }

        protected override void Init()
        {
            base.Init();
            try
            {
                string virtualdirectoryname = ConfigAppSettings.Instance.web_service_sub_name;
                Create(virtualdirectoryname, SocketData.Instance.HostName, SocketData.Instance.Port);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to init HTTP Server. Error: '{0}'.", ex.Message);
            }
            
        }
        protected override string GetResponse(System.Net.HttpListenerRequest request)
        {
            string _response = string.Empty;
            string _event = string.Empty;
            try
            {
                // The query key is the enum member's name. A missing or empty value leaves the
                // response empty without calling the base handler.
                _event = request.QueryString[RequestParameters.method.ToString()];
                if (!string.IsNullOrEmpty(_event))
                {
                    _response = base.GetResponse(request);
                }

            }
            catch (Exception ex)
            {
                logger.Error("Failed to get response data. Error: '{0}'.", ex.Message);
            }
            // Logged for every request, including ones answered with an empty string.
            logger.Info("To request method '{0}' was created response XML: {1}", _event, _response);
            return _response;
        }

        protected override string GetStatus()
        {
            try
            {
                var s = Status.Instance;
                // The service name is written onto the shared Status instance before its values
                // are read.
                s.ServiceName = AServiceBase.SERVICE_NAME;
                XDocument doc = new XDocument(new object[] {
                    new XElement( new XElement(XmlElements.STATUS.ToString(), 
                        new XAttribute(XmlStatus.VERSION.ToString(), XmlStatus.VERSION_0.ToString()),
                            GetStandartItem(XmlElements.STATE.ToString(), s.State),
                            GetStandartItem(XmlElements.STARTTIME.ToString(), s.StartTime.ToString("d/MM/yyyy, hh:mm:ff")),
                            GetStandartItem(XmlElements.UPTIME.ToString(), s.UpTime),
                            GetStandartItem(XmlElements.DLL_VERSION.ToString(), s.DllVersion),
                            GetStandartItem(XmlElements.VERSION.ToString(), s.Version),
                            GetStandartItem(XmlElements.INFO_PRIVATE_MEMORY.ToString(), s.GetPrivateMemory()),
                            GetStandartItem(XmlElements.INFO_WORKING_SET.ToString(), s.GetWorkingSet()),
                            GetStandartItem(XmlElements.INFO_THREADS.ToString(), s.GetThreads()),
                            GetStandartItem(XmlElements.INFO_HANDLE.ToString(), s.GetHandle())
                        ))}
                     );

                // XDocument.ToString leaves out the XML declaration, so the header from the base
                // class is written first.
                StringBuilder sb = base.GetXmlHead();
                sb.Append(doc.ToString());
                return sb.ToString();
            }
            catch (Exception ex)
            {
                logger.Error("Failed to get service status. Error: '{0}'.", ex.Message);
            }
            return string.Empty;
        }
    }
}
