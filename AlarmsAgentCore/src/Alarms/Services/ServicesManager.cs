/*
 * Each minute, logs a warning for every service that is set to start automatically but is stopped,
 * and repeats it each minute until the service runs.
 */
using AlarmsAgent.Core.Alarms.Monitor;
using System;
using System.ServiceProcess;

namespace AlarmsAgent.Core.Alarms.Services
{
    /// <summary>
    /// Reports the services that start automatically but are stopped.
    /// </summary>
    public class ServicesManager : AlarmMonitor
    {
        public ServicesManager()
            : base(TimeSpan.FromMinutes(1))
        {
        }

        public override void SetOnOff(bool isOn)
        {
            Controller.AlarmsConfig.services.isOn = isOn;
        }

        protected override void Check()
        {
            foreach (ServiceController service in ServiceController.GetServices())
            {
                // Disposes each controller that GetServices returned.
                using (service)
                {
                    // Only Stopped counts, so a service that is starting, stopping or paused is
                    // not reported.
                    if (service.StartType == ServiceStartMode.Automatic && service.Status == ServiceControllerStatus.Stopped)
                    {
                        log.Warn("Service alarm: '{0}' is stopped", service.DisplayName);
                    }
                }
            }
        }
    }
}
