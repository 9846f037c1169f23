// Part of the UCMA stand-in (Microsoft.Rtc.Collaboration): application and user endpoints of a platform.
// An endpoint is established on its started platform; calls made in this process to its owner URI (or,
// for a default routing endpoint, to any user at its platform's host) are offered to it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    public enum LocalEndpointState
    {
        Idle,
        Establishing,
        Established,
        Registered,
        Reestablishing,
        Terminating,
        Terminated
    }

    public enum ServiceState
    {
        None,
        Active,
        Unavailable
    }

    public class LocalEndpointStateChangedEventArgs : EventArgs
    {
        public LocalEndpointStateChangedEventArgs(LocalEndpointState previousState, LocalEndpointState state, string reason)
        {
            PreviousState = previousState;
            State = state;
            Reason = reason;
        }

        public LocalEndpointState PreviousState { get; }
        public LocalEndpointState State { get; }
        public string Reason { get; }
    }

    public class RePublishingRequiredEventArgs : EventArgs
    {
        public bool PartialRepublish { get; set; }
    }

    public class PresenceSettings
    {
        public ICollection<string> RemotePresenceSubscriptionCategories { get; } = new List<string>();
    }

    public class ApplicationEndpointSettings
    {
        public ApplicationEndpointSettings(string ownerUri)
        {
            new SipUriParser(ownerUri);
            OwnerUri = ownerUri;
        }

        public ApplicationEndpointSettings(string ownerUri, string proxyHost, int proxyPort) : this(ownerUri)
        {
            ProxyHost = proxyHost;
            ProxyPort = proxyPort;
        }

        public string OwnerUri { get; }
        public string ProxyHost { get; }
        public int ProxyPort { get; }
        public string OwnerPhoneUri { get; set; }
        public string OwnerDisplayName { get; set; }
        public bool IsDefaultRoutingEndpoint { get; set; }
        /// <summary>
        /// Nothing in this stub reads UseRegistration, ProvisioningDataQueryDisabled or
        /// PublishingQoeMetricsDisabled, so they change nothing; in UCMA they decide whether the
        /// endpoint registers, queries provisioning data and publishes QoE metrics.
        /// </summary>
        public bool UseRegistration { get; set; } = true;
        public bool ProvisioningDataQueryDisabled { get; set; }
        public bool PublishingQoeMetricsDisabled { get; set; }
        public PresenceSettings Presence { get; } = new PresenceSettings();
    }

    public class UserEndpointSettings
    {
        public UserEndpointSettings(string ownerUri)
        {
            new SipUriParser(ownerUri);
            OwnerUri = ownerUri;
        }

        public UserEndpointSettings(string ownerUri, string serverName, int serverPort) : this(ownerUri)
        {
            ServerName = serverName;
            ServerPort = serverPort;
        }

        public string OwnerUri { get; }
        public string ServerName { get; }
        public int ServerPort { get; }
        public bool AutomaticPresencePublicationEnabled { get; set; }
        public PresenceSettings Presence { get; } = new PresenceSettings();
    }

    public class NormalizationRule
    {
        public string Name { get; set; }
        public string Pattern { get; set; }
        public string Translation { get; set; }
    }

    public class LocationProfileConfiguration
    {
        public string Name { get; set; }
        public Collection<NormalizationRule> NormalizationRules { get; } = new Collection<NormalizationRule>();
    }

    /// <summary>Configuration handed to an endpoint by its registrar (none here: empty location profile).</summary>
    public class ProvisioningData
    {
        public LocationProfileConfiguration LocationProfileConfiguration { get; } = new LocationProfileConfiguration();
    }

    public abstract class LocalEndpoint
    {
        private static readonly object s_routeSync = new object();
        private readonly object _sync = new object();
        private readonly Dictionary<Type, Delegate> _incomingCallHandlers = new Dictionary<Type, Delegate>();
        private LocalEndpointState _state = LocalEndpointState.Idle;

        protected LocalEndpoint(CollaborationPlatform platform, string ownerUri)
        {
            Platform = platform ?? throw new ArgumentNullException(nameof(platform));
            var parser = new SipUriParser(ownerUri);
            OwnerUri = ownerUri;
            DefaultDomain = parser.Host;
            OwnerPhoneUri = parser.IsPhoneUri() ? "tel:" + parser.User : null;
            LocalOwnerPresence = new LocalOwnerPresence(this);
            PresenceServices = new PresenceServices(this);
        }

        public CollaborationPlatform Platform { get; }
        public string OwnerUri { get; }
        public string EndpointUri => OwnerUri;
        public string OwnerPhoneUri { get; protected set; }
        public string OwnerDisplayName { get; protected set; }
        public string DefaultDomain { get; }
        public string PhoneContext { get; set; }
        public LocalOwnerPresence LocalOwnerPresence { get; }
        public PresenceServices PresenceServices { get; }
        public abstract RealTimeEndpoint InnerEndpoint { get; }
        internal virtual bool IsDefaultRoutingEndpoint => false;

        public LocalEndpointState State
        {
            get { lock (_sync) return _state; }
        }

        public event EventHandler<LocalEndpointStateChangedEventArgs> StateChanged;
        public event EventHandler<RePublishingRequiredEventArgs> RepublishingRequired;

        private void SetState(LocalEndpointState state, string reason)
        {
            LocalEndpointState previous;
            lock (_sync)
            {
                previous = _state;
                if (previous == state) return;
                _state = state;
            }
            StateChanged?.Invoke(this, new LocalEndpointStateChangedEventArgs(previous, state, reason));
        }

        public IAsyncResult BeginEstablish(AsyncCallback userCallback, object state)
        {
            return BeginEstablish(null, userCallback, state);
        }

        public IAsyncResult BeginEstablish(IEnumerable<SignalingHeader> additionalHeaders, AsyncCallback userCallback, object state)
        {
            // No server connection or registration takes place here and the additional headers are
            // ignored: establishing only adds the endpoint to its platform and reports a fixed 200
            // OK, whereas UCMA establishes the endpoint with its server and sends these headers in
            // that exchange.
            return AsyncOperation.Begin(() =>
            {
                if (State != LocalEndpointState.Idle) throw new InvalidOperationException("Endpoint was already established: " + State);
                SetState(LocalEndpointState.Establishing, "Establish");
                try
                {
                    Platform.AddEndpoint(this);
                }
                catch (Exception ex)
                {
                    SetState(LocalEndpointState.Terminated, ex.Message);
                    throw new OperationFailureException("Cannot establish endpoint " + OwnerUri, ex);
                }
                SetState(LocalEndpointState.Established, "Established");
                return new SipResponseData(200, "OK");
            }, userCallback, state);
        }

        public SipResponseData EndEstablish(IAsyncResult result)
        {
            return AsyncOperation.End<SipResponseData>(result);
        }

        public IAsyncResult BeginTerminate(AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(TerminateLocally, userCallback, state);
        }

        public void EndTerminate(IAsyncResult result)
        {
            AsyncOperation.End(result);
        }

        internal void TerminateLocally()
        {
            if (State == LocalEndpointState.Terminated) return;
            SetState(LocalEndpointState.Terminating, "Terminate");
            Platform.RemoveEndpoint(this);
            foreach (Call call in Conversation.CallsOf(this))
            {
                call.TerminateInternal(CallStateTransitionReason.TerminatedLocally);
            }
            SetState(LocalEndpointState.Terminated, "Terminated");
        }

        /// <summary>
        /// Returns a new, empty ProvisioningData at once, without contacting any server, whereas
        /// UCMA fetches provisioning data from the server asynchronously.
        /// </summary>
        public ProvisioningData GetProvisioningData()
        {
            return new ProvisioningData();
        }

        public void RegisterForIncomingCall<TCall>(EventHandler<CallReceivedEventArgs<TCall>> handler) where TCall : Call
        {
            lock (_sync) _incomingCallHandlers[typeof(TCall)] = handler;
        }

        public void UnregisterForIncomingCall<TCall>(EventHandler<CallReceivedEventArgs<TCall>> handler) where TCall : Call
        {
            lock (_sync)
            {
                if (_incomingCallHandlers.TryGetValue(typeof(TCall), out Delegate current) && Equals(current, handler))
                    _incomingCallHandlers.Remove(typeof(TCall));
            }
        }

        internal bool IsEstablishedWithHandler<TCall>() where TCall : Call
        {
            lock (_sync) return _state == LocalEndpointState.Established && _incomingCallHandlers.ContainsKey(typeof(TCall));
        }

        /// <summary>Offers an incoming call to the registered handler. False when none is registered.</summary>
        internal bool OfferIncomingCall<TCall>(CallReceivedEventArgs<TCall> args) where TCall : Call
        {
            Delegate handler;
            lock (_sync)
            {
                if (_state != LocalEndpointState.Established || !_incomingCallHandlers.TryGetValue(typeof(TCall), out handler))
                    return false;
            }
            ((EventHandler<CallReceivedEventArgs<TCall>>)handler)(this, args);
            return true;
        }

        /// <summary>
        /// The endpoint a call to <paramref name="destinationUri"/> reaches: one owning that URI, else
        /// the default routing endpoint of a platform on the URI's host (and port, when given).
        /// </summary>
        internal static LocalEndpoint Route(string destinationUri)
        {
            var destination = new SipUriParser(destinationUri);
            lock (s_routeSync)
            {
                var endpoints = CollaborationPlatform.StartedPlatforms.SelectMany(p => p.Endpoints)
                    .Where(ep => ep.State == LocalEndpointState.Established).ToList();
                var owner = endpoints.FirstOrDefault(ep =>
                    String.Equals(new SipUriParser(ep.OwnerUri).UserAtHost, destination.UserAtHost, StringComparison.OrdinalIgnoreCase));
                if (owner != null) return owner;
                var routing = endpoints.Where(ep => ep.IsDefaultRoutingEndpoint &&
                    (String.Equals(ep.Platform.Localhost, destination.Host, StringComparison.OrdinalIgnoreCase)
                     || String.Equals(ep.DefaultDomain, destination.Host, StringComparison.OrdinalIgnoreCase))).ToList();
                return routing.FirstOrDefault(ep => destination.Port != 0 && ep.Platform.ActiveListeningIPEndpoint?.Port == destination.Port)
                    ?? routing.FirstOrDefault();
            }
        }
    }

    public class ApplicationEndpoint : LocalEndpoint
    {
        private readonly RealTimeEndpoint _innerEndpoint;

        public ApplicationEndpoint(CollaborationPlatform platform, ApplicationEndpointSettings settings)
            : base(platform, settings.OwnerUri)
        {
            Settings = settings;
            OwnerPhoneUri = settings.OwnerPhoneUri ?? OwnerPhoneUri;
            OwnerDisplayName = settings.OwnerDisplayName;
            _innerEndpoint = new SipEndpoint(settings.OwnerUri, settings.ProxyHost, settings.ProxyPort);
        }

        public ApplicationEndpointSettings Settings { get; }
        public override RealTimeEndpoint InnerEndpoint => _innerEndpoint;
        internal override bool IsDefaultRoutingEndpoint => Settings.IsDefaultRoutingEndpoint;
    }

    public class UserEndpoint : LocalEndpoint
    {
        private readonly SipEndpoint _innerEndpoint;

        public UserEndpoint(CollaborationPlatform platform, UserEndpointSettings settings)
            : base(platform, settings.OwnerUri)
        {
            Settings = settings;
            _innerEndpoint = new SipEndpoint(settings.OwnerUri, settings.ServerName, settings.ServerPort);
        }

        public UserEndpointSettings Settings { get; }
        public override RealTimeEndpoint InnerEndpoint => _innerEndpoint;
    }
}
