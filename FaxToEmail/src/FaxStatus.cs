/*
 * Sends fax status changes to the web admin. Each Update overload first writes the mapped values
 * into the fax XML, either through a FaxXml object or directly by file path, and takes the fax ID.
 * It then converts the values to strings and posts them with the ID through
 * WebRequestManager.FaxStatus. XML writes skip missing files and swallow their errors, while the
 * web request always follows. A lock lets only one request at a time go out from this singleton.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using F2MHelper;
using NLog;
using System.Xml.XPath;
using System.Runtime.CompilerServices;

namespace Fax_To_Email
{
    //for single thread
    public class FaxStatus
    {
        #region Fields

        /// <summary>
        /// Guards only the web request, not the XML writes.
        /// </summary>
        protected object _lockObject = new object();
        protected static readonly FaxStatus _instance = new FaxStatus();

        #endregion

        #region Logging

        private static Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Ctor

        private FaxStatus()
        {
        }

        #endregion

        #region Public Properties

        public static FaxStatus Instance { get { return _instance; } }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns false without contacting the server when param is null or empty or no ID is
        /// found; otherwise returns the result of the server call.
        /// </summary>
        public bool Update(FaxXml xml, Dictionary<CdrDbSchema, object> param)
        {
            string ID = SetUrl(xml, param);
            return Update(param, ID);
        }

        public bool Update(string xmlFileUrl, Dictionary<CdrDbSchema, object> param)
        {
            string ID = SetUrl(xmlFileUrl, param);
            return Update(param, ID);                    
        }

        public bool Update(FaxXml xml, CdrDbSchema param, object value)
        {
            string ID = SetUrl(xml, param, value);
            Dictionary<CdrDbSchema, object> param_ = new Dictionary<CdrDbSchema, object>();
            param_.Add(param, value);
            return Update(param_, ID);                    
        }

        #endregion

        #region Protected Methods

        protected string SetUrl(FaxXml xml, Dictionary<CdrDbSchema, object> param)
        {
            // The ID is still returned for a missing file, so the server is updated even though
            // the XML is not.
            if (!File.Exists(xml.FileUrl))
            {                
                return xml.ID;
            }

            try
            {
                FaxElements fax_element;
                foreach (KeyValuePair<CdrDbSchema, object> pair in param)
                {
                    fax_element = Cdr2XmlNode.GetCdrColumn(pair.Key);
                    if (fax_element != FaxElements.NONE)
                    {
                        xml.UpdateNodeValue(fax_element, pair.Value);
                    }
                }
            }
            catch
            {}

            return xml.ID;
        }

        protected string SetUrl(FaxXml xml, CdrDbSchema param, object value)
        {
            if (!File.Exists(xml.FileUrl))
            {                
                return xml.ID;
            }

            try
            {
                FaxElements fax_element = Cdr2XmlNode.GetCdrColumn(param);
                if (fax_element != FaxElements.NONE)
                {
                    xml.UpdateNodeValue(fax_element, value);
                }
            }
            catch
            { }

            return xml.ID;
        }

        protected string SetUrl(string xmlFileUrl,  Dictionary<CdrDbSchema, object> param)
        {
            // An empty path yields an empty ID, which makes Update return false.
            if (string.IsNullOrEmpty(xmlFileUrl))
            {
                return "";
            }

            // The fax ID is derived from the file path by Utils.GetId.
            string ID = F2MHelper.Utils.GetId(xmlFileUrl);

            if (!File.Exists(xmlFileUrl))
            {
                return ID;
            }

            try
            {
                FaxElements fax_element;
                foreach (KeyValuePair<CdrDbSchema, object> pair in param)
                {
                    fax_element = Cdr2XmlNode.GetCdrColumn(pair.Key);
                    if (fax_element != FaxElements.NONE)
                    {
                        F2MHelper.Utils.SetNodeElementValue(xmlFileUrl, fax_element, pair.Value);
                    }
                }
            }
            catch
            {
            }

            return ID;
        }

        /// <summary>
        /// Builds a string-keyed map with ID first, then adds each column name with its value
        /// converted by GetString using "" as the fallback. A key already present, such as an ID
        /// entry in parameters, is skipped, so the ID argument wins.
        /// </summary>
        protected bool Update(Dictionary<CdrDbSchema, object> parameters, string ID)
        {
            if (parameters == null || parameters.Count == 0 || string.IsNullOrEmpty(ID))
            {
                return false;
            }

            Dictionary<string, object> param = new Dictionary<string, object>();
            if (!param.ContainsKey(CdrDbSchema.ID.ToString()))
            {
                param.Add(CdrDbSchema.ID.ToString(), ID);
            }

            string key;
            object value;
            foreach (KeyValuePair<CdrDbSchema, object> pair in parameters)
            {
                value = pair.Value;
                key = pair.Key.ToString();
                value = F2MHelper.Utils.GetString(value, "");

                try
                {
                    if (!param.ContainsKey(key))
                    {
                        param.Add(key, value);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Failed to add new pair => Key = {0}, Value = {1}. Error: {2}.", key, value,  e.Message);
                }
            }

            lock (_lockObject)
            {
                // The request is sent to the web admin URI from configuration; its result becomes
                // the return value of every Update overload.
                return  F2MHelper.WebRequestManager.FaxStatus(Configurations.Instance.WebAdminUriBuilder, param);
            }
        }

        /// <summary>
        /// Looks up the note configured under the error's name. When that lookup yields null or
        /// empty, it falls back to the UNKNOWN_ERROR note.
        /// </summary>
        public static string GetNote(ConfigOptionalNames error)
        {
            string note = Configurations.Instance.GetString(error.ToString());
            if (string.IsNullOrEmpty(note))
            {
                note = Configurations.Instance.GetString(ConfigOptionalNames.UNKNOWN_ERROR.ToString());
            }
            return note;
        }

        #endregion
    }
}
