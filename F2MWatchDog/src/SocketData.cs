/*
 * Singleton that fills the shared socket settings from configuration: the host name, the required
 * listener port, and an endpoint built from the base class's LocalIP. Init logs any failure
 * instead of throwing. Values set before the failing step are kept, and later ones are not set;
 * for example, a malformed LocalIP makes IPAddress.Parse throw, so HostEndPoint stays unset.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using NLog;
using F2MHelper;

namespace F2MWatchDog
{
    public class SocketData : SocketDataBase
    {	 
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
            try
            {
                base.HostName = Configurations.Instance.GetString(ConfigOptionalNames.HOST_NAME);
                base.Port = Configurations.Instance.GetInt(ConfigRequiredNames.HTTP_LISTENER_PORT);
                base.Host = IPAddress.Parse(base.LocalIP);
                base.HostEndPoint = new IPEndPoint(base.Host, base.Port);
            }
            catch (Exception ex) { logger.Error("Failed to init socket data: {0}", ex.Message); }
        }

        private static readonly SocketData _instance = new SocketData();
    }
}
