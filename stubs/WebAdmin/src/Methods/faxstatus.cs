// Web admin stand-in: faxstatus. Keeps the CDR of a received fax: the fields of each call are
// merged into data/cdr/<ID>.xml.
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace WebAdmin
{
    public static partial class Api
    {
        private static readonly object cdrLock = new object();

        public static XElement faxstatus(HttpListenerRequest request)
        {
            string id = request.QueryString["ID"];
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return Fail("No fax ID.");
            lock (cdrLock)
            {
                string folder = Directory.CreateDirectory(Path.Combine(DataFolder, "cdr")).FullName;
                string file = Path.Combine(folder, id + ".xml");
                XElement cdr = File.Exists(file) ? XElement.Load(file) : new XElement("cdr");
                foreach (string key in request.QueryString.AllKeys)
                    if (key != null && key != "method")
                        cdr.SetElementValue(key, request.QueryString[key]);
                cdr.Save(file);
            }
            return Ok();
        }
    }
}
