/*
 * Alarm category and severity enums; ESeverityType is numbered from Cleared = 0 up to Critical =
 * 5.
 */
namespace FaxAlarmsManager.Model.Rest
{
    public enum EAlarams
    {
        PerformanceCounters,
        EventLogs,
        EventLogsPastHours,
        Services,
        GeneralAlarms
    }

    public enum ESeverityType
    {
        Cleared,
        Indeterminate,
        Warning,
        Minor,
        Major,
        Critical
    }
}
