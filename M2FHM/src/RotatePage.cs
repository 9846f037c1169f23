/*
 * Selects a message's files by extension and copies each to the input path the base image handler
 * gives for it. Init configures that base handler with two configuration names and rotate.bat.
 * GetFilesIn records each copied file through AddFaxIn and returns the resulting dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using F2MHelper;
using hMailServer;

namespace M2FHM
{
    public class RotatePage : AHandleImageBase
    {
        private static readonly RotatePage _instance = new RotatePage();

        private RotatePage()
        {
            Init();
        }

        public static RotatePage Instance
        {
            get
            {
                return _instance;
            }
        }

        protected override void Init()
        {
            InitData(ConfigOptionalNames.ROTATE_NET_32, ConfigOptionalNames.ROTATE_NET_64, "rotate.bat");
        }

        protected override Dictionary<string, string> GetFilesIn(Message msg, FileInfo[] files)
        {
            if (files != null && files.Length > 0)
            {
                try
                {
                    var ret = new Dictionary<string, string>();
                    var filename = "";
                    var fullname = "";
                    
                    foreach (var fin in files)
                    {
                        try
                        {
                            filename = fin.Name;
                            if (ContainsExtension(filename))
                            {
                                fullname = GetFileIn(filename);

                                // Files for which GetFileIn gives no path are skipped without
                                // logging.
                                if (String.IsNullOrEmpty(fullname))
                                {
                                    continue;
                                }

                                // An older copy at the target is removed first, so the new copy
                                // replaces it.
                                if (File.Exists(fullname))
                                {
                                    F2MHelper.Utils.Remove(fullname);
                                }
                                F2MHelper.Utils.Copy(fin.FullName, fullname);

                                AddFaxIn(ref ret, fullname, filename);
                            }
                        }
                        catch (Exception exc)
                        {
                            // A failing file is logged and the rest are still processed, so the
                            // result may hold only some of the files.
                            logger.Error("Failed to create attachments dictionary for a file: {0}. Error: {1}.", filename, exc.Message);
                        }
                    }
                    return ret;
                }
                catch (Exception exc)
                {
                    logger.Error("Failed to create attacments dictionary. Error: {0}.", exc.Message);
                }
            }
            // Returns null for no files or an outer failure, and an empty dictionary when no file
            // passes the extension check.
            return null;
        }
    }
}
