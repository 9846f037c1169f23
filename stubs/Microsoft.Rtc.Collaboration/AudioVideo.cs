// Part of the UCMA stand-in (Microsoft.Rtc.Collaboration.AudioVideo): audio/video calls, their media flow
// and back-to-back calls. A flow becomes active once both ends of its call are established and ends with it;
// tones sent on a flow arrive at the connected call's flow (through a back-to-back call as well).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration.AudioVideo
{
    public enum MediaFlowState
    {
        Idle,
        Active,
        Terminated
    }

    public enum MediaEncryption
    {
        Unknown,
        DoNotSupport,
        Support,
        Required
    }

    public enum AudioFormat
    {
        Pcm8k16bitMono,
        Pcm16k16bitMono
    }

    public class MediaFlowStateChangedEventArgs : EventArgs
    {
        internal MediaFlowStateChangedEventArgs(MediaFlowState previousState, MediaFlowState state)
        {
            PreviousState = previousState;
            State = state;
        }

        public MediaFlowState PreviousState { get; }
        public MediaFlowState State { get; }
    }

    public class AudioVideoFlowTemplate
    {
        public AudioVideoFlowTemplate(AudioVideoFlow flow)
        {
            // Only the encryption policy is copied in this stub, whereas UCMA's template takes
            // every setting of the given flow.
            EncryptionPolicy = flow.EncryptionPolicy;
        }

        public MediaEncryption EncryptionPolicy { get; set; }
    }

    public class AudioVideoFlowConfigurationRequestedEventArgs : EventArgs
    {
        internal AudioVideoFlowConfigurationRequestedEventArgs(AudioVideoFlow flow)
        {
            Flow = flow;
        }

        public AudioVideoFlow Flow { get; }
    }

    public class AudioVideoFlow
    {
        private readonly object _sync = new object();
        private MediaFlowState _state = MediaFlowState.Idle;

        internal AudioVideoFlow(AudioVideoCall call)
        {
            Call = call;
        }

        public AudioVideoCall Call { get; }
        public MediaFlowState State { get { lock (_sync) return _state; } }
        public MediaEncryption EncryptionPolicy { get; private set; } = MediaEncryption.Support;

        /// <summary>RFC 2833 tones are negotiated on every flow here.</summary>
        public bool ToneEnabled => true;

        public ToneController ToneController { get; internal set; }
        public Player Player => Player.AttachedTo(this);
        public Recorder Recorder { get; internal set; }
        public SpeechRecognitionConnector SpeechRecognitionConnector { get; internal set; }
        public SpeechSynthesisConnector SpeechSynthesisConnector { get; internal set; }

        public event EventHandler<MediaFlowStateChangedEventArgs> StateChanged;

        public void Initialize(AudioVideoFlowTemplate template)
        {
            if (State != MediaFlowState.Idle) throw new InvalidOperationException("Flow is already initialized");
            EncryptionPolicy = template.EncryptionPolicy;
        }

        internal void SetState(MediaFlowState state)
        {
            MediaFlowState previous;
            lock (_sync)
            {
                previous = _state;
                if (previous == state || previous == MediaFlowState.Terminated) return;
                _state = state;
            }
            StateChanged?.Invoke(this, new MediaFlowStateChangedEventArgs(previous, state));
        }

        /// <summary>A tone sent on this flow is heard at the other end of the call.</summary>
        internal void SendTone(int tone)
        {
            if (State != MediaFlowState.Active) throw new InvalidOperationException("Flow is not active");
            AudioVideoFlow remote = (Call.Peer as AudioVideoCall)?.Flow;
            remote?.ReceiveTone(tone);
        }

        internal void ReceiveTone(int tone)
        {
            ToneController?.RaiseToneReceived(tone);
            BackToBackCall bridge = Call.Bridge;
            if (bridge != null)
            {
                AudioVideoCall otherLeg = bridge.OtherLeg(Call);
                if (otherLeg?.Flow != null && otherLeg.Flow.State == MediaFlowState.Active) otherLeg.Flow.SendTone(tone);
            }
        }
    }

    public class AudioVideoCallEstablishOptions : CallEstablishOptions
    {
    }

    public class AudioVideoCallTransferReceivedEventArgs : CallTransferReceivedEventArgs
    {
        private readonly AudioVideoCall _call;

        internal AudioVideoCallTransferReceivedEventArgs(AudioVideoCall call, string transferDestination, string transferredBy, SipMessageData messageData)
            : base(call, transferDestination, transferredBy, messageData)
        {
            _call = call;
        }

        /// <summary>Accepts the REFER: the returned call, established without a destination, goes to the transfer target.</summary>
        public AudioVideoCall Accept(CallAcceptOptions options)
        {
            return AcceptCall(() => new AudioVideoCall(new Conversation(_call.Conversation.Endpoint)));
        }
    }

    public class AudioVideoCall : Call
    {
        public AudioVideoCall(Conversation conversation) : base(conversation)
        {
        }

        public AudioVideoFlow Flow { get; private set; }

        /// <summary>The back-to-back call this call is a leg of, if any.</summary>
        internal BackToBackCall Bridge { get; set; }

        public event EventHandler<AudioVideoFlowConfigurationRequestedEventArgs> AudioVideoFlowConfigurationRequested;
        public event EventHandler<AudioVideoCallTransferReceivedEventArgs> TransferReceived;

        internal override void OnStateChanging(CallState state)
        {
            if (state == CallState.Established && Flow == null)
            {
                var flow = new AudioVideoFlow(this);
                Flow = flow;
                AudioVideoFlowConfigurationRequested?.Invoke(this, new AudioVideoFlowConfigurationRequestedEventArgs(flow));
            }
            else if (state == CallState.Terminated)
            {
                Flow?.SetState(MediaFlowState.Terminated);
            }
        }

        /// <summary>The flow becomes active once both ends have one: a tone sent then reaches the far end's flow.</summary>
        internal override void OnConnected()
        {
            AudioVideoFlow flow = Flow;
            if (flow != null) Task.Run(() => flow.SetState(MediaFlowState.Active));
        }

        internal override Call CreateIncomingPeer(Conversation conversation)
        {
            return new AudioVideoCall(conversation);
        }

        internal override bool Offer(LocalEndpoint target, SipMessageData request, ConversationParticipant caller, Call callToBeReplaced)
        {
            var args = new CallReceivedEventArgs<AudioVideoCall>(this, request, caller, callToBeReplaced);
            if (!target.IsEstablishedWithHandler<AudioVideoCall>()) return false;
            Task.Run(() => target.OfferIncomingCall(args));
            return true;
        }

        #region establish / accept

        public IAsyncResult BeginEstablish(AsyncCallback userCallback, object state)
        {
            return BeginEstablish((CallEstablishOptions)null, userCallback, state);
        }

        public IAsyncResult BeginEstablish(AudioVideoCallEstablishOptions options, AsyncCallback userCallback, object state)
        {
            return BeginEstablish((CallEstablishOptions)options, userCallback, state);
        }

        private IAsyncResult BeginEstablish(CallEstablishOptions options, AsyncCallback userCallback, object state)
        {
            if (PendingDestination == null) throw new InvalidOperationException("No destination to establish the call to");
            return BeginEstablish(PendingDestination, options, userCallback, state);
        }

        public IAsyncResult BeginEstablish(string destinationUri, CallEstablishOptions options, AsyncCallback userCallback, object state)
        {
            // Only the headers of the options are used here, and ConnectionContext and Transferor
            // are ignored, whereas UCMA sends the INVITE over the connection that
            // ConnectionContext names.
            return AsyncOperation.FromTask(EstablishOutgoing(destinationUri, options?.Headers), userCallback, state);
        }

        public CallMessageData EndEstablish(IAsyncResult result)
        {
            return AsyncOperation.End<CallMessageData>(result);
        }

        public IAsyncResult BeginAccept(AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(AcceptIncoming, userCallback, state);
        }

        public CallMessageData EndAccept(IAsyncResult result)
        {
            return AsyncOperation.End<CallMessageData>(result);
        }

        #endregion

        #region transfer

        public IAsyncResult BeginTransfer(string targetUri, AsyncCallback userCallback, object state)
        {
            return BeginTransfer(targetUri, null, userCallback, state);
        }

        public IAsyncResult BeginTransfer(string targetUri, CallTransferOptions options, AsyncCallback userCallback, object state)
        {
            return AsyncOperation.FromTask(TransferAsync(targetUri, options ?? new CallTransferOptions()), userCallback, state);
        }

        public IAsyncResult BeginTransfer(AudioVideoCall callToReplace, AsyncCallback userCallback, object state)
        {
            return BeginTransfer(callToReplace, null, userCallback, state);
        }

        /// <summary>Attended transfer: the far end of this call is connected to the far end of <paramref name="callToReplace"/>.</summary>
        public IAsyncResult BeginTransfer(AudioVideoCall callToReplace, CallTransferOptions options, AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(() =>
            {
                var transferee = Peer as AudioVideoCall;
                var target = callToReplace.Peer as AudioVideoCall;
                if (State != CallState.Established || callToReplace.State != CallState.Established || transferee == null || target == null)
                    throw new InvalidOperationException("Both calls must be established to transfer");
                RaiseTransferStateChanged(202, "Accepted");
                Peer = null;
                callToReplace.Peer = null;
                transferee.Peer = target;
                target.Peer = transferee;
                TerminateInternal(CallStateTransitionReason.TerminatedLocally);
                callToReplace.TerminateInternal(CallStateTransitionReason.TerminatedLocally);
                RaiseTransferStateChanged(200, "OK");
                return new CallMessageData(new SipResponseData(200, "OK"));
            }, userCallback, state);
        }

        public CallMessageData EndTransfer(IAsyncResult result)
        {
            return AsyncOperation.End<CallMessageData>(result);
        }

        /// <summary>
        /// Sends a REFER to the far end. It establishes a new call to the target (itself when nobody
        /// handles TransferReceived there). An unattended transfer ends when the REFER is accepted,
        /// an attended one when the new call is answered. This call then ends.
        /// </summary>
        private async Task<CallMessageData> TransferAsync(string targetUri, CallTransferOptions options)
        {
            var transferee = Peer as AudioVideoCall;
            if (State != CallState.Established || transferee == null) throw new InvalidOperationException("Call must be established to transfer");

            var headers = new List<SignalingHeader>(options.Headers) { new SignalingHeader("Refer-To", "<" + targetUri + ">") };
            var refer = new AudioVideoCallTransferReceivedEventArgs(transferee, targetUri, Conversation.LocalParticipant.Uri,
                new SipMessageData(new FromToHeader(Conversation.LocalParticipant.Uri), new FromToHeader(RemoteEndpoint?.Uri), headers));
            transferee.RaiseTransferReceived(refer);
            if (!refer.IsAccepted)
            {
                refer.Decline();
            }
            RaiseTransferStateChanged(202, "Accepted");

            int status = options.Type == CallTransferType.Unattended && refer.IsAccepted ? 202 : await refer.Notification.ConfigureAwait(false);
            RaiseTransferStateChanged(status, status < 300 ? "OK" : "Failed");
            if (status >= 300)
            {
                throw new FailureResponseException(new SipResponseData(status, "Transfer failed"));
            }
            TerminateInternal(CallStateTransitionReason.TerminatedLocally);
            return new CallMessageData(new SipResponseData(status, "OK"));
        }

        internal void RaiseTransferReceived(AudioVideoCallTransferReceivedEventArgs refer)
        {
            var handler = TransferReceived;
            if (handler != null)
            {
                handler(this, refer);
                return;
            }
            AudioVideoCall newCall = refer.Accept(null);
            Task.Run(() => newCall.BeginEstablish(null, null));
        }

        #endregion
    }

    public class CallAcceptOptions
    {
    }

    public enum BackToBackCallState
    {
        Idle,
        Establishing,
        Established,
        Terminating,
        Terminated
    }

    public class BackToBackCallStateChangedEventArgs : EventArgs
    {
        internal BackToBackCallStateChangedEventArgs(BackToBackCallState previousState, BackToBackCallState state)
        {
            PreviousState = previousState;
            State = state;
        }

        public BackToBackCallState PreviousState { get; }
        public BackToBackCallState State { get; }
    }

    public class BackToBackCallSettings
    {
        public BackToBackCallSettings(Call call)
        {
            Call = call;
        }

        public BackToBackCallSettings(Call call, string destinationUri) : this(call)
        {
            DestinationUri = destinationUri;
        }

        public Call Call { get; }
        public string DestinationUri { get; }
        public CallEstablishOptions CallEstablishOptions { get; set; } = new CallEstablishOptions();
    }

    /// <summary>Joins an incoming call and a new outgoing call: media and tones pass between their far ends.</summary>
    public class BackToBackCall
    {
        private readonly object _sync = new object();
        private readonly BackToBackCallSettings _incoming;
        private readonly BackToBackCallSettings _outgoing;
        private BackToBackCallState _state = BackToBackCallState.Idle;

        public BackToBackCall(BackToBackCallSettings incomingCallSettings, BackToBackCallSettings outgoingCallSettings)
        {
            _incoming = incomingCallSettings;
            _outgoing = outgoingCallSettings;
        }

        public Call Call1 => _incoming.Call;
        public Call Call2 => _outgoing.Call;
        public BackToBackCallState State { get { lock (_sync) return _state; } }

        public event EventHandler<BackToBackCallStateChangedEventArgs> StateChanged;

        internal AudioVideoCall OtherLeg(Call leg)
        {
            return (AudioVideoCall)(leg == Call1 ? Call2 : leg == Call2 ? Call1 : null);
        }

        private void SetState(BackToBackCallState state)
        {
            BackToBackCallState previous;
            lock (_sync)
            {
                previous = _state;
                if (previous == state || previous == BackToBackCallState.Terminated) return;
                _state = state;
            }
            StateChanged?.Invoke(this, new BackToBackCallStateChangedEventArgs(previous, state));
        }

        public IAsyncResult BeginEstablish(AsyncCallback userCallback, object state)
        {
            return AsyncOperation.FromTask(EstablishAsync(), userCallback, state);
        }

        public void EndEstablish(IAsyncResult result)
        {
            AsyncOperation.End<bool>(result);
        }

        private async Task<bool> EstablishAsync()
        {
            SetState(BackToBackCallState.Establishing);
            var call1 = (AudioVideoCall)Call1;
            var call2 = (AudioVideoCall)Call2;
            try
            {
                call1.Bridge = this;
                call2.Bridge = this;
                call1.StateChanged += LegStateChanged;
                call2.StateChanged += LegStateChanged;
                await call2.EstablishOutgoing(_outgoing.DestinationUri, _outgoing.CallEstablishOptions?.Headers).ConfigureAwait(false);
                if (call1.State != CallState.Incoming && call1.State != CallState.Established)
                    throw new OperationFailureException("Incoming leg is not established");
                // Established once the outgoing leg answers: the incoming leg's answer (and what its
                // far end does on it) then meets an established back-to-back call.
                SetState(BackToBackCallState.Established);
                if (call1.State == CallState.Incoming) call1.AcceptIncoming();
            }
            catch
            {
                call1.TerminateInternal(CallStateTransitionReason.TerminatedLocally);
                call2.TerminateInternal(CallStateTransitionReason.TerminatedLocally);
                SetState(BackToBackCallState.Terminated);
                throw;
            }
            return true;
        }

        private void LegStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State != CallState.Terminated || State == BackToBackCallState.Establishing) return;
            SetState(BackToBackCallState.Terminating);
            OtherLeg((Call)sender)?.TerminateInternal(CallStateTransitionReason.TerminatedLocally);
            SetState(BackToBackCallState.Terminated);
        }
    }
}
