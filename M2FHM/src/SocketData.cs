/*
 * Singleton socket settings. After the base initialisation, it reads the host name and the HTTP
 * listener port from the configuration and builds an IPEndPoint from the base class's LocalIP and
 * that port.
 */
using System;
using System.Text;
using NLog;
using System.Net;
using F2MHelper;

namespace M2FHM
{
    public class SocketData : SocketDataBase
    {
        private static readonly SocketData _instance = new SocketData();

        public static SocketData Instance
        {
            get
            {
                return _instance;
            }
        }

        private SocketData()
        {
            Init();
        }

        protected override void Init()
        {
            base.Init();

            // If LocalIP is not a valid address or a configuration read throws, the error is
            // logged. Values set before the failure are kept, and the endpoint is not built.
            try
            {
                HostName = Configurations.Instance.GetString(ConfigOptionalNames.HOST_NAME);

                Port = Configurations.Instance.GetInt(ConfigRequiredNames.HTTP_LISTENER_PORT);

                Host = IPAddress.Parse(LocalIP);
                HostEndPoint = new IPEndPoint(Host, Port);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to init socket data: {0}", ex.Message);
            }
        }
    }
}
