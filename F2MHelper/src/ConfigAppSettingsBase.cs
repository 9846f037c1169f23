/*
 * Loads application settings from the config file into typed properties and into an enum-keyed
 * dictionary, substituting fallbacks where a setting is absent. Init fills the fixed properties
 * first. It then walks every ConfigOptionalNames member and stores the config value under that
 * member, using the member's description as the fallback. Callers read the dictionary through
 * GetValue by enum or by name, and can add further enum-keyed settings with Append or AddOrUpdate.
 * A shared instance is reached through Global, and Dispose drops the dictionary.
 */
#region using

using System;
using System.Collections.Generic;
using System.Configuration;
using NLog;

#endregion

namespace F2MHelper
{
    public partial class ConfigAppSettingsBase : ABase
    {
        #region fields

        /// <summary>
        /// Holds the optional settings, keyed by enum member and filled by Init, Append and
        /// AddOrUpdate.
        /// </summary>
        protected Dictionary<Enum, string> dict;
        protected static ConfigAppSettingsBase @global;

        #endregion

        #region properties protected & public

        public string web_admin_api_ip { get; protected set; }
        public int web_admin_api_port { get; protected set; }
        public string web_admin_sub_name { get; protected set; }
        public string web_service_sub_name { get; protected set; }

        public string log_file_name { get; protected set; }
        public string log_arc_file_name { get; protected set; }
        public string log_file_target { get; protected set; }

        public string alarm_file_name { get; protected set; }

        public string logLevel { get; protected set; } // use from config or default

        #endregion

        #region init

        /// <summary>
        /// Any exception is logged and stops the remaining reads. Properties after the failing step
        /// keep their earlier values, and dict may be missing or only partly filled.
        /// </summary>
        protected override void Init()
        {
            try
            {
                base.Init();

                web_admin_api_ip = Utils.GetString(ConfigurationSettings.AppSettings[HttpFolders.web_admin_api_ip.ToString()], "localhost");
                // These trace lines log the raw config text, not the value after the fallback has
                // been applied.
                logger.Trace("Web ADMIN API IP = '{0}'", ConfigurationSettings.AppSettings[HttpFolders.web_admin_api_ip.ToString()]);
                web_admin_api_port = Utils.GetInt(ConfigurationSettings.AppSettings[HttpFolders.web_admin_api_port.ToString()], 9435);
                logger.Trace("Web ADMIN API PORT = '{0}'", ConfigurationSettings.AppSettings[HttpFolders.web_admin_api_port.ToString()]);
                // These reads have no fallback, so a key missing from the config file leaves the
                // property null, because the AppSettings indexer returns null for unknown keys.
                web_admin_sub_name = ConfigurationSettings.AppSettings[HttpFolders.web_admin_sub_name.ToString()];
                logger.Trace("Web ADMIN API SUB DOMAIN = '{0}'", web_admin_sub_name);
                web_service_sub_name = ConfigurationSettings.AppSettings[HttpFolders.web_service_sub_name.ToString()];

                log_file_name = ConfigurationSettings.AppSettings[NlogNames.log_file_name.ToString()];
                log_arc_file_name = ConfigurationSettings.AppSettings[NlogNames.log_arc_file_name.ToString()];
                log_file_target = ConfigurationSettings.AppSettings[NlogNames.log_file_target.ToString()];
                
                alarm_file_name = Utils.GetString(ConfigurationSettings.AppSettings["alarm_file_name"], "c:\\F2MAdmin\\starting.txt");
                logLevel = Utils.GetString(ConfigurationSettings.AppSettings["logLevel"], LogLevel.Info.ToString());

                // A new dictionary replaces any earlier one, so calling Init again discards
                // entries added through Append or AddOrUpdate.
                dict = new Dictionary<Enum, string>();
                var arr = DllEnums.GetValues<ConfigOptionalNames>();
                var def = "";
                foreach (ConfigOptionalNames v in arr)
                {
                    // The enum member's description is its default value, so a member whose key is
                    // missing from the config file is stored with its description text.
                    def = DllEnums.GetEnumDescription(v);
                    AddOrUpdate(v, Utils.GetString(ConfigurationSettings.AppSettings[v.ToString()], def));
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to init. Error: '{0}'.", ex.Message);
            }
        }

        #endregion

        #region GlobalPOCO singleton

        public static ConfigAppSettingsBase Global
        {
            get
            {
                lock (typeof(ConfigAppSettingsBase))
                {
                    if (@global == null)
                    {
                        @global = new ConfigAppSettingsBase();
                    }
                }
                return (@global);
            }
            set
            {
                lock (typeof(ConfigAppSettingsBase))
                {
                    @global = value;
                }
            }
        }

        #endregion

        #region interface

        /// <summary>
        /// Overwrites an existing key instead of throwing. Any exception, such as dict being null
        /// after Dispose, is swallowed, and the call then has no effect.
        /// </summary>
        public void AddOrUpdate(Enum key, string value)
        {
            try
            {
                if (dict.ContainsKey(key))
                {
                    dict[key] = value;
                }
                else
                {
                    dict.Add(key, value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Synchronized locks on the instance for the whole call. The method returns an empty
        /// string for an unknown key or on any error, and otherwise passes the stored value through
        /// Utils.GetString with an empty fallback.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public string GetValue(Enum name)
        {
            try
            {
                return dict.ContainsKey(name) ? Utils.GetString(dict[name], string.Empty) : string.Empty;
            }
            catch (Exception e)
            {
                logger.Error("Failed get value from dictionary by name: '{0}'. Error: '{1}'.", name.ToString(), e.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Scans every entry and compares the key's enum name to name with case-sensitive ordinal
        /// equality. It returns the first match, or an empty string when none matches.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public string GetValue(string name)
        {
            foreach (var item in dict)
            {
                if (item.Key.ToString().Equals(name))
                {
                    return Utils.GetString(item.Value, string.Empty);
                }
            }
            
            return string.Empty;
        }

        /// <summary>
        /// Uses Add rather than AddOrUpdate, so a key that is already present throws; the exception
        /// is swallowed and the earlier value stays. The value comes from config, with the enum
        /// description as fallback, as in Init.
        /// </summary>
        public void Append(Enum name)
        {
            try
            {
                dict.Add(name, Utils.GetString(ConfigurationSettings.AppSettings[name.ToString()],
                    DllEnums.GetEnumDescription(name)));
            }
            catch
            {
            }
        }
        #endregion

        #region delete <abstract>ABase

        /// <summary>
        /// Clears and nulls dict only when base.Dispose reports success, and returns that same
        /// result.
        /// </summary>
        public override bool Dispose()
        {
            if (base.Dispose())
            {
                dict.Clear();
                dict = null;
                return true;
            }
            return false;
        }
        #endregion
    }
}
