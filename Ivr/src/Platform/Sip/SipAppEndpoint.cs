/*
 * Creates the SIP application endpoint that the IVR's call handling sits on and tears it down on
 * request. StartAsync builds the owner URI from this host's DNS name and the collaboration
 * platform's listening port, establishes the endpoint, and stores it only after establishment
 * succeeds, so GetApplicationEndpoint returns null until then. State changes are logged, and the
 * event handlers are detached once the endpoint reaches Terminated. StopAsync raises a flag that
 * turns later state-change logging down to Info, then terminates the stored endpoint if there is
 * one. Incoming non-call messages get a fixed response code.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using Ivr.Helpers;
using NLog;
using Ivr.Common.Extensions;
using Ivr.ServiceModel.Types;

namespace Ivr.Platform.Sip
{
    class SipAppEndpoint : AppEndpointBase
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only after EstablishAsync completes; stays null if start failed or was never called.
        /// </summary>
        private ApplicationEndpoint _appEndpoint;
        private SipInterface _sipInterfaceSettings;
        /// <summary>
        /// Once true, every later state change is logged at Info, so the Terminated transition
        /// caused by StopAsync is not reported as a warning.
        /// </summary>
        private bool _stopRequested;

        public SipInterface SipInterfaceSettings
        {
            get { return _sipInterfaceSettings; }
        }

        public SipAppEndpoint(SipEndpointMgr endpointMgr, SipInterface sipInterfaceSettings)
            : base(endpointMgr)
        {
            _sipInterfaceSettings = sipInterfaceSettings;
        }

        public async override Task StartAsync()
        {
            try
            {
                string fqdn;
                try
                {
                    // Resolves the full DNS name of this machine, which becomes the host part of
                    // the endpoint's owner URI.
                    fqdn = (await Dns.GetHostEntryAsync(Dns.GetHostName())).HostName;
                }
                catch (Exception ex)
                {
                    log.WarnException("Error getting server FQDN", ex);
                    throw;
                }

                ApplicationEndpointSettings endpointSettings =
                    new ApplicationEndpointSettings(string.Format("sip:ivr{0}@{1}",
                        _endpointMgr.Platform.CollaborationPlatform.ActiveListeningIPEndpoint.Port, fqdn));
                endpointSettings.ProvisioningDataQueryDisabled = true;
                endpointSettings.UseRegistration = false;
                endpointSettings.IsDefaultRoutingEndpoint = true;
                endpointSettings.PublishingQoeMetricsDisabled = true;

                ApplicationEndpoint appEndpoint =
                    new ApplicationEndpoint(_endpointMgr.Platform.CollaborationPlatform,
                        endpointSettings);

                // Handlers are attached before establishing so the state transitions made during
                // EstablishAsync are logged too.
                RegisterEvents(appEndpoint, true);
                try
                {
                    var eh = PlatformBase.GetExtraHeaders();
                    await appEndpoint.EstablishAsync(eh);
                    _appEndpoint = appEndpoint;
                }
                catch (Exception ex)
                {
                    log.WarnException(ex, "Error establishing SIP application endpoint: '{0}'", appEndpoint.OwnerUri);
                    throw;
                }
            }
            catch (Exception e)
            {
                // Inner failures are logged and rethrown, so a single failure is logged at both
                // levels before reaching the caller.
                log.WarnException(e, "Error starting SIP application of interface '{0}'", _sipInterfaceSettings.Name);
                throw;
            }
        }

        private void RegisterEvents(ApplicationEndpoint appEndpoint, bool on)
        {
            if (on)
            {
                appEndpoint.StateChanged += AppEndpointStateChanged;
                appEndpoint.InnerEndpoint.MessageReceived += AppEndpointMessageReceived;
            }
            else
            {
                appEndpoint.StateChanged -= AppEndpointStateChanged;
                appEndpoint.InnerEndpoint.MessageReceived -= AppEndpointMessageReceived;
            }
        }

        private void AppEndpointMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            try
            {
                // Only an INFO request without a text body is accepted with 200; every other
                // message type, and INFO carrying text, gets 405. A failure while responding is
                // logged and swallowed so it never propagates out of the event.
                if (e.MessageType == MessageType.Info && !e.HasTextBody)
                    e.SendResponse(200);
                else
                    e.SendResponse(405);
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "SIP AppEndpoint error responding to '{0}' message", e.MessageType);
            }
        }

        private void AppEndpointStateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            LogLevel level = _stopRequested ||
                             e.State == LocalEndpointState.Established ||
                             e.State == LocalEndpointState.Registered
                ? LogLevel.Info
                : LogLevel.Warn;

            var ap = sender as ApplicationEndpoint;
            log.Log(level,
                "Application endpoint '{0}' state changed '{1}' --> '{2}' ({3})",
                ap.OwnerUri, e.PreviousState, e.State, e.Reason);
            // Terminated is final for the endpoint, so both handlers are detached here.
            if (e.State == LocalEndpointState.Terminated)
            {
                RegisterEvents(ap, false);
            }
        }

        public override Task StopAsync()
        {
            _stopRequested = true;
            var aEndpoint = this._appEndpoint;
            if (aEndpoint != null)
            {
                return aEndpoint.TerminateAsync();
            }
            // Nothing was established, so there is nothing to terminate; a completed task lets
            // callers await uniformly.
            return Task.FromResult(true);
        }

        public override ApplicationEndpoint GetApplicationEndpoint()
        {
            return _appEndpoint;
        }
    }
}
