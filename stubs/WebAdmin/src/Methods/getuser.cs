// Web admin stand-in: getuser. The user a called fax number belongs to, read from data/users.xml
// (<users><user phone="..." email="..." displayname="..." printer="..."/></users>).
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace WebAdmin
{
    public static partial class Api
    {
        public static XElement getuser(HttpListenerRequest request)
        {
            string phone = request.QueryString["phone"] ?? "";
            string file = Path.Combine(DataFolder, "users.xml");
            XElement user = File.Exists(file)
                ? XDocument.Load(file).Root.Elements("user").FirstOrDefault(u => (string)u.Attribute("phone") == phone)
                : null;
            if (user == null)
                return Fail("Unknown user: " + phone);
            return Ok(user.Attributes().Where(a => a.Name != "phone").Select(a => new XElement(a.Name.LocalName, a.Value)));
        }
    }
}
