using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FaxToEmail.Tests
{
    /// <summary>
    /// A minimal SMTP server on 127.0.0.1 that keeps each message it receives; it can be stopped
    /// and started again on the same port.
    /// </summary>
    public class SmtpSink
    {
        private TcpListener _listener;
        public int Port { get; private set; }
        public List<string> Messages { get; } = new List<string>();

        public SmtpSink()
        {
            Start(0);
        }

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            TcpListener listener = _listener;
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (System.ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                writer.WriteLine("220 sink");
                StringBuilder message = new StringBuilder();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string command = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
                    if (command == "RCPT") message.AppendLine("X-Rcpt: " + line.Substring(8));
                    if (command == "QUIT") { writer.WriteLine("221 bye"); return; }
                    if (command != "DATA") { writer.WriteLine("250 ok"); continue; }
                    writer.WriteLine("354 go");
                    while ((line = reader.ReadLine()) != null && line != ".")
                        message.AppendLine(line);
                    lock (Messages) Messages.Add(message.ToString());
                    message.Clear();
                    writer.WriteLine("250 queued");
                }
            }
        }
    }
}
