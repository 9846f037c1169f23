/*
 * Registers nothing, because Load is empty, even though Startup's RegisterAssemblyModules still
 * loads it.
 */
using Autofac;


namespace FaxAlarmsManager.WebServerForACS
{
    public class AutofacMainAgentContollersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
        }
    }
}
