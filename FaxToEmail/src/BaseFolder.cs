/*
 * Shared base for the fax folder singletons. Each instance wraps one directory path plus the fax
 * extension and finds the per-fax metadata file in a per-ID subfolder, trying METAFILE before XML.
 * It also copies a fax's files to another folder. It writes a status code and note both into the
 * fax XML and, through FaxStatus, to the web admin. Derived classes call Init with their path from
 * their constructor and supply HandleFiles. The Synchronized members lock on the folder instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NLog;
using F2MHelper;
using System.IO;
using System.Runtime.CompilerServices;

namespace Fax_To_Email
{
    //for single thread
    public abstract class BaseFolder
    {
        #region Logging

        protected static Logger logger = LogManager.GetCurrentClassLogger();

        #endregion 

        #region Fields

        /// <summary>
        /// Backing field of CurrentFile. Derived classes can write it directly, while outside
        /// readers go through the synchronized getter.
        /// </summary>
        protected FaxXml _CurrentFile = null;

        #endregion

        #region Properties

        public string Folder { get; set; }

        public FaxXml CurrentFile
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return _CurrentFile; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            private set { _CurrentFile = value; }
        }

        public string Extension { get; protected set; }

        #endregion

        #region Public Methods

        public abstract ConfigOptionalNames HandleFiles();

        #endregion

        #region Protected Methods

        /// <summary>
        /// Extension comes from the required FAX_EXTENSION setting. Folder is the directory this
        /// instance owns and the base for every lookup below.
        /// </summary>
        protected void Init(string url)
        {
            Extension = Configurations.Instance.GetString(ConfigRequiredNames.FAX_EXTENSION);
            Folder = url; 
        }

        protected string[] GetFiles(string folder, string extension)
        {
            return F2MHelper.Utils.GetFiles(folder, extension);
        }

        /// <summary>
        /// Maps status to its ErrorItem, writes Error into the Code node and Note into the Result
        /// node of the XML, then sends the same two values, keyed as CODE and RESULT, to
        /// FaxStatus.Update. An exception at any step skips the remaining steps and is only logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ChangeStatus(string xmlFileUrl, ConfigOptionalNames status)
        {
            try
            {
                Dictionary<CdrDbSchema, object> param = new Dictionary<CdrDbSchema, object>();
                ErrorItem item = Errors.Instance.GetErrorItem(status);

                F2MHelper.Utils.SetNodeElementValue(xmlFileUrl, FaxElements.Code, item.Error);
                param.Add(CdrDbSchema.CODE, item.Error);

                F2MHelper.Utils.SetNodeElementValue(xmlFileUrl, FaxElements.Result, item.Note);
                param.Add(CdrDbSchema.RESULT, item.Note);

                FaxStatus.Instance.Update(xmlFileUrl, param);
            }
            catch (Exception e)
            {
                logger.Error("Failed to change status of the fax: {0} value = {1}. Error: {2}", xmlFileUrl, status.ToString(), e.Message);                
            }
        }

        public FileInfo GetXml(string id)
        {
            // The per-ID folder is resolved under this instance's Folder by FoldersBase.GetPath.
            string folder = FoldersBase.GetPath(Folder, id);
            return GetXml(new DirectoryInfo(folder));
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public FileInfo GetXml(DirectoryInfo dir)
        {
            // The directory name is taken as the fax ID. For a folder named 123 it tries file 123
            // with the METAFILE extension, then 123 with the XML extension, and returns null with
            // a warning when neither exists.
            string id = dir.Name;
            string folder = dir.FullName;    
            string file_name_format = "{0}.{1}";          
            string file = FoldersBase.GetFilePath(folder, F2MHelper.Utils.FormatString(file_name_format, id, FaxExtensions.METAFILE));
            FileInfo xmlFile = new FileInfo(file);

            if (!xmlFile.Exists)
            {
                file = FoldersBase.GetFilePath(dir.FullName, F2MHelper.Utils.FormatString(file_name_format, id, FaxExtensions.XML));
                xmlFile = new FileInfo(file);
                if (!xmlFile.Exists)
                {
                    logger.Warn("Not found XML file: {0}.", file);
                    return null;
                }
            }

            return xmlFile;            
        }

        /// <summary>
        /// Returns the XML files followed by the METAFILE files found in Folder. It returns null
        /// when either lookup yields null, when both are empty, or on an exception, so callers must
        /// check for null rather than for an empty array.
        /// </summary>
        protected string[] GetConfigFiles()
        {
            string[] theFiles = null;

            try
            {
                string[] f1 = GetFiles(Folder, F2MHelper.Utils.FormatString("*.{0}", FaxExtensions.XML));
                string[] f2 = GetFiles(Folder, F2MHelper.Utils.FormatString("*.{0}", FaxExtensions.METAFILE));

                if (f1 != null && f2 != null)
                {
                    int count = f2.Length + f1.Length;
                    if (count > 0)
                    {
                        logger.Info("Found {0} configuration file(s) into folder: {1}", count, Folder);
                        // Example: 2 XML and 3 METAFILE files give a 5-slot array, with the XML
                        // paths at 0 to 1 and the METAFILE paths at 2 to 4.
                        theFiles = new string[f2.Length + f1.Length];
                        f1.CopyTo(theFiles, 0);
                        f2.CopyTo(theFiles, f1.Length);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to get configuration files. Error: '{0}'.",e.Message);
            }

            return theFiles;
        }

        /// <summary>
        /// Returns true only when the path is non-empty, the file exists and CopyFiles reports
        /// success. The target per-ID folder is created first so the copy has a destination, and
        /// the source folder passed to CopyFiles is this instance's Folder.
        /// </summary>
        public bool Copy2Folder(string xmlFileUrl, string toFolder)
        {
            if (!string.IsNullOrEmpty(xmlFileUrl))
            {
                if (File.Exists(xmlFileUrl))
                {
                    try
                    {
                        string fileID = F2MHelper.Utils.GetId(xmlFileUrl);
                        string to = FoldersBase.GetPath(toFolder, fileID);

                        FoldersBase.CreateDir(to);

                        return F2MHelper.Utils.CopyFiles(fileID, Folder, to, xmlFileUrl);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Failed to copy files to folder: {0}, by source file : {1}. Error: {2}.", toFolder, xmlFileUrl, e.Message);
                    }
                }
            }
            return false;
        }
        #endregion
    }
}
