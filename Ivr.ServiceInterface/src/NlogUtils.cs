using System;
using System.Linq;
using Ivr.Common.Config;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Ivr.Common.Logging
{
    /// <summary>
    /// Adds and removes the UDP log targets that the log monitor registers: each target sends every
    /// log line from the given level on to udp://host:port in the given layout. A layout
    /// "CopyFromTarget:name" takes the layout of the configured target of that name, or the
    /// configured network layout when there is no such target.
    /// </summary>
    public static class NlogUtils
    {
        private static readonly object _sync = new object();

        private static string TargetName(string host, int port)
        {
            return string.Format("udp_{0}_{1}", host, port);
        }

        public static void AddUdpNetworkTarget(string host, int port, LogLevel logLevel, string layout)
        {
            lock (_sync)
            {
                var config = LogManager.Configuration ?? new LoggingConfiguration();
                var name = TargetName(host, port);
                RemoveTarget(config, name);
                const string copyFromTarget = "CopyFromTarget:";
                if (layout.StartsWith(copyFromTarget, StringComparison.OrdinalIgnoreCase))
                {
                    var source = config.FindTargetByName<TargetWithLayout>(layout.Substring(copyFromTarget.Length));
                    layout = source != null ? source.Layout.ToString() : AppConfig.Instance.SystemConfig.nlogNetworkLayout;
                }
                var target = new NetworkTarget(name) { Address = string.Format("udp://{0}:{1}", host, port), Layout = layout };
                config.AddTarget(target);
                config.LoggingRules.Add(new LoggingRule("*", logLevel, target));
                LogManager.Configuration = config;
            }
        }

        public static void RemoveUdpNetworkTarget(string host, int port)
        {
            lock (_sync)
            {
                var config = LogManager.Configuration;
                if (config == null)
                    return;
                RemoveTarget(config, TargetName(host, port));
                LogManager.Configuration = config;
            }
        }

        private static void RemoveTarget(LoggingConfiguration config, string name)
        {
            foreach (var rule in config.LoggingRules.Where(r => r.Targets.Any(t => t.Name == name)).ToList())
                config.LoggingRules.Remove(rule);
            config.RemoveTarget(name);
        }
    }
}
