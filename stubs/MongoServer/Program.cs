// Stand-in for the MongoDB server program (mongod): `mono MongoServer.exe --port 27017` serves an in-memory
// store on 127.0.0.1 until Ctrl+C.
using System;
using System.Threading;

namespace MongoServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 27017;
            int index = Array.IndexOf(args, "--port");
            if (index >= 0 && index + 1 < args.Length)
            {
                port = int.Parse(args[index + 1]);
            }

            var server = new MongoWireServer(port);
            server.Start();
            Console.WriteLine("MongoServer listening on 127.0.0.1:{0}", server.Port);

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
