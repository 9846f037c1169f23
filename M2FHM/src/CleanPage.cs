/*
 * Singleton image cleaner that uses the convert-text-cleaner settings and batch file, and saves
 * every attachment with a listed extension to its own temp file. The private constructor runs
 * Init, so the settings are read once when the static instance is created. GetFilesIn walks the
 * message's attachments in index order and saves each match under a unique temp name. It returns
 * the map AddFaxIn builds from those saves, or null when the message is null, has no attachments,
 * or the outer loop fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using F2MHelper;

namespace M2FHM
{
    public class CleanPage : AHandleImageBase
    {
        private static readonly CleanPage _instance = new CleanPage();

        private CleanPage()
        {
            // Init must run here, since AHandleImageBase.Run does nothing until InitData has set
            // IsRunProcess.
            Init();
        }
        public static CleanPage Instance
        {
            get
            {
                return CleanPage._instance;
            }
        }

        protected override void Init()
        {
                // The pixel offset comes from configuration and reaches the script only when above
                // zero.
                int offset = Configurations.Instance.GetInt(ConfigOptionalNames.ConvertTextCleanerOffsetAwakePixels);
                InitData(ConfigOptionalNames.WorkWithConvertTextCleaner, ConfigOptionalNames.ConvertTextCleanerIn,
                    "converttextcleaner.bat", offset);
        }

        protected override Dictionary<string, string> GetFilesIn(hMailServer.Message msg, FileInfo[] files)
        {
            if (msg != null)
            {
                hMailServer.Attachments attachments = msg.Attachments;
                if (attachments != null && attachments.Count > 0)
                {
                    try
                    {
                        Dictionary<string, string> dict = new Dictionary<string, string>();
                        hMailServer.Attachment ca;
                        string file_name = "";
                        string tmp_filein = "";
                        string tmp_dir = Folders.Instance.TempFolder;
                        // Each attachment has its own try/catch, so one that fails to save is
                        // logged and the rest are still processed.
                        for (int i = 0; i < attachments.Count; i++)
                        {
                            try
                            {
                                ca = attachments[i];
                                file_name = ca.Filename;
                                if (ContainsExtension(file_name))
                                {
                                    // A null result, for a name with no usable file part, skips
                                    // the attachment.
                                    tmp_filein = GetFileIn(file_name);
                                    if (string.IsNullOrEmpty(tmp_filein))
                                    {
                                        continue;
                                    }
                                    // The GUID prefix makes a clash unlikely, but any existing
                                    // file is removed before SaveAs writes the attachment.
                                    if (File.Exists(tmp_filein))
                                    {
                                        Utils.Remove(tmp_filein);
                                    }
                                    ca.SaveAs(tmp_filein);
                                    // The key is taken from the attachment's own name, not the
                                    // temp name, so it can match the files in the message
                                    // directory.
                                    AddFaxIn(ref dict, tmp_filein, file_name);
                                }
                            }
                             catch(Exception ee)
                            {
                                logger.Error("Failed to create attachments dictionary for a file: {0}. Error: {1}.", file_name, ee.Message);
                            }
                        }
                        return dict;
                    }
                    catch(Exception ee)
                    {
                        logger.Error("Failed to create attacments dictionary. Error: {0}.", ee.Message);
                    }
                }
               
            }
            // Null is also returned when the outer try fails, so the caller then processes
            // nothing.
            return null;
        }
    }
}
