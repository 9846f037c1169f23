// Stand-in for UCMA's presence types (Microsoft.Rtc.Collaboration.Presence): the availability states of a contact.
namespace Microsoft.Rtc.Collaboration.Presence
{
    /// <summary>Availability of a contact, ordered from available to offline (the presence protocol's numbers).</summary>
    public enum PresenceAvailability
    {
        None = 0,
        Online = 3500,
        IdleOnline = 5000,
        Busy = 6500,
        IdleBusy = 7500,
        DoNotDisturb = 9500,
        BeRightBack = 12500,
        Away = 15500,
        Offline = 18500
    }
}

// Part of the UCMA stand-in: presence of this process. Endpoints publish their state through their
// LocalOwnerPresence; remote presence views and presence queries of any endpoint here read and follow
// what was published (an address that never published is reported Offline).
namespace Microsoft.Rtc.Collaboration.Presence
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Rtc.Signaling;

    public abstract class PresenceCategory
    {
        protected PresenceCategory(string name)
        {
            CategoryName = name;
        }

        public string CategoryName { get; }
    }

    public class PresenceState : PresenceCategory
    {
        public PresenceState(PresenceAvailability availability) : base("state")
        {
            Availability = availability;
        }

        public PresenceAvailability Availability { get; }

        public static PresenceState EndpointOnline => new PresenceState(PresenceAvailability.Online);
    }

    public class ContactCard : PresenceCategory
    {
        public ContactCard(long instanceId) : base("contactCard")
        {
            InstanceId = instanceId;
        }

        public long InstanceId { get; }
        public bool IsAutomatedService { get; set; }
        public string PresentityType { get; set; }
        public string Description { get; set; }
    }

    public class PresenceCategoryWithMetaData
    {
        public PresenceCategoryWithMetaData(long instanceId, int container, PresenceCategory category)
        {
            InstanceId = instanceId;
            Container = container;
            Category = category;
        }

        public long InstanceId { get; }
        public int Container { get; }
        public PresenceCategory Category { get; }
    }

    public enum CollaborationSubscriptionState
    {
        Idle,
        Subscribing,
        Subscribed,
        WaitingForRetry,
        Active,
        Terminating,
        Terminated
    }

    public class PresenceSubscriptionStateChangedEventArgs : EventArgs
    {
        internal PresenceSubscriptionStateChangedEventArgs(CollaborationSubscriptionState previousState, CollaborationSubscriptionState state)
        {
            PreviousState = previousState;
            State = state;
        }

        public CollaborationSubscriptionState PreviousState { get; }
        public CollaborationSubscriptionState State { get; }
    }

    public abstract class PublishSubscribeSession
    {
        public CollaborationSubscriptionState CurrentState { get; protected set; } = CollaborationSubscriptionState.Idle;
    }

    /// <summary>The presence an endpoint publishes about itself.</summary>
    public class LocalOwnerPresence : PublishSubscribeSession
    {
        private readonly LocalEndpoint _endpoint;

        internal LocalOwnerPresence(LocalEndpoint endpoint)
        {
            _endpoint = endpoint;
        }

        public event EventHandler<PresenceSubscriptionStateChangedEventArgs> SubscriptionStateChange;

        private void SetState(CollaborationSubscriptionState state)
        {
            var previous = CurrentState;
            if (previous == state) return;
            CurrentState = state;
            SubscriptionStateChange?.Invoke(this, new PresenceSubscriptionStateChangedEventArgs(previous, state));
        }

        /// <summary>
        /// In this stub, subscribing contacts no server and only steps CurrentState from
        /// Subscribing to Subscribed, raising SubscriptionStateChange for each step. UCMA
        /// subscribes to the owner's own published categories.
        /// </summary>
        public IAsyncResult BeginSubscribe(AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(() =>
            {
                SetState(CollaborationSubscriptionState.Subscribing);
                SetState(CollaborationSubscriptionState.Subscribed);
            }, userCallback, state);
        }

        public void EndSubscribe(IAsyncResult result) => AsyncOperation.End(result);

        public IAsyncResult BeginPublishPresence(IEnumerable<PresenceCategory> categories, AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(() => Publish(categories), userCallback, state);
        }

        public IAsyncResult BeginPublishPresence(IEnumerable<PresenceCategoryWithMetaData> categories, AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(() => Publish(categories.Select(c => c.Category)), userCallback, state);
        }

        public void EndPublishPresence(IAsyncResult result) => AsyncOperation.End(result);

        public IAsyncResult BeginDeletePresence(IEnumerable<PresenceCategory> categories, AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(() => Delete(categories), userCallback, state);
        }

        public IAsyncResult BeginDeletePresence(IEnumerable<PresenceCategoryWithMetaData> categories, AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(() => Delete(categories.Select(c => c.Category)), userCallback, state);
        }

        public void EndDeletePresence(IAsyncResult result) => AsyncOperation.End(result);

        /// <summary>
        /// In this stub only the last PresenceState among the categories is kept and every other
        /// category, such as a ContactCard, is dropped. The metadata overload also loses each
        /// instance id and container. UCMA publishes each category it is given.
        /// </summary>
        private void Publish(IEnumerable<PresenceCategory> categories)
        {
            if (_endpoint.State != LocalEndpointState.Established) throw new InvalidOperationException("Endpoint is not established");
            var state = categories.OfType<PresenceState>().LastOrDefault();
            if (state != null) PresenceDirectory.Publish(_endpoint.OwnerUri, state);
        }

        /// <summary>
        /// Deleting here clears only the stored state, and only when a PresenceState is among the
        /// categories; every other category is ignored. Unlike Publish, it does not check that the
        /// endpoint is established. UCMA deletes each listed category.
        /// </summary>
        private void Delete(IEnumerable<PresenceCategory> categories)
        {
            if (categories.OfType<PresenceState>().Any()) PresenceDirectory.Publish(_endpoint.OwnerUri, null);
        }
    }

    /// <summary>The published presence states of this process, by address.</summary>
    internal static class PresenceDirectory
    {
        private static readonly Dictionary<string, PresenceState> s_states = new Dictionary<string, PresenceState>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<RemotePresenceView> s_views = new List<RemotePresenceView>();

        internal static string Key(string uri) => new SipUriParser(uri).UserAtHost;

        internal static void Publish(string uri, PresenceState state)
        {
            lock (s_states)
            {
                if (state == null) s_states.Remove(Key(uri));
                else s_states[Key(uri)] = state;
            }
            RemotePresenceView[] views;
            lock (s_views) views = s_views.ToArray();
            foreach (var view in views) view.OnPublished(uri);
        }

        internal static RemotePresentityNotification Query(string uri)
        {
            PresenceState state;
            lock (s_states)
            {
                if (!s_states.TryGetValue(Key(uri), out state)) state = new PresenceState(PresenceAvailability.Offline);
            }
            return new RemotePresentityNotification(uri, state);
        }

        internal static void AddView(RemotePresenceView view)
        {
            lock (s_views) if (!s_views.Contains(view)) s_views.Add(view);
        }
    }

    public class RemotePresentityNotification
    {
        internal RemotePresentityNotification(string presentityUri, PresenceState state)
        {
            PresentityUri = presentityUri;
            AggregatedPresenceState = state;
        }

        public string PresentityUri { get; }
        public PresenceState AggregatedPresenceState { get; }
    }

    public class RemotePresentitiesNotificationEventArgs : EventArgs
    {
        internal RemotePresentitiesNotificationEventArgs(IEnumerable<RemotePresentityNotification> notifications)
        {
            Notifications = notifications.ToList();
        }

        public ICollection<RemotePresentityNotification> Notifications { get; }
    }

    public enum RemotePresentitySubscriptionState
    {
        Subscribing,
        Subscribed,
        Retrying,
        SubscriptionFailed,
        Unsubscribed,
        Terminated
    }

    public class RemotePresentityStateChange
    {
        internal RemotePresentityStateChange(RemotePresentitySubscriptionState previousState, RemotePresentitySubscriptionState state)
        {
            PreviousState = previousState;
            State = state;
        }

        public RemotePresentitySubscriptionState PreviousState { get; }
        public RemotePresentitySubscriptionState State { get; }
    }

    public class RemoteSubscriptionStateChangedEventArgs : EventArgs
    {
        internal RemoteSubscriptionStateChangedEventArgs(IDictionary<RealTimeAddress, RemotePresentityStateChange> changes)
        {
            SubscriptionStateChanges = changes;
        }

        public IDictionary<RealTimeAddress, RemotePresentityStateChange> SubscriptionStateChanges { get; }
    }

    public class RemotePresentitySubscriptionTarget
    {
        public RemotePresentitySubscriptionTarget(string presentityUri)
        {
            Address = new RealTimeAddress(presentityUri);
        }

        public RealTimeAddress Address { get; }
    }

    public enum RemotePresenceViewSubscriptionMode
    {
        Default,
        Explicit
    }

    public class RemotePresenceViewSettings
    {
        public RemotePresenceViewSubscriptionMode SubscriptionMode { get; set; }
    }

    /// <summary>Follows the presence of a set of addresses; each change of their published state is notified.</summary>
    public class RemotePresenceView
    {
        private readonly Dictionary<string, RealTimeAddress> _targets = new Dictionary<string, RealTimeAddress>(StringComparer.OrdinalIgnoreCase);

        public RemotePresenceView(LocalEndpoint endpoint, RemotePresenceViewSettings settings)
        {
            Endpoint = endpoint;
            Settings = settings;
            PresenceDirectory.AddView(this);
        }

        public LocalEndpoint Endpoint { get; }
        public RemotePresenceViewSettings Settings { get; }

        public event EventHandler<RemoteSubscriptionStateChangedEventArgs> SubscriptionStateChanged;
        public event EventHandler<RemotePresentitiesNotificationEventArgs> PresenceNotificationReceived;

        public System.Collections.ObjectModel.Collection<string> GetPresentities()
        {
            lock (_targets) return new System.Collections.ObjectModel.Collection<string>(_targets.Values.Select(a => a.Uri).ToList());
        }

        public void StartSubscribingToPresentities(IEnumerable<RemotePresentitySubscriptionTarget> targets)
        {
            var added = targets.Select(t => t.Address).ToList();
            lock (_targets)
            {
                foreach (var address in added) _targets[PresenceDirectory.Key(address.Uri)] = address;
            }
            System.Threading.Tasks.Task.Run(() =>
            {
                var changes = added.ToDictionary(a => a, a => new RemotePresentityStateChange(RemotePresentitySubscriptionState.Subscribing, RemotePresentitySubscriptionState.Subscribed));
                SubscriptionStateChanged?.Invoke(this, new RemoteSubscriptionStateChangedEventArgs(changes));
                PresenceNotificationReceived?.Invoke(this, new RemotePresentitiesNotificationEventArgs(added.Select(a => PresenceDirectory.Query(a.Uri))));
            });
        }

        public void StartUnsubscribingToPresentities(IEnumerable<string> uris)
        {
            var removed = new List<RealTimeAddress>();
            lock (_targets)
            {
                foreach (var uri in uris)
                {
                    string key = PresenceDirectory.Key(uri);
                    if (_targets.TryGetValue(key, out var address))
                    {
                        removed.Add(address);
                        _targets.Remove(key);
                    }
                }
            }
            var changes = removed.ToDictionary(a => a, a => new RemotePresentityStateChange(RemotePresentitySubscriptionState.Subscribed, RemotePresentitySubscriptionState.Unsubscribed));
            SubscriptionStateChanged?.Invoke(this, new RemoteSubscriptionStateChangedEventArgs(changes));
        }

        internal void OnPublished(string uri)
        {
            RealTimeAddress address;
            lock (_targets)
            {
                if (!_targets.TryGetValue(PresenceDirectory.Key(uri), out address)) return;
            }
            PresenceNotificationReceived?.Invoke(this, new RemotePresentitiesNotificationEventArgs(new[] { PresenceDirectory.Query(address.Uri) }));
        }
    }

    /// <summary>One-time presence queries.</summary>
    public class PresenceServices
    {
        internal PresenceServices(LocalEndpoint endpoint)
        {
            Endpoint = endpoint;
        }

        public LocalEndpoint Endpoint { get; }

        /// <summary>
        /// In this stub the categories argument is ignored: each result carries only the aggregated
        /// state from the directory, and an address that never published is reported Offline. UCMA
        /// queries the named categories for each target.
        /// </summary>
        public IAsyncResult BeginPresenceQuery(IEnumerable<string> targets, string[] categories,
            EventHandler<RemotePresentitiesNotificationEventArgs> queryResultsHandler, AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin<IEnumerable<RemotePresentityNotification>>(() =>
            {
                var results = targets.Select(PresenceDirectory.Query).ToList();
                queryResultsHandler?.Invoke(this, new RemotePresentitiesNotificationEventArgs(results));
                return results;
            }, userCallback, state);
        }

        public IEnumerable<RemotePresentityNotification> EndPresenceQuery(IAsyncResult result)
        {
            return AsyncOperation.End<IEnumerable<RemotePresentityNotification>>(result);
        }
    }
}
