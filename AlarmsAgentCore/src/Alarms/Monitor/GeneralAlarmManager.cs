using System;

namespace AlarmsAgent.Core.Alarms.Monitor
{
    /// <summary>
    /// General alarms have no check of their own and no entry in the alarms file: the manager is
    /// always started and only tracks whether it is on.
    /// </summary>
    public class GeneralAlarmManager : AlarmMonitor
    {
        public GeneralAlarmManager()
            : base(System.Threading.Timeout.InfiniteTimeSpan)
        {
        }

        public override void SetOnOff(bool isOn)
        {
        }

        protected override void Check()
        {
        }
    }
}
