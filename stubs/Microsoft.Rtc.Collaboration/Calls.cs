// Part of the UCMA stand-in (Microsoft.Rtc.Collaboration): conversations and calls. A call established to a
// URI reaches the endpoint of this process that owns it (see LocalEndpoint.Route), which gets it as an
// incoming call; accepting connects the two calls, whose media flows then carry tones to each other.
// Terminating one side terminates the other. Transfers are offered to the far side as REFERs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    public class ConversationParticipant
    {
        public ConversationParticipant(string uri, string phoneUri, string displayName)
        {
            Uri = uri;
            PhoneUri = phoneUri;
            DisplayName = displayName;
        }

        public string Uri { get; }
        public string PhoneUri { get; }
        public string DisplayName { get; }
    }

    public enum EndpointType
    {
        User,
        Server
    }

    public class ParticipantEndpoint
    {
        internal ParticipantEndpoint(ConversationParticipant participant, EndpointType type)
        {
            Participant = participant;
            EndpointType = type;
        }

        public ConversationParticipant Participant { get; }
        public string Uri => Participant.Uri;
        public EndpointType EndpointType { get; }
    }

    public enum ConversationState
    {
        Idle,
        Established,
        Terminating,
        Terminated
    }

    public class Conversation
    {
        private static readonly List<Call> s_calls = new List<Call>();

        public Conversation(LocalEndpoint endpoint)
        {
            Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            LocalParticipant = new ConversationParticipant(endpoint.OwnerUri, endpoint.OwnerPhoneUri, endpoint.OwnerDisplayName);
        }

        public LocalEndpoint Endpoint { get; }
        public ConversationParticipant LocalParticipant { get; private set; }

        /// <summary>Established while one of its calls is established.</summary>
        public ConversationState State
        {
            get
            {
                lock (s_calls)
                {
                    var calls = s_calls.Where(c => c.Conversation == this).ToList();
                    if (calls.Any(c => c.State == CallState.Established)) return ConversationState.Established;
                    return calls.Count == 0 ? ConversationState.Terminated : ConversationState.Idle;
                }
            }
        }

        /// <summary>Calls of this conversation appear to come from the given identity.</summary>
        public void Impersonate(string uri, string phoneUri, string displayName)
        {
            LocalParticipant = new ConversationParticipant(uri, phoneUri, displayName);
        }

        internal static void Track(Call call)
        {
            lock (s_calls) s_calls.Add(call);
        }

        internal static void Untrack(Call call)
        {
            lock (s_calls) s_calls.Remove(call);
        }

        internal static Call[] CallsOf(LocalEndpoint endpoint)
        {
            lock (s_calls) return s_calls.Where(c => c.Conversation.Endpoint == endpoint).ToArray();
        }

        /// <summary>The call of the dialog <paramref name="callId"/> at <paramref name="endpoint"/>.</summary>
        internal static Call FindByCallId(string callId, LocalEndpoint endpoint)
        {
            lock (s_calls) return s_calls.FirstOrDefault(c => c.CallId == callId && c.Conversation.Endpoint == endpoint);
        }
    }

    public class CallMessageData
    {
        internal CallMessageData(SipMessageData messageData)
        {
            MessageData = messageData;
        }

        public SipMessageData MessageData { get; }
    }

    public class CallEstablishOptions
    {
        public List<SignalingHeader> Headers { get; } = new List<SignalingHeader>();
        public ConnectionContext ConnectionContext { get; set; }
        public string Transferor { get; set; }
    }

    public enum CallTransferType
    {
        Attended,
        Unattended
    }

    public class CallTransferOptions
    {
        public CallTransferOptions() : this(CallTransferType.Attended) { }

        public CallTransferOptions(CallTransferType type)
        {
            Type = type;
        }

        public CallTransferType Type { get; }
        public List<SignalingHeader> Headers { get; } = new List<SignalingHeader>();
    }

    public class CallTerminateOptions
    {
        public List<SignalingHeader> Headers { get; } = new List<SignalingHeader>();
        public DiagnosticsInformation DiagnosticsInformation { get; set; }
    }

    public class CallDeclineOptions
    {
        public CallDeclineOptions(int responseCode)
        {
            ResponseCode = responseCode;
        }

        public int ResponseCode { get; }
        public DiagnosticsInformation DiagnosticsInformation { get; set; }
        public List<SignalingHeader> Headers { get; } = new List<SignalingHeader>();
    }

    public class CallTransferNotificationOptions
    {
        public string ResponseText { get; set; }
        public string RemainingSipFragment { get; set; }
    }

    public class CallStateChangedEventArgs : EventArgs
    {
        internal CallStateChangedEventArgs(CallState previousState, CallState state, CallStateTransitionReason reason)
        {
            PreviousState = previousState;
            State = state;
            TransitionReason = reason;
        }

        public CallState PreviousState { get; }
        public CallState State { get; }
        public CallStateTransitionReason TransitionReason { get; }
    }

    public class TransferStateChangedEventArgs : EventArgs
    {
        internal TransferStateChangedEventArgs(int statusCode, string statusText)
        {
            StatusCode = statusCode;
            StatusText = statusText;
        }

        public int StatusCode { get; }
        public string StatusText { get; }
        public string RemainingSipFragment { get; set; }
    }

    public class CallReceivedEventArgs<TCall> : EventArgs where TCall : Call
    {
        internal CallReceivedEventArgs(TCall call, SipMessageData requestData, ConversationParticipant remoteParticipant, Call callToBeReplaced)
        {
            Call = call;
            RequestData = requestData;
            RemoteParticipant = remoteParticipant;
            CallToBeReplaced = callToBeReplaced;
        }

        public TCall Call { get; }
        public SipMessageData RequestData { get; }
        public ConversationParticipant RemoteParticipant { get; }
        public Call CallToBeReplaced { get; }
        public bool RingBackDisabled { get; set; }
    }

    /// <summary>A REFER received on a call: accepting it gives the new call to establish to the destination.</summary>
    public class CallTransferReceivedEventArgs : EventArgs
    {
        private readonly Call _call;
        private readonly TaskCompletionSource<int> _notification = new TaskCompletionSource<int>();

        internal CallTransferReceivedEventArgs(Call call, string transferDestination, string transferredBy, SipMessageData messageData)
        {
            _call = call;
            TransferDestination = transferDestination;
            TransferredBy = transferredBy;
            MessageData = messageData;
        }

        public string TransferDestination { get; }
        public string TransferredBy { get; }
        public SipMessageData MessageData { get; }
        public bool ImplicitNotificationDisabled { get; set; }
        internal bool IsAccepted { get; private set; }
        internal Task<int> Notification => _notification.Task;

        protected T AcceptCall<T>(Func<T> create) where T : Call
        {
            IsAccepted = true;
            T call = create();
            call.PendingDestination = TransferDestination;
            if (!ImplicitNotificationDisabled)
            {
                call.StateChanged += (s, e) =>
                {
                    if (e.State == CallState.Established) _notification.TrySetResult(200);
                    else if (e.State == CallState.Terminated) _notification.TrySetResult(((Call)s).FailureCode ?? 487);
                };
            }
            return call;
        }

        internal void Decline()
        {
            _notification.TrySetResult(603);
        }

        public IAsyncResult BeginSendTransferNotification(int responseCode, CallTransferNotificationOptions options, AsyncCallback userCallback, object state)
        {
            // Codes below 200 and the options are dropped in this stub, and nothing is sent,
            // whereas UCMA sends each notification to the transferor as a NOTIFY carrying the
            // status as a sipfrag.
            return AsyncOperation.Begin(() => { if (responseCode >= 200) _notification.TrySetResult(responseCode); }, userCallback, state);
        }

        public void EndSendTransferNotification(IAsyncResult result)
        {
            AsyncOperation.End(result);
        }
    }

    public abstract class Call
    {
        private static int s_callIds;
        private readonly object _sync = new object();
        private CallState _state = CallState.Idle;

        protected Call(Conversation conversation)
        {
            Conversation = conversation ?? throw new ArgumentNullException(nameof(conversation));
            CallId = "call-" + Interlocked.Increment(ref s_callIds) + "@" + conversation.Endpoint.Platform.Localhost;
            LocalTag = Guid.NewGuid().ToString("N").Substring(0, 8);
            Conversation.Track(this);
        }

        public Conversation Conversation { get; }
        public string CallId { get; internal set; }
        public string LocalTag { get; }
        public string RemoteTag => Peer?.LocalTag;
        public object ApplicationContext { get; set; }
        public ParticipantEndpoint RemoteEndpoint { get; internal set; }

        /// <summary>The call at the other end, once connected.</summary>
        internal Call Peer { get; set; }
        internal string PendingDestination { get; set; }
        internal int? FailureCode { get; set; }
        private TaskCompletionSource<bool> _answer;

        public CallState State
        {
            get { lock (_sync) return _state; }
        }

        public event EventHandler<CallStateChangedEventArgs> StateChanged;
        public event EventHandler<TransferStateChangedEventArgs> TransferStateChanged;

        internal bool SetState(CallState state, CallStateTransitionReason reason)
        {
            CallState previous;
            lock (_sync)
            {
                previous = _state;
                if (previous == state || previous == CallState.Terminated) return false;
                _state = state;
            }
            OnStateChanging(state);
            StateChanged?.Invoke(this, new CallStateChangedEventArgs(previous, state, reason));
            if (state == CallState.Terminated) Conversation.Untrack(this);
            return true;
        }

        internal virtual void OnStateChanging(CallState state) { }

        internal void RaiseTransferStateChanged(int statusCode, string statusText)
        {
            TransferStateChanged?.Invoke(this, new TransferStateChangedEventArgs(statusCode, statusText));
        }

        #region establish / accept / decline

        internal ConversationParticipant LocalIdentity => Conversation.LocalParticipant;

        /// <summary>Places this call to the destination and waits until the far side accepts or refuses it.</summary>
        internal async Task<CallMessageData> EstablishOutgoing(string destinationUri, IEnumerable<SignalingHeader> headers)
        {
            if (State != CallState.Idle) throw new InvalidOperationException("Call cannot be established in state " + State);
            SetState(CallState.Establishing, CallStateTransitionReason.None);
            LocalEndpoint target;
            try
            {
                target = LocalEndpoint.Route(destinationUri);
            }
            catch (ArgumentException)
            {
                throw Fail(new SipResponseData(400, "Bad Request"));
            }
            if (target == null) throw Fail(new SipResponseData(404, "Not Found"));

            var identity = LocalIdentity;
            var headerList = (headers ?? Enumerable.Empty<SignalingHeader>()).ToList();
            headerList.Add(new SignalingHeader("User-Agent", Conversation.Endpoint.Platform.ApplicationUserAgent ?? "UCMA"));
            var request = new SipMessageData(new FromToHeader(identity.Uri, identity.DisplayName), new FromToHeader(destinationUri), headerList);

            Call callToBeReplaced = null;
            var replaces = headerList.FirstOrDefault(h => h.Name.Equals("Replaces", StringComparison.OrdinalIgnoreCase))
                ?? SipUriParser.HeaderOf(destinationUri, "Replaces");
            if (replaces != null)
            {
                callToBeReplaced = Conversation.FindByCallId(Uri.UnescapeDataString(replaces.Value).Split(';')[0], target);
            }

            Call incoming = CreateIncomingPeer(new Conversation(target));
            incoming.CallId = CallId;
            incoming.SetState(CallState.Incoming, CallStateTransitionReason.None);
            incoming.RemoteEndpoint = new ParticipantEndpoint(identity, EndpointType.Server);
            RemoteEndpoint = new ParticipantEndpoint(incoming.LocalIdentity, EndpointType.Server);
            incoming.Peer = this;
            Peer = incoming;
            _answer = new TaskCompletionSource<bool>();

            bool offered = incoming.Offer(target, request, identity, callToBeReplaced);
            if (!offered)
            {
                incoming.SetState(CallState.Terminated, CallStateTransitionReason.TerminatedLocally);
                throw Fail(new SipResponseData(480, "Temporarily Unavailable"));
            }

            await _answer.Task.ConfigureAwait(false);
            return new CallMessageData(new SipResponseData(200, "OK"));
        }

        internal abstract Call CreateIncomingPeer(Conversation conversation);
        internal abstract bool Offer(LocalEndpoint target, SipMessageData request, ConversationParticipant caller, Call callToBeReplaced);

        private FailureResponseException Fail(SipResponseData response)
        {
            FailureCode = response.ResponseCode;
            SetState(CallState.Terminated, CallStateTransitionReason.CallFailed);
            return new FailureResponseException(response);
        }

        /// <summary>The far side accepted: both calls are established and their media connected.</summary>
        internal CallMessageData AcceptIncoming()
        {
            Call caller = Peer;
            if (State != CallState.Incoming || caller == null) throw new InvalidOperationException("Call cannot be accepted in state " + State);
            // The caller is connected first: what the callee does on its Established event (a
            // transfer, a hang-up) then meets an established call.
            caller.SetState(CallState.Established, CallStateTransitionReason.ConnectedRemotely);
            caller._answer?.TrySetResult(true);
            SetState(CallState.Established, CallStateTransitionReason.ConnectedLocally);
            caller.OnConnected();
            OnConnected();
            return new CallMessageData(new SipMessageData());
        }

        /// <summary>Both ends are established: media may start.</summary>
        internal virtual void OnConnected() { }

        public void Decline()
        {
            Decline(new CallDeclineOptions(603));
        }

        /// <summary>
        /// Only ResponseCode and DiagnosticsInformation are used in this stub, and the option
        /// headers are ignored, whereas UCMA sends those headers with the decline response.
        /// </summary>
        public void Decline(CallDeclineOptions options)
        {
            if (State != CallState.Incoming) throw new InvalidOperationException("Only an incoming call can be declined");
            Call caller = Peer;
            SetState(CallState.Terminated, CallStateTransitionReason.TerminatedLocally);
            if (caller != null)
            {
                var response = new SipResponseData(options.ResponseCode, "Declined");
                caller.FailureCode = options.ResponseCode;
                caller.SetState(CallState.Terminated, CallStateTransitionReason.CallFailed);
                caller._answer?.TrySetException(new FailureResponseException(response) { DiagnosticInformation = options.DiagnosticsInformation });
            }
        }

        #endregion

        #region terminate

        public IAsyncResult BeginTerminate(AsyncCallback userCallback, object state)
        {
            return BeginTerminate(null, userCallback, state);
        }

        /// <summary>
        /// The options are ignored in this stub, whereas UCMA sends their headers on the BYE.
        /// </summary>
        public IAsyncResult BeginTerminate(CallTerminateOptions options, AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(() => TerminateInternal(CallStateTransitionReason.TerminatedLocally), userCallback, state);
        }

        public void EndTerminate(IAsyncResult result)
        {
            AsyncOperation.End(result);
        }

        internal void TerminateInternal(CallStateTransitionReason reason)
        {
            CallState before = State;
            if (before == CallState.Terminated) return;
            SetState(CallState.Terminating, reason);
            SetState(CallState.Terminated, reason);
            Call peer = Peer;
            if (peer != null && peer.State != CallState.Terminated)
            {
                if (peer.State == CallState.Establishing)
                {
                    peer.FailureCode = 487;
                    peer.SetState(CallState.Terminated, CallStateTransitionReason.CallFailed);
                    peer._answer?.TrySetException(new FailureResponseException(new SipResponseData(487, "Request Terminated")));
                }
                else
                {
                    peer.SetState(CallState.Terminating, CallStateTransitionReason.TerminatedRemotely);
                    peer.SetState(CallState.Terminated, CallStateTransitionReason.TerminatedRemotely);
                }
            }
            _answer?.TrySetException(new OperationFailureException("Call terminated while establishing"));
        }

        #endregion
    }
}
