/*
 * Abstract outgoing-fax record stored as JSON, adding recipient, sender, routing and result fields
 * to the shared fax fields. Its constructors place the file by message id, optionally combined
 * with a recipient number, and ReadData rebuilds an object of the same concrete subclass for
 * loading.
 */
using System;
using System.ComponentModel;
using System.Web.Script.Serialization;

namespace F2MHelper
{
    [Serializable]
    public abstract class JsonFaxOut : AJsonFax
    {
        #region "Constructor"
        /// <summary>
        /// Gives each recipient number its own file: for id 1001 and number "555" the combined id
        /// "1001_555" is passed both to Utils.Combine as the folder and to FoldersBase.GetFilePath
        /// as the file id. messageId and number are set before Init so a new file records them.
        /// </summary>
        public JsonFaxOut(string _root, long _id, string _number)
        {
            string dir = Utils.Combine(_root, _id);
            string id = Utils.FormatString("{0}_{1}", _id.ToString(), _number);
            string dest_dir = Utils.Combine(dir, id);
            messageId = _id;
            number = _number;

            string filepath = FoldersBase.GetFilePath(dest_dir, id, FaxExtensions.txt);
            Init(filepath);
        }

        public JsonFaxOut(string root, long _id) : base(root, _id) { }

        public JsonFaxOut(string filepath) : base(filepath) { }

        public JsonFaxOut(object from) : base(from) { }

        public JsonFaxOut() : base() { }
        #endregion

        #region "Props"
        [DefaultValue(0)]
        public int recipients { get; set; }
        [DefaultValue(0)]
        public int faxError { get; set; }
        [DefaultValue("")]
        public string fromaddress { get; set; }
        [DefaultValue("")]
        public string from { get; set; }
        [DefaultValue("")]
        public string localid { get; set; }
        [DefaultValue("")]
        public string destinationip { get; set; }
        [DefaultValue("")]
        public string number { get; set; }
        [DefaultValue("")]
        public string date { get; set; }
        #endregion

        protected override object ReadData(string content)
        {
            // Deserializing into GetType() builds the concrete subclass, which the abstract
            // declared type could not provide.
            JsonFaxOut data = (JsonFaxOut)new JavaScriptSerializer().Deserialize(content, GetType());
            return data;
        }

        public JsonFaxOut GetJsonFaxOut(object data)
        {
            try
            {
                return (null != data) ? (JsonFaxOut)data : null;
            }
            catch (Exception e)
            {
                logger.Error("Failed to get JsonFaxOut value. Error: {0}.", e.Message);
            }
            return null;
        }
    }
}
