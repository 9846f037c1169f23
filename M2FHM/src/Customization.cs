using System;
using System.Collections.Generic;
using System.Threading;
using F2MHelper;
using NLog;

namespace M2FHM
{
    /// <summary>
    /// Base of the page customizations: an HTML template read from a file, whose %NAME% tokens,
    /// NAME being a PlaceHolders member, are filled with the company, service and appended values.
    /// </summary>
    public abstract class Customization
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        protected string _template = "";
        protected string _attachment_name = "";
        protected Dictionary<PlaceHolders, string> _holders = new Dictionary<PlaceHolders, string>();
        // Each thread appends and renders its own page: the instances are shared by the timers.
        protected ThreadLocal<Dictionary<PlaceHolders, string>> _appended =
            new ThreadLocal<Dictionary<PlaceHolders, string>>(() => new Dictionary<PlaceHolders, string>());

        protected abstract void Init();

        /// <summary>
        /// Reads the template; a missing file leaves it empty. The company name, link and service
        /// name fill their tokens; the last value (support mail or image path) has no token.
        /// </summary>
        protected void Load(string templatePath, string companyName, string companyHref, string serviceName, string extra)
        {
            try
            {
                _template = FoldersBase.ReadAllText(templatePath) ?? "";
                _holders[PlaceHolders.PH_company_name] = companyName;
                _holders[PlaceHolders.PH_company_href] = companyHref;
                _holders[PlaceHolders.PH_service_name] = serviceName;
            }
            catch (Exception e) { logger.Error("Failed to load the template {0}. Error: {1}.", templatePath, e.Message); }
        }

        public void Append(PlaceHolders holder, string value)
        {
            _appended.Value[holder] = value;
        }

        public void Append(Dictionary<PlaceHolders, string> values)
        {
            if (null == values) { return; }
            foreach (var item in values) { Append(item.Key, item.Value); }
        }

        /// <summary>
        /// The template with every known token filled; the appended values are used once.
        /// </summary>
        public string GetBody()
        {
            string body = GetBody(_template, _holders);
            body = GetBody(body, _appended.Value);
            _appended.Value = new Dictionary<PlaceHolders, string>();
            return body;
        }

        public string GetBody(string template, Dictionary<PlaceHolders, string> values)
        {
            if (null == values) { return template; }
            foreach (var item in values) { template = ReplaceBody(template, item.Key, item.Value); }
            return template;
        }

        public static string ReplaceBody(string body, PlaceHolders holder, string value)
        {
            if (string.IsNullOrEmpty(body)) { return body; }
            return body.Replace("%" + holder + "%", value ?? "");
        }
    }
}
