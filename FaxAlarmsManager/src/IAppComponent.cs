/*
 * Contract for a named part of the application that can be started and stopped.
 */
namespace FaxAlarmsManager
{
    interface IAppComponent
    {
        string Name { get; }

        void Start();

        void Stop();
    }
}
