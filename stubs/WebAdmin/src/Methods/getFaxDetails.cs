// Web admin stand-in: getFaxDetails. The sender's fax details (name, CSID) from data/faxUsers.xml.
using System.Net;
using System.Xml.Linq;

namespace WebAdmin
{
    public static partial class Api
    {
        public static XElement getFaxDetails(HttpListenerRequest request)
        {
            XElement user = FindFaxUser(request.QueryString["senderMail"]);
            if (user == null) return Fail("Unknown sender.");
            return Ok(new XElement("senderName", (string)user.Attribute("senderName")), new XElement("csid", (string)user.Attribute("csid")));
        }
    }
}
