/*
 * ServiceStack endpoints for health and system information. Ping answers with a constant string.
 * GetSysInfo reports the name and version of each loaded assembly whose name starts with Ivr, plus
 * the full paths of the log file, the backup location and the Scripts folder.
 */
using System;
using System.IO;
using System.Linq;
using Ivr.Common.Config;
using Ivr.ServiceModel.Operations;
using NLog;
using NLog.Targets;

namespace Ivr.ServiceInterface
{
    /// <summary>
    /// Answers /ping, and /sysInfo with the versions of the IVR assemblies and the folders in use.
    /// </summary>
    public class SysService : ServiceStack.ServiceInterface.Service
    {
        public string Get(Ping request)
        {
            return "pong";
        }

        public GetSysInfoResponse Get(GetSysInfo request)
        {
            var response = new GetSysInfoResponse();
            // Only assemblies already loaded into the current app domain are listed, sorted by
            // name.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name.StartsWith("Ivr")).OrderBy(a => a.GetName().Name))
                response.Versions.Add(new NameValuePair { Name = assembly.GetName().Name, Ver = assembly.GetName().Version.ToString() });

            // Only the first file target is used. With no NLog configuration or no file target,
            // LogFilePath stays unset.
            var fileTarget = LogManager.Configuration == null ? null : LogManager.Configuration.AllTargets.OfType<FileTarget>().FirstOrDefault();
            if (fileTarget != null)
                response.LogFilePath = Path.GetFullPath(fileTarget.FileName.Render(new LogEventInfo { TimeStamp = DateTime.Now }));
            response.BackupPath = Path.GetFullPath(AppConfig.Instance.SystemRestrictedConfig.backupLocation);
            // This relative path resolves against the process's current directory.
            response.ScriptsDir = Path.GetFullPath("Scripts");
            return response;
        }
    }
}
