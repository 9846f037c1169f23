// Web admin stand-in: validateFaxSender. A sender listed in data/faxUsers.xml may send faxes ("ok");
// any other sender is refused.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace WebAdmin
{
    public static partial class Api
    {
        public static XElement validateFaxSender(HttpListenerRequest request)
        {
            XElement user = FindFaxUser(request.QueryString["email"]);
            return Ok(new XElement("error", user != null ? "ok" : "The sender has no permission to send faxes."));
        }

        /// <summary>The user of data/faxUsers.xml with this e-mail address, or null.</summary>
        public static XElement FindFaxUser(string email)
        {
            string file = Path.Combine(DataFolder, "faxUsers.xml");
            if (string.IsNullOrEmpty(email) || !File.Exists(file)) return null;
            return XDocument.Load(file).Root.Elements("user")
                .FirstOrDefault(u => string.Equals((string)u.Attribute("email"), email, StringComparison.OrdinalIgnoreCase));
        }
    }
}
