using System;
using System.Collections.Generic;
using F2MHelper;
using NLog;

namespace Fax_To_Email
{
    /// <summary>
    /// An e-mail template read from a file. Its %NAME% tokens, NAME being a PlaceHolders member,
    /// are filled with the company values given to Load and the values appended for one body.
    /// </summary>
    public abstract class Customization
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        protected string _template = "";
        protected string _attachment_name = "";
        protected string _attachment_extension = "";
        protected Dictionary<PlaceHolders, string> _company = new Dictionary<PlaceHolders, string>();
        protected Dictionary<PlaceHolders, string> _appended = new Dictionary<PlaceHolders, string>();

        protected abstract void Init();

        /// <summary>
        /// A template that cannot be read leaves the body empty.
        /// </summary>
        protected void Load(string templatePath, string companyLogoUrl, string companyHref, string serviceName, string attachmentExtension)
        {
            _template = FoldersBase.ReadAllText(templatePath) ?? "";
            if (string.IsNullOrEmpty(_template))
            {
                logger.Error("Failed to load the e-mail template: {0}.", templatePath);
            }
            _company[PlaceHolders.PH_company_logo] = companyLogoUrl;
            _company[PlaceHolders.PH_company_href] = companyHref;
            _company[PlaceHolders.PH_service_name] = serviceName;
            _attachment_extension = attachmentExtension;
        }

        public void Append(PlaceHolders holder, string value)
        {
            _appended[holder] = value;
        }

        public void Append(Dictionary<PlaceHolders, string> values)
        {
            foreach (KeyValuePair<PlaceHolders, string> pair in values)
            {
                Append(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// The template filled with the company values and the appended ones, which are then
        /// dropped for the next body.
        /// </summary>
        public string GetBody()
        {
            string body = GetBody(GetBody(_template, _company), _appended);
            _appended = new Dictionary<PlaceHolders, string>();
            return body;
        }

        public string GetBody(string template, Dictionary<PlaceHolders, string> values)
        {
            if (string.IsNullOrEmpty(template))
            {
                return template;
            }
            foreach (KeyValuePair<PlaceHolders, string> pair in values)
            {
                template = template.Replace("%" + pair.Key + "%", pair.Value ?? "");
            }
            return template;
        }
    }
}
