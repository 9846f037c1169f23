// Web admin stand-in: getlicense. As a licence source it always refuses: there is no licence.
using System.Net;
using System.Xml.Linq;

namespace WebAdmin
{
    public static partial class Api
    {
        public static XElement getlicense(HttpListenerRequest request)
        {
            return Fail("No licence.");
        }
    }
}
