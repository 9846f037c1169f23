/*
 * Singleton holding licence data: serial, company, user and the number of fax-out users. Init
 * resets the user count to 0 and asks WebRequestManager for the licence document from the web
 * admin address. The XDocument path takes the inner XML from the first CDATA section and feeds
 * each name and value pair to SetProperty, which recognises four names. Afterwards an empty
 * company falls back to the configured company name and then to the Windows domain name, and an
 * empty user falls back to the current user name. A second parser for a string response feeds
 * two-attribute elements to a lower-casing SetProperty.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.ComponentModel;
using NLog;
using F2MHelper;

namespace M2FHM
{
    public class License
    {
        #region Constructor & members

        public static License Instance
        {
            get { return _instance; }
        }

        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Placed after logger so Init, called by the constructor, finds the logger already set.
        /// </summary>
        protected static readonly License _instance = new License();

        private License() { Init(); }

        #endregion

        #region Getter && properties

        /// <summary>
        /// DefaultValue only records metadata for designers and serializers; it does not set the
        /// property, so each string starts null until Init or the licence assigns it.
        /// </summary>
        [DefaultValue("")]
        public string Serial { get; protected set; }
        [DefaultValue("")]
        public string Commpany { get; protected set; }
        [DefaultValue("")]
        public string User { get; protected set; }
        public int FaxOutUsers { get; protected set; }

        #endregion

        protected void Init()
        {
            FaxOutUsers = 0;
            LoadLicense();

            // Runs after LoadLicense, so a company taken from the licence takes precedence over
            // the configured name.
            if (string.IsNullOrEmpty(Commpany))
            {
                Commpany = Configurations.Instance.GetString(ConfigRequiredNames.COMPANY_NAME);
            }

            if (string.IsNullOrEmpty(Commpany))
            {
                Commpany = System.Environment.UserDomainName;
            }
            if (string.IsNullOrEmpty(User))
            {
                User = System.Environment.UserName;
            }
        }

        protected void LoadLicense()
        {
            UriBuilder url = Configurations.Instance.WebAdminUriBuilder;
            XDocument xDoc = WebRequestManager.GetLicense(url);
            // With no document, parsing is skipped and Init's fallbacks supply company and user.
            if (null == xDoc)
            {
                return;
            }

            InitLicense(xDoc);
        }

        /// <summary>
        /// The first CDATA section holds the inner licence XML. Each child of params gives a name
        /// in its first attribute and a value in its last attribute. Every attribute of the Belnorio
        /// element is then applied by name. Any exception, including a missing CDATA section from
        /// First(), ends parsing, and properties already set are kept.
        /// </summary>
        protected void InitLicense(XDocument xDoc)
        {
            try
            {
                var parsedata = xDoc.DescendantNodes().OfType<XCData>().First().Value;
                xDoc.DescendantNodes().OfType<XCData>().Last().Value.ToString();

                xDoc = XDocument.Parse(parsedata);

                XElement root = xDoc.Root;
                // Element returns null when params is absent, and calling Elements on that null
                // throws; the catch logs it, and nothing is then read from Belnorio.
                var p = root.Element("params").Elements();
                foreach (var i in p)
                {
                    // Only the first and last attributes count: for <p name="company"
                    // value="Example"/> this calls SetProperty("company", "Example"). An element
                    // with one attribute passes that attribute's value as both name and value, and
                    // an element with none throws.
                    SetProperty(i.FirstAttribute.Value, i.LastAttribute.Value);
                }

                // Belnorio attributes are applied after params, so a name set in both places ends
                // with the Belnorio value.
                XElement ins = root.Element(LicenseXmlNodes.Belnorio.ToString());
                if (null != ins && ins.HasAttributes)
                {
                    foreach (XAttribute a in ins.Attributes())
                    {
                        SetProperty(a);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to get License from server. Error : {0}.", e.Message);
            }
        }

        protected void SetProperty(XAttribute attr)
        {
            if (null != attr)
            {
                SetProperty(attr.Name.ToString(), attr.Value);
            }
        }

        protected void SetProperty(string attrName, string attrValue)
        {
            // Empty or null names are ignored. Matching is an exact, case-sensitive comparison
            // with the enum member's name, and unmatched names are dropped without a log entry.
            if (!string.IsNullOrEmpty(attrName))
            {
                try
                {
                    string value = Utils.GetString(attrValue, "");
                    if (attrName.Equals(LicenseXmlAttributes.FaxOutUsers.ToString()))
                    {
                        // Utils.GetInt is given 0 as the fallback value.
                        FaxOutUsers = Utils.GetInt(value, 0);
                        logger.Info("License contailns the property: {0} with value: {1}.", attrName, value);
                    }
                    else if (attrName.Equals(LicenseXmlAttributes.key.ToString()))
                    {
                        Serial = value;
                        // Only the name is logged, so the key value stays out of the log.
                        logger.Info("License contailns the property: {0}.", attrName);
                    }
                    else if (attrName.Equals(LicenseXmlAttributes.company.ToString()))
                    {
                        Commpany = value;
                        logger.Info("License contailns the property: {0} with value: {1}.", attrName, value);
                    }
                    else if (attrName.Equals(LicenseXmlAttributes.user.ToString()))
                    {
                        User = value;
                        logger.Info("License contailns the property: {0} with value: {1}.", attrName, value);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Failed to set License property. Error : {0}.", e.Message);
                }
            }
        }

        /// <summary>
        /// Reads the text of rsp/licenseXml as a second XML document and applies each child of
        /// license/Belnorio. With XmlResolver set to null, external resources are not fetched.
        /// </summary>
        protected void InitLicense(string content)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;

                doc.LoadXml(content);
                string xpath = "rsp/licenseXml";
                XmlNodeList nodeList = doc.SelectNodes(xpath);
                // The XmlNodeList indexer returns null for a missing index, so an absent
                // rsp/licenseXml node fails on the next line and is logged by the catch.
                XmlNode licenseNode = nodeList[0];
                // The licence XML is taken as the value of the node's first child, such as a text
                // or CDATA node.
                string licenseContent = licenseNode.ChildNodes[0].Value;

                XmlDocument licenseDoc = new XmlDocument();
                licenseDoc.XmlResolver = null;
                licenseDoc.LoadXml(licenseContent);
                xpath = "license/Belnorio";
                nodeList = licenseDoc.SelectNodes(xpath);
                XmlNode fxOutUsersNode = nodeList[0];
                // Only the first Belnorio match is read, and each of its child elements goes to
                // CheckAttributes.
                foreach (XmlNode xn in fxOutUsersNode.ChildNodes)
                {
                    CheckAttributes(xn.Attributes);
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to load response xml content. Error: {0}.", e.Message);
            }
        }

        protected void CheckAttributes(XmlAttributeCollection col)
        {
            // Only elements with exactly two attributes are used, the first giving the name and
            // the second the value; all others are skipped.
            if (null != col && (2 == col.Count))
            {
                XmlAttribute attrName = col[0];
                XmlAttribute attrValue = col[1];
                SetProperty(attrName, attrValue);
            }
        }

        protected void SetProperty(XmlAttribute attrName, XmlAttribute attrValue)
        {
            if ((null != attrName) && (null != attrValue))
            {
                string value = Utils.GetString(attrValue.Value, "");
                // The name is lower-cased before comparing, and the first match returns, so at
                // most one property is set per element.
                string name = attrName.Value.ToLower();
                if (name.Equals(LicenseXmlAttributes.FaxOutUsers.ToString()))
                {
                    FaxOutUsers = Utils.GetInt(value, 0);
                    logger.Info("License contailns the property: {0} with value: {1}.", LicenseXmlAttributes.FaxOutUsers.ToString(), value);
                    return;
                }
                if (name.Equals(LicenseXmlAttributes.key.ToString()))
                {
                    Serial = value;
                    logger.Info("License contailns the property: {0}.", LicenseXmlAttributes.key.ToString());
                    return;
                }
                if (name.Equals(LicenseXmlAttributes.company.ToString()))
                {
                    Commpany = value;
                    logger.Info("License contailns the property: {0} with value: {1}.", LicenseXmlAttributes.company.ToString(), value);
                    return;
                }
                if (name.Equals(LicenseXmlAttributes.user.ToString()))
                {
                    User = value;
                    logger.Info("License contailns the property: {0} with value: {1}.", LicenseXmlAttributes.user.ToString(), value);
                    return;
                }
            }
        }
    }
}
