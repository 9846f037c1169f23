/*
 * Starts and stops the two SIP endpoints of the platform in dependency order: first the system
 * application endpoint, then a call-receive endpoint built on that application endpoint. Each is
 * stored only after its start succeeds, and any failure is logged and rethrown to the platform.
 * Stop runs both stops concurrently, and the single receive endpoint is the only one reported to
 * callers.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration;
using NLog;
using Ivr.Common.Extensions;

namespace Ivr.Platform.Sip
{
    class SipEndpointMgr : EndpointMgrBase
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private SipPlatform _sipPlatform;
        /// <summary>
        /// The only call-receive endpoint on this platform; GetCallReceiveEndpoints wraps it in a
        /// one-element array.
        /// </summary>
        private SipCallReceiveEndpoint _theOneAndOnlySipEndpoint;

        public SipPlatform SipPlatform { get { return _sipPlatform; } }

        public SipEndpointMgr(SipPlatform platform)
            : base(platform)
        {
            _sipPlatform = platform;
        }

        public async override Task StartAsync()
        {
            try
            {
                SipAppEndpoint sipAppEndpoint = new SipAppEndpoint(this, _sipPlatform.SipInterfaceSettingAndCert.SipInterface);
                try
                {
                    await sipAppEndpoint.StartAsync();
                    // Stored only after a successful start, because the receive endpoint below is
                    // created from its ApplicationEndpoint.
                    this._systemAppEndpoint = sipAppEndpoint;
                }
                catch (Exception ex)
                {
                    log.WarnException(ex, "Error starting SIP application endpoint of interface '{0}'",
                        _sipPlatform.SipInterfaceSettingAndCert.SipInterface.Name);
                    throw;
                }

                SipCallReceiveEndpoint sipCallReceiveEndpoint =
                    new SipCallReceiveEndpoint(this, _systemAppEndpoint.GetApplicationEndpoint());
                await sipCallReceiveEndpoint.StartAsync();
                this._theOneAndOnlySipEndpoint = sipCallReceiveEndpoint;
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error creating SIP platform application endpoint");
                throw;
            }
        }

        public override Task StopAsync()
        {
            // Both stops start together and the returned task completes when both do; an exception
            // from either surfaces through WhenAll.
            var tasks = new Task[]
            {
                _systemAppEndpoint.StopAsync(),
                _theOneAndOnlySipEndpoint.StopAsync()
            };
            return Task.WhenAll(tasks);
        }

        public override CallReceiveEndpointBase[] GetCallReceiveEndpoints()
        {
            return new CallReceiveEndpointBase[] {_theOneAndOnlySipEndpoint};
        }

        public override AppEndpointBase GetSystemAppEndpoint()
        {
            return _systemAppEndpoint;
        }
    }
}
