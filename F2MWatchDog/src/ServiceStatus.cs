using System.ServiceProcess;
using System.Configuration.Install;
using NLog;
using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// Define service status: properties and start up functions.
    /// </summary>
    public class ServiceStatus : StatusBase
    {
        public ServiceStatus(string service_name)
        {
            // Only the service name is set here; all other state comes from StatusBase.
            ServiceName = service_name;
        } 
    }
}
