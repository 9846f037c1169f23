/*
 * Listens on a local UDP port and hands each received datagram to subscribers of UdpBytesReceived.
 * Start issues the first BeginReceive, and ReceiveCallback completes it, raises the event and
 * issues the next one, so one receive is kept pending. End closes the socket, which makes the
 * pending callback throw ObjectDisposedException and stops the loop quietly. Handlers should be
 * attached before Start, because datagrams that arrive with no subscriber are read and dropped.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using NLog;

namespace IvrLogMonitor
{
    class UdpBytesReceivedEventArgs : System.EventArgs
    {
        public UdpBytesReceivedEventArgs(byte[] bytes)
        {
            this.Bytes = bytes;
        }

        public byte[] Bytes { get; private set; }
    }
   
    class UDPReceive
    {
        static private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        protected UdpCallbackState _udpState;
        protected IPEndPoint _ipEndPoint;
        protected UdpClient _udpClient;

        // Declare the event.
        public event EventHandler<UdpBytesReceivedEventArgs> UdpBytesReceived;

        // Constructor receives local port for binding
        public UDPReceive(int listenPort)
        {
            try
            {
                _ipEndPoint = new IPEndPoint(IPAddress.Any, listenPort);
                // Binding to IPAddress.Any accepts datagrams on every local interface; if the port
                // is already in use, the constructor logs the error and rethrows it.
                _udpClient = new UdpClient(_ipEndPoint);                
                _udpState = new UdpCallbackState();
                _udpState.IPEndPoint = _ipEndPoint;
                _udpState.UdpClient = _udpClient;
            }
            
            catch (Exception ex)
           {
                log.ErrorException( "Error open receive UDP socket", ex);
               throw;
           }
        }

        // Processing the async received message
        public void ReceiveCallback(IAsyncResult ar)
        {
            UdpClient udpc = ((UdpCallbackState)(ar.AsyncState)).UdpClient;
            IPEndPoint end = ((UdpCallbackState)(ar.AsyncState)).IPEndPoint;

            try
            {
                // EndReceive replaces the local end with the sender's endpoint, while the shared
                // _udpState still holds the bound one.
                var bytes = udpc.EndReceive(ar, ref end);

                if (UdpBytesReceived != null)
                {
                    var eventArgs = new UdpBytesReceivedEventArgs(bytes);

                    // Handlers run synchronously on this callback thread, so the next receive is
                    // queued only after they return. A handler exception goes to the logging
                    // branch below.
                    UdpBytesReceived(this, eventArgs);             
                }

                // Keep listening
                _udpClient.BeginReceive(ReceiveCallback, _udpState);
            }
            // catch when closing the receiver (socket closed) 
            catch (ObjectDisposedException )
            {              
            }

            catch (Exception ex)
            {
                log.ErrorException("Error receive UDP message", ex);

                // Keep listening after a failed datagram
                try
                {
                    // Restarting here keeps one bad datagram or handler failure from ending the
                    // listening loop; if the socket is already closed, the loop stops.
                    _udpClient.BeginReceive(ReceiveCallback, _udpState);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception restartEx)
                {
                    log.ErrorException("Error restart receive UDP message", restartEx);
                }
            }
        }

        //Start Listen UDP port
        public void Start()
        {
            /*  Starting the receive operation from udpClient object passing 
                ReceiveCallback as the method to be called.
            */
            _udpClient.BeginReceive(ReceiveCallback, _udpState);
        }

        public void End()
        {
            try
            {
                _udpClient.Close();
            }

            catch (Exception ex)
            {
                log.ErrorException("Error close UDP socket", ex);
                
                throw;
            }
        }
    }
}
