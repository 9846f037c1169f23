using System;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace fax_att_setup
{
    /// <summary>
    /// Helpers of the set-up: the log, the package folders beside the executable and the
    /// installed products read from the registry's uninstall entries.
    /// </summary>
    public static class myUtils
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private static readonly object _logLock = new object();

        public static void write_log(string msg)
        {
            lock (_logLock)
            {
                File.AppendAllText(Path.Combine(get_data_dir_path("."), "fax_att_setup.log"), msg);
            }
        }

        /// <summary>The folder of a package group (core, Fax, IVR) beside the set-up executable.</summary>
        public static string get_data_dir_path(string baseDir)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, baseDir));
        }

        /// <summary>The installer in the folder whose name starts with exeName and ends with suffix.</summary>
        public static string get_file_name(string exeName, string suffix, string baseDir)
        {
            string found = Directory.GetFiles(get_data_dir_path(baseDir), exeName + "*" + suffix)
                .Select(Path.GetFileName).OrderBy(f => f).LastOrDefault();
            return found ?? exeName + suffix;
        }

        public static string GetFileProductVersion(string fileName, string baseDir)
        {
            return FileVersionInfo.GetVersionInfo(Path.Combine(get_data_dir_path(baseDir), fileName)).ProductVersion ?? "";
        }

        public static bool IsApplictionIDInstalled(string appID, ref string version)
        {
            string display = GetUninstallValue(appID, "DisplayVersion");
            if (display == null)
            {
                return false;
            }
            version = display;
            return true;
        }

        public static string getAppIDUninstallString(string appID)
        {
            return GetUninstallValue(appID, "UninstallString") ?? "";
        }

        /// <summary>True when the file's version is newer than the installed one.</summary>
        public static bool IsNewVersionStr(string installedVersion, string fileVersion)
        {
            Version installed, file;
            if (Version.TryParse(installedVersion, out installed) && Version.TryParse(fileVersion, out file))
            {
                return file > installed;
            }
            return string.CompareOrdinal(fileVersion, installedVersion) > 0;
        }

        public static bool IsAdministrator()
        {
            return MainPage.IsUserAdministrator();
        }

        /// <summary>True when the computer is joined to a domain.</summary>
        public static bool CheckAdding2Domain()
        {
            try
            {
                return Domain.GetComputerDomain() != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>A value of the product's uninstall entry, in the 64-bit or the 32-bit registry, or null.</summary>
        private static string GetUninstallValue(string appID, string name)
        {
            if (string.IsNullOrEmpty(appID))
            {
                return null;
            }
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = machine.OpenSubKey(UninstallKey + appID))
                {
                    if (key != null)
                    {
                        return key.GetValue(name, "")?.ToString();
                    }
                }
            }
            return null;
        }
    }
}
