/*
 * Adjusts the running NLog setup from application settings. SetNLogPath points the file target
 * named by log_file_target at the logs folder, sets its archive name and moves any log written
 * beside the executable into the new file. SetLogLevel finds the rule whose first target matches
 * that name, replaces it if it cannot carry the level, switches levels on or off and saves the
 * level to appSettings.config; GetLogLevel reads the level back. Instance returns a lazily created
 * shared object.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text.RegularExpressions;
using NLog.Config;
namespace F2MHelper
{
    public class NlogConfig
    {
        #region "DATA"

        /// <summary>
        /// (Get/Set) Common NLog configuration file name.
        /// ":NLog"
        /// </summary>
        protected const string NLOG_FILE_NAME = "NLog.config";

        public const string APP_DATA_PATH = "C:\\Users\\Default\\AppData\\Local\\Temp";
        
        /// <summary>
        /// (Get/Set) Current log configuration path.
        /// </summary>
        protected string _Nlog_FilePath;

        /// <summary>
        /// (Get/Set) Temp logger file path.
        /// <para/>================================
        /// <para/>When use internal logger, not NLOG.config in Directory of EXECUTE assembly.
        /// <para/>If temp file path is not null and file exists. 
        /// <para/>IN NlogConfig.cs() should write content of temp file to NLOG file.
        /// </summary>
        protected string _TempFilePath;

        /// <summary>
        /// (Get) Source file of *.exe.cs config settings for *.exe process.
        /// </summary>
        protected string _source_log_file_path;

        /// <summary>
        /// (Get) Source file of *.exe.cs config settings for *.exe process.
        /// </summary>
        protected string _source_app_file_path;


        /// <summary>
        /// (Get) Nlog file log levels
        /// </summary>
        protected List<LogLevel> _list;
        #endregion

        public NlogConfig()
        {
            Init();
        }

        #region "INSTANCE"

        public static NlogConfig Instance()
        {
            if (NlogConfig._instance == null)
            {
                NlogConfig._instance = new NlogConfig();
            }
            return NlogConfig._instance;
        }
        #endregion
        private void Init()
        {
            // Reading LogLevels here builds the cached six-level list at construction.
            var list = LogLevels;

            // Both source files are expected in the executable's folder: NLog.config and
            // appSettings.config.
            _source_log_file_path = FoldersBase.GetFilePath(FoldersBase.GetExecutablePath(), NLOG_FILE_NAME);
            _source_app_file_path = FoldersBase.GetFilePath(FoldersBase.GetExecutablePath(), "appSettings.config");
        }


        #region "Common Setting Method"
        /// <summary>
        /// Uses the live NLog configuration, or a new empty one when none is loaded. In that case
        /// no target or rule is found, and callers take their not-found or error paths.
        /// </summary>
        private NLog.Config.LoggingConfiguration GetConfig()
        {
            NLog.Config.LoggingConfiguration config = LogManager.Configuration;
            if (config == null)
            {
                config = new NLog.Config.LoggingConfiguration();
            }
            return config;
        }

        public void SetNLogPath()
        {
            try
            {
                var config = GetConfig();

                FoldersBase folderInfo = FoldersBase.Global;
                ConfigAppSettingsBase appSettings = ConfigAppSettingsBase.Global;

                // If no file target has that name, the cast yields null and setting FileName
                // throws. The catch logs it, and the archive name and temp-log copy are skipped.
                var fileTarget = config.FindTargetByName(appSettings.log_file_target) as NLog.Targets.FileTarget;
                string config_file = FoldersBase.GetPath(folderInfo.Logs, appSettings.log_file_name);

                logger.Info("Start to SetNLogPath(). config_file = {0}", config_file);
                fileTarget.FileName = config_file; //Set Log file.
                fileTarget.ArchiveFileName = FoldersBase.GetPath(folderInfo.LogsArchive, appSettings.log_arc_file_name);
                config.Reload();
                //try to find and read data from previous logical file path.

                logger.Info("Nlog temp file path = {0}", TempFilePath);
                // Lines logged before this point sit in a file beside the executable, see
                // TempFilePath. They are appended to the configured log, then the old file is
                // emptied and deleted so they are not copied twice.
                if (!string.IsNullOrEmpty(TempFilePath)
                    && File.Exists(TempFilePath))
                {//First read from temp file
                    logger.Info("Start to read content from log file: '{0}'.", TempFilePath);
                    string content = File.ReadAllText(TempFilePath, Encoding.UTF8);

                    logger.Info("Start to write content to log file: '{0}'.", config_file);
                    File.AppendAllText(config_file, content, Encoding.UTF8);

                    logger.Info("Start to clean to log file: '{0}'.", TempFilePath);
                    File.WriteAllText(TempFilePath, string.Empty);
                    FoldersBase.DeleteFile(TempFilePath);
                }


            }
            catch (Exception ex)
            {
                logger.Error("Failed to set log configuration path. Error: {0}", ex.Message);
            }
        }
        #endregion

        #region "APP.CONFIG Setting Method"


        /// <summary>
        /// Makes sure the rule can carry the new level, then enables that level and every higher
        /// one and disables the lower ones. It then applies the rule to the existing loggers and
        /// saves the level to appSettings.config. Runs under a lock on this instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetLogLevel(LogLevel logLevel, string regex)
        {

            // The rule goes by ref because RefershRule may replace it, and the loop below must act
            // on the replacement.
            LoggingRule rule = GetLogRule();
            if (rule != null)
            {
                RefershRule(ref rule, logLevel);
                try
                {
                    // Example: a rule listing Trace to Fatal with level Warn gets Warn, Error and
                    // Fatal enabled and Trace, Debug and Info disabled.
                    foreach (LogLevel item in rule.Levels)
                    {
                        if (item >= logLevel)
                        {
                            if (!rule.IsLoggingEnabledForLevel(item)) rule.EnableLoggingForLevel(item);
                        }
                        else
                        {
                            if (rule.IsLoggingEnabledForLevel(item)) rule.DisableLoggingForLevel(item);
                        }
                    }

                    // Existing Logger objects keep their old filters until reconfigured, so this
                    // makes the change take effect at once. The file save comes only after the
                    // live change.
                    LogManager.ReconfigExistingLoggers();
                    logger.Info("Setted new logger level: '{0}'.", logLevel.ToString());
                    SetAppSettingsLevelValue(logLevel);
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to set NLog level. Error: '{0}'.", ex.Message);
                }
            }
            else
            {
                logger.Warn("Failed to set new log level:'{0}'. Rule is not found.", logLevel);
            }
        }

        /// <summary>
        /// Looks only at direct add children of the root with key logLevel. Example: value Info
        /// with level Warn becomes value Warn. The file is saved only when the value changes or the
        /// element must be added.
        /// </summary>
        protected void SetAppSettingsLevelValue(LogLevel lev)
        {
            try
            {
                XElement root_element = XElement.Load(_source_app_file_path);

                var elmenets = from el in root_element.Elements("add")
                               where (string)el.Attribute("key") == "logLevel"
                               select el;
                if (elmenets != null && elmenets.Count() > 0)
                {
                    var element_level = elmenets.First();
                    if (element_level != null && !element_level.Attribute("value").Value.Equals(lev.ToString()))
                    {
                        element_level.Attribute("value").Value = lev.ToString();
                        root_element.Save(_source_app_file_path);
                    }
                }
                else
                {
                    root_element.Add(new XElement("add", new XAttribute("key", "logLevel"), new XAttribute("value", lev.ToString())));
                    root_element.Save(_source_app_file_path);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to save new level to: '{0}'. Error: '{1}'.", _source_app_file_path, ex.Message);
            }

        }
        /// <summary>
        /// When the rule does not list the level, it is removed and replaced by a rule for all
        /// loggers ("*") with that minimum level, writing to the log_file_target target, so the
        /// level and all above it are covered. The caller's variable gets the new rule through ref.
        /// </summary>
        protected void RefershRule(ref LoggingRule rule, LogLevel logLevel)
        {
            try
            {
                if (!rule.Levels.Contains(logLevel))
                {
                    var config = GetConfig();
                    config.LoggingRules.Remove(rule);

                    var target = GetConfig().FindTargetByName(ConfigAppSettingsBase.Global.log_file_target);
                    rule = new LoggingRule("*", logLevel, target);
                    config.LoggingRules.Add(rule);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to refresh logger rule: '{0}'. Error: '{1}'.", rule, ex.Message);
            }
        }

        /// <summary>
        /// log_file_target is used as a regular expression matched anywhere in each rule's first
        /// target name, so the default "file" matches any name containing "file"; the first match
        /// wins. A rule with no targets makes Targets[0] throw, which is logged and leads to null.
        /// </summary>
        protected LoggingRule GetLogRule()
        {
            try
            {
                var config = GetConfig();
                var rules = config.LoggingRules;

                Regex validator = new Regex(ConfigAppSettingsBase.Global.log_file_target);

                foreach (var r in rules.Where(x => validator.IsMatch(x.Targets[0].Name)))
                {
                    logger.Info("Found Nlog logger rule: '{0}'.", r.ToString());
                    return r;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to get Nlog logger rule. Error: '{0}'.", ex.Message);
            }
            logger.Warn("Not Found Nlog logger rule.");
            return null;
        }

        #endregion
        #region "APP.CONFIG Get/Set Method"

        /// <summary>
        /// Get all levels in NLog.config log file section.
        /// First Parameter is Log Level Name(Key), Second Parameter is LogLevel Object(Value).
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Dictionary<string, object> GetLogLevels()
        {

            // Keyed by level name, for example "Info", giving six entries from Trace to Fatal.
            Dictionary<string, object> dic = new Dictionary<string, object>();
            foreach (var lev in LogLevels)
            {
                dic.Add(lev.Name, lev);
            }
            return dic;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public string GetLogLevel()
        {

            // Returns, as a name, the first enabled level met in the rule's list. Example: with
            // Trace and Debug off and Info on, the walk stops at Info and gives "Info". If none is
            // enabled, the last level walked is returned. A missing rule or an exception gives an
            // empty string.
            LoggingRule rule = GetLogRule();
            if (rule != null)
            {
                LogLevel minLevel = LogLevel.Trace;
                try
                {
                    foreach (LogLevel item in rule.Levels)
                    {
                        if (item >= minLevel)
                        {
                            minLevel = item;
                            if (rule.IsLoggingEnabledForLevel(item)) 
                            {
                                break;
                            }
                        }
                    }
                    logger.Debug("Found current NLog logger level: '{0}'.", minLevel);
                    return minLevel.ToString();

                }
                catch (Exception ex)
                {
                    logger.Error("Failed to set NLog level. Error: '{0}'.", ex.Message);
                }
                logger.Warn("Current log level is not found.");
            }
            else
            {
                logger.Warn("Failed to get Nlog logger level. Rule is not found.");
            }

            return string.Empty;
        }

        public void SetLogLevel(string logLevel)
        {
            // The name goes through LogLevel.FromString, so it must be one of NLog's level names.
            SetLogLevel(LogLevel.FromString(logLevel));
        }
        public void SetLogLevel(LogLevel logLevel)
        {
            SetLogLevel(logLevel, ConfigAppSettingsBase.Global.log_file_target);
        }
        /// <summary>
        /// Computed on first read from the executable path and log_file_name, then cached. The
        /// synchronized getter locks the instance, so the path is computed by one thread at a time.
        /// </summary>
        protected string TempFilePath
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (string.IsNullOrEmpty(_TempFilePath))
                {
                    ConfigAppSettingsBase appSettings = ConfigAppSettingsBase.Global;
                    AppInfo app = AppInfo.Instance();
                    string path = app.ExecutablePath;
                    _TempFilePath = FoldersBase.GetPath(path,appSettings.log_file_name);

                }

                return _TempFilePath;
            }
        }

        /// <summary>
        /// Built once in ascending severity, the order that GetLogLevel and GetLogLevels walk.
        /// </summary>
        public List<LogLevel> LogLevels
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (_list == null)
                {
                    _list = new List<LogLevel>();
                    _list.Add(LogLevel.Trace);
                    _list.Add(LogLevel.Debug);
                    _list.Add(LogLevel.Info);
                    _list.Add(LogLevel.Warn);
                    _list.Add(LogLevel.Error);
                    _list.Add(LogLevel.Fatal);
                }
                return _list;
            }
        }
        #endregion

        /// <summary>
        /// Set on the first call to Instance and reused afterwards.
        /// </summary>
        private static NlogConfig _instance = null;

        protected static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
