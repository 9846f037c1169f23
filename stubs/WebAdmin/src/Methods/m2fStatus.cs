// Web admin stand-in: m2fStatus, the mail-to-fax call record (CDR). Each record is kept as one line,
// the method and its query, in m2fcdr.txt of the data folder.
using System;
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace WebAdmin
{
    public static partial class Api
    {
        static readonly object m2fCdrLock = new object();

        public static XElement m2fStatus(HttpListenerRequest request)
        {
            return RecordCdr(request);
        }

        public static XElement RecordCdr(HttpListenerRequest request)
        {
            lock (m2fCdrLock)
            {
                File.AppendAllText(Path.Combine(DataFolder, "m2fcdr.txt"), request.Url.Query.TrimStart('?') + Environment.NewLine);
            }
            return Ok();
        }
    }
}
