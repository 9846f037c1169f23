/*
 * Names the alarm kinds that key AlarmsConfig.AdminAlarms.
 */
using FaxAlarmsManager.Model.Rest;

namespace FaxAlarmsManager.Config
{
    public enum FaxAlarmType
    {
        LicenseExpiration,
        LicenseViolation,
        FaxResult,
        FaxServerDown,
        FaxChannelTimeout
    }
}
