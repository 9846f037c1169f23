/*
 * Contract for a named part of the service that is started and stopped, as ServerLogicComp does.
 */
namespace IvrReportsService
{
    interface IAppComponent
    {
        string Name { get; }
        void Start();
        void Stop();
    }
}
