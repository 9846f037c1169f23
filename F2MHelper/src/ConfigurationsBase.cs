/*
 * Keeps a shared key/value configuration that is fetched from a web admin service and read through
 * typed getters. A loader calls Load, whose Init resets the store to an empty dictionary. It then
 * calls WebLoadConfig, which pings the admin host and replaces the dictionary with the items of
 * the service-specific XML reply. WebLoadData then derives the listener URL, request timeout and
 * fax receiver address from those items. Lookups check the loaded dictionary first and pass the
 * matching application-settings value, or for enum keys the enum description, as the second
 * argument to the Utils conversion helpers. IsRequiredOk walks an enum's member names and reports
 * each empty value through the log and the alarm writer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace F2MHelper
{
    public class ConfigurationsBase: ABase
    {
        /// <summary>
        /// Loaded configuration items: null before Init and after Dispose, and replaced as a whole
        /// by WebLoadConfig.
        /// </summary>
        protected IDictionary<string, object> _configs; 
        /// <summary>
        /// Backing field of Global, read and written under a lock on the type object.
        /// </summary>
        protected static ConfigurationsBase global;
        public UriBuilder WebAdminUriBuilder { get;protected set; }
        public UriBuilder FaxReceiverUriBuilder { get; protected set; }
        public string HttpListenerUrl { get; protected set; }
        /// <summary>
        /// Milliseconds. Starts at 20000 and is overwritten by WebLoadData only for a configured
        /// value between 6 and 59 seconds.
        /// </summary>
        public int HttpRequestTimeout { get; protected set; }

        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        public ConfigurationsBase()
        {
            HttpRequestTimeout = 20 * 1000;
        }
        /// <summary>
        /// The getter creates a plain ConfigurationsBase on first read. The setter lets a derived
        /// configuration replace the shared instance. Both sides lock on the type object, but the
        /// getter returns the field after the lock is released.
        /// </summary>
        public static ConfigurationsBase Global
        {
            get
            {
                lock (typeof(ConfigurationsBase))
                {
                    if (global == null)
                    {
                        global = new ConfigurationsBase();
                    }
                }
                return global;
            }
            set
            {
                lock (typeof(ConfigurationsBase))
                {
                    global = value;
                }
            }
        }     
        //===========================
        public bool IsLoaded
        {
            get
            {
                // An empty dictionary, as left by Init, counts as not loaded.
                return _configs != null && _configs.Count > 0;
            }
        }
        /// <summary>
        /// Wraps Utils.PingIP only to add a warning log when the host does not answer.
        /// </summary>
        public bool PingIP(string ip)
        {
            if (Utils.PingIP(ip))
            {
                return true;
            }
            logger.Warn("Ping IP failed. IP = {0}.", ip);
            return false;
        }
        /// <summary>
        /// Returns false without touching _configs in three cases: the host fails the ping, the
        /// service is not one of the three handled ones, or the reply is null or invalid.
        /// WebAdminUriBuilder is already set once the ping succeeds, even if a later step fails.
        /// </summary>
        protected bool WebLoadConfig(ConfigAppSettingsBase app, FaxServices service)
        {
            //============IP========
            string ip = app.web_admin_api_ip;
            if (!PingIP(ip))
            {
                return false;
            }
            //===========PORT=========
            int port = app.web_admin_api_port;
            //=========SUB NAME============
            string subName = app.web_admin_sub_name;
             
            logger.Trace("Start to initialize the configuration. IP = {0}, port = {1}, sub name = {2}", ip, port, subName);
            WebAdminUriBuilder = Utils.GetUriBuilder(ip, port, subName);
            SXmlWebRequest sXmlWeb = null;
            if (service == FaxServices.HMailServer)
            {
                sXmlWeb = WebRequestManager.GetHMailServerConfig(WebAdminUriBuilder);
            }
            else if (service == FaxServices.FaxIn)
            {
                sXmlWeb = WebRequestManager.FaxServiceGetConfig(WebAdminUriBuilder);
            }
            else if (service == FaxServices.FaxWatchdog)
            {
                sXmlWeb = WebRequestManager.GetWatchServiceConfig(WebAdminUriBuilder);
            }
            else
            {
                return false;
            }
            if (sXmlWeb == null)
            {
                return false;
            }
            if (!sXmlWeb.IsValid())
            {
                return false;
            }
            // The reply's item dictionary becomes the store itself, so later lookups read it
            // directly.
            _configs = sXmlWeb.Items;
            return true;
        }
        /// <summary>
        /// Reads its settings through GetInt from _configs, so it depends on WebLoadConfig having
        /// filled the store; it always returns true. The fax receiver address uses the web admin
        /// IP, not the listener host name, and has no sub path.
        /// </summary>
        protected bool WebLoadData(ConfigAppSettingsBase app, SocketDataBase sd)
        {
            string webAdminIp = app.web_admin_api_ip;
            string subName = app.web_service_sub_name;
            //==  url
            HttpListenerUrl = Utils.GetUriBuilder(sd.HostName, sd.Port, subName).ToString();
            //== timeout
            int timeout = GetInt(ConfigOptionalNames.HTTP_REQUEST_TIMEOUT_SECONDS);
            // == validate
            if (timeout > 5 && timeout < 60)
            {
                // The bounds are exclusive: 30 gives 30000 ms, while 5, 60 or a missing value (0)
                // keep the previous timeout.
                HttpRequestTimeout = timeout * 1000;
            }
            //=============
            int port = GetInt(ConfigOptionalNames.FAX_RECEIVER_HTTP_PORT);
            // Zero, the default that GetInt(Enum) passes to Utils.GetInt, selects port 9434.
            if (port == 0)
            {
                port = 9434;
            }
            //local or from the access point by IP.
            FaxReceiverUriBuilder = Utils.GetUriBuilder(webAdminIp, port, null); 
            return true;
        }
        /// <summary>
        /// Clears and drops the store only when the base disposal succeeds; an exception is logged
        /// and reported as false.
        /// </summary>
        public override bool Dispose()
        {
            try
            {               
                if (base.Dispose())
                {
                    _configs.Clear();
                    _configs = null;
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to dispose: '{0}'. Error: '{1}'.",this, ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Synchronized locks on this instance. An unloaded store or a missing key yields null.
        /// </summary>
        [MethodImpl((MethodImplOptions.Synchronized))]
        public object GetValue(string key)
        {
            try
            {
                return (_configs != null && _configs.ContainsKey(key)) ? _configs[key]: null;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to get valuefrom dictionary by key: '{0}'. Error: ''{1}.",key, ex.Message);
            }
            return null;
        }
        public virtual bool Load()
        {
            Init();
            return true;
        }
        /// <summary>
        /// Resolves through GetValue(Enum), so the dictionary, the app setting and the enum
        /// description are consulted before the 0 default.
        /// </summary>
        public int GetInt(Enum name)
        {
            return Utils.GetInt(GetValue(name),0);
        }
        /// <summary>
        /// Passes the dictionary value first and the application-settings value, converted to int,
        /// as the second argument. An exception is logged and gives 0.
        /// </summary>
        [MethodImpl((MethodImplOptions.Synchronized))]
        public virtual int GetInt(string name)
        {

            try
            {
                string strConfig = ConfigAppSettingsBase.Global.GetValue(name);
                return Utils.GetInt(GetValue(name), Utils.GetInt(strConfig, 0));
            }
            catch(Exception ex)
            {
                logger.Error("Failed to get string value by name: '{0}'. Error: '{1}'.",name, ex.Message);
            }
            return 0;
        }
        /// <summary>
        /// Only a positive integer reads as true.
        /// </summary>
        public virtual bool GetBool(Enum name)
        {
            return (GetInt(name) > 0);
        }
        /// <summary>
        /// Binds to the GetValue(Enum) overload, which returns a string, not to the object-typed
        /// GetValue(string).
        /// </summary>
        public string GetString(Enum name)
        {
            return GetValue(name); 
        }
        /// <summary>
        /// Dictionary value first, application-settings value second; an exception is logged and
        /// gives an empty string.
        /// </summary>
        public virtual string GetString(string name)
        {
            try
            {
                string strConfig = ConfigAppSettingsBase.Global.GetValue(name);                
                return Utils.GetString(GetValue(name), strConfig);
            }catch(Exception ex)
            {
                logger.Error("Failed to get string value by name: '{0}'. Error: '{1}'.",name, ex.Message);
            }
            return string.Empty;
        }
        /// <summary>
        /// Looks up the member name as a string key first, then passes DllEnums.GetEnumDescription
        /// as the second argument. For a member named HTTP_REQUEST_TIMEOUT_SECONDS the key is the
        /// text "HTTP_REQUEST_TIMEOUT_SECONDS". The nested GetValue(string) call takes the same
        /// monitor again, which Monitor allows on one thread.
        /// </summary>
        [MethodImpl((MethodImplOptions.Synchronized))]
        public virtual string GetValue(Enum name)
        {
            string key = name.ToString();
            string defValue = GetString(key);
            string configvalue = DllEnums.GetEnumDescription (name);
            return Utils.GetString(defValue, configvalue);
        }
        /// <summary>
        /// Runs the base initialization and replaces any existing store with an empty dictionary,
        /// leaving IsLoaded false until items arrive.
        /// </summary>
        protected override void Init()
        {
            base.Init();           
            _configs = new Dictionary<string, object>();
        }        
        /// <summary>
        /// Checks each member name of enum type t as a required string setting and stops at the
        /// first empty one. When the store is not loaded, nothing is checked and false is returned.
        /// An enum with no members passes. After an exception, the result of the last checked name
        /// is returned.
        /// </summary>
        protected virtual bool IsRequiredOk(Type t)
        {
            bool isOk = IsLoaded;
            if (isOk)
            {
                try
                {
                    string[] names = Enum.GetNames(t);
                    foreach (string enName in names)
                    {
                        isOk = IsRequiredStringOk(enName);
                        if (!isOk)
                            break;
                    }
                    string path = DllEnums.EnumToString(t);
                    if (isOk)
                    {
                        logger.Info("Loaded  all required fields: {0}", path);
                    }
                    else
                    {
                        string str = Utils.FormatString ("Not loaded  all required fields: {0}" , path);
                        logger.Error(str);
                        AlarmBase.Global.WriteAlarm(str);
                    }                    
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to validate the required fields of the configuration. Error: '{0}'.", ex.Message);
                }
            }            
            return isOk;
        }
        protected virtual bool IsRequiredStringOk(string name)
        {
            return IsRequiredValid(name, GetString(name), 0, true); 
        }
        /// <summary>
        /// Not used by IsRequiredOk, which checks every name as a string.
        /// </summary>
        protected virtual bool IsRequiredIntOk(string name)
        {
            return IsRequiredValid(name, String.Empty, GetInt(name), false);
        }
        /// <summary>
        /// A string passes when it is non-empty and an int when it is greater than zero. Each
        /// result is logged, and a failure is also written to the alarm store.
        /// </summary>
        protected virtual bool IsRequiredValid(string name, string str_val, int int_val, bool is_string)
        {
            bool isOk = (is_string) ? !string.IsNullOrEmpty(str_val) : int_val > 0;
            string type = (is_string) ? "string" : "int";
            string val = (is_string) ? str_val : int_val.ToString();
            string log = (isOk) ? Utils.FormatString("Defined  {0} value of the configuration field: {1}, value: {2}.",type, name,val) :
                Utils.FormatString("Failed to get {0} value of the configuration field: {1}.",type, name);

            if (isOk)
            {
                logger.Info(log);
            }
            else
            {
                logger.Error(log);
            }
            if (!isOk)
            {
                AlarmBase.Global.WriteAlarm(log);
            }
            return isOk;
        }        
    }
}
