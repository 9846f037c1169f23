/*
 * Fax record bound to one JSON file whose path is built from a root folder and an id. Init loads
 * the file into the object's properties, or creates it from current values when it is missing,
 * then subscribes a JsonChangedListener to PropertyChanged. From then on each successful
 * UpdatePropValue raises PropertyChanged, and the listener saves the file and passes the change to
 * the subclass's ChangeCdr. The object-copy and parameterless constructors skip Init, so such
 * objects get no listener and keep whatever FilePath was copied, if any.
 */
using System;
using System.ComponentModel;

namespace F2MHelper
{
    [Serializable]
    public abstract class AJsonFax:AJson
    {
        #region .
        /// <summary>
        /// The id is set before Init so a newly created file records it; when the file already
        /// exists, the loaded values replace it.
        /// </summary>
        public AJsonFax(string root, string _id)
        {
            string dir = Utils.Combine(root, _id);
            string filepath = FoldersBase.GetFilePath(dir, _id, FaxExtensions.txt);
            id = _id;
            Init(filepath);
        }

        public AJsonFax(string root, long _id)
        {
            string dir = Utils.Combine(root, _id);
            string filepath = FoldersBase.GetFilePath(dir, _id.ToString(), FaxExtensions.txt);
            messageId = _id;
            Init(filepath);
        }

        public AJsonFax(string filepath)
        {
            Init(filepath);
        }

        public AJsonFax(object from)
        {
            RefreshProperties(from);
        }

        public AJsonFax() {}
        #endregion

        #region "Changed Event Handling"
        public event JsonChangedEventHandler PropertyChanged;

        public abstract void ChangeCdr(JsonChangedEventArgs e);

        protected override void AfterUpdatePropValue(Enum propName)
        {
            OnPropertyChanged(propName);
        }

        protected void OnPropertyChanged(Enum propertyName)
        {
            JsonChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new JsonChangedEventArgs(propertyName, this));
        }

        /// <summary>
        /// An empty path only logs a warning. If Utils.GetFileInfo returns null, nothing is loaded
        /// and no listener is attached. When the file exists but cannot be parsed,
        /// RefreshProperties receives null, logs the failure, and the current values remain.
        /// </summary>
        protected virtual void Init(string filepath)
        {
            if (string.IsNullOrEmpty(filepath))
            {
                logger.Warn("Try to init JSON data from empty file path.");
                return;
            }
            try
            {
                // Set before loading, and set again after loading so the path recorded in the
                // file does not replace it.
                FilePath = filepath;
                System.IO.FileInfo fileinfo = Utils.GetFileInfo(filepath);
                if (null == fileinfo)
                    return;
                if (!fileinfo.Exists)
                    Save(filepath, this);
                else
                {
                    var data = GetJsonData(filepath);
                    RefreshProperties(data);
                    FilePath = filepath;
                }
                // Enable listener
                JsonChangedListener handler = new JsonChangedListener();
                PropertyChanged += new JsonChangedEventHandler(handler.Handle);
            }
            catch (Exception e)
            {
                logger.Error("Failed to init by filepath: {0}. Error: {1}.", filepath, e.Message);
            }
        }
        #endregion

        #region "Props"
        [DefaultValue("")]
        public string FilePath { get; protected set; }
        public object id { get; set; }
        public long messageId { get; set; }
        [DefaultValue(0)]
        public int pages { get; set; }
        [DefaultValue(0)]
        public int error { get; set; }
        [DefaultValue(0)]
        public int retry { get; set; }
        [DefaultValue("")]
        public string note { get; set; }
        [DefaultValue("")]
        public string callednum { get; set; }
        [DefaultValue("")]
        public string callingnum { get; set; }
        [DefaultValue("")]
        public string path { get; set; }
        [DefaultValue("")]
        public string remoteid { get; set; }
        [DefaultValue("")]
        public string headers { get; set; }
        #endregion

        #region "Copy"
        public bool Copy(string _root_folder,long _id)
        {
            return Copy(_root_folder,_id.ToString());
        }

        /// <summary>
        /// Builds the destination from the root and id the same way the constructors do; because
        /// Save records the path in FilePath, later calls to Save() write to the copy.
        /// </summary>
        public bool Copy(string _root_folder, string _id)
        {
            string dest_dir = Utils.Combine(_root_folder, _id);
            string dest_path = FoldersBase.GetFilePath(dest_dir, _id, FaxExtensions.txt);
            return Copy(dest_path);
        }

        public bool Copy(string dest_path)
        {
            return Save(dest_path,this);
        }
        #endregion

        public CdrDbSchema Convert(JsonElements propertyname)
        {
            return Json2Cdr.GetCdrColumn(propertyname);
        }

        /// <summary>
        /// Writes to the current FilePath; with an empty FilePath, as after the parameterless
        /// constructor, it returns false.
        /// </summary>
        public bool Save()
        {
            return Save(FilePath, this);
        }
    }
}
