/*
 * Keeps one process-wide object that reads and writes keys in a "config.ini" file, using the Win32
 * profile-string functions. The constructor resolves the file path once, through FoldersBase and
 * relative to the executable. Read and Write check that the file exists on every call, so they do
 * nothing while it is missing. Section and key names are the ToString text of the IniSections and
 * IniKeys enum values.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using NLog;

namespace F2MHelper {

    public class IniFile {

        #region Fields

        protected static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created when the type is first used; the private constructor runs Init exactly once for
        /// the life of the process.
        /// </summary>
        protected static readonly IniFile _instance = new IniFile();

        public string FilePath { get; private set; }
        public string FileName { get; private set; }

        /// <summary>
        /// Checked on every access, so a config.ini that appears after start-up becomes usable
        /// without restarting.
        /// </summary>
        public bool FileExists { get { return (!string.IsNullOrEmpty(FilePath) && System.IO.File.Exists(FilePath)); } }

        #endregion

        public static IniFile Instance { get { return _instance; } }

        private IniFile() {
            Init();
        }

        #region External functions

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        #endregion

        /// <summary>
        /// If path resolution throws, the error is only logged and FilePath stays null, so
        /// FileExists is false and Read and Write quietly do nothing.
        /// </summary>
        private void Init() {

            try {

                string executable = FoldersBase.GetExecutablePath();

                FileName = "config.ini";
                FilePath = FoldersBase.GetFilePath(executable, FileName);

                if (!FileExists) {
                    return;
                }

            } catch (Exception ex) {
                logger.Error("Failed to init configuration file. Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Never creates the file: when config.ini is absent the value is dropped. The result of
        /// WritePrivateProfileString is ignored, so a write the API rejects goes unnoticed.
        /// </summary>
        public void Write(IniSections Section, IniKeys Key, string Value) {

            if (!FileExists) {
                return;
            }

            try {

                WritePrivateProfileString(Section.ToString(), Key.ToString(), Value, FilePath);

            } catch (Exception ex) {
                logger.Error("Failed to write to ini file: section = {0}, key = {1}, value = {2}. Error : {3}", Section, Key, Value, ex.Message);
            }
        }

        /// <summary>
        /// Returns "" in three cases: the file is missing, the key is absent (the default passed to
        /// the API), or the call throws.
        /// </summary>
        public string Read(IniSections Section, IniKeys Key) {

            if (!FileExists) {
                return "";
            }

            try {

                // Values longer than this 255-character buffer are cut short by the API.
                StringBuilder temp = new StringBuilder(255);
                GetPrivateProfileString(Section.ToString(), Key.ToString(), "", temp, 255, FilePath);

                return temp.ToString();

            } catch (Exception ex) {
                logger.Error("Failed to read from ini file: section = {0}, key = {1}. Error : {2}", Section, Key, ex.Message);
            }
            return "";
        }

    }

}
