/*
 * Gathers machine, user, processor and network details for the running process. Instance() builds
 * one SystemInfo and runs Init, which copies Environment values and the first CPU's registry name
 * into properties, then resolves the host name and an IPv4 address through DNS. GetOS,
 * GetProcessor and GetCS each run a new WMI query through GetStuff and keep only a fixed set of
 * property names in a new dictionary. WorkingSet, UpTime and IsNetworkAvailable are computed on
 * each read. These computed members and the WMI getters log failures and return an empty, zero or
 * false result instead of throwing.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace F2MHelper
{ 
    /// <summary>
    /// Machine and network details are read once at first use. The WMI getters query again on every
    /// call.
    /// </summary>
    public class SystemInfo : ABase
    {
        /// <summary>
        /// Shared instance returned by Instance(). Its properties are filled by Init, not by the
        /// constructor.
        /// </summary>
        static SystemInfo _instance;
        /// <summary>
        /// Created and initialized on the first call. Later calls return the same instance.
        /// </summary>
        public static SystemInfo Instance()
        {
            if (_instance == null)
            {
                _instance = new SystemInfo();
                // Init runs here rather than in a constructor, so a SystemInfo created with new
                // elsewhere keeps every Init-set property null.
                _instance.Init();
            }
            return _instance;
        }
        protected override void Init()
        {
            // The base setup runs first, before any property is read.
            base.Init();
            try
            {
                // If any read in this block throws, the properties after it stay null. OpenSubKey
                // returns null for a missing key, and the following GetValue then throws and is
                // logged below.
                SystemDirectory = System.Environment.SystemDirectory;
                // Environment values are copied once. Later changes, such as a renamed machine,
                // are not seen until a new instance runs Init.
                MachineName = System.Environment.MachineName;
                OSVersion = System.Environment.OSVersion.ToString();
                Version = System.Environment.Version.ToString();
                UserName = System.Environment.UserName;
                UserDomainName = System.Environment.UserDomainName;
                RegistryKey processorKey = Registry.LocalMachine;
                // Processor 0 is the only key read, so ProcessorName describes the first CPU even
                // on multi-processor machines.
                processorKey = processorKey.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0");
                ProcessorName = (string)processorKey.GetValue("ProcessorNameString");
            }
            catch (Exception ex)
            {
                logger.Error("Get system info error: {0}.", ex.Message);
            }
            #region IP and Host
            // Read outside the try above, so IP and host name are set even when the registry read
            // fails.
            IP = GetLocalIPAddress();
            // Resolved separately from IP, so HostName can be set while IP stays empty when the
            // address lookup fails.
            HostName = GetHostName();
            #endregion
        }
        #region WMI shit
        #region IP.Host
        private string GetLocalIPAddress()
        {
            IPHostEntry host;
            // Stays empty when the lookup fails or no IPv4 address is found.
            string localIP = "";
            try
            {
                // Resolves the machine's own name through DNS, so the addresses and their order
                // come from the resolver, not from the network adapters.
                host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in host.AddressList)
                {
                    // Only IPv4 addresses count, and when there are several the last one in the
                    // list is kept.
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        localIP = ip.ToString();
                    } 
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to get local IP address. Error: {0}.", ex.Message);
            }
            return localIP;
        }
        private string GetHostName()
        {
            try
            {
                // The same name GetLocalIPAddress resolves. A failure here is logged and does not
                // affect IP.
                return Dns.GetHostName();
            }
            catch (Exception ex)
            {
                logger.Error("Failed to get local host name. Error: {0}.", ex.Message);
            }
            // Empty string on failure, never null.
            return string.Empty;
        }
        #endregion
        /// <summary>
        /// Runs a SELECT * query for one WMI class and returns every property of every instance as
        /// PropertyData items in an ArrayList.
        /// </summary>
        private ArrayList GetStuff( Win32SystemInfo searcherObject)
        {
            // The enum member name is used as the WMI class name, so members must match WMI class
            // names exactly.
            string obj = searcherObject.ToString();
            ManagementObjectSearcher searcher;
            int count = 0;
            var arrayOfStuff = new ArrayList();

            try
            {
                // The query runs in the searcher's default WMI scope, since no scope is given.
                searcher = new ManagementObjectSearcher("SELECT * FROM " + obj);
                foreach (ManagementObject queryObj in searcher.Get())
                {              
                    count++;
                    var properties = queryObj.Properties;                                       
                    // Each PropertyData carries both Name and Value. The Get* methods below read
                    // these after casting the ArrayList items back.
                    foreach (PropertyData property in properties)
                    {
                        // Properties of every returned instance are flattened into one list, so
                        // the boundaries between instances are lost.
                        arrayOfStuff.Add(property);
                    }                
                }
            }
            catch (Exception ex)
            {
                // On failure the list holds whatever was gathered before the error, possibly
                // nothing.
                logger.Error("Failed to get system info by search object: {0}. Error: {1}.", obj, ex);
            }
            return arrayOfStuff;
        }
        #endregion
        #region Win 32 Stuff
        /// <summary>
        /// These properties have private setters and are only assigned in Init, so they hold the
        /// values read on the first Instance call.
        /// </summary>
        public string SystemDirectory { get; private set; }
        public string MachineName { get; private set; }
        /// <summary>
        /// Read fresh on every access, unlike the properties set in Init.
        /// </summary>
        public string WorkingSet
        {
            get
            {
                try
                {
                    // Bytes of physical memory mapped to this process, returned as text.
                    return System.Environment.WorkingSet.ToString();
                }catch(Exception ex) { logger.Error("Failed to get Working Set. Error: '{0}'.", ex.Message); }            
                return string.Empty;
            }
        }
        public int UpTime
        {
            get
            {
                try
                {
                    // Milliseconds since system start. e.g. 5,400,000 ms / 1000 / 60 = 90 minutes,
                    // and integer division drops the leftover seconds.
                    uint ms = unchecked((uint)System.Environment.TickCount);
                    // TickCount turns negative after about 24.9 days. The unchecked uint cast
                    // reads it as unsigned, so a TickCount of -1 gives 4,294,967,295 ms, or 71,582
                    // minutes. The count keeps rising until about 49.7 days and then starts again
                    // at 0.
                    return (int)(ms / 1000 / 60);
                }catch(Exception ex) { logger.Error("Failed to get uptime. Error: '{0}'.", ex.Message); }
                return 0;
            }
        }
        public string OSVersion { get; private set; }
        public string Version { get; private set; }
        public string UserName { get; private set; }
        public string UserDomainName { get; private set; }
        public string ProcessorName { get; private set; }
        public string IP { get; private set; }
        public string HostName { get; private set; }
        public bool IsNetworkAvailable
        {
            get
            {
                try
                {
                    // True when any network interface is up. It says nothing about reaching a
                    // particular host.
                    return NetworkInterface.GetIsNetworkAvailable();
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to get network availability. Error: '{0}'.", ex.Message);
                }
                return false;
            }
        }        
        /// <summary>
        /// Returns only the listed Win32_OperatingSystem properties. Names WMI does not return are
        /// simply absent, and a failed query gives an empty dictionary.
        /// </summary>
        public Dictionary<string, object> GetOS()
        {
            Dictionary<string, object> sysInfo = new Dictionary<string, object>();
            try
            {
                var arrayOfStuff = GetStuff( Win32SystemInfo.Win32_OperatingSystem);              
                // The foreach casts each ArrayList item to PropertyData, which matches what
                // GetStuff adds.
                foreach (PropertyData item in arrayOfStuff)
                {
                    // Both sides are lowercased, so the name match is case-insensitive.
                    string name = item.Name.ToLower();
                    // A property joins the result only when its name is one of the literals below.
                    // Adding a WMI property means adding another Equals clause here.
                    if (name.Equals("Caption".ToLower())
                        || name.Equals("CountryCode".ToLower())
                        || name.Equals("CSDVersion".ToLower())
                        || name.Equals("CSName".ToLower())
                        || name.Equals("CurrentTimeZone".ToLower())
                        || name.Equals("Distributed".ToLower())
                        || name.Equals("FreePhysicalMemory".ToLower())
                        || name.Equals("FreeSpaceInPagingFiles".ToLower())
                        || name.Equals("Locale".ToLower())
                        || name.Equals("Manufacturer".ToLower())
                        || name.Equals("MaxNumberOfProcesses".ToLower())
                        || name.Equals("MaxProcessMemorySize".ToLower())
                        || name.Equals("Name".ToLower())
                        || name.Equals("NumberOfLicensedUsers".ToLower())
                        || name.Equals("NumberOfProcesses".ToLower())
                        || name.Equals("NumberOfUsers".ToLower())
                        || name.Equals("OSArchitecture".ToLower())
                        || name.Equals("OSLanguage".ToLower())
                        || name.Equals("OSProductSuite".ToLower())
                        || name.Equals("OSType".ToLower())
                        || name.Equals("RegisteredUser".ToLower())
                        || name.Equals("SerialNumber".ToLower())
                        || name.Equals("ServicePackMajorVersion".ToLower())
                        || name.Equals("ServicePackMinorVersion".ToLower())
                        || name.Equals("SizeStoredInPagingFiles".ToLower())
                        || name.Equals("SuiteMask".ToLower())
                        || name.Equals("SystemDirectory".ToLower())
                        || name.Equals("SystemDrive".ToLower())
                        || name.Equals("TotalVirtualMemorySize".ToLower())
                        || name.Equals("TotalVisibleMemorySize".ToLower())
                        || name.Equals("Version".ToLower())
                        || name.Equals("Status".ToLower())
                        || name.Equals("WindowsDirectory".ToLower())                        
                        )
                    {
                        // The indexer overwrites, so when several instances are returned the last
                        // one's value is kept.
                        sysInfo[item.Name] = item.Value;
                    }                                        
                }
            }catch(Exception ex) {logger.Error("Failed to get OS details. Error: '{0}'.", ex.Message); }
            // Keys keep the casing WMI gave in item.Name, and the dictionary uses the default
            // case-sensitive comparer. Callers must therefore look up exact names such as
            // "FreePhysicalMemory".
            return sysInfo;
        }
        /// <summary>
        /// Same filtering pattern as GetOS, applied to Win32_Processor properties.
        /// </summary>
        public Dictionary<string, object> GetProcessor()
        {
            Dictionary<string, object> sysInfo = new Dictionary<string, object>();
            try { 
            // An exception inside GetStuff is caught there and yields a partial or empty list.
            // This catch only sees failures in the loop below.
            var arrayOfStuff = GetStuff( Win32SystemInfo.Win32_Processor); 
            
            foreach (PropertyData item in arrayOfStuff)
            {
                string name = item.Name.ToLower();
                if (name.Equals("Caption".ToLower())
                    || name.Equals("Description".ToLower())
                    || name.Equals("Manufacturer".ToLower())
                    || name.Equals("Name".ToLower())
                    || name.Equals("ProcessorId".ToLower())
                    || name.Equals("ProcessorType".ToLower())
                    || name.Equals("Revision".ToLower())
                    || name.Equals("Role".ToLower())
                    || name.Equals("SocketDesignation".ToLower())
                    || name.Equals("Status".ToLower())
                    || name.Equals("SystemName".ToLower())
                    )
                {
                    // With more than one processor, each value comes from the last processor
                    // listed.
                    sysInfo[item.Name] = item.Value;
                }
            }
            }catch(Exception ex) { logger.Error("Failed to get Processor details. Error: '{0}'.", ex.Message); }            
            return sysInfo;
        }
        /// <summary>
        /// Same filtering pattern as GetOS, applied to Win32_ComputerSystem, which normally returns
        /// a single instance.
        /// </summary>
        public Dictionary<string, object> GetCS()
        {
            Dictionary<string, object> sysInfo = new Dictionary<string, object>();
            try { 
            var arrayOfStuff = GetStuff( Win32SystemInfo.Win32_ComputerSystem); 
            
            foreach (PropertyData item in arrayOfStuff)
            {
                string name = item.Name.ToLower();
                if (name.Equals("Caption".ToLower())
                    || name.Equals("CurrentTimeZone".ToLower())
                    || name.Equals("DaylightInEffect".ToLower())
                    || name.Equals("Description".ToLower())
                    || name.Equals("DNSHostName".ToLower())
                    || name.Equals("Domain".ToLower())                  
                    || name.Equals("DomainRole".ToLower())
                    || name.Equals("Role".ToLower())
                    || name.Equals("EnableDaylightSavingsTime".ToLower())
                    || name.Equals("InfraredSupported".ToLower())
                    || name.Equals("Manufacturer".ToLower())
                    || name.Equals("Model".ToLower())
                    || name.Equals("Name".ToLower())
                    || name.Equals("NetworkServerModeEnabled".ToLower())
                    || name.Equals("NumberOfLogicalProcessors".ToLower())
                    || name.Equals("NumberOfProcessors".ToLower())
                    || name.Equals("PartOfDomain".ToLower())
                    || name.Equals("PrimaryOwnerName".ToLower())
                    || name.Equals("Status".ToLower())
                    || name.Equals("SystemType".ToLower())
                    || name.Equals("TotalPhysicalMemory".ToLower())
                    || name.Equals("UserName".ToLower())
                    )
                {
                    // Values are the raw WMI objects, so numbers such as TotalPhysicalMemory stay
                    // numeric and are not turned into text.
                    sysInfo[item.Name] = item.Value;
                }
            }
            }catch(Exception ex) { logger.Error("Failed to get CS details. Error: '{0}'.", ex.Message); }
            // Empty when the query failed or returned none of the listed names.
            return sysInfo;
        }
        #endregion
    }  
}
