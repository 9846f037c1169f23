// Web admin stand-in: deletefaxout, the removal of a message's call record, kept in m2fcdr.txt.
using System.Net;
using System.Xml.Linq;

namespace WebAdmin
{
    public static partial class Api
    {
        public static XElement deletefaxout(HttpListenerRequest request)
        {
            return RecordCdr(request);
        }
    }
}
