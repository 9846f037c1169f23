// Part of the UCMA stand-in (Microsoft.Rtc.Signaling): SIP headers, responses, message data, the
// exceptions of the signaling layer and the real-time endpoint under a local endpoint. No SIP is sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mime;
using System.Threading;

namespace Microsoft.Rtc.Signaling
{
    public class SignalingHeader
    {
        public SignalingHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }

        public string GetValue() => Value;
        public override string ToString() => Name + ": " + Value;
    }

    public class SipUriParameter
    {
        public SipUriParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    /// <summary>A From or To header of a SIP request.</summary>
    public class FromToHeader
    {
        public FromToHeader(string uri, string displayName = null)
        {
            Uri = uri;
            DisplayName = displayName;
        }

        public string Uri { get; }
        public string DisplayName { get; }
        public string Tag { get; set; }
    }

    /// <summary>The SIP message that started or answered an operation, with its headers.</summary>
    public class SipMessageData
    {
        public SipMessageData() : this(null, null, Enumerable.Empty<SignalingHeader>()) { }

        public SipMessageData(FromToHeader from, FromToHeader to, IEnumerable<SignalingHeader> headers)
        {
            FromHeader = from;
            ToHeader = to;
            SignalingHeaders = (headers ?? Enumerable.Empty<SignalingHeader>()).ToList();
        }

        public FromToHeader FromHeader { get; }
        public FromToHeader ToHeader { get; }
        public ICollection<SignalingHeader> SignalingHeaders { get; }
        public string UserAgent => SignalingHeaders.FirstOrDefault(h => h.Name.Equals("User-Agent", StringComparison.OrdinalIgnoreCase))?.Value;
        public ContentType ContentType { get; set; }
    }

    public class SipResponseData : SipMessageData
    {
        public SipResponseData(int responseCode, string responseText)
        {
            ResponseCode = responseCode;
            ResponseText = responseText;
        }

        public int ResponseCode { get; }
        public string ResponseText { get; }
    }

    /// <summary>Diagnostics carried in an ms-diagnostics header.</summary>
    public class DiagnosticsInformation
    {
        public DiagnosticsInformation(int errorCode, string reason, string description)
        {
            ErrorCode = errorCode;
            Reason = reason;
            Description = description;
        }

        public int ErrorCode { get; }
        public string Reason { get; }
        public string Description { get; }

        public override string ToString() => $"{ErrorCode};reason=\"{Reason}\"" + (Description == null ? "" : $";description=\"{Description}\"");
    }

    public class RealTimeException : Exception
    {
        public RealTimeException() { }
        public RealTimeException(string message) : base(message) { }
        public RealTimeException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>Where the failure was detected (here: where the exception was made).</summary>
        public string DetectionStackTrace { get; } = Environment.StackTrace;
    }

    public class OperationFailureException : RealTimeException
    {
        public OperationFailureException() { }
        public OperationFailureException(string message) : base(message) { }
        public OperationFailureException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class OperationTimeoutException : RealTimeException
    {
        public OperationTimeoutException(string message) : base(message) { }
    }

    /// <summary>The far side answered with a SIP failure response.</summary>
    public class FailureResponseException : RealTimeException
    {
        public FailureResponseException(SipResponseData responseData)
            : base(responseData.ResponseCode + " " + responseData.ResponseText)
        {
            ResponseData = responseData;
        }

        public SipResponseData ResponseData { get; }
        public DiagnosticsInformation DiagnosticInformation { get; set; }
    }

    public enum DeregisterReason
    {
        None,
        Unregistered,
        Rejected
    }

    public class RegisterException : FailureResponseException
    {
        public RegisterException(SipResponseData responseData, DeregisterReason reason) : base(responseData)
        {
            DeregisterReason = reason;
        }

        public DeregisterReason DeregisterReason { get; }
    }

    public enum MessageType
    {
        Info,
        Options,
        Message,
        Notify,
        Service
    }

    public class SendMessageOptions
    {
        public ConnectionContext ConnectionContext { get; set; }
        public ContentType ContentType { get; set; }
        public ICollection<SignalingHeader> Headers { get; } = new List<SignalingHeader>();
    }

    /// <summary>A SIP request (INFO, OPTIONS ...) received outside a dialog.</summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(MessageType messageType, SipMessageData messageData, bool hasTextBody)
        {
            MessageType = messageType;
            MessageData = messageData;
            HasTextBody = hasTextBody;
        }

        public MessageType MessageType { get; }
        public SipMessageData MessageData { get; }
        public bool HasTextBody { get; }
        public int? ResponseCode { get; private set; }

        /// <summary>
        /// In this stub the code is only recorded in ResponseCode; UCMA sends a SIP response with
        /// that code to the sender of the request.
        /// </summary>
        public void SendResponse(int responseCode)
        {
            ResponseCode = responseCode;
        }
    }

    /// <summary>
    /// The real-time endpoint under a local endpoint. No SIP is sent: a message (e.g. an OPTIONS
    /// keep-alive to a proxy) to a valid address is answered 200.
    /// </summary>
    public class RealTimeEndpoint
    {
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// In this stub the message type, options, content type, body and headers are all ignored,
        /// and no request goes out; a real UCMA endpoint sends them in a SIP request and returns
        /// the far side's actual response.
        /// </summary>
        public IAsyncResult BeginSendMessage(MessageType messageType, RealTimeAddress target, SendMessageOptions options, AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(() => Send(target), userCallback, state);
        }

        public IAsyncResult BeginSendMessage(MessageType messageType, RealTimeAddress target, ContentType contentType, byte[] body, AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(() => Send(target), userCallback, state);
        }

        public IAsyncResult BeginSendMessage(MessageType messageType, RealTimeAddress target, ContentType contentType, byte[] body, IEnumerable<SignalingHeader> headers, AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(() => Send(target), userCallback, state);
        }

        public SipResponseData EndSendMessage(IAsyncResult result)
        {
            return AsyncOperation.End<SipResponseData>(result);
        }

        private static SipResponseData Send(RealTimeAddress target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            return new SipResponseData(200, "OK");
        }
    }

    public class SipEndpoint : RealTimeEndpoint
    {
        public SipEndpoint(string ownerUri, string server, int serverPort)
        {
            OwnerUri = ownerUri;
            Server = server;
            ServerPort = serverPort;
        }

        public string OwnerUri { get; }
        public string Server { get; }
        public int ServerPort { get; }

        /// <summary>
        /// Nothing in this stub ever raises this event, since no registration takes place; in UCMA
        /// it is raised as the endpoint registers and unregisters with the server.
        /// </summary>
        public event EventHandler<RegistrationStateChangedEventArgs> RegistrationStateChanged;
    }

    public enum RegistrationState
    {
        Unregistered,
        Registering,
        Registered,
        Unregistering
    }

    public class RegistrationStateChangedEventArgs : EventArgs
    {
        public RegistrationStateChangedEventArgs(RegistrationState previousState, RegistrationState state, Microsoft.Rtc.Collaboration.ServiceState userServicesState)
        {
            PreviousState = previousState;
            State = state;
            UserServicesState = userServicesState;
        }

        public RegistrationState PreviousState { get; }
        public RegistrationState State { get; }
        public Microsoft.Rtc.Collaboration.ServiceState UserServicesState { get; }
        public string Reason { get; set; }
        public SipMessageData MessageData { get; set; }
    }

    /// <summary>Lets the application see exceptions left unhandled on the platform's threads.</summary>
    public static class UnhandledExceptionManager
    {
        public static Func<Exception, WaitCallback, object, bool> VerifyAndIgnoreUnhandledThreadPoolException { get; set; }
    }

    public abstract class ConnectionManager
    {
    }

    public class RealTimeServerTcpConnectionManager : ConnectionManager
    {
    }

    public class RealTimeServerTlsConnectionManager : ConnectionManager
    {
        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; set; }
        public string LocalCertificateIssuerName => Certificate?.Issuer;
        public byte[] GetLocalCertificateSerialNumber() => Certificate?.GetSerialNumber();
    }
}
