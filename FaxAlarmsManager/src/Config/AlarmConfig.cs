/*
 * Describes how one alarm is configured: whether it is on, its AlarmType, a condition from
 * AlarmAlertCond, text and source strings, a default severity and a list of threshold and severity
 * pairs. AdminThresholdAndSeverity is one entry of that list, pairing a threshold kept as a string
 * with an ESeverityType.
 */
using FaxAlarmsManager.Model.Rest;
using System;
using System.Collections.Generic;

namespace FaxAlarmsManager.Config
{
    public enum AlarmType
    {
        Alarm,
        Event,
        Critical
    }

    public enum AlarmAlertCond
    {
        Above,
        Below,
        Equal,
        Diff,
        HasError,
    }

    public class AlarmConfig
    {
        public bool IsOn
        {
            get; set;
        }

        public string MibName
        {
            get; set;
        }

        public AlarmType Type
        {
            get; set;
        }

        public List<AdminThresholdAndSeverity> ThresholdAndSeverityList
        {
            get; set;
        }

        public AlarmAlertCond AlertWhen
        {
            get; set;
        }

        public string Text
        {
            get; set;
        }

        public string TextPrefixForAllAlarms
        {
            get; set;
        }

        public string Source
        {
            get; set;
        }

        public string DefaultSeverity
        {
            get; set;
        }

        public AlarmConfig()
        {
            // The list starts empty rather than null, so entries can be added right after
            // construction.
            this.ThresholdAndSeverityList = new List<AdminThresholdAndSeverity>();
        }
    }

    public class AdminThresholdAndSeverity
    {
        /// <summary>
        /// Kept as text; nothing in these classes parses it.
        /// </summary>
        public string Threshold
        {
            get; set;
        }

        public ESeverityType Severity
        {
            get; set;
        }

        public AdminThresholdAndSeverity()
        {
        }
    }
}
