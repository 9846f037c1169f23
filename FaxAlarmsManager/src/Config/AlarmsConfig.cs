/*
 * Holds at most one AlarmConfig per FaxAlarmType, since the types are dictionary keys; the
 * constructor starts it empty.
 */
using System.Collections.Generic;
using FaxAlarmsManager.Model.Rest;

namespace FaxAlarmsManager.Config
{
    public class AlarmsConfig
    {
        public Dictionary<FaxAlarmType, AlarmConfig> AdminAlarms { get; set; }

        public AlarmsConfig()
        {
            AdminAlarms = new Dictionary<FaxAlarmType, AlarmConfig>();
        }
    }
}
