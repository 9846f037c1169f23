/*
 * Each minute, logs the Application log's Error entries written since the previous check;
 * EventViewerPastHoursManager reuses the filter and the one-minute interval.
 */
using AlarmsAgent.Core.Alarms.Monitor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AlarmsAgent.Core.Alarms.EventViewer
{
    /// <summary>
    /// Reports the error entries written to the Application event log since the last check.
    /// </summary>
    public class EventViewerManager : AlarmMonitor
    {
        protected const string c_LogName = "Application";
        /// <summary>
        /// Set at construction, so errors written before the monitor existed are never reported.
        /// </summary>
        private DateTime _lastCheck = DateTime.Now;

        public EventViewerManager()
            : base(TimeSpan.FromMinutes(1))
        {
        }

        public override void SetOnOff(bool isOn)
        {
            Controller.AlarmsConfig.eventViewer.isOn = isOn;
        }

        protected override void Check()
        {
            // Taken before the scan, so entries written during the scan fall in the next window.
            DateTime now = DateTime.Now;
            foreach (EventLogEntry entry in ErrorEntriesSince(_lastCheck))
            {
                log.Warn("Event viewer alarm: '{0}' at {1}: {2}", entry.Source, entry.TimeWritten, entry.Message);
            }
            _lastCheck = now;
        }

        protected static List<EventLogEntry> ErrorEntriesSince(DateTime since)
        {
            using (var eventLog = new EventLog(c_LogName))
            {
                // ToList runs inside the using block, so the query is evaluated before the log is
                // disposed.
                return eventLog.Entries.Cast<EventLogEntry>()
                    .Where(e => e.EntryType == EventLogEntryType.Error && e.TimeWritten > since)
                    .ToList();
            }
        }
    }
}
