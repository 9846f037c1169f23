using System.Net;
using System.Net.Sockets;

namespace IvrLogMonitor
{
    /// <summary>
    /// Bundles the bound UDP client and endpoint for receive callbacks.
    /// </summary>
    class UdpCallbackState
    {        
        public IPEndPoint IPEndPoint { get; set; }
        
        public UdpClient UdpClient { get; set; }
    }
}
