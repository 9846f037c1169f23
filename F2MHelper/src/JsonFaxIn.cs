/*
 * Incoming-fax record stored as JSON, adding reception, delivery and printing fields to the shared
 * fax fields. Its constructors defer to AJsonFax, ReadData rebuilds a JsonFaxIn from file text for
 * GetJsonData, and ChangeCdr handles forwarded changes by logging only the property name.
 */
using System;
using System.ComponentModel;
using System.Web.Script.Serialization;

namespace F2MHelper
{
    [Serializable]
    public class JsonFaxIn : AJsonFax
    {
        #region "Constructor"
        public JsonFaxIn(string root, string _id):base(root,_id) {}

        public JsonFaxIn(string filepath) : base(filepath) { }

        public JsonFaxIn(object from) : base(from) { }

        public JsonFaxIn() : base() { }
        #endregion

        #region "Props"
        [DefaultValue("")]
        public string faxinfo { get; set; }
        /// <summary>
        /// Redeclares id as a string, hiding the object-typed id of AJsonFax.
        /// </summary>
        [DefaultValue(0)] public string id { get; set; }
        [DefaultValue(0)]
        public int locked { get; set; }
        [DefaultValue(0)]
        public int search_pair { get; set; }
        [DefaultValue(0)]
        public int result { get; set; }
        [DefaultValue(0)]
        public int emailSent { get; set; }
        [DefaultValue(0)]
        public int web_loaded { get; set; }
        [DefaultValue("")]
        public string callingname { get; set; }
        [DefaultValue("")]
        public string email { get; set; }
        [DefaultValue("")]
        public string displayname { get; set; }
        [DefaultValue("")]
        public string printer { get; set; }
        [DefaultValue("")]
        public string attach_path { get; set; }
        [DefaultValue("")]
        public string valid_result { get; set; }
        #endregion

        /// <summary>
        /// Always produces an exact JsonFaxIn, which matches the same-type check in
        /// RefreshProperties for JsonFaxIn objects.
        /// </summary>
        protected override object ReadData(string content)
        {
            return new JavaScriptSerializer().Deserialize<JsonFaxIn>(content);
        }
        /// <summary>
        /// Null returns null; an object that is not a JsonFaxIn makes the cast throw, which is
        /// logged and also yields null.
        /// </summary>
        public JsonFaxIn GetJsonFaxIn(object data)
        {
            try
            {
                return (null != data) ? (JsonFaxIn)data : null;
            }
            catch (Exception e)
            {
                logger.Error("Failed to get JsonFaxIn value. Error: {0}.", e.Message);
            }
            return null;
        }

        #region "Changed Event Handling"
        /// <summary>
        /// Writes no CDR; the change only reaches the log.
        /// </summary>
        override public void ChangeCdr(JsonChangedEventArgs e)
        {
            logger.Error("Failed to get JsonFaxIn value. Error: {0}.", e.PropertyName);
        }
        #endregion
    }
}
