// Stand-in for the fax "web admin" HTTP API, another server that is not in the repo. The fax
// services (F2MHelper WebRequestManager) send GET ?method=NAME&... and read <rsp stat="ok|fail">...</rsp>.
// A method is answered by a handler in src/Methods (one file per method, a static method of the
// partial class Api named like the API method), else by the data file data/NAME.xml, which holds
// the whole answer. Unknown methods get stat="fail".
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace WebAdmin
{
    public static partial class Api
    {
        /// <summary>The folder of the data files.</summary>
        public static string DataFolder { get; set; }

        public static XElement Ok(params object[] content)
        {
            return new XElement("rsp", new XAttribute("stat", "ok"), content);
        }

        public static XElement Fail(string error)
        {
            return new XElement("rsp", new XAttribute("stat", "fail"), new XElement("err", error));
        }

        /// <summary>The answer to one request: a handler, else the method's data file, else fail.</summary>
        public static string Answer(HttpListenerRequest request)
        {
            string method = request.QueryString["method"] ?? "";
            var handler = typeof(Api).GetMethod(method, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(HttpListenerRequest) }, null);
            if (handler != null)
                return handler.Invoke(null, new object[] { request }).ToString();
            string file = Path.Combine(DataFolder, method + ".xml");
            if (method.Length > 0 && File.Exists(file))
                return File.ReadAllText(file);
            return Fail("Unknown method: " + method).ToString();
        }
    }

    public static class Program
    {
        /// <summary>
        /// WebAdmin.exe [--port 9435] [--data FOLDER]. Serves http://127.0.0.1:PORT/ (any path)
        /// until the process is stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            int port = 9435;
            Api.DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") Api.DataFolder = Path.GetFullPath(args[i + 1]);
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("WebAdmin listening on http://127.0.0.1:{0}/ data: {1}", port, Api.DataFolder);
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
            return 0;
        }

        static void Serve(HttpListenerContext context)
        {
            string body;
            try
            {
                body = Api.Answer(context.Request);
            }
            catch (Exception ex)
            {
                body = Api.Fail((ex.InnerException ?? ex).Message).ToString();
            }
            Console.WriteLine("{0} -> {1}", context.Request.Url.Query, body.Length > 120 ? body.Substring(0, 120) + "..." : body);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
