/*
 * Runs a WMI query in a fresh PowerShell runspace on a thread-pool thread and parses its
 * Name|Version lines into LyncCuUnit items.
 */
using NLog;
using RestModel.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;

namespace AlarmsAgent.Core.PowerShellHelepr
{
    /// <summary>
    /// Runs PowerShell queries about the Lync Server installed on this machine.
    /// </summary>
    public class PowerShellHandler
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Emits one line for each matching installed product, with its name and version joined by
        /// a vertical bar.
        /// </summary>
        private const string c_LyncComponentsScript =
            "Get-WmiObject -Class Win32_Product | Where-Object { $_.Name -like '*Lync Server*' } | ForEach-Object { $_.Name + '|' + $_.Version }";

        /// <summary>
        /// Each installed Lync Server component with its version. Throws when PowerShell fails.
        /// </summary>
        public Task<List<LyncCuUnit>> GetLyncComponentsVerAsync()
        {
            // The synchronous pipeline runs inside Task.Run, so an exception faults the returned
            // task and surfaces when the task is awaited.
            return Task.Run(() =>
            {
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    Pipeline pipeline = runspace.CreatePipeline();
                    pipeline.Commands.AddScript(c_LyncComponentsScript);
                    Collection<PSObject> results = pipeline.Invoke();

                    // A line that does not split into exactly two parts is dropped; " X | 1.0 "
                    // gives Name X and Version 1.0 after trimming, and no output gives an empty
                    // list.
                    var units = results.SelectMany(r => r.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        .Select(line => line.Split('|'))
                        .Where(parts => parts.Length == 2)
                        .Select(parts => new LyncCuUnit { Name = parts[0].Trim(), Version = parts[1].Trim() })
                        .ToList();
                    log.Info("Found {0} Lync Server components", units.Count);
                    return units;
                }
            });
        }
    }
}
