/*
 * Keeps a single alarm file whose presence and content signal a problem. Writing non-empty text
 * creates the file if needed, overwrites it with that text and copies the text to the Windows
 * event log. Writing empty text deletes the file. A process-wide instance is reached through
 * Global, and Init must run on it first so that FileURL points into ALARM_FOLDER; until then
 * FileURL is unset. File errors are logged and swallowed.
 */
#region usings

using System;
using System.ComponentModel;
using System.IO;

#endregion

namespace F2MHelper
{
    public class AlarmBase : ABase
    {
        #region fields

        public const string ALARM_FOLDER = @"C:/F2MAdmin";
        protected static AlarmBase @global;

        #endregion

        #region init

        /// <summary>
        /// base.Init runs first, then FileURL is built by joining ALARM_FOLDER with the given name,
        /// so "starting.txt" gives a path inside C:/F2MAdmin.
        /// </summary>
        protected virtual void Init(string filename)
        {
            base.Init();
            FileName = filename;
            FileURL = FoldersBase.GetFilePath(ALARM_FOLDER, filename);
        }
        #endregion

        #region properties protected & public

        public string Domain { get; set; }

        [DefaultValue("")]
        public string FileURL { get; set; }

        [DefaultValue("")]
        public string FileName { get; set; }

        #endregion

        #region singleton

        /// <summary>
        /// The getter creates a bare instance with new AlarmBase() and never calls Init on it,
        /// while the setter lets a caller install an instance that has already been initialized;
        /// both lock on the type.
        /// </summary>
        public static AlarmBase Global
        {
            get
            {
                lock (typeof(AlarmBase))
                {
                    if (@global == null)
                    {
                        @global = new AlarmBase();
                    }
                }
                return (@global);
            }
            set
            {
                lock (typeof(AlarmBase))
                {
                    @global = value;
                }
            }
        }
        #endregion

        #region interface

        public void WriteAlarm(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text))
                {
                    WriteAlarm();
                }
                else
                {
                    // Creates the folder and an empty file before writing. The Dispose releases
                    // the handle that File.Create leaves open, so the write below can open the
                    // file.
                    if (!File.Exists(FileURL))
                    {
                        string dirName = Path.GetDirectoryName(FileURL);
                        FoldersBase.CreateDir(dirName);
                        File.Create(FileURL).Dispose();
                        logger.Info("Created alarm starting file: '{0}'.", FileURL);
                    }

                    if (File.Exists(FileURL))
                    {
                        File.WriteAllText(FileURL, text);
                        Helper.Write2EventlogErr(AppInfo.Instance().EventViwerName, text);
                        logger.Info("Added alarm starting file: '{0}', new content: '{1}'.", FileURL, text);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to change the alarm starting file: '{0}', content: '{1}'. Error: '{2}'.", FileURL, text, e.Message);
            }
        }

        /// <summary>
        /// Clears the alarm by removing the file at FileURL; WriteAlarm(text) takes this path for
        /// null or empty text.
        /// </summary>
        public void WriteAlarm()
        {
            logger.Info("Delete alarm file: '{0}'.", FileURL);
            FoldersBase.DeleteFile(FileURL);
        }

        #endregion
    }
}
