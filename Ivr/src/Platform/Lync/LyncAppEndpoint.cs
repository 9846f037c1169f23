/*
 * Maintains one Lync application endpoint with registration turned on. StartAsync keeps creating
 * and establishing new ApplicationEndpoint instances until one succeeds, then stores it and raises
 * ApplicationEndpointEstablished. While attached, the endpoint's state changes and incoming
 * audio/video calls come to this class. A Terminated state that occurs while the application is
 * not shutting down triggers another StartAsync, so the endpoint restarts itself. StopAsync
 * detaches the handlers before terminating, so a deliberate shutdown is not treated as a failure.
 */
using System;
using System.Collections.Generic;
using Ivr.Common.Extensions;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using NLog;
using System.Threading.Tasks;
using Ivr.Helpers;
using Ivr.Util;

namespace Ivr.Platform.Lync
{
    internal class LyncAppEndpoint : AppEndpointBase
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised after every successful establish, including the ones started by automatic
        /// restarts after an unexpected termination.
        /// </summary>
        public event EventHandler ApplicationEndpointEstablished;

        private ApplicationEndpointSettings _settings;
        /// <summary>
        /// The endpoint currently in use; null until the first StartAsync succeeds. StopAsync and
        /// GetApplicationEndpoint read it, and a stop does not clear it.
        /// </summary>
        private ApplicationEndpoint _applicationEndpoint;
        /// <summary>
        /// Counts terminations seen while the application was not shutting down; it is only
        /// incremented and logged, never reset.
        /// </summary>
        private int _unxpectedTerminations;

        public ApplicationEndpointSettings Settings
        {
            get { return _settings; }
        }

        public LyncAppEndpoint(EndpointMgrBase endpointMgr, ApplicationEndpointSettings settings) : base(endpointMgr)
        {
            _settings = settings;
            // Sets the flag on the settings object the caller passed in, which is then used for
            // every endpoint instance created by the retry loop.
            _settings.UseRegistration = true;
        }

        /// <summary>
        /// Returns only after an EstablishAsync call succeeds. Each failure is logged, reported to
        /// the alarms manager and followed by a wait and a brand-new ApplicationEndpoint, so the
        /// task can run indefinitely while establishing keeps failing.
        /// </summary>
        private async Task<ApplicationEndpoint> EstablishLyncAppEndpointAsync()
        {
            ApplicationEndpoint applicationEndpoint = null;

            int loops = 0;
            while (true)
            {
                loops++;

                // A failed endpoint is never reused; each attempt builds a new instance from the
                // same settings.
                ApplicationEndpoint tmpAppEndpoint = new ApplicationEndpoint(_endpointMgr.Platform.CollaborationPlatform, _settings);
                // Handlers are attached before establishing, so state changes during the attempt
                // are already logged by EndpointStateChanged.
                RegisterEvents(tmpAppEndpoint, true);

                try
                {
                    IEnumerable<SignalingHeader> headers = PlatformBase.GetExtraHeaders();
                    await tmpAppEndpoint.EstablishAsync(headers);
                    // Passing true reports the success to the alarms manager; the catch below
                    // passes false for each failed try.
                    _endpointMgr.App.AlarmsManager.HandleApplicationEndpointFailure("Application", true);
                    applicationEndpoint = tmpAppEndpoint;
                    break;
                }
                catch (Exception ex)
                {
                    log.WarnException(ex, "Error establishing application endpoint. Total tries: {1}. Will retry", Settings.OwnerUri, loops);
                    _endpointMgr.App.AlarmsManager.HandleApplicationEndpointFailure("Application", false);
                }

                // Handlers come off before the failed instance is terminated; otherwise its
                // Terminated state would reach EndpointStateChanged and start a second restart
                // alongside this loop.
                RegisterEvents(tmpAppEndpoint, false);
                try
                {
                    // Try anyway to terminate this endpoint
                    //
                    await tmpAppEndpoint.TerminateAsync();
                }
                catch (Exception ex)
                {
                    log.ErrorException(ex, "Error terminating ApplicationEndpoint '{0}'. Shouldn't happen", Settings.OwnerUri);
                }

                // Small randomization
                //
                Random rnd = new Random();
                // rnd.Next(10) yields 0 to 9, so the wait is 30 to 39 seconds, for example 30 + 7
                // = 37.
                int sleepWait = 30 + rnd.Next(10);

                log.Debug("Waiting {0} seconds before next ApplicationEndpoint '{1}' start retry", sleepWait, Settings.OwnerUri);
                await AsyncSleeper.SleepAsync(TimeSpan.FromSeconds(sleepWait));
            }

            return applicationEndpoint;
        }

        public override async Task StartAsync()
        {
            // Cleared before adding so that repeated calls, such as restarts from
            // EndpointStateChanged, leave a single "state" entry instead of piling up duplicates.
            _settings.Presence.RemotePresenceSubscriptionCategories.Clear();
            _settings.Presence.RemotePresenceSubscriptionCategories.Add("state");

            try
            {
                _applicationEndpoint = await EstablishLyncAppEndpointAsync();

                log.Info("Application endpoint '{0}' established OK", Settings.OwnerUri);

                // Copying the delegate to a local means a subscriber removed between the null
                // check and the call cannot cause a null invocation.
                EventHandler h = ApplicationEndpointEstablished;
                if (h != null)
                {
                    h(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Establish failures are retried inside the loop, so anything that reaches here
                // comes from steps outside its try blocks or from event subscribers. It is logged
                // and rethrown.
                log.ErrorException(ex, "Application endpoint '{0}' establish error", Settings.OwnerUri);
                throw ex;
            }
        }

        public override ApplicationEndpoint GetApplicationEndpoint()
        {
            return _applicationEndpoint;
        }

        /// <summary>
        /// Completes at once with true when no endpoint was ever established. Otherwise the
        /// returned task follows TerminateAsync: it faults with the termination exception, or with
        /// an exception thrown synchronously while starting the termination.
        /// </summary>
        public override Task StopAsync()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            if (_applicationEndpoint != null)
            {
                try
                {
                    // Detaching first keeps the resulting Terminated state from being counted as
                    // unexpected and restarting the endpoint.
                    RegisterEvents(_applicationEndpoint, false);
                    _applicationEndpoint.TerminateAsync().ContinueWith(t =>
                    {
                        if (t.Exception != null)
                        {
                            log.ErrorException(t.Exception, "Application endpoint '{0}' TerminateAsync error ??", Settings.OwnerUri);
                            tcs.TrySetException(t.Exception);
                        }
                        else
                        {
                            log.Info("Application endpoint '{0}' terminated OK", Settings.OwnerUri);
                            tcs.TrySetResult(true);
                        }
                    });
                }
                catch (Exception ex)
                {
                    log.WarnException(ex, "Application endpoint '{0}' BeginTerminate error ??", Settings.OwnerUri);
                    tcs.TrySetException(ex);
                }
            }
            else
            {
                tcs.TrySetResult(true);
            }

            return tcs.Task;
        }


        /// <summary>
        /// Attach and detach must stay paired. Each instance is detached before being terminated on
        /// purpose, and EndpointStateChanged detaches it itself on Terminated.
        /// </summary>
        private void RegisterEvents(ApplicationEndpoint appEndpoint, bool enable)
        {
            if (enable)
            {
                appEndpoint.StateChanged += EndpointStateChanged;
                appEndpoint.RegisterForIncomingCall<AudioVideoCall>(AvCallReceived);
            }
            else
            {
                appEndpoint.StateChanged -= EndpointStateChanged;
                appEndpoint.UnregisterForIncomingCall<AudioVideoCall>(AvCallReceived);
            }
        }

        /// <summary>
        /// Only calls that the session lookup matches to an existing session for B2B replacement
        /// are handled. Any other incoming call is declined with 503 and the
        /// IvrAppEndpointInCallNotAllowed reason.
        /// </summary>
        private void AvCallReceived(object sender, CallReceivedEventArgs<AudioVideoCall> e)
        {
            AvCallReceiveSession session;
            if (!AvCallReceiveSession.TryGetSessionWithCallToReplaceViaB2b(e, out session))
            {
                string reason = "Regular incoming calls to application endpoint not allowed";
                log.Warn(reason);
                try
                {
                    e.Call.DeclineWithReason(503, IvrReasons.IvrAppEndpointInCallNotAllowed, reason);
                }
                catch (Exception ex)
                {
                    log.WarnException("Error declining call", ex);
                }
            }
            else
            {
                log.Info("Application endpoint received incoming call to replace for session '{0}'", session.ToString());

                try
                {
                    session.HandleInviteWithReplacesViaB2b(e);
                }
                catch (Exception ex)
                {
                    string reason = "Error starting b2b call";
                    log.WarnException(reason, ex);
                    // If starting the B2B leg throws, the incoming call is terminated with
                    // IvrB2bStartFail. The termination task is not awaited.
                    e.Call.TerminateAsync(IvrReasons.IvrB2bStartFail, reason);
                }
            }
        }

        /// <summary>
        /// The sender is cast back to an endpoint because this handler serves every instance
        /// created by the retry loop, not only _applicationEndpoint.
        /// </summary>
        private void EndpointStateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            ApplicationEndpoint appEndpoint = sender as ApplicationEndpoint;

            LogLevel level;
            // States other than Establishing and Established are logged as errors unless the whole
            // application is shutting down.
            if (_endpointMgr.Platform.App.IsTerminating || e.State == LocalEndpointState.Establishing || e.State == LocalEndpointState.Established)
            {
                level = LogLevel.Info;
            }
            else
            {
                level = LogLevel.Error;
            }

            log.Log(level, "Application endpoint '{0}' state change {1} --> {2} (Reason: {3})",
                appEndpoint.OwnerUri, e.PreviousState, e.State, e.Reason);

            // unexpected termination: need to recreate the application endpoint
            //
            if (e.State == LocalEndpointState.Terminated)
            {
                // A terminated instance is detached whether or not a restart follows, so it stops
                // receiving calls and state events.
                RegisterEvents(appEndpoint, false);

                if (!_endpointMgr.Platform.App.IsTerminating)
                {
                    _unxpectedTerminations++;

                    log.Warn("Application endpoint '{0}' unexpectedly terminated {1} times. Trying to restart it...",
                        appEndpoint.OwnerUri, _unxpectedTerminations);

                    // Fire-and-forget restart: the handler returns immediately, and the
                    // continuation only logs a failed restart task.
                    StartAsync().ContinueWith(
                        t =>
                        {
                            if (t.Exception != null)
                            {
                                log.WarnException(t.Exception, "Error restarting ApplicationEndpoint");
                            }
                        });

                }
            }
        }

    }
}
