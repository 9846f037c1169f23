// Web admin stand-in: testSendFaxResult. Keeps the watchdog's last test fax result (&error=) in
// data/testSendFaxResult.log, one line a call.
using System;
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace WebAdmin
{
    public static partial class Api
    {
        public static XElement testSendFaxResult(HttpListenerRequest request)
        {
            File.AppendAllText(Path.Combine(DataFolder, "testSendFaxResult.log"),
                DateTime.Now.ToString("s") + " " + request.QueryString["error"] + Environment.NewLine);
            return Ok();
        }
    }
}
