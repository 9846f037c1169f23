/*
 * Finds an installed document converter through the Windows uninstall registry keys, reads its XML
 * folder configuration and resolves the working folders the rest of the program uses: in, in-temp,
 * out, out-temp, error and orig. Converter is a singleton. Its constructor locates the registry
 * entry, builds paths to helper files beside the executable and computes the converter's temp
 * root. Upgrade starts the converter service when it is installed, then runs InitInputFolders.
 * That method builds one ConfigFolders per id listed in inputFolders.cfg and matches them against
 * ini-derived folder pairs, falling back to the last two entries. IsAttachmentsValidLength keeps
 * attachment paths under the converter's working roots within 259 characters.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Win32;
using F2MHelper;
using hMailServer;
using NLog;
using System.Xml.Linq;
using System.Security;
using System.Security.Permissions;


namespace M2FHM
{
    public class Converter
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created at type load, so the registry and configuration reads in Init happen on first
        /// access to Converter.
        /// </summary>
        protected static readonly Converter _instance = new Converter();
        protected string upgrade_file;
        protected string exe_dir;
        protected string install_bat;
        protected string uninstall_bat;
        protected string start_bat;
        protected string kill_bat;
        protected string install_app;
        protected string ServiceName { get; set; }
        protected string NeeviaTempRoot { get; set; }
        /// <summary>
        /// Value name read under the docConverterPro keys to find the converter's temp directory.
        /// </summary>
        protected readonly string _temp_key = "TEMP";
        /// <summary>
        /// Fallback IN and OUT pair handed to ConverterIni when the ini file gives no value; the
        /// first pair CompareConfig tries.
        /// </summary>
        protected readonly string _def_input_folder  = @"C:\Program Files (x86)\neevia.com\docConverterPro\DEF_FOLDERS\IN\";
        protected readonly string _def_output_folder = @"C:\Program Files (x86)\neevia.com\docConverterPro\DEF_FOLDERS\OUT\";
        /// <summary>
        /// Second fallback pair, tried only when the default install folders don't match.
        /// </summary>
        protected readonly string _neevia_input_folder = @"C:\Neevia\I\";
        protected readonly string _neevia_output_folder = @"C:\Neevia\O\";
        private string install_template;
        private string uninstall_template;
        private string start_template;
        #region NEEVIA REGISTRY CONST
        private const string microSubUninstallPath = @"Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string microSubPath = @"Microsoft\Windows\CurrentVersion\Uninstall\Neevia Document Converter Pro_is1";
        private const string microSubPath_7_1 = @"Microsoft\Windows\CurrentVersion\Uninstall\Neevia Document Converter Pro v7.1.0.105_is1";
        private const string keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Neevia Document Converter Pro_is1";
        private const string key64Path = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Neevia Document Converter Pro_is1";
        private const string key64Path7_1 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Neevia Document Converter Pro v7.1.0.105_is1";
        private const string keyUninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string key64UninstallPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string docConverterPro = @"neevia.com\docConverterPro";
        private const string key64Path_docConverterPro = @"SOFTWARE\Wow6432Node\neevia.com\docConverterPro";
        private const string keyPath_docConverterPro = @"SOFTWARE\neevia.com\docConverterPro";
        #endregion
        private Converter()
        {
            Init();
        }
        public static Converter Instance
        {
            get { return _instance; }
        }
        /// <summary>
        /// Every one of these folders is overwritten on each CompareConfig call and on the fallback
        /// path. IsValidFoders requires all except FolderOrig to be non-empty existing directories.
        /// </summary>
        public string FolderIn { get; protected set; }
        public string FolderOut { get; protected set; }
        public string FolderError { get; protected set; }
        public string FolderOrig { get; protected set; }
        public string FolderOutTemp { get; protected set; }
        public string FolderInTemp { get; protected set; }
        public string NeeviaRegFolder { get; protected set; }
        /// <summary>
        /// Returns the name of the last subkey whose name starts with searchKey, not the first, or
        /// an empty string when none matches. Registry key names ignore case (Mono's registry
        /// lists them in lower case), and so does the match.
        /// </summary>
        public static string FindSubFolder(Microsoft.Win32.RegistryKey root, string searchKey)
        {
            string regFolder = string.Empty;
            foreach (string sk in root.GetSubKeyNames())
            {
                if (sk.StartsWith(searchKey, StringComparison.OrdinalIgnoreCase))
                {
                    logger.Info("Found Registry folder {0}, which starts with : {1}", sk, searchKey);
                    regFolder = sk;
                }
            }
            return regFolder;
        }
        /// <summary>
        /// Returns a path relative to HKLM such as "SOFTWARE\...\Uninstall\&lt;subkey&gt;", or an
        /// empty string when nothing matches or the key can't be opened.
        /// </summary>
        public static string SearchNeeviaBy(bool _is64)
        {
            string regFolder = string.Empty;
            string _key = _is64 ? key64UninstallPath : keyUninstallPath;
            try
            {
                using (Microsoft.Win32.RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(_key))
                {
                    if (rootKey != null)
                    {
                        regFolder = FindSubFolder(rootKey, "Neevia Document Converter Pro ");
                        if (string.IsNullOrEmpty(regFolder))
                        {
                            regFolder = FindSubFolder(rootKey, "Neevia Document Converter Pro_");
                        }
                    }
                }
            }
            catch (SecurityException)
            {
                
            }
            if (!string.IsNullOrEmpty(regFolder))
            {
                return _key + "\\" + regFolder;
            }
            return regFolder;
        }
        public static string SearchNeevia()
        {
            // The Wow6432Node view is searched first; the native view is used only when it finds
            // nothing.
            string regFolder = SearchNeeviaBy(true);
            if (string.IsNullOrEmpty(regFolder))
            {
                regFolder = SearchNeeviaBy(false);
            }
            return regFolder; 
        }
        #region Protected Methods
        /// <summary>
        /// Creates the configured directory when a path is set. An empty or missing value is
        /// returned as is, with nothing created.
        /// </summary>
        protected string GetCFolder(Configurations conf, string folder)
        {
            string path = conf.GetString(folder);
            if (!string.IsNullOrEmpty(path))
            {
                FoldersBase.CreateDir(path);
            }
            return path;
        }
        protected void Init()
        {
            // Must be set first: GetFromReg(name), and through it Get_InstallLocation, reads under
            // this key and returns empty while it is unset.
            NeeviaRegFolder = SearchNeevia();
            Configurations conf = Configurations.Instance;
            upgrade_file = conf.GetString(ConfigOptionalNames.CONVERTER_UPGRADE_FILE);
            ServiceName = Utils.GetRealServiceName("dcstart");
            exe_dir = FoldersBase.GetExecutablePath();
            install_bat = FoldersBase.GetPath(exe_dir, "installConverter.bat");
            uninstall_bat = FoldersBase.GetPath(exe_dir, "uninstallConverter.bat");
            start_bat = FoldersBase.GetPath(exe_dir, "startConverter.bat");
            kill_bat = FoldersBase.GetPath(exe_dir, "killConverter.bat");
            install_template = FoldersBase.GetPath(exe_dir, "installConverter_template.txt");
            uninstall_template = FoldersBase.GetPath(exe_dir, "uninstallConverter_template.txt");
            start_template = FoldersBase.GetPath(exe_dir, "startConverter_template.txt");
            install_app = FoldersBase.GetPath(exe_dir, "dcpro.exe");
            // Independent of NeeviaRegFolder; it reads the fixed docConverterPro keys.
            NeeviaTempRoot = GetMaxTempRoot();
        }
        /// <summary>
        /// Returns true only when a full folder set is resolved. That set comes from an ini-matched
        /// pair, or else from the last two configured ids, and the fallback result must pass
        /// IsValidFoders. An empty inputFolders.cfg, fewer than two ids or a parse failure give
        /// false.
        /// </summary>
        protected bool InitInputFolders()
        {
            string prog_conv = Get_InstallLocation();
            logger.Info("Found Neevia installation path: {0}", prog_conv);
            string config_folder = FoldersBase.GetPath(prog_conv, "configs");
            logger.Info("Found Neevia config_folder path: {0}", config_folder);
            string inputFolders = FoldersBase.GetFilePath(config_folder, "inputFolders.cfg");
            string text = FoldersBase.ReadAllText(inputFolders);
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            try
            {
                XDocument doc = XDocument.Parse(text);
                // A missing root element leaves rootInput null. The NullReferenceException is
                // caught below and the method returns false.
                XElement rootInput = doc.Element(ConverterXmlNodes.inputFolders.ToString());
                IEnumerable<XElement> input_ids = rootInput.Elements();
                List<ConfigFolders> lstConfigFolders = new List<ConfigFolders>();
                foreach (XElement i_id in input_ids)
                {
                    // Only the last attribute of each child is examined. For example, <f name="a"
                    // id="7"/> yields id 7, but <f id="7" name="a"/> yields nothing.
                    XAttribute attr = i_id.LastAttribute;
                    if (attr != null)
                    {
                        string name = attr.Name.ToString();
                        if (name.ToUpper().Equals("ID"))
                        {
                            string _id = attr.Value;
                            // Each id names a file configs\<id>.cfg, which the ConfigFolders
                            // constructor reads.
                            lstConfigFolders.Add(new ConfigFolders(prog_conv, _id));
                        }
                    }
                }
                int count = lstConfigFolders.Count;
                if (count == 0)
                {
                    logger.Warn("Not found converter configuration files.");
                    return false;
                }
                // Folders are taken in pairs of configurations (see the fallback below), so a
                // single configuration is rejected.
                if (count < 2)
                {
                    logger.Warn("Converter was not configured from imports.");
                    return false;
                }
                logger.Info("Found converter configuration files count {0}.", lstConfigFolders.Count);
                ConverterIni def_ini = new ConverterIni(_def_input_folder, _def_output_folder);
                // A failed match still overwrites all six folder properties, so the next attempt
                // starts from whatever this one left.
                if (CompareConfig(lstConfigFolders, def_ini))
                {
                    WriteResult();
                    return true;
                }
                ConverterIni neevia_ini = new ConverterIni(_neevia_input_folder, _neevia_output_folder);
                if (CompareConfig(lstConfigFolders, neevia_ini))
                {
                    WriteResult();
                    return true;
                }
                ConfigFolders first;
                ConfigFolders second;
                // Fallback pairing: with exactly two ids, use them in order. With more, use the
                // last two; for count 4 those are indices 2 and 3.
                if (count == 2)
                {
                    first = lstConfigFolders[0];
                    second = lstConfigFolders[1];
                }
                else
                {
                    first = lstConfigFolders[count - 2];
                    second = lstConfigFolders[count - 1];
                }
                
                // The first configuration supplies in, out-temp, error and orig. The second
                // supplies in-temp (its input folder) and out.
                FolderIn = first.FolderIn;
                FolderOutTemp = first.FolderOut;
                FolderError = first.FolderErr;
                FolderOrig = first.FolderOrig;
                FolderInTemp = second.FolderIn;
                FolderOut = second.FolderOut;
                WriteResult();
                // Unlike the ini-matched paths, the fallback logs its result before validating, so
                // invalid folders are also logged.
                return IsValidFoders();
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create the CONVERTER configuration files. Error: {0}.", ex.Message);
            }
            return false;
        }

        protected void WriteResult()
        {
            logger.Info("===========================  Converter Folders Location  ================================");
            logger.Info("IN : {0}", FolderIn);
            logger.Info("OUT TEMP : {0}", FolderOutTemp);
            logger.Info("IN TEMP : {0}", FolderInTemp);
            logger.Info("OUT : {0}", FolderOut);
            logger.Info("ERROR : {0}", FolderError);
            logger.Info("ORIG : {0}", FolderOrig);
            logger.Info("===========================  Converter Folders Location  ================================");
        }
        /// <summary>
        /// Picks the configuration whose input folder equals ini.FolderIn and a different one whose
        /// output folder equals ini.FolderOut. Because of the else-if, a configuration matching IN
        /// is never tested for OUT. When several match, the later one wins. The two are merged by
        /// ConfigFolders(first, second). The result is whether the merged folders pass
        /// IsValidFoders.
        /// </summary>
        protected bool CompareConfig(List<ConfigFolders> _ConfigFolders, ConverterIni ini)
        {
            string fIn = ini.FolderIn;
            string fOut = ini.FolderOut;
            try
            {
                ConfigFolders def_out = null;
                ConfigFolders neevia_out = null;
                foreach (ConfigFolders cf in _ConfigFolders)
                {
                    if (EqualsConfigPaths(cf.FolderIn, fIn))
                    {
                        def_out = cf;
                    }
                    else if(EqualsConfigPaths(cf.FolderOut, fOut))
                    {
                        neevia_out = cf;
                    }
                }
                // With no match on either side, the merge constructor leaves every folder null, so
                // all six properties become null and validation fails.
                ConfigFolders combined = new ConfigFolders(def_out, neevia_out);
                FolderIn = combined.FolderIn;
                FolderInTemp = combined.FolderInTmp;
                FolderOut = combined.FolderOut;
                FolderOutTemp = combined.FolderOutTmp;
                FolderError = combined.FolderErr;
                FolderOrig = combined.FolderOrig;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to compare the CONVERTER configuration files by IN: {0} and OUT : {1}. Error: {2}.", fIn, fOut, ex.Message);
            }
            // Reached after an exception too; validation then judges whatever properties were
            // assigned before the failure.
            return IsValidFoders();
        }
        /// <summary>
        /// Checks five folders for a non-empty value and an existing directory. FolderOrig is not
        /// checked.
        /// </summary>
        private bool IsValidFoders()
        {
            if (string.IsNullOrEmpty(FolderIn))
            {
                return false;
            }
            if (!Utils.IsDirectoryExists(FolderIn))
            {
                return false;
            }
            if (string.IsNullOrEmpty(FolderInTemp))
            {
                return false;
            }
            if (!Utils.IsDirectoryExists(FolderInTemp))
            {
                return false;
            }
            if (string.IsNullOrEmpty(FolderOut))
            {
                return false;
            }
            if (!Utils.IsDirectoryExists(FolderOut))
            {
                return false;
            }
            if (string.IsNullOrEmpty(FolderOutTemp))
            {
                return false;
            }
            if (!Utils.IsDirectoryExists(FolderOutTemp))
            {
                return false;
            }
            if (string.IsNullOrEmpty(FolderError))
            {
                return false;
            }
            if (!Utils.IsDirectoryExists(FolderError))
            {
                return false;
            }
            return true;
        }
        private bool EqualsConfigPaths(string path1, string path2)
        {
            try
            {
                // Any exception, such as a null or relative path rejected by Uri, makes the paths
                // compare unequal.
                string f1 = NormalizePath(path1);
                string f2 = NormalizePath(path2);
                return f1.Equals(f2);

            }
            catch
            {
                
            }
            return false;
        }

        private string NormalizePath(string path)
        {
            // Example: "c:\neevia\i\" and "C:\Neevia\I" both become "C:\NEEVIA\I", since trailing
            // separators are trimmed and case is folded.
            return Path.GetFullPath(new Uri(path).LocalPath)
                       .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       .ToUpperInvariant();
        }
        #endregion
        #region Protected Neevia Methods
        /// <summary>
        /// Returns the longer of the per-message out-temp folder and the converter temp root, so
        /// the length check uses the worst case. On equal lengths the temp root is kept. When
        /// NeeviaTempRoot is empty, the per-message root wins.
        /// </summary>
        protected string GetMaxScanRoot(Message msg)
        {
            string neeviaMaxRoot = GetMaxNeeviaRoot(msg);
            if (neeviaMaxRoot.Length <= NeeviaTempRoot.Length)
            {
                return NeeviaTempRoot;
            }
            return neeviaMaxRoot;
        }
        protected string GetMaxNeeviaRoot(Message msg)
        {
            // For message ID 42 this gives "42.eml.files", joined under FolderOutTemp.
            string _id = Utils.FormatString("{0}.eml.files", msg.ID.ToString());
            string topNeeviaTemp = Utils.Combine(FolderOutTemp, _id);
            return topNeeviaTemp;
        }
        /// <summary>
        /// Builds &lt;TEMP&gt;\NVDC\&lt;id&gt;_PDF from the TEMP registry value, read from the
        /// Wow6432Node key first and the native key second. Returns empty when neither has a value
        /// or anything throws.
        /// </summary>
        protected string GetMaxTempRoot()
        {
            try
            {
                string _id = "19585FB4-5DA6-4BB6-99DF-F06388EC9A5E";
                _id += "_PDF";
                string temp = GetFromReg(key64Path_docConverterPro, _temp_key);
                if (string.IsNullOrEmpty(temp))
                {
                    temp = GetFromReg(keyPath_docConverterPro, _temp_key);
                }
                if (string.IsNullOrEmpty(temp))
                {
                    return "";
                }
                string tmpRoot = Utils.Combine(temp, "NVDC");
                tmpRoot = Utils.Combine(tmpRoot, _id);
                logger.Info("Converter TEMP folder max root example: {0}.", tmpRoot);
                return tmpRoot;
            }
            catch { }
            return "";
        }
        public bool IsAttachmentsValidLength(Message msg)
        {
            Attachments atts = msg.Attachments;
            int count = atts.Count;
            // No attachments means nothing to check, so the message file isn't required to exist.
            if (count == 0)
            {
                return true;
            }
            // Holds the message file name only for the existence check, then is replaced by the
            // scan root.
            string max_root = msg.Filename;
            // prepare file name (if exists)
            FileInfo mfi = Utils.GetFileInfo(max_root);
            if (mfi == null || !mfi.Exists)
            {
                logger.Warn("Try to check attachments length from email file that not exists: {0}.", max_root);
                return false;
            }
            max_root = GetMaxScanRoot(msg);
            // Stops at the first attachment whose path is too long or invalid.
            for (int i = 0; i < count; i++)
            {
                Attachment att = atts[i];
                if (!IsAttValidLength(max_root, att))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// A missing attachment file name counts as invalid. The limit is 259 characters for the
        /// combined path: a 200-character root, a separator and a 60-character name give 261, which
        /// fails.
        /// </summary>
        protected bool IsAttValidLength(string pathIN, Attachment att)
        {
            string hmAttFilename = att.Filename;
            if (string.IsNullOrEmpty(hmAttFilename))
            {
                return false;
            }
            string fullInPath = Utils.Combine(pathIN, hmAttFilename);
            try
            {
                int length = fullInPath.Length;
                if (length > 259)
                {
                    logger.Warn("Length == {0} of Neevia path: {1}", length, fullInPath);
                    logger.Warn("Length == {0} more than 259. FAILURE", length);
                    return false;
                }
                logger.Info("Length == {0} of Neevia path: {1}", length, fullInPath);
                // Building the FileInfo and reading FullName validates the path; invalid
                // characters throw and the catch returns false.
                FileInfo inInfo = new FileInfo(fullInPath);
                string inOriFile = inInfo.FullName;
                logger.Info("VALID length of Neevia path: {1}", length, fullInPath);
                return true;
            }
            catch
            {
                logger.Error("Invalid attachment file name length: {0}.", fullInPath);
            }
            return false;
        }
        protected string Get_InstallLocation()
        {
            // Reads InstallLocation under the uninstall key found by SearchNeevia; empty when that
            // key wasn't found.
            return GetFromReg("InstallLocation");
        }
        //read registry key value
        protected string GetFromReg(string name)
        {
            if (!string.IsNullOrEmpty(NeeviaRegFolder))
            {
                return GetFromReg(NeeviaRegFolder, name);
            }
            return string.Empty;
        }
        //read registry key value
        protected string GetFromReg_OLD(string name)
        {
            string fromReg = GetFromReg(key64Path7_1, name);
            if (string.IsNullOrEmpty(fromReg))
            {
                fromReg = GetFromReg(key64Path, name);
                if (!string.IsNullOrEmpty(fromReg))
                {
                    return fromReg;
                }
                return GetFromReg(keyPath, name);
            }
            return fromReg;
        }

        //read registry key value
        protected string GetFromReg(string keyPath, string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    string val = Utils.GetString(key.GetValue(name), null);
                    logger.Info("Registry.LocalMachine.OpenSubKey: keyPath {0}, search name: {1}, value : {2}", keyPath, name, val);
                    return val;
                }
            }
            catch(Exception ex)
            {
                logger.Warn("Failed to get value from registry folder: {0}, and name: {1}. Error; {2}.", keyPath, name, ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Fills the install template's %USER%, %COMPANY%, %KEY% and %CONVERTER% placeholders from
        /// the license and the dcpro.exe path, then writes the result to the install batch file.
        /// </summary>
        protected void CreateInstallBat()
        {
            License lic = License.Instance;
            string install_content = FoldersBase.ReadAllText(install_template);
            install_content = install_content.Replace("%USER%", lic.User);
            install_content = install_content.Replace("%COMPANY%", lic.Commpany);
            install_content = install_content.Replace("%KEY%", lic.Serial);
            install_content = install_content.Replace("%CONVERTER%", install_app);
            logger.Info("Install converter content {0}.", install_content);
            FoldersBase.WriteAllText(install_bat, install_content, false);
        }
        #endregion
        #region Public Methods
        public bool Upgrade()
        {
            // The service is started only when its name resolved and it is installed. Folder
            // resolution runs either way, and its result is returned.
            if (!string.IsNullOrEmpty(ServiceName) && Utils.IsServiceInstalled(ServiceName))
            {
                logger.Info("{0} service found. Start the  service.", ServiceName);
                Utils.StartService(ServiceName, 0);
            }
            return InitInputFolders();
        }

        #endregion
    }
    /// <summary>
    /// Folder set of one converter configuration. The id constructor reads configs\&lt;id&gt;.cfg
    /// and fills in, out, error and orig. The pair constructor merges two such sets. Properties
    /// stay null when the file is empty or parsing fails.
    /// </summary>
    public class ConfigFolders
    {
        public string FolderIn { get; private set; }
        public string FolderInTmp { get; private set; }
        public string FolderOut { get; private set; }
        public string FolderOutTmp { get; private set; }
        public string FolderErr { get; private set; }
        public string FolderOrig { get; private set; }
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public ConfigFolders(ConfigFolders first, ConfigFolders second)
        {
            Load(first, second);
        }
        public ConfigFolders(string prog_conv, string id)
        {
            Init(prog_conv, id);
        }
        private void Init(string prog_conv, string _id)
        {
            // The temp properties are never set by this path; only the merge in Load fills them.
            string config_folder = FoldersBase.GetPath(prog_conv, "configs");
            string configFolderCfg = FoldersBase.GetFilePath(config_folder, _id + ".cfg");
            string text = FoldersBase.ReadAllText(configFolderCfg);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            try
            {
                XDocument doc = XDocument.Parse(text);
                XElement rootConfigs = doc.Element(ConverterXmlNodes.configs.ToString());
                XElement folderConfiguration = rootConfigs.Element(ConverterXmlNodes.folderConfiguration.ToString());
                XElement config = folderConfiguration.Element(ConverterXmlNodes.CONFIG.ToString());
                // A missing element or attribute throws, and the catch keeps any earlier
                // assignments. If errorFolder is missing, FolderIn and FolderOut are set but
                // FolderErr and FolderOrig stay null.
                this.FolderIn = config.Attribute(ConverterXmlAttributes.inFolder.ToString()).Value;
                this.FolderOut = config.Attribute(ConverterXmlAttributes.outFolder.ToString()).Value;
                this.FolderErr = config.Attribute(ConverterXmlAttributes.errorFolder.ToString()).Value;
                this.FolderOrig = config.Attribute(ConverterXmlAttributes.origFolder.ToString()).Value;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create the CONVERTER configuration files. Error: {0}.", ex.Message);
            }
        }
        /// <summary>
        /// With two sets, the shorter input path becomes FolderIn and the longer becomes
        /// FolderInTmp; output is split the same way. With one set, it is copied unchanged. With
        /// none, everything stays null.
        /// </summary>
        private void Load(ConfigFolders first, ConfigFolders second)
        {
            //cannot be first == null && second == null , to protect more
            if (first == null && second == null)
            {
                logger.Warn("NEEVIA CONFIGURATION FOLDERS WAS NOT FOUND !!!!!!!!!!!!!!!!!!!!!!!!!!");
                return;
            }
            //first are not null and second are not null
            if (first != null && second != null)
            {
                bool _firstIn = false;
                if (!string.IsNullOrEmpty(first.FolderIn) && !string.IsNullOrEmpty(second.FolderIn))
                {
                    // Example: "C:\N\I" (6 characters) against "C:\N\I\tmp" (10) makes the first
                    // the input and the second the input temp. On equal lengths the second becomes
                    // the primary folder.
                    _firstIn = first.FolderIn.Length < second.FolderIn.Length;
                    FolderIn = _firstIn ? first.FolderIn : second.FolderIn;
                    FolderInTmp = _firstIn ? second.FolderIn : first.FolderIn;
                }
                if (!string.IsNullOrEmpty(first.FolderOut) && !string.IsNullOrEmpty(second.FolderOut))
                {
                    _firstIn = first.FolderOut.Length < second.FolderOut.Length;
                    FolderOut = _firstIn ? first.FolderOut : second.FolderOut;
                    FolderOutTmp = _firstIn ? second.FolderOut : first.FolderOut;
                }
                // The error folder is kept only when both agree, ignoring case; otherwise it stays
                // null.
                if (!string.IsNullOrEmpty(first.FolderErr) && !string.IsNullOrEmpty(second.FolderErr) &&
                    first.FolderErr.ToLower().Equals(second.FolderErr.ToLower()))
                {
                    FolderErr = first.FolderErr;
                }
                FolderOrig = string.IsNullOrEmpty(first.FolderOrig) ? second.FolderOrig : first.FolderOrig;
            }
            else //if one configuration file exists
            {
                // A set from the id constructor has null temp folders, so a single match leaves
                // FolderInTmp and FolderOutTmp null and validation fails.
                ConfigFolders one = first == null ? second : first;
                FolderIn = one.FolderIn;
                FolderInTmp = one.FolderInTmp;
                FolderOut = one.FolderOut;
                FolderOutTmp = one.FolderOutTmp;
                FolderErr = one.FolderErr;
                FolderOrig = one.FolderOrig;
            }
            
            logger.Info("NEEVIA  IN folder:  {0}.", FolderIn);
            logger.Info("NEEVIA  IN TEMP folder:  {0}.", FolderInTmp);
            logger.Info("NEEVIA  OUT folder:  {0}.", FolderOut);
            logger.Info("NEEVIA  OUT TEMP folder:  {0}.", FolderOutTmp);
            logger.Info("NEEVIA  ERROR folder:  {0}.", FolderErr);
            logger.Info("NEEVIA  ORIG folder:  {0}.", FolderOrig);
        }
        /// <summary>
        /// Writes this set's orig folder, or else second's, into f_orig, and leaves f_orig
        /// unchanged when both are empty.
        /// </summary>
        public void SetOrig(ConfigFolders second, ref string f_orig)
        {
            if (!string.IsNullOrEmpty(FolderOrig))
            {
                f_orig = FolderOrig;
                return;
            }
            if (!string.IsNullOrEmpty(second.FolderOrig))
            {
                f_orig = second.FolderOrig;
            }

        }
    }
    /// <summary>
    /// Reads the IN and OUT paths from the Common section of the shared ini file, using the given
    /// fallbacks for empty values. If the read throws, the fallbacks are not applied and the
    /// properties stay null.
    /// </summary>
    public class ConverterIni
    {
        public string FolderIn { get; private set; }
        public string FolderOut { get; private set; }
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        public ConverterIni(string fin, string fout)
        {
            Init(fin, fout);
        }
        private void Init(string fin, string fout)
        {
            try
            {
                IniFile ini = IniFile.Instance;

                FolderIn = ini.Read(IniSections.Common, IniKeys.In);
                FolderOut = ini.Read(IniSections.Common, IniKeys.Out);
                //guard
                if (string.IsNullOrEmpty(FolderIn))
                {
                    FolderIn = fin;
                }
                if (string.IsNullOrEmpty(FolderOut))
                {
                    FolderOut = fout;
                }
                logger.Info("Config ini file {0} is {1} EXISTS.",ini.FilePath, ini.FileExists ? "" : "NOT");
                logger.Info("Config ini file IN folder:  {0}.", FolderIn);
                logger.Info("Config ini file OUT folder:  {0}.", FolderOut);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to init configuration file. Error: {0}", ex.Message);
            }
        }
    }
}
