/*
 * Keeps a single UCMA UserEndpoint registered for the owner SIP URI so it can take incoming
 * audio/video calls and publish presence as an automated service. StartAsync walks the tasks
 * yielded by GetUserEndpointEstablishTasks. That iterator resolves SIP TLS SRV records for the
 * owner's host, tries each candidate settings object, and then publishes presence, stops, or waits
 * and retries. Registration events record the current server, port and primary-pool flag, and
 * UpdateDb writes changes to the endpoint's database row. StopAsync sets _stopRequested, deletes
 * presence, then terminates. An unexpected Terminated state restarts the endpoint through
 * StartAsync unless the app is terminating or a stop was requested. The endpoint also converts and
 * normalizes dial destinations using its domain, phone context and location-profile rules.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using NLog;
using Ivr.Common.Extensions;
using Ivr.Helpers;
using Ivr.ServiceModel.Types;
using Ivr.Common;
using System.Collections;
using System.Threading.Tasks;
using System.Diagnostics;
using Ivr.Util;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;


namespace Ivr.Platform.Lync
{
    class LyncCallReceiveEndpoint : CallReceiveEndpointBase
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by every instance in the process: a run of GetUserEndpointEstablishTasks adds one
        /// on its first establish failure and removes one on a later success, and
        /// HandleUserEndpointFailure is passed whether the count is zero.
        /// </summary>
        private static int _numOfFailedEndpoints = 0;

        /// <summary>
        /// Pool strings in "server:port" form; UpdateDb replaces them with the value it writes to
        /// the database row.
        /// </summary>
        private string _dbPrimaryPool;
        private string _dbBackupPool;
        /// <summary>
        /// Last UserServicesState reported by registration events; None values are ignored, so once
        /// set it keeps the last real state.
        /// </summary>
        private ServiceState _userServiceState;
        /// <summary>
        /// Taken from the is-connected-to-primary parameter of a presence-state header; it decides
        /// whether UpdateDb writes PrimaryPool or BackupPool.
        /// </summary>
        private bool _isConnectedToPrimary;
        /// <summary>
        /// Server and port of the last Registered event, compared with each new registration to
        /// detect a move to another server.
        /// </summary>
        private string _currentServer;
        private int _currentPort;
        private bool _isPresenceManager;
        /// <summary>
        /// Null after a successful establish; after a failure it holds the exception message, plus
        /// SIP response details for register and failure-response errors.
        /// </summary>
        private string _lastError;
        /// <summary>
        /// Counts the waits between establish attempts over the endpoint's lifetime, including
        /// restarts.
        /// </summary>
        private int _retries;

        public string DbPrimaryPool { get { return _dbPrimaryPool; } }
        public string DbBackupPool { get { return _dbBackupPool; } }
        public ServiceState UserServiceState { get { return _userServiceState; } }
        public string CurrentServer { get { return _currentServer; } }
        public int CurrentPort { get { return _currentPort; } }
        public bool IsConnectedToPrimary { get { return _isConnectedToPrimary; } }

        public bool IsPresenceManager 
        {
            get
            {
                return _isPresenceManager;
            }

            set
            {
                _isPresenceManager = value;
            }
        }
        public string LastError { get { return _lastError; } }
        public int Retries { get { return _retries; } }

        public LyncCallReceiveEndpoint(LyncEndpointMgr ivrEndpointMgr, string ownerUri, string dbPrimaryPool, string dbBackupPool)
            :base(ivrEndpointMgr, ownerUri)
        {
            _dbPrimaryPool = dbPrimaryPool;
            _dbBackupPool = dbBackupPool;
            _userServiceState = ServiceState.None;
        }


        /// <summary>
        /// The returned task completes when the establish iterator ends, whether by success or by
        /// giving up. A failure in the iterator, or a synchronous throw while starting it, faults
        /// the task and calls StopAsync. StopAsync sets _stopRequested, so the resulting
        /// termination does not trigger another restart.
        /// </summary>
        public override Task StartAsync()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            try
            {
                log.Info("Initializing user endpoint '{0}", _ownerUri);
                // Task.Factory.Iterate resumes the iterator only after each yielded task finishes,
                // so flags set in one step's continuation are visible to the next step.
                Task.Factory.Iterate(GetUserEndpointEstablishTasks()).ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        log.WarnException(t.Exception, "Error running user endpoint '{0}' establish tasks", _ownerUri);
                        tcs.TrySetException(t.Exception);
                        StopAsync();
                    }
                    else
                        tcs.TrySetResult(true);
                });
            }
            catch(Exception ex)
            {
                log.WarnException(ex, "Error starting user endpoint '{0}' establish tasks", _ownerUri);
                tcs.TrySetException(ex);
                StopAsync();
            }

            return tcs.Task;
        }

        /// <summary>
        /// Yields the establish steps in order. The steps are: DNS SRV lookup, establish for each
        /// candidate settings object, then presence publish on success or terminate on failure,
        /// then a randomized wait. When the candidates are used up without stopping, the outer loop
        /// resolves DNS again and starts over. The iterator ends only on success, on a
        /// non-retryable error, or when an exception escapes to Iterate.
        /// </summary>
        private IEnumerable<Task> GetUserEndpointEstablishTasks()
        {
            DnsSrvCachedResolver dnsSrvResolver = _endpointMgr.App.DnsSrvCachedResolver;
            // stop ends the iterator; success chooses between publishing and tearing down;
            // bHasFailure makes sure this run adds at most one to the shared failure count and
            // removes it only if it added it.
            bool stop = false;
            bool success = false;
            bool bHasFailure = false;

            SipUriParser parser = new SipUriParser(_ownerUri);

            string host = parser.Host;

            while (true)
            {
                // A new list on each pass; if the SRV lookup faults, the continuation logs and
                // returns, and the enumerator gets an empty list.
                List<SrvRecordCacheEntry> dnsSrvList = new List<SrvRecordCacheEntry>();
                yield return dnsSrvResolver.ResolveAndSortAsync(parser.Host, "_sipinternaltls._tcp.").ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        log.WarnException(t.Exception, "DNS SRV resolve error for '{0}'", host + "_sipinternaltls._tcp.");
                        return;
                    }

                    dnsSrvList.AddRange(t.Result);
                });

                // Each settings object from the enumerator gets a new UserEndpoint, so an endpoint
                // that failed is never reused for the next candidate.
                UserEndpointSettinngsEnumerator settingsEnum = new UserEndpointSettinngsEnumerator(this, dnsSrvList);
                foreach (UserEndpointSettings settings in settingsEnum.GetNextUserEndpointSettings())
                {
                    settings.AutomaticPresencePublicationEnabled = true;

                    // Remote presence subscriptions are limited to the "state" category only.
                    settings.Presence.RemotePresenceSubscriptionCategories.Clear();
                    settings.Presence.RemotePresenceSubscriptionCategories.Add("state");

                    _endpoint = new UserEndpoint(_theApp.LyncPlatform.CollaborationPlatform, settings);


                    // Handlers are attached before EstablishAsync so registration and state events
                    // raised during establishment are handled.
                    RegisterEvents(_endpoint, true);
                    IEnumerable<SignalingHeader> extraHeaders = PlatformBase.GetExtraHeaders();

                    // Sorts the outcome into three cases. Success sets stop and success.
                    // RegisterException and any unrecognized exception set stop, so there is no
                    // retry. FailureResponseException and RealTimeException leave stop false, so
                    // the loop waits and tries the next candidate.
                    yield return _endpoint.EstablishAsync(extraHeaders)
                        .ContinueWith(t =>
                        {
                            if (t.Exception == null)
                            {
                                log.Info("User endpoint '{0}', telUri: '{1}', '{2}' established OK",
                                    _ownerUri, _endpoint.OwnerPhoneUri, _endpoint.OwnerDisplayName);
                                _lastError = null;
                                stop = true;
                                success = true;

                                // Only a run that previously counted a failure removes it again,
                                // so the shared count is not decremented twice by one endpoint.
                                if (bHasFailure)
                                {
                                    _numOfFailedEndpoints--;
                                    _alarmsManager.HandleUserEndpointFailure(_numOfFailedEndpoints == 0);
                                }
                            }
                            else
                            {
                                success = false;
                                if (!bHasFailure)
                                {
                                    _numOfFailedEndpoints++;
                                    _alarmsManager.HandleUserEndpointFailure(_numOfFailedEndpoints == 0);
                                }

                                bHasFailure = true;
                                // Flatten unwraps nested AggregateExceptions, so the type checks
                                // below see the first underlying exception.
                                var e = t.Exception.Flatten().InnerException;
                                _lastError = e.Message;
                                if (e is RegisterException)
                                {
                                    stop = true;
                                    RegisterException regEx = e as RegisterException;
                                    regEx.WarnException("Fatal error establishing UserEndpoint '{0}' ({1}). Will **NOT** retry", _ownerUri, regEx.DeregisterReason);
                                    _lastError += string.Format("\n{0} {1}. Reason: {2} {3}", 
                                        regEx.ResponseData.ResponseCode, regEx.ResponseData.ResponseText, regEx.DeregisterReason, regEx.DiagnosticInformation.ToString());
                                }
                                else if (e is FailureResponseException)
                                {
                                    FailureResponseException frEx = e as FailureResponseException;
                                    frEx.WarnException("Error establishing UserEndpoint '{0}'. Will retry", _ownerUri);
                                    _lastError += string.Format("\n{0} {1}. {2}", frEx.ResponseData.ResponseCode, frEx.ResponseData.ResponseText, frEx.DiagnosticInformation.ToString());
                                }
                                else if (e is RealTimeException)
                                {
                                    log.WarnException(e, "Error establishing UserEndpoint '{0}'. Will retry", _ownerUri);
                                }
                                else
                                {
                                    stop = true;
                                    log.WarnException(e, "Error establishing UserEndpoint '{0}'. Will **NOT** retry", _ownerUri);
                                }
                            }
                        });


                    // success was set by the continuation above, which has already run because
                    // Iterate waits for the yielded task.
                    if (success)
                    {
                        yield return PublishPresenceAsync(false)
                            .ContinueWith(t =>
                            {
                                if (t.Exception != null)
                                {
                                }
                            });
                    }
                    else
                    {
                        // Handlers are detached before TerminateAsync so the Terminated state of
                        // this discarded endpoint does not reach EndpointStateChanged and start
                        // another StartAsync.
                        RegisterEvents(_endpoint, false);
                        yield return _endpoint.TerminateAsync();
                    }


                    // Stopping here also skips any remaining candidates from the enumerator.
                    if (stop)
                    {
                        yield break;
                    }

                    Random randomGenerator = new Random();
                    // Next(10) returns 0 to 9, so the wait is 30 to 39 seconds; for example, a
                    // draw of 4 gives 34 seconds. The wait comes after each failed candidate, not
                    // only after a full pass.
                    int waitSeconds = 30 + randomGenerator.Next(10);
                    log.Debug("Waiting {0} seconds before next UserEndpoint '{1}' start retry", waitSeconds, _ownerUri);
                    yield return AsyncSleeper.SleepAsync(TimeSpan.FromSeconds(waitSeconds));
                    _retries++;
                }
            }
        }

        /// <summary>
        /// Handles registration events from the inner SipEndpoint. On Registered it records the
        /// server, port and primary flag and updates the database when any of them changed. In
        /// other states it only logs service-state transitions.
        /// </summary>
        private void RegistrationStateChanged(object sender, RegistrationStateChangedEventArgs e)
        {
            SipEndpoint endpoint = sender as SipEndpoint;
            if (e.PreviousState != e.State || _userServiceState != e.UserServicesState)
            {
                log.Debug("RegistrationStateChanged, user endpoint - '{0}', PreviousState - '{1}',State - '{2}',previous userServiceState - '{3}', current userServiceState '{4}'",
                    endpoint.OwnerUri, e.PreviousState, e.State, _userServiceState, e.UserServicesState);
            }

            var oldState = _userServiceState;
            // A None service state does not overwrite the stored one, so the comparison below
            // still has the last real value.
            if (e.UserServicesState != ServiceState.None)
                _userServiceState = e.UserServicesState;

            if (e.State == RegistrationState.Registered)
            {
                bool oldIsConnectedToPrimary = _isConnectedToPrimary;
                bool isConnectedToPrimaryHeaderFound;
                // If the headers are absent or have no is-connected-to-primary parameter, the
                // previous flag is kept.
                if (e.MessageData != null && e.MessageData.SignalingHeaders != null &&
                    TryGetIsConnectedToPrimaryFlag(e.MessageData.SignalingHeaders, out isConnectedToPrimaryHeaderFound))
                {
                    _isConnectedToPrimary = isConnectedToPrimaryHeaderFound;
                }
                // Updates the database only when the server, the port or the primary flag differs
                // from the last registration, so repeated registrations to the same place cause no
                // writes.
                if (endpoint.Server != _currentServer ||
                    endpoint.ServerPort != _currentPort ||
                    oldIsConnectedToPrimary != _isConnectedToPrimary)
                {
                    int oldPort = _currentPort;
                    string oldServer = _currentServer;
                    _currentServer = endpoint.Server;
                    _currentPort = endpoint.ServerPort;
                    UpdateDb();

                    if (e.UserServicesState == ServiceState.Unavailable)
                    {
                        log.Warn("User endpoint'{0}' changed registration to '{1}:{2}' is-primary: {3}, ({4}). UserServicesState is Unavailable!",
                                endpoint.OwnerUri, endpoint.Server, endpoint.ServerPort, _isConnectedToPrimary, e.Reason);

                    }
                    else
                    {
                        log.Info("User endpoint '{0}' changed registration to '{1}:{2}' is-primary: {3}, ({4}). UserServicesState is {5}",
                            endpoint.OwnerUri, endpoint.Server, endpoint.ServerPort, _isConnectedToPrimary, e.Reason, e.UserServicesState);
                    }
                }

            }
            else if (_userServiceState != ServiceState.None && _userServiceState != oldState)
            {
                if (_userServiceState == ServiceState.Active)
                {
                    log.Info("User endpoint '{0}' UserServicesState changed to '{1}'", _ownerUri, _userServiceState);
                }
                else
                {
                    log.Warn("User endpoint '{0}' UserServicesState changed to '{1}'", _ownerUri, _userServiceState);
                }
            }
        }

        /// <summary>
        /// Finds the endpoint's row by SipUri and writes "server:port" into PrimaryPool or
        /// BackupPool, depending on the primary flag. For example, server S on port 5061 while
        /// connected to primary sets PrimaryPool to "S:5061" if the row held something else. Errors
        /// are logged and not rethrown, so the registration event handler that calls this does not
        /// throw.
        /// </summary>
        private void UpdateDb()
        {
            try
            {
                IvrUserEndpoint dbUriInfo = _dbContext.GetAllIvrUserEndpoints().FirstOrDefault(e => e.SipUri == _ownerUri);

                if (dbUriInfo == null)
                {
                    log.Error("Trying to update DB IvrUserEndpoint '{0}' but not found in DB", _ownerUri);
                    return;
                }
                // Built from _currentServer and _currentPort, which the caller sets just before
                // calling UpdateDb.
                string newPoolSip = string.Format("{0}:{1}", _currentServer, _currentPort);
                // Get update of DB
                if (_isConnectedToPrimary)
                {
                    string currentPool = dbUriInfo.PrimaryPool;
                    if (newPoolSip != currentPool)
                    {
                        dbUriInfo.PrimaryPool = newPoolSip;
                        log.Info("Updating DB PrimaryPool for '{0}' to '{1}'", _ownerUri, newPoolSip);
                        _dbContext.UpdateIvrUserEndpoint(dbUriInfo);
                        _dbPrimaryPool = newPoolSip;
                    }
                }
                else
                {
                    string currentPool = dbUriInfo.BackupPool;
                    if (newPoolSip != currentPool)
                    {
                        dbUriInfo.BackupPool = newPoolSip;
                        log.Info("Updating DB BackupPool for '{0}' to '{1}'", _ownerUri, newPoolSip);
                        _dbContext.UpdateIvrUserEndpoint(dbUriInfo);
                        _dbBackupPool = newPoolSip;
                    }
                }

            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error updating DB IvrUserEndpoint for '{0}'", _ownerUri);
            }

        }

        /// <summary>
        /// Publishes EndpointOnline state together with a contact card marking the owner as an
        /// automated "autoattendant" service. With deletePresence true, the same categories are
        /// published and then deleted. Failures are logged and fault the returned task. Throws
        /// synchronously when no endpoint exists.
        /// </summary>
        private Task PublishPresenceAsync(bool deletePresence)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            if(_endpoint == null)
                throw new ArgumentNullException("Cannot publish presence. User endpoint '{0}' not initialized", _ownerUri);

            PresenceState presenceState = PresenceState.EndpointOnline;
            ContactCard contactCard = new ContactCard(5);
            contactCard.IsAutomatedService = true;
            contactCard.PresentityType = "autoattendant";
            contactCard.Description = "Dorbevio IVR application"; 

            // Both categories go in one collection, so each publish or delete call covers them
            // together.
            PresenceCategory[] categoryItems = new PresenceCategory[] { presenceState, contactCard };
            try
            {
                Task.Factory.Iterate(GetPublishTasks(categoryItems, deletePresence))
                .ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        log.WarnException(t.Exception, "User endpoint '{0}' presence publish/delete error", _ownerUri);
                        tcs.TrySetException(t.Exception);
                    }
                    else
                        tcs.TrySetResult(true);
                });
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "User endpoint '{0}' start presence publish/delete error", _ownerUri);
                tcs.TrySetException(ex);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Always publishes first; the delete runs only for deletePresence and only after the
        /// publish task finishes.
        /// </summary>
        private IEnumerable<Task> GetPublishTasks(ICollection<PresenceCategory> categoryItems, bool deletePresence)
        {
            yield return _endpoint.LocalOwnerPresence.PublishPresenceAsync(categoryItems);

            if (deletePresence)
            {
                yield return _endpoint.LocalOwnerPresence.DeletePresenceAsync(categoryItems);
            }
        }

        /// <summary>
        /// Completes at once when there is no endpoint. Otherwise it sets _stopRequested before
        /// anything else so the coming Terminated event does not restart the endpoint. It then
        /// deletes presence and terminates. A presence failure is logged, and the endpoint is still
        /// terminated.
        /// </summary>
        public override Task StopAsync()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            if (_endpoint != null)
            {
                _stopRequested = true;

                try
                {
                    PublishPresenceAsync(true)
                    .ContinueWith(t =>
                    {
                        if (t.Exception != null)
                        {
                            log.WarnException(t.Exception, "User endpoint '{0}' delete presence error", _ownerUri);
                        }

                        try
                        {
                            _endpoint.TerminateAsync()
                                .ContinueWith(t2 => 
                                {
                                    if (t2.Exception == null)
                                    {
                                        log.Info("User endpoint '{0}' terminated OK", _ownerUri);
                                        tcs.TrySetResult(true);
                                    }
                                    else
                                    {
                                        log.WarnException(t2.Exception, "User endpoint '{0}' TerminateAsync error ??", _ownerUri);
                                        tcs.TrySetException(t2.Exception);
                                    }
                                });
                        }
                        catch (Exception ex)
                        {
                            log.WarnException(ex, "User endpoint '{0}' start TerminateAsync error ??", _ownerUri);
                            tcs.TrySetException(ex);
                        }
                    });
                }
                catch (Exception ex)
                {
                    log.WarnException(ex, "User endpoint '{0}' start delete presence error", _ownerUri);
                    _endpoint.TerminateAsync().ContinueWith(t2 =>
                    {
                        if (t2.Exception == null)
                        {
                            log.Info("User endpoint '{0}' terminated OK", _ownerUri);
                            tcs.TrySetResult(true);
                        }
                        else
                        {
                            log.WarnException(t2.Exception, "User endpoint '{0}' TerminateAsync error ??", _ownerUri);
                            tcs.TrySetException(t2.Exception);
                        }
                    });
                }
            }
            else
                tcs.TrySetResult(true);

            return tcs.Task;
        }

        /// <summary>
        /// Attaches or detaches the same five handlers, including the registration handler on the
        /// inner SipEndpoint. The detach with false is needed before an endpoint is discarded so
        /// its later events do not reach this instance.
        /// </summary>
        void RegisterEvents(LocalEndpoint endpoint, bool enable)
        {
            SipEndpoint sipEndpoint = endpoint.InnerEndpoint as SipEndpoint;

            if (enable)
            {
                endpoint.StateChanged += new EventHandler<LocalEndpointStateChangedEventArgs>(EndpointStateChanged);
                endpoint.RegisterForIncomingCall<AudioVideoCall>(AvCallReceived);
                sipEndpoint.RegistrationStateChanged += new EventHandler<RegistrationStateChangedEventArgs>(RegistrationStateChanged);
                endpoint.RepublishingRequired += new EventHandler<RePublishingRequiredEventArgs>(RepublishingRequired);
                endpoint.LocalOwnerPresence.SubscriptionStateChange += new EventHandler<PresenceSubscriptionStateChangedEventArgs>(LocalOwnerPresence_SubscriptionStateChange);
            }
            else
            {
                endpoint.StateChanged -= new EventHandler<LocalEndpointStateChangedEventArgs>(EndpointStateChanged);
                endpoint.UnregisterForIncomingCall<AudioVideoCall>(AvCallReceived);
                sipEndpoint.RegistrationStateChanged -= new EventHandler<RegistrationStateChangedEventArgs>(RegistrationStateChanged);
                endpoint.RepublishingRequired -= new EventHandler<RePublishingRequiredEventArgs>(RepublishingRequired);
                endpoint.LocalOwnerPresence.SubscriptionStateChange -= new EventHandler<PresenceSubscriptionStateChangedEventArgs>(LocalOwnerPresence_SubscriptionStateChange);
            }
        }

        /// <summary>
        /// Subscribing and Subscribed, or any change while the app is terminating or a stop was
        /// requested, are logged at debug level; other subscription states are warnings.
        /// </summary>
        private void LocalOwnerPresence_SubscriptionStateChange(object sender, PresenceSubscriptionStateChangedEventArgs e)
        {
            LogLevel level = e.State == CollaborationSubscriptionState.Subscribing ||
                e.State == CollaborationSubscriptionState.Subscribed ||
                _endpointMgr.Platform.App.IsTerminating || _stopRequested ?
                LogLevel.Debug : LogLevel.Warn;

            log.Log(level, "User endpoint '{0}' LocalOwnerPresence state change {1} --> {2}",
                _ownerUri, e.PreviousState, e.State);
        }

        /// <summary>
        /// Republishes the full category set even for a partial republish; the returned task is not
        /// awaited, and failures are only logged inside PublishPresenceAsync.
        /// </summary>
        private void RepublishingRequired(object sender, RePublishingRequiredEventArgs e)
        {
            log.Info("'{0}' RepublishingRequired. PartialRepublish: {1}. Republishing...",
                _ownerUri, e.PartialRepublish);

            PublishPresenceAsync(false);
        }

        /// <summary>
        /// On Terminated, detaches the handlers and calls StartAsync again unless a stop is in
        /// progress. The new StartAsync builds a fresh UserEndpoint, so the terminated one is not
        /// reused.
        /// </summary>
        void EndpointStateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            UserEndpoint endpoint = sender as UserEndpoint;

            // Terminations during a requested stop or app shutdown are logged at info level;
            // terminations that lead to a restart are warnings.
            LogLevel level = (e.State == LocalEndpointState.Establishing ||
                e.State == LocalEndpointState.Established ||
                !RestartOnTermination()) ?
                LogLevel.Info : LogLevel.Warn;

            log.Log(level, "User endpoint '{0}' state change {1} --> {2} (Reason: {3})",
                endpoint.OwnerUri, e.PreviousState, e.State, e.Reason);

            if (e.State == LocalEndpointState.Terminated)
            {
                RegisterEvents(endpoint, false);
                if(_endpoint != null && RestartOnTermination())
                {
                    log.Warn("Unexpected termination of user endpoint '{0}'. Will try to re-establish", endpoint.OwnerUri);
                    StartAsync();
                }
                else
                {
                    log.Info("UserEndpoint '{0}' is now terminated and will *not* be restarted", endpoint.OwnerUri);
                }
            }
        }

        /// <summary>
        /// A restart is allowed only when neither the app is terminating nor a stop was requested
        /// on this endpoint.
        /// </summary>
        private bool RestartOnTermination()
        {
            if (_endpointMgr.Platform.App.IsTerminating || _stopRequested)
                return false;
            return true;
        }

        /// <summary>
        /// Looks for a presence-state header, matched case-insensitively, and reads its
        /// is-connected-to-primary parameter. Returns true when the parameter is present and
        /// non-empty, with the flag true only for "yes" in any case; for example, "no" returns true
        /// with the flag false. A header that fails to parse stops the scan and returns false, as
        /// does a missing parameter.
        /// </summary>
        private static bool TryGetIsConnectedToPrimaryFlag(IEnumerable<SignalingHeader> signalingHeaders, out bool isConnectedToPrimary)
        {
            foreach (SignalingHeader header in signalingHeaders)
            {
                if (header.Name.Equals("presence-state", StringComparison.OrdinalIgnoreCase))
                {
                    SignalingHeaderParser parser;
                    try
                    {
                        parser = new SignalingHeaderParser(header);
                    }
                    catch (Exception ex)
                    {
                        log.WarnException("Error parsing 'presence-state' header", ex);
                        break;
                    }

                    StringDictionary parameters = parser.GetParameters();
                    if (parameters != null)
                    {
                        string isConnStr = parameters["is-connected-to-primary"];
                        if (!string.IsNullOrEmpty(isConnStr))
                        {
                            isConnectedToPrimary = isConnStr.Equals("yes", StringComparison.OrdinalIgnoreCase);
                            return true;
                        }
                    }
                }
            }
            isConnectedToPrimary = false;
            return false;
        }

        /// <summary>
        /// Looks up the IVR row by the endpoint URI the call arrived on.
        /// </summary>
        public override Ivr.ServiceModel.Types.TableIvr GetDbIvr(AvCallReceiveSession session)
        {
            return DbContext.GetIvr(session.EndpointUri);
        }

        /// <summary>
        /// Builds a RealTimeAddress from the destination using the endpoint's default domain and
        /// phone context and returns its string form. Empty input or a missing endpoint throws;
        /// every error is logged and rethrown to the caller.
        /// </summary>
        public override string ConvertDestinationToSipUri(string dest)
        {
            try
            {
                if (string.IsNullOrEmpty(dest))
                    throw new ArgumentException("Null/empty dest");
                if (_endpoint == null)
                    throw new InvalidOperationException("endpoint not initialized");

                RealTimeAddress rt = new RealTimeAddress(dest, _endpoint.DefaultDomain, _endpoint.PhoneContext);

                return rt.ToString();
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Failed to convert '{0}' to SIP URI", dest);
                throw;
            }
        }

        /// <summary>
        /// Returns the destination unchanged and ignores callerUri.
        /// </summary>
        public override string FixDestUri(string dest, string callerUri)
        {
            return dest;
        }

        /// <summary>
        /// Does nothing for this endpoint type.
        /// </summary>
        public override void ImpersonateIncomingCall(AvCallReceiveSession session, string displayName)
        {
            return;
        }

        /// <summary>
        /// Phone URIs are reduced to their opaque part, other SIP URIs are returned unchanged, and
        /// strings that do not parse as URIs are treated as raw numbers. The location profile's
        /// rules are tried in order, and the first one whose regex changes the string wins. For
        /// example, pattern ^(\d{4})$ with translation +100$1 turns "1234" into "tel:+1001234".
        /// When no rule applies, or on any error, the original destination is returned.
        /// </summary>
        public override string NormalizeDestination(string destination)
        {
            if(string.IsNullOrEmpty(destination))
                throw new ArgumentException("null/empty destination");

            SipUriParser sipUri;
            string dest = destination;
            if (SipUriParser.TryParse(destination, out sipUri))
            {
                if (sipUri.IsPhoneUri())
                {
                    dest = sipUri.OpaquePart;
                }
                else
                    return destination; // Currently we can only normalize destinations that are phone numbers and not anything else (extension, sip-uri or username)
            }

            try
            {
                // Needs an established endpoint; a null _endpoint or missing provisioning data
                // throws here and ends up in the catch, which returns the destination as given.
                ProvisioningData provisioningData = _endpoint.GetProvisioningData();
                if (provisioningData == null)
                    throw new ArgumentNullException("provisoiningData");
                LocationProfileConfiguration profile = provisioningData.LocationProfileConfiguration;
                if (profile == null)
                    throw new ArgumentNullException("LocationProfileConfiguration");

                System.Collections.ObjectModel.Collection<NormalizationRule> normalizationRules =
                    provisioningData.LocationProfileConfiguration.NormalizationRules;
                if (normalizationRules == null)
                    throw new ArgumentNullException("NormalizationRules");

                foreach (NormalizationRule rule in normalizationRules)
                {
                    // Rules missing a pattern or a translation are skipped.
                    if ( (rule.Pattern != null) && (rule.Translation != null) )
                    {
                        string normalized = Regex.Replace(dest, rule.Pattern, rule.Translation);
                        // object.Equals compares the two strings by value, so a rule counts as
                        // matching only if it changed the text.
                        if (!object.Equals(dest, normalized))
                        {
                            log.Debug("Normalized '{0}' --> '{1}' using '{2}'",
                                dest, normalized, profile.Name);
                            return "tel:" + normalized;
                        }
                    }
                }
                log.Warn("No normalization rule found for destination '{0}' in location profile '{1}'. Passing as-is",
                    destination, profile.Name);
                return destination;
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error normalizing destination '{0}'", destination);
                return destination;
            }
        }
    }
}
