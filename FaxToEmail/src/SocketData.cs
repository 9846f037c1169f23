/*
 * Singleton describing the listening endpoint. During construction it reads the host name and the
 * required HTTP listener port from configuration and builds an IPEndPoint from LocalIP and that
 * port.
 */
using System;
using System.Net;
using System.Text;
using F2MHelper;
using System.Runtime.CompilerServices;

namespace Fax_To_Email
{
    //for single thread
    public class SocketData : SocketDataBase
    {
        #region Fields

        private static readonly SocketData _instance = new SocketData();

        #endregion

        #region Ctor

        private SocketData()
        {
            Init();
        }

        #endregion

        #region Public Properties

        public static SocketData Instance { get { return _instance; } }        

        #endregion      

        #region Protected Methods

        protected override void Init()
        {
            base.Init();
            try
            {
                HostName = Configurations.Instance.GetString(ConfigOptionalNames.HOST_NAME);
                Port = Configurations.Instance.GetInt(ConfigRequiredNames.HTTP_LISTENER_PORT);
                // IPAddress.Parse throws on text that is not an IP address. In that case
                // HostEndPoint is not built and the error is only logged.
                Host = IPAddress.Parse(LocalIP);
                HostEndPoint = new IPEndPoint(Host, Port);            
            }
            catch (Exception e)
            {
                logger.Error("Failed to init socket data: {0}", e.Message);
            }
        }        

        #endregion
    }
}
