using System;
using F2MHelper;

namespace Fax_To_Email
{
    /// <summary>
    /// The service's HTTP listener on HTTP_LISTENER_PORT, answering the status and log level
    /// methods of HttpServerBase.
    /// </summary>
    public class HttpServer : HttpServerBase
    {
        protected override void Init()
        {
            base.Init();
            try
            {
                Create(ConfigAppSettings.Instance.web_service_sub_name, SocketData.Instance.HostName, SocketData.Instance.Port);
            }
            catch (Exception e)
            {
                logger.Error("Failed to init HTTP Server. Error: '{0}'.", e.Message);
            }
        }
    }
}
