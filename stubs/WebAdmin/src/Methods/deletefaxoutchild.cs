// Web admin stand-in: deletefaxoutchild, the removal of a message's per-number records, kept in m2fcdr.txt.
using System.Net;
using System.Xml.Linq;

namespace WebAdmin
{
    public static partial class Api
    {
        public static XElement deletefaxoutchild(HttpListenerRequest request)
        {
            return RecordCdr(request);
        }
    }
}
