/*
 * Collects facts about the local machine for the report sent to the manager. These are the
 * configured server type, the DNS host name, the OS version string, the IPv4 addresses of active
 * interfaces and the time this handler was created. Each helper catches and logs its own errors
 * and returns an empty value, so GetSystemInformation returns a partly filled object rather than
 * failing.
 */
using AlarmsAgent.Core.PowerShellHelepr;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using AlarmsAgent.Common.Config;

namespace AlarmsAgent.Core.SystemInfo
{
    public class SystemInfoHandler
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private PowerShellHandler _powerShellHelper;
        /// <summary>
        /// Captured once in the constructor, so it records when this handler was created, not when
        /// the machine booted; Controller creates the handler during its own construction.
        /// </summary>
        private DateTime _upTime;

        public SystemInfoHandler()
        {
            _powerShellHelper=new PowerShellHandler();
            _upTime=DateTime.Now;
        }

        /// <summary>
        /// Marked async but awaits nothing, so it runs synchronously and returns a completed task.
        /// Fields are filled in order, and an exception outside the helpers, for example while
        /// reading AppConfig, leaves the later fields at their defaults.
        /// </summary>
        public async Task<SystemInformation> GetSystemInformation()
        {
            var answer = new SystemInformation();

            try
            {
              
                answer.ComponentType = AppConfig.Instance.SystemConfig.ServerType;
                answer.MachineFqdn = GetMachineFqdn();
                answer.OsVersion = GetWindowsVersion();
                answer.IpAddresses = GetIpAddresses();
                
                // The custom format gives a two-digit month and day, a four-digit year and 24-hour
                // time. No format provider is passed, so the "/" separators become the current
                // culture's date separator.
                answer.UpTime = _upTime.ToString("MM/dd/yyyy HH:mm:ss");
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetSystemInformation");
            }

            return answer;
        }
       

        private string GetWindowsVersion()
        {
            string answer= string.Empty;

            try
            {
                // VersionString combines the platform name with the version number; on failure an
                // empty string is returned.
                answer=Environment.OSVersion.VersionString;
            }
            catch (Exception ex)
            {
                
                log.Error(ex, "error in GetWindowsVersion");
            }

            return answer;
        }


        /// <summary>
        /// Scans only interfaces that are up and not loopback, and keeps only IPv4 addresses, so an
        /// interface with one IPv4 and one IPv6 address adds a single entry. An error part-way
        /// through is logged, and whatever was gathered so far is returned.
        /// </summary>
        private List<string> GetIpAddresses()
        {
            var answer = new List<string>();

            try
            {
                // Get a list of all network interfaces (usually one per network card, dialup, and VPN connection)                
                foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (network.OperationalStatus == OperationalStatus.Up && network.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {

                        IPInterfaceProperties properties = network.GetIPProperties();
                        if (properties != null)
                        {
                            // Each network interface may have multiple IP addresses
                            UnicastIPAddressInformationCollection UnicastIPAddressInformationCollection = properties.UnicastAddresses;
                            if (UnicastIPAddressInformationCollection != null)
                            {
                                foreach (UnicastIPAddressInformation ipInfo in UnicastIPAddressInformationCollection)
                                {
                                    // We're only interested in IPv4 addresses for now
                                    if (ipInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        IPAddress ipAddress = ipInfo.Address;
                                        answer.Add(ipAddress.ToString());                                        
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetIpAddresses");
            }

            return answer;
        }

        private string GetMachineFqdn()
        {
            string answer = string.Empty;
            try
            {                
                // Resolves the machine name through DNS and returns the host name the resolver
                // reports, which is the fully qualified name when DNS provides one; a failed
                // lookup returns an empty string.
                answer = Dns.GetHostEntry(Environment.MachineName).HostName;
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetMachineFqdn");
            }

            return answer;
        }

        private async Task<string> GetLyncCuAsync()
        {
            string answer = String.Empty;
            try
            {
                answer =GetMaxVer( await _powerShellHelper.GetLyncComponentsVerAsync());
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetLyncCuAsync");
            }

            return answer;
        }

        private string GetMaxVer(List<LyncCuUnit> versions)
        {
            String answer=String.Empty;
            try
            {
                if (versions != null)
                {
                    Version maxVersionObj = null;
                    foreach (var unit in versions)
                    {
                        if (!string.IsNullOrEmpty(unit.Version))
                        {
                            var unitVersionObj = new Version(unit.Version);
                            if (maxVersionObj == null)
                            {
                                maxVersionObj = unitVersionObj;
                            }
                            else
                            {
                                if (unitVersionObj.CompareTo(maxVersionObj) > 0)
                                {
                                    maxVersionObj = unitVersionObj;
                                }
                            }
                        }
                    }

                    if (maxVersionObj != null)
                    {
                        answer = maxVersionObj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {                
                log.Error(ex, "error in GetMaxVer");
            }
            return answer;
        }
    }
}
