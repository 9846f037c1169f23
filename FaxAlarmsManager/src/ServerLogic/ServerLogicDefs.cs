/*
 * Shared constants for server logic: config and persistence file paths, HTTP method names, fax
 * process and keep-alive settings, and URL templates.
 */
using System;

namespace FaxAlarmsManager.ServerLogic
{
    class ServerLogicDefs
    {
    
        public static String AlarmsConfigPath = "Config/AlarmsConfig.json";
        public static String AlarmsPersistantFileName = "PersistantAlarms.json";

        public static string FaxServerVersionPath = "C:/F2MAdmin/version.enc";
        public static string FaxServerVersionPath2 = "C:/F2MAdmin/F2E/output_version.ver";

        public static string MethodGet = "GET";
        public static string MethodPut = "PUT";
        public static string MethodPost = "POST";

        public static string FaxProcessName = "faxserver";
        public static double KeepAliveCheckInterval = 30000;
        public static int KeepAliveTimeoutSec = 180;

        public static string UrlRequestForSendAlarm = "{0}api/alarms";
        public static string UrlRequestForHandleRestart= "{0}api/adminInfo/restart";
        
        public ServerLogicDefs()
        {
        }
    }

}
