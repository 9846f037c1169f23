using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace F2MHelper.Tests
{
    /// <summary>Free loopback ports and a minimal SMTP receiver for the tests.</summary>
    static class Loopback
    {
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "f2mtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Get(string url)
        {
            using (var client = new WebClient()) return client.DownloadString(url);
        }
    }

    /// <summary>Accepts SMTP sessions on 127.0.0.1 and keeps each message's DATA.</summary>
    sealed class SmtpSink : IDisposable
    {
        readonly TcpListener listener;
        public readonly List<string> Messages = new List<string>();
        public int Port { get; }

        public SmtpSink(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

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
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            {
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                writer.WriteLine("220 localhost");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string cmd = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
                    if (cmd == "DATA")
                    {
                        writer.WriteLine("354 go");
                        var data = new StringBuilder();
                        while ((line = reader.ReadLine()) != null && line != ".") data.AppendLine(line);
                        lock (Messages) Messages.Add(data.ToString());
                        writer.WriteLine("250 ok");
                    }
                    else if (cmd == "QUIT") { writer.WriteLine("221 bye"); return; }
                    else writer.WriteLine("250 ok");
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
