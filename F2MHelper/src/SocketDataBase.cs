/*
 * Holds connection settings for socket code: host name, address, port and endpoint with protected
 * setters, a buffer size and the local IP. A shared default instance is reachable through Global.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using NLog;

namespace F2MHelper
{
    public class SocketDataBase
    {
        protected static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        protected const int _bufferSize = 4096;
        protected byte[] _buffer;
        protected static SocketDataBase global;

        /// <summary>
        /// Must run for BufferSize and LocalIP to be set; a plain new instance has BufferSize 0
        /// until then. Global calls it when it builds its default.
        /// </summary>
        protected virtual void Init()
        {
            this.BufferSize = _bufferSize;
            LocalIP = Utils.GetLocalIPAddress();
        }

        /// <summary>
        /// The default is created lazily under a lock on the type. Setting null makes the next get
        /// build a new one. That instance runs Init, so it has the default BufferSize and the
        /// local IP.
        /// </summary>
        public static SocketDataBase Global
        {
            get
            {
                lock (typeof(SocketDataBase))
                {
                    if (global == null)
                    {
                        global = new SocketDataBase();
                        global.Init();
                    }
                }
                return global;
            }
            set
            {
                lock (typeof(SocketDataBase))
                {
                    global = value;
                }
            }
        }

        public string HostName { get; protected set; }

        public IPAddress Host
        {
            get;
            protected set;
        }

        public int Port
        {
            get;
            protected set;
        }


        public IPEndPoint HostEndPoint
        {
            get;
            protected set;
        }

        private int _localSize;

        /// <summary>
        /// Both accessors lock on the instance through MethodImplOptions.Synchronized.
        /// </summary>
        public int BufferSize
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return this._localSize;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            protected set
            {
                this._localSize = value;
            }
        }

        /// <summary>
        /// Each read allocates a fresh zeroed array of BufferSize bytes (4096 after Init), so
        /// callers never share a buffer. Keep the result rather than reading the property in a
        /// loop.
        /// </summary>
        public byte[] Buffer
        {
            get
            {
                return new byte[BufferSize];
            }
        }

        public string LocalIP
        {
            get;
            protected set;
        }
    }
}
