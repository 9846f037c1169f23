/*
 * Finds where a Windows service's executable lives. GetServiceExePath reads the service's
 * ImagePath from the registry and strips quotes and arguments to return the executable path.
 * GetLinqServiceExePath asks WMI's Win32_Service class for PathName and returns the folder that
 * contains the executable. Both log failures and return an empty string instead of throwing.
 */
#region usings

using System;
using System.IO;
using System.Management;
using Microsoft.Win32;
using NLog;

#endregion

namespace F2MHelper
{
    public class RegUtil
    {

        #region fields

        static Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region 

        public static string GetServiceExePath(string name)
        {
            try
            {
                RegistryKey systemKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
                if (systemKey != null)
                {                    
                    // For a service name with no subkey, OpenSubKey returns null and GetValue
                    // throws. The catch logs this, and the method falls through to the "not found"
                    // return.
                    object obj = systemKey.OpenSubKey(name).GetValue("ImagePath");
                    string path = Utils.GetString(obj, string.Empty);

                    // clear FaxServer.exe path
                    path = path.Replace("\\\\", "\\");
                    // When the ImagePath names the SRVANY.EXE wrapper, a fixed executable path is
                    // used instead of it.
                    if (path.ToUpper().Contains("SRVANY.EXE"))
                    {
                        path = @"C:\Program Files (x86)\Solvolia\otf\bin\faxserver.exe";
                    }
                    // A value that starts with a quote loses its first and last characters, so
                    // "C:\svc\a.exe" in quotes becomes C:\svc\a.exe; any trailing quote that is
                    // still left is then dropped.
                    if (path.StartsWith(@""""))
                    {
                        path = path.Substring(1, path.Length - 2);
                    }
                    if (path.EndsWith(@""""))
                    {
                        path = path.Substring(0, path.Length - 1);
                    }
                    var tmp = path.ToLower();
                    var index = tmp.IndexOf(".exe");
                    // Cuts off arguments after the first ".exe", so C:\svc\a.exe -k run becomes
                    // C:\svc\a.exe. The search runs on a lower-cased copy, making it
                    // case-insensitive, while the cut is made on the original string.
                    if (index > 0 && path.Length > index + 4)
                    {
                        path = path.Substring(0, index + 4);
                    }
                    logger.Info("Found the executable path: '{0}' of the service: '{1}'.", path, name);
                    return path;
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to get executable path of the service: '{0}'. Error: '{1}'", name, e.Message);
            }
            logger.Warn("Service: '{0}' not found.", name);
            return string.Empty;
        }

        public static string GetLinqServiceExePath(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                string result = string.Empty;
                try
                {
                            // Escapes backslashes and single quotes so the name stays inside the
                            // quoted WQL string literal.
                            var safeName = name.Replace("\\", "\\\\").Replace("'", "\\'");
                            ManagementObjectSearcher wmiSearcher = new ManagementObjectSearcher("SELECT PathName FROM Win32_Service WHERE Name = '" + safeName + "'");
                            foreach (ManagementObject svc in wmiSearcher.Get())
                            {
                                string pathName = svc["PathName"].ToString().Trim();
                                // A quoted PathName keeps the text between the opening quote and
                                // the next quote, and an unquoted one is cut just after ".exe".
                                // Only the directory of that path is kept.
                                if (pathName.StartsWith("\""))
                                {
                                    int end = pathName.IndexOf('"', 1);
                                    pathName = pathName.Substring(1, end > 0 ? end - 1 : pathName.Length - 1);
                                }
                                else if (pathName.ToLower().IndexOf(".exe") > 0)
                                {
                                    pathName = pathName.Substring(0, pathName.ToLower().IndexOf(".exe") + 4);
                                }
                                result = Path.GetDirectoryName(pathName);
                                svc.Dispose();
                                logger.Info("Find the executable path: '{0}' of the service: '{1}'.", result, name);
                                // Only the first matching service is used.
                                break;
                            }
                            wmiSearcher.Dispose();

                            // When WMI finds no service, result stays empty and is returned here
                            // without the "not found" warning; that warning follows only an empty
                            // name or an exception.
                            return result;
                }
                catch (Exception e)
                {
                    logger.Error("Failed to get Linq service: '{0}' executable path. Error: '{1}'.", name, e.Message);
                }
            }
            logger.Warn("Service: '{0}' not found.", name);
            return string.Empty;
        }
        

        #endregion
    }
}
