/*
 * Admits or turns away each incoming audio/video call for one endpoint and holds the application
 * context that subclasses and call sessions read through it. The constructor takes the
 * application, its database context and its alarms manager from the endpoint manager, and creates
 * one IvrCallSessionManager bound to this endpoint. Subclasses start and stop the endpoint, assign
 * _endpoint, and supply the destination conversions and per-session database lookup that sessions
 * call back into.
 */
using System;
using System.Threading.Tasks;
using Ivr.Common.Extensions;
using Ivr.Helpers;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using NLog;

namespace Ivr.Platform
{
    /// <summary>
    /// Base of the SIP and Lync call-receive endpoints. Incoming audio/video calls arrive in
    /// AvCallReceived, which admits them and starts an AvCallReceiveSession for each.
    /// </summary>
    internal abstract class CallReceiveEndpointBase
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        protected EndpointMgrBase _endpointMgr;
        protected string _ownerUri;
        protected LocalEndpoint _endpoint;
        protected Application _theApp;
        protected DbServices.Context _dbContext;
        protected AlarmsManager _alarmsManager;
        protected bool _stopRequested;
        private readonly IvrCallSessionManager _ivrCallSessionManager;

        public EndpointMgrBase EndpointMgr { get { return _endpointMgr; } }
        public string OwnerUri { get { return _ownerUri; } }
        public Application IvrApplication { get { return _theApp; } }
        public DbServices.Context DbContext { get { return _dbContext; } }
        public IvrCallSessionManager IvrCallSessionManager { get { return _ivrCallSessionManager; } }

        protected CallReceiveEndpointBase(EndpointMgrBase endpointMgr, string ownerUri)
        {
            _endpointMgr = endpointMgr;
            _ownerUri = ownerUri;
            // App reads the platform's App through the manager, so the manager and its platform
            // must already be set up when an endpoint is built.
            _theApp = endpointMgr.App;
            _dbContext = _theApp.DbContext;
            _alarmsManager = _theApp.AlarmsManager;
            // This runs before the subclass constructor, so the session manager receives an
            // endpoint whose subclass fields are still unset.
            _ivrCallSessionManager = new IvrCallSessionManager(this);
        }

        public LocalEndpoint GetEndpoint()
        {
            // Null until a subclass assigns _endpoint.
            return _endpoint;
        }

        /// <summary>
        /// An INVITE with Replaces for a call of a running session goes to that session's B2B.
        /// Other calls are declined until the application allows incoming calls and while the
        /// licence has no free concurrent call; otherwise a new session starts.
        /// </summary>
        protected void AvCallReceived(object sender, CallReceivedEventArgs<AudioVideoCall> e)
        {
            AvCallReceiveSession session;
            // The Replaces check comes first, so an INVITE aimed at a running session is never
            // declined by the admission checks below and takes no licence slot.
            if (AvCallReceiveSession.TryGetSessionWithCallToReplaceViaB2b(e, out session))
            {
                session.HandleInviteWithReplacesViaB2b(e);
                return;
            }

            if (!_theApp.AllowIncomingCalls)
            {
                DeclineCall(e.Call, IvrReasons.IvrStartingOrTerminating, "IVR is starting or terminating");
                return;
            }

            // Checked after AllowIncomingCalls, so a call declined during start or shutdown never
            // takes a licensed concurrent call.
            if (!_theApp.LicenseCheck.TryAddLicensedConcurrentCall(e.Call))
            {
                DeclineCall(e.Call, IvrReasons.IvrNoConcurrentCallLicense, "No free licensed concurrent call");
                return;
            }

            try
            {
                session = new AvCallReceiveSession(_ivrCallSessionManager, e);
                session.Start();
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "'{0}' error starting call session", _ownerUri);
                // The returned task is discarded, so this handler does not wait for the call to be
                // terminated.
                _ = e.Call.TerminateAsync(IvrReasons.IvrCallSessionStartFail, ex.Message);
            }
        }

        private void DeclineCall(Call call, IvrReasons reason, string message)
        {
            log.Warn("'{0}' declining incoming call: {1}", _ownerUri, message);
            try
            {
                // 503 is the SIP Service Unavailable response; the IVR reason travels with it. A
                // failure to decline is only logged, so it does not escape the event handler.
                call.DeclineWithReason(503, reason, message);
            }
            catch (Exception ex)
            {
                log.WarnException("Error declining call", ex);
            }
        }

        public abstract Task StartAsync();
        public abstract Task StopAsync();
        public abstract Ivr.ServiceModel.Types.TableIvr GetDbIvr(AvCallReceiveSession session);
        public abstract void ImpersonateIncomingCall(AvCallReceiveSession session, string displayName);
        public abstract string FixDestUri(string dest, string callerFromUri);
        public abstract string ConvertDestinationToSipUri(string dest);
        public abstract string NormalizeDestination(string destination);
    }
}
