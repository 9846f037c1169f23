/*
 * Every 30 seconds, logs a warning while total processor time exceeds 90 percent.
 */
using AlarmsAgent.Core.Alarms.Monitor;
using System;
using System.Diagnostics;

namespace AlarmsAgent.Core.Alarms.PerformanceCounters
{
    /// <summary>
    /// Samples the total processor time and reports it while it stays above the threshold.
    /// </summary>
    public class PerformanceCountersMgr : AlarmMonitor
    {
        private const float c_ProcessorThresholdPercent = 90;
        private PerformanceCounter _processorTime;

        public PerformanceCountersMgr()
            : base(TimeSpan.FromSeconds(30))
        {
        }

        public override void SetOnOff(bool isOn)
        {
            Controller.AlarmsConfig.performanceCounters.isOn = isOn;
        }

        protected override void Check()
        {
            if (_processorTime == null)
            {
                // Created on the first tick inside RunCheck, so a failure is logged and retried on
                // the next tick.
                _processorTime = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            }
            // A rate counter's first NextValue is 0, so the first tick never alarms; later values
            // average the 30 s since the previous call, and 95.27 logs as 95.3%.
            float value = _processorTime.NextValue();
            if (value > c_ProcessorThresholdPercent)
            {
                log.Warn("Performance counter alarm: processor time {0:0.#}% is above {1}%", value, c_ProcessorThresholdPercent);
            }
        }
    }
}
