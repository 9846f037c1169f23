using System;

namespace AlarmsAgent.Core.Alarms.Monitor
{
    /// <summary>
    /// An alarm monitor: Init starts it, Dispose stops it, and SetOnOff records in the alarms
    /// configuration whether it is switched on.
    /// </summary>
    public interface IAlarm : IDisposable
    {
        bool IsOn();

        void Init();

        void SetOnOff(bool isOn);
    }
}
