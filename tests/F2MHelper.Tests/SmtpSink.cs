/*
 * A minimal SMTP server for the tests. The constructor binds a loopback listener and starts a
 * background accept thread, and each connection gets its own background thread running Session.
 * Commands are answered with success replies, RCPT recipients are recorded as X-Rcpt lines, and
 * the DATA text is stored in Messages. Dispose stops the listener, which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace F2MHelper.Tests
{
    /// <summary>Accepts SMTP sessions on 127.0.0.1 and keeps each message: an X-Rcpt line a recipient, then its DATA.</summary>
    public sealed class SmtpSink : IDisposable
    {
        readonly TcpListener listener;
        public readonly List<string> Messages = new List<string>();
        public int Port { get; }

        /// <summary>
        /// Port 0 lets the OS pick a free port; Port reads back the one actually bound.
        /// </summary>
        public SmtpSink(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// AcceptTcpClient throws once the listener is stopped, and those exceptions end the loop
        /// quietly.
        /// </summary>
        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Session(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Session(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.ASCII))
                {
                    var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 localhost");
                    string line;
                    var data = new StringBuilder();
                    while ((line = reader.ReadLine()) != null)
                    {
                        string cmd = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
                        // Substring(8) drops the "RCPT TO:" prefix, e.g. "RCPT
                        // TO:<user@localhost>" is kept as "X-Rcpt: <user@localhost>".
                        if (cmd == "RCPT") data.AppendLine("X-Rcpt: " + line.Substring(8));
                        if (cmd == "DATA")
                        {
                            writer.WriteLine("354 go");
                            while ((line = reader.ReadLine()) != null && line != ".") data.AppendLine(line);
                            // Sessions run on separate threads, so adding to the shared list is
                            // locked. The buffer is then cleared so a second message in the same
                            // session starts empty.
                            lock (Messages) Messages.Add(data.ToString());
                            data.Clear();
                            writer.WriteLine("250 ok");
                        }
                        else if (cmd == "QUIT") { writer.WriteLine("221 bye"); return; }
                        else writer.WriteLine("250 ok");
                    }
                }
            }
            catch (IOException) { }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
