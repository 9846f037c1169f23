/*
 * Keeps one shared RemotePresenceView, built on the first established Lync call-receive endpoint,
 * and re-raises its presence notifications and subscription state changes through its own events.
 * InitRpv builds the view lazily when AddTargetsAsync first needs it. EndpointStateChanged drops
 * the view when its endpoint terminates and then tries to rebuild it, and both steps bump
 * RpvChangeCount. AddTargetsAsync sets aside phone URIs and targets that fail to parse, then hands
 * the rest to a one-shot PresenceSubscribeHelper. That helper finishes when every target has
 * reported, or fails when its TimerWheel timer expires first. PresenceSubscribePair holds each
 * target's outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ivr.Common.Extensions;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using System.Collections.ObjectModel;
using Microsoft.Rtc.Signaling;
using NLog;

namespace Ivr.Acd
{
    class IvrPresence
    {

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Supplies the endpoint manager that InitRpv searches and the IsTerminating flag that
        /// decides whether a lost view is rebuilt.
        /// </summary>
        private Application _ivrApplication;

        /// <summary>
        /// Null until InitRpv succeeds and again after its endpoint terminates; methods outside
        /// InitRpv read it without the lock, so each copies it to a local before use.
        /// </summary>
        private RemotePresenceView _remotePresenceView;

        private readonly TimerWheel _timerWheel;

        /// <summary>
        /// How long one AddTargetsAsync call waits for all its targets before its task fails with
        /// TimeoutException.
        /// </summary>
        private readonly TimeSpan _timerDuration;

        /// <summary>
        /// Fixed at construction from LyncPlatform.IsStarted; when false, every public method
        /// returns null or does nothing, even if the platform starts later.
        /// </summary>
        private readonly bool _presenceSupported;

        /// <summary>
        /// Incremented once when a view is created and once when it is dropped, so two different
        /// readings of RpvChangeCount mean the view was replaced in between.
        /// </summary>
        private int _rpvChangeCount;

        public int RpvChangeCount { get { return _rpvChangeCount; } }

        /// <summary>
        /// Serialises InitRpv so that concurrent callers create at most one view;
        /// EndpointStateChanged does not take it.
        /// </summary>
        private readonly object _syncRoot = new object();

        public IvrPresence(Application app, TimeSpan timerDuration)
        {
            _ivrApplication = app;
            _timerWheel = app.TimerWheel;
            _timerDuration = timerDuration;
            _presenceSupported = app.LyncPlatform.IsStarted;
        }

        /// <summary>
        /// Walks the call-receive endpoints in order and builds the view on the first one that is
        /// Established. It returns early if a view already exists. All failures are logged as
        /// warnings and swallowed, so callers must check _remotePresenceView again afterwards.
        /// </summary>
        private void InitRpv()
        {
            if (!_presenceSupported)
            {
                return;
            }

            try
            {
                lock (_syncRoot)
                {
                    if (_remotePresenceView != null)
                    {
                        //already created
                        return;
                    }

                    foreach (Ivr.Platform.CallReceiveEndpointBase callReceiveEndpoint in _ivrApplication.LyncPlatform.IvrEndpointMgr.GetCallReceiveEndpoints())
                    {

                        var lyncCallReceiveEndpoint = callReceiveEndpoint as Ivr.Platform.Lync.LyncCallReceiveEndpoint;

                        if (lyncCallReceiveEndpoint == null)
                        {
                            // The throw leaves the loop and lands in the outer catch, so a
                            // non-Lync endpoint listed before any established Lync endpoint stops
                            // initialisation entirely.
                            throw new InvalidCastException("Unexpected endpoint type");
                        }

                        var endpoint = lyncCallReceiveEndpoint.GetEndpoint();

                        if (endpoint != null && endpoint.State == LocalEndpointState.Established)
                        {
                            // Hooked before the view is built, so any termination from this point
                            // on reaches EndpointStateChanged.
                            endpoint.StateChanged += EndpointStateChanged;
                            var rpvSettings = new RemotePresenceViewSettings();
                            rpvSettings.SubscriptionMode = RemotePresenceViewSubscriptionMode.Explicit;
                            var remotePresenceView = new RemotePresenceView(endpoint, rpvSettings);

                            //reevaluate the state here, the endpoint may have terminated meanwhile
                            //in that case unhook the handler again, otherwise it will never get unhooked
                            if (endpoint.State == LocalEndpointState.Terminated)
                            {
                                endpoint.StateChanged -= EndpointStateChanged;
                                continue;
                            }

                            remotePresenceView.SubscriptionStateChanged += RpvSubscriptionStateChanged;
                            remotePresenceView.PresenceNotificationReceived += RpvPresenceNotificationReceived;
                            endpoint.LocalOwnerPresence.SubscriptionStateChange += RpvLocalOwnerPresenceSubscriptionStateChange;
                            _remotePresenceView = remotePresenceView;
                            _rpvChangeCount++;
                            // Marks the endpoint that hosts the view; EndpointStateChanged clears
                            // the mark when that endpoint terminates.
                            lyncCallReceiveEndpoint.IsPresenceManager = true;
                            log.Info("IvrPresence: Initialized RPV from '{0}'", endpoint.OwnerUri);
                            // Stops after the first success, so only one view ever exists at a
                            // time.
                            break;
                        }
                    }

                    if (_remotePresenceView == null)
                    {
                        // The catch below turns this into a warning; the field staying null is the
                        // only sign of failure that callers see.
                        throw new OperationFailureException("Failed to init RPV");
                    }
                }
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Failed to init RPV");
            }
        }

        /// <summary>
        /// Reacts only to Terminated. It removes every handler InitRpv attached, drops the view,
        /// clears IsPresenceManager on the endpoint with the same OwnerUri, and rebuilds on another
        /// endpoint unless the application is shutting down. Subscriptions on the dropped view are
        /// not moved to the new one.
        /// </summary>
        private void EndpointStateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            if (e.State == LocalEndpointState.Terminated)
            {
                var endpoint = sender as LocalEndpoint;

                endpoint.StateChanged -= EndpointStateChanged;

                endpoint.LocalOwnerPresence.SubscriptionStateChange -= RpvLocalOwnerPresenceSubscriptionStateChange;

                var rpv = _remotePresenceView;
                if (rpv != null)
                {
                    rpv.SubscriptionStateChanged -= RpvSubscriptionStateChanged;
                    rpv.PresenceNotificationReceived -= RpvPresenceNotificationReceived;
                }

                // Must be null before the InitRpv call below, otherwise InitRpv's early return
                // would keep the dead view.
                _remotePresenceView = null;
                _rpvChangeCount++;

                //reset IsPresenceManager on the terminated endpoint

                foreach (Ivr.Platform.CallReceiveEndpointBase callReceiveEndpoint in _ivrApplication.LyncPlatform.IvrEndpointMgr.GetCallReceiveEndpoints())
                {
                    // The matching endpoint is found by OwnerUri, not by object identity.
                    if (callReceiveEndpoint.OwnerUri == endpoint.OwnerUri)
                    {
                        var lyncCallReceiveEndpoint = callReceiveEndpoint as Ivr.Platform.Lync.LyncCallReceiveEndpoint;

                        if (lyncCallReceiveEndpoint == null)
                        {
                            log.Error("Unexpected endpoint type");
                            break;
                        }

                        lyncCallReceiveEndpoint.IsPresenceManager = false;

                        break;
                    }
                }
                log.Info("IvrPresence: Terminated RPV from '{0}' due to terminated endpoint", endpoint.OwnerUri);
                if (!_ivrApplication.IsTerminating)
                {
                    InitRpv();
                }
            }
        }

        public event EventHandler<RemotePresentitiesNotificationEventArgs> PresenceNotificationReceived;

        public event EventHandler<RemoteSubscriptionStateChangedEventArgs> SubscriptionStateChanged;

        public event EventHandler<PresenceSubscriptionStateChangedEventArgs> LocalOwnerPresenceSubscriptionStateChange;

        private void RpvLocalOwnerPresenceSubscriptionStateChange(object sender, PresenceSubscriptionStateChangedEventArgs e)
        {
            // Copying the delegate first keeps the null check valid even if the last subscriber
            // detaches before the call.
            var handler = LocalOwnerPresenceSubscriptionStateChange;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Returns the presentities of the current view, or null when presence is unsupported or no
        /// view exists; it never creates a view.
        /// </summary>
        public Collection<string> GetTargetsSnapshot()
        {
            if (!_presenceSupported)
            {
                return null;
            }

            var rpv = _remotePresenceView;
            if (rpv != null)
            {
                return rpv.GetPresentities();
            }
            return null;
        }

        /// <summary>
        /// Creates the view if needed and throws InvalidOperationException if that fails. Targets
        /// are sorted into subscribable ones and rejected ones marked Error=true. The rejected ones
        /// are phone URIs and any target whose parsing or construction threw. For example, if every
        /// target is a phone URI, the result holds only Error entries and returns at once without
        /// any subscription.
        /// </summary>
        public async Task<Dictionary<string,PresenceSubscribePair>> AddTargetsAsync(IEnumerable<string> targets)
        {
            if (!_presenceSupported)
            {
                return null;
            }

            //Try to init when empty
            var rpv = _remotePresenceView;
            if (rpv == null)
            {
                InitRpv();
                rpv = _remotePresenceView;
                if (rpv == null)
                {
                    throw new InvalidOperationException("Failed to init RPV");
                }
            }

            var illegalDest = new Dictionary<string,PresenceSubscribePair>(StringComparer.OrdinalIgnoreCase);

            List<RemotePresentitySubscriptionTarget> destinations = new List<RemotePresentitySubscriptionTarget>();

            foreach (var target in targets)
            {
                try
                {
                    var spu = new SipUriParser(target);
                    if (spu.IsPhoneUri())
                    {
                        illegalDest.Add(target, new PresenceSubscribePair { Error = true });
                    }
                    else
                    {
                        var rpsTarget = new RemotePresentitySubscriptionTarget(target);
                        destinations.Add(rpsTarget);
                    }
                }
                catch (Exception ex)
                {
                    illegalDest.Add(target, new PresenceSubscribePair { Error = true });
                    log.ErrorException(string.Format("error occurred in creating RemotePresentitySubscriptionTarget: target '{0}'", target), ex);
                }
            }

            if (destinations.Count == 0)
            {
                //All targets are illegal
                var illegalResults = new Dictionary<string, PresenceSubscribePair>(illegalDest.Count);
                foreach (var pair in illegalDest)
                {
                    illegalResults.Add(pair.Key, pair.Value);
                }
                return illegalResults;
            }

            var helper = new PresenceSubscribeHelper(destinations, rpv, _timerDuration, _timerWheel);

            // Either TimeoutException or an exception from StartSubscribingToPresentities can
            // surface here; neither is caught, so both reach the caller.
            var results = await helper.RunAsync();

            foreach (var pair in illegalDest)
            {
                // Adds the rejected targets into the helper's own answer dictionary, which
                // SetResult returns without copying.
                results.Add(pair.Key, pair.Value);
            }

            return results;
        }

        /// <summary>
        /// Best effort: with no view nothing happens, and exceptions from the view are logged
        /// rather than rethrown.
        /// </summary>
        public void RemoveTargets(IEnumerable<string> targets)
        {
            if (!_presenceSupported)
            {
                return;
            }

            try
            {
                var rpv = _remotePresenceView;
                if (rpv != null)
                {
                    rpv.StartUnsubscribingToPresentities(targets);
                }
            }
            catch (Exception ex)
            {
                log.WarnException("error in StartUnsubscribingToPresentities", ex);
            }
        }

        void RpvPresenceNotificationReceived(object sender, RemotePresentitiesNotificationEventArgs e)
        {
            var handler = PresenceNotificationReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        void RpvSubscriptionStateChanged(object sender, RemoteSubscriptionStateChangedEventArgs e)
        {
            var handler = SubscriptionStateChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }


    /// <summary>
    /// Meant to be built and then run once. The constructor hooks the view's events, and RunAsync
    /// starts the timer, fills _answerPairs and starts the subscription. Each target counts as
    /// finished once, at its first presence notification or its first Retrying, SubscriptionFailed
    /// or Unsubscribed state. When the count equals the number of destinations, the events are
    /// unhooked, the timer stops and the task completes. Events that arrive before _answerPairs is
    /// filled, or for URIs not in it, are ignored.
    /// </summary>
    class PresenceSubscribeHelper
    {
        private readonly TaskCompletionSource<Dictionary<String, PresenceSubscribePair>> _tcs;
        private readonly IEnumerable<RemotePresentitySubscriptionTarget> _destinations;
        private readonly RemotePresenceView _rpv;
        private readonly Dictionary<string, PresenceSubscribePair> _answerPairs;
        private TimerWheel _wheel;
        private TimerItem _timerItem;

        private int _countFinished;

        /// <summary>
        /// Guarantees that each URI advances _countFinished at most once, even if it sends several
        /// notifications and state changes from different threads.
        /// </summary>
        private readonly HashSet<string> _counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private bool MarkCounted(string uri)
        {
            lock (_counted)
            {
                return _counted.Add(uri);
            }
        }

        public PresenceSubscribeHelper(
            IEnumerable<RemotePresentitySubscriptionTarget> destinations, RemotePresenceView rpv, TimeSpan timerDuration, TimerWheel timerWheel)
        {
            _tcs = new TaskCompletionSource<Dictionary<string, PresenceSubscribePair>>();
            _destinations = destinations;
            _rpv = rpv;
            _answerPairs = new Dictionary<string, PresenceSubscribePair>(_destinations.Count(), StringComparer.OrdinalIgnoreCase);
            _countFinished = 0;

            _rpv.PresenceNotificationReceived += _rpv_PresenceNotificationReceived;
            _rpv.SubscriptionStateChanged += _rpv_SubscriptionStateChanged;

            _wheel = timerWheel;
            _timerItem = new TimerItem(_wheel, timerDuration);
            _timerItem.Expired += _timerItem_Expired;
        }

        /// <summary>
        /// Completion uses TrySet*, so whichever comes first, the timeout or the last count,
        /// settles the task and the other is ignored; a timeout discards any partial results.
        /// </summary>
        void _timerItem_Expired(object sender, EventArgs e)
        {
            CleanTimer();
            UnHookEvents();
            //the timer expired, fail the request
            _tcs.TrySetException(new TimeoutException("Timer expired"));
        }

        void CleanTimer()
        {
            _timerItem.Stop();
            _timerItem.Expired -= _timerItem_Expired;
        }

        void _rpv_SubscriptionStateChanged(object sender, RemoteSubscriptionStateChangedEventArgs e)
        {
            foreach (var pair in e.SubscriptionStateChanges)
            {
                // Subscribed is recorded but not counted; such a target counts at its first
                // presence notification. Example with three targets: A's notification makes 1, A's
                // Subscribed is only stored, B's SubscriptionFailed makes 2, a repeat notification
                // from A is only stored, and C's notification makes 3 and completes.
                if (pair.Value.State == RemotePresentitySubscriptionState.Retrying
                    || pair.Value.State == RemotePresentitySubscriptionState.Subscribed
                    || pair.Value.State == RemotePresentitySubscriptionState.SubscriptionFailed
                    || pair.Value.State == RemotePresentitySubscriptionState.Unsubscribed
                    )
                {
                    PresenceSubscribePair psp;
                    if (_answerPairs.TryGetValue(pair.Key.Uri, out psp))
                    {
                        if (pair.Value.State == RemotePresentitySubscriptionState.SubscriptionFailed
                            || pair.Value.State == RemotePresentitySubscriptionState.Unsubscribed
                            || pair.Value.State == RemotePresentitySubscriptionState.Retrying)
                        {
                            if (MarkCounted(pair.Key.Uri))
                            {
                                if (Interlocked.Increment(ref _countFinished) == _destinations.Count())
                                {
                                    UnHookEvents();
                                    // The state is stored before SetResult, so the completed
                                    // dictionary includes this final update.
                                    psp.SubscriptionState = pair.Value;
                                    CleanTimer();
                                    SetResult(_answerPairs);
                                }
                                else
                                {
                                    psp.SubscriptionState = pair.Value;
                                }
                            }
                            else
                            {
                                psp.SubscriptionState = pair.Value;
                            }
                        }
                        else
                        {
                            psp.SubscriptionState = pair.Value;
                        }

                    }
                }
            }
        }

        void _rpv_PresenceNotificationReceived(object sender, RemotePresentitiesNotificationEventArgs e)
        {
            foreach (var item in e.Notifications)
            {
                PresenceSubscribePair psp;
                if (_answerPairs.TryGetValue(item.PresentityUri, out psp))
                {
                    if (MarkCounted(item.PresentityUri))
                    {
                        if (Interlocked.Increment(ref _countFinished) == _destinations.Count())
                        {
                            //we have done
                            UnHookEvents();
                            // Stored before SetResult, so the last notification is part of the
                            // result.
                            psp.PresenceState = item.AggregatedPresenceState;
                            CleanTimer();
                            SetResult(_answerPairs);
                        }
                        else
                        {
                            psp.PresenceState = item.AggregatedPresenceState;
                        }
                    }
                    else
                    {
                        psp.PresenceState = item.AggregatedPresenceState;
                    }
                }
            }
        }

        /// <summary>
        /// If StartSubscribingToPresentities throws, the task faults at once, but the events stay
        /// hooked and the timer keeps running until it expires, unhooks them and finds the task
        /// already settled.
        /// </summary>
        public Task<Dictionary<String, PresenceSubscribePair>> RunAsync()
        {
            //start the timer
            _timerItem.Start();

            //send the request to subscribe
            Subscribe();

            return _tcs.Task;
        }

        void Subscribe()
        {
            CreateDicOfDestinations();

            try
            {
                _rpv.StartSubscribingToPresentities(_destinations);
            }
            catch (Exception ex)
            {
                _tcs.TrySetException(ex);
            }
        }

        void SetResult(Dictionary<string, PresenceSubscribePair> psp)
        {
            try
            {
                // Completes the task with the live _answerPairs field itself, so later changes to
                // that dictionary are visible to whoever awaits the task.
                _tcs.TrySetResult(psp);
            }
            catch(Exception ex)
            {
                log.ErrorException("error in SetResult", ex);
                
                _tcs.TrySetException(ex);
            }

        }

        /// <summary>
        /// Keys are compared case-insensitively. A duplicate URI makes Add throw, and because this
        /// runs outside Subscribe's try, that exception escapes RunAsync before any subscription
        /// starts.
        /// </summary>
        void CreateDicOfDestinations()
        {
            foreach (var target in _destinations)
            {
                // Casting to object makes this a reference comparison, bypassing any == overload
                // on the address type.
                if (target.Address!=(object)null && target.Address.Uri != null)
                {
                    _answerPairs.Add(target.Address.Uri, new PresenceSubscribePair());
                }
            }
        }

        void UnHookEvents()
        {
            _rpv.PresenceNotificationReceived -= _rpv_PresenceNotificationReceived;
            _rpv.SubscriptionStateChanged -= _rpv_SubscriptionStateChanged;
        }
    }


    /// <summary>
    /// Holds the outcome for one target: its latest subscription state change, its latest
    /// aggregated presence, or Error for a target rejected before subscribing.
    /// </summary>
    class PresenceSubscribePair
    {
        public RemotePresentityStateChange SubscriptionState
        {
            get;
            set;
        }

        public PresenceState PresenceState
        {
            get;
            set;
        }

        public bool Error
        {
            get;
            set;
        }
    }
}
