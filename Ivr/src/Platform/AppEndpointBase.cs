/*
 * Abstract base for application endpoints: it keeps the endpoint manager given at construction and
 * makes subclasses expose their ApplicationEndpoint and start and stop asynchronously.
 */
using Microsoft.Rtc.Collaboration;
using System.Threading.Tasks;

namespace Ivr.Platform
{
    internal abstract class AppEndpointBase
    {
        protected EndpointMgrBase _endpointMgr;
        public EndpointMgrBase EndpointMgr { get { return _endpointMgr; } }

        public AppEndpointBase(EndpointMgrBase endpointMgr)
        {
            _endpointMgr = endpointMgr;
        }

        public abstract ApplicationEndpoint GetApplicationEndpoint();

        public abstract Task StartAsync();

        public abstract Task StopAsync();

    }

}
