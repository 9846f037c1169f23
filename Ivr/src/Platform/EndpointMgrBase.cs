using System.Threading.Tasks;

namespace Ivr.Platform
{
    /// <summary>
    /// Base of the SIP and Lync endpoint managers: holds the platform they run on and the system
    /// application endpoint that the subclass starts.
    /// </summary>
    internal abstract class EndpointMgrBase
    {
        protected PlatformBase _platform;
        protected AppEndpointBase _systemAppEndpoint;

        public PlatformBase Platform { get { return _platform; } }
        public Application App { get { return _platform.App; } }

        protected EndpointMgrBase(PlatformBase platform)
        {
            _platform = platform;
        }

        public abstract Task StartAsync();
        public abstract Task StopAsync();
        public abstract CallReceiveEndpointBase[] GetCallReceiveEndpoints();
        public abstract AppEndpointBase GetSystemAppEndpoint();
    }
}
