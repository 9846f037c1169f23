using System;

namespace AlarmsAgent.Core.Alarms.EventViewer
{
    /// <summary>
    /// Reports how many error entries the Application event log holds for the past hours.
    /// </summary>
    public class EventViewerPastHoursManager : EventViewerManager
    {
        private const int c_PastHours = 24;

        public override void SetOnOff(bool isOn)
        {
            Controller.AlarmsConfig.eventViewerPastHours.isOn = isOn;
        }

        protected override void Check()
        {
            int count = ErrorEntriesSince(DateTime.Now.AddHours(-c_PastHours)).Count;
            if (count > 0)
            {
                log.Warn("Event viewer alarm: {0} errors in the '{1}' log in the past {2} hours", count, c_LogName, c_PastHours);
            }
        }
    }
}
