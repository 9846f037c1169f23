using System;
using System.Collections.Generic;

namespace Ivr.Common.Config
{
    /// <summary>
    /// Alarm Types
    /// </summary>
    public enum IvrAlarmType
    {
        /// <summary>
        /// License Expiration
        /// </summary>
        LicenseExpiration,
        /// <summary>
        /// License Violation
        /// </summary>
        LicenseViolation,
        /// <summary>
        /// Application EndPoint Failure
        /// </summary>
        AppEndPointFailure,
        /// <summary>
        /// User EndPoint Failure
        /// </summary>
        UserEndPointFailure
    }

    /// <summary>
    /// Alarm Alert Condition
    /// </summary>
    public enum AlarmAlertCond
    {
        /// <summary>
        /// Make Alert higher than threshold
        /// </summary>
        Above,
        /// <summary>
        /// Make Alert lower than threshold
        /// </summary>
        Below,
        /// <summary>
        /// Make alert on threshold
        /// </summary>
        Equal,
        /// <summary>
        /// Make Alert on difference
        /// </summary>
        Diff,
        /// <summary>
        /// Make alert on general error
        /// </summary>
        HasError
    }

    /// <summary>
    /// Alarm Type
    /// </summary>
    public enum AlarmType
    {
        /// <summary>
        /// Alarm
        /// </summary>
        Alarm,
        /// <summary>
        /// Event
        /// </summary>
        Event,
    }


    /// <summary>
    /// Threshold and associated Severity
    /// </summary>
    public class AdminThresholdAndSeverity
    {
        /// <summary>
        /// Threshold
        /// </summary>
        public string Threshold { get; set; }

        /// <summary>
        /// Severity
        /// </summary>
        public ESeverityType Severity { get; set; }
    }

    /// <summary>
    /// Alarm Severity Types
    /// </summary>
    public enum ESeverityType
    {
        /// <summary>
        /// Clear
        /// </summary>
        Cleared,
        /// <summary>
        /// Indeterminate
        /// </summary>
        Indeterminate,
        /// <summary>
        /// Warning
        /// </summary>
        Warning,
        /// <summary>
        /// Minor
        /// </summary>
        Minor,
        /// <summary>
        /// Major
        /// </summary>
        Major,
        /// <summary>
        /// Critical
        /// </summary>
        Critical,
    }

    /// <summary>
    /// Alarm Config
    /// </summary>
    public class AlarmConfig
    {
        /// <summary>
        /// Is alarm active?
        /// </summary>
        public bool IsOn { get; set; }
        /// <summary>
        /// Mib Name
        /// </summary>
        public string MibName { get; set; }
        /// <summary>
        /// Alarm Type
        /// </summary>
        public AlarmType Type { get; set; }
        /// <summary>
        /// Thresholds and their associated severities
        /// </summary>
        public List<AdminThresholdAndSeverity> ThresholdAndSeverityList { get; set; }
        /// <summary>
        /// Alert Condition
        /// </summary>
        public AlarmAlertCond AlertWhen { get; set; }
        /// <summary>
        /// Text
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Text Prefix
        /// </summary>
        public string TextPrefixForAllAlarms { get; set; }
        /// <summary>
        /// Source
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Default Severity
        /// </summary>
        public string DefaultSeverity { get; set; }


        /// <summary>
        /// Starts with an empty list so a new alarm has no thresholds rather than a null list. The
        /// public setter can still replace it, including with null.
        /// </summary>
        public AlarmConfig()
        {
            ThresholdAndSeverityList = new List<AdminThresholdAndSeverity>();
        }
    }

    /// <summary>
    /// OVOC Config
    /// </summary>
    public class OvocConfig
    {
        /// <summary>
        /// Ivr Alarms
        /// </summary>
        public Dictionary<IvrAlarmType, AlarmConfig> AdminAlarms { get; set; }
        /// <summary>
        /// Are Requests Enabled?
        /// </summary>
        public bool SendRequests { get; set; }
        /// <summary>
        /// Alarm Url
        /// </summary>
        public string SendAlarmUrl { get; set; }
        /// <summary>
        /// Restart Url
        /// </summary>
        public string RestartUrl { get; set; }

        /// <summary>
        /// AdminAlarms starts empty. Being keyed by IvrAlarmType, it holds at most one AlarmConfig
        /// per alarm type. A second Add for the same type throws, while the indexer replaces the
        /// existing entry.
        /// </summary>
        public OvocConfig()
        {
            AdminAlarms = new Dictionary<IvrAlarmType, AlarmConfig>();
        }
    }
}
