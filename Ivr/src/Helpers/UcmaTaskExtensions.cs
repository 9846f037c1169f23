using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using System.Threading;

namespace Ivr.Helpers
{
    /// <summary>
    /// Wraps UCMA Begin/End method pairs as Tasks through TaskFactory.FromAsync. An exception
    /// thrown by a Begin method comes straight out of the call that starts the operation, while one
    /// thrown by the End method faults the returned task. The async state passed to Begin is always
    /// null.
    /// </summary>
    public static class UcmaTaskExtensions
    {
        /// <summary>
        /// Carries the IVR reason when a call is terminated on a platform that has no application
        /// topology data.
        /// </summary>
        public const string IvrDiagnosticsHeaderName = "X-IVR-DIAGNOSTICS";

        /// <summary>
        /// Already-completed task, built once in the static constructor. It is handed back when a
        /// call needs no work, so callers can await every path the same way.
        /// </summary>
        static Task s_completedTask;

        static UcmaTaskExtensions()
        {
            var tcs = new TaskCompletionSource<bool>();
            tcs.SetResult(true);
            s_completedTask = tcs.Task;
        }

        #region Start / Shutdown / Establish / Terminate

        public static Task StartupAsync(this CollaborationPlatform platform)
        {
            // The platform must be started before any endpoint on it is established.
            return Task.Factory.FromAsync(
                platform.BeginStartup, platform.EndStartup, null);
        }

        /// <summary>
        /// Performs platform shutdown 
        /// </summary>
        public static Task ShutdownAsync(this CollaborationPlatform platform)
        {
            return Task.Factory.FromAsync(
                platform.BeginShutdown, platform.EndShutdown, null);
        }

        /// <summary>
        /// Establishes a local SIP endpoint. Clients may optionally include authentication headers 
        /// and other custom headers in an establish request.
        /// </summary>
        /// <param name="additionalHeaders">A collection of SIP headers to be included with 
        /// the establish request.</param>
        /// <returns>Metadata (typically header information) for the response received from 
        /// the target of the establish request.</returns>
        public static Task<SipResponseData> EstablishAsync(this LocalEndpoint endpoint,
            IEnumerable<SignalingHeader> additionalHeaders)
        {
            // The headers go out with the establish request, and the response metadata becomes the
            // task's result.
            return Task<SipResponseData>.Factory.FromAsync<IEnumerable<SignalingHeader>>(
                endpoint.BeginEstablish,
                endpoint.EndEstablish,
                additionalHeaders,
                null);
        }

        /// <summary>
        /// Terminates a locally owned SIP endpoint by issuing a SIP unregister request when applicable.
        /// </summary>
        public static Task TerminateAsync(this LocalEndpoint endpoint)
        {
            return Task.Factory.FromAsync(
                endpoint.BeginTerminate, endpoint.EndTerminate, null);
        }

        /// <summary>
        /// Terminates the signaling dialog associated with the specified call.
        /// </summary>
        public static Task TerminateAsync(this Call call, IvrReasons ivrReasonCode, string reason, string description = null)
        {
            // A call that is already terminated gets no second terminate request; the shared
            // completed task is returned instead.
            if (call.State != CallState.Terminated)
            {
                var cto = new CallTerminateOptions();

                var platform = call.Conversation.Endpoint.Platform;
                // The reason is sent as UCMA diagnostics information when the platform has
                // application topology data. Otherwise it is sent as a custom X-IVR-DIAGNOSTICS
                // header.
                if (platform.ApplicationTopologyData != null)
                {
                    cto.DiagnosticsInformation = new DiagnosticsInformation((int)ivrReasonCode, reason, description);
                }
                else
                {
                    // The header value starts with the numeric reason code and ends with the
                    // platform's Localhost as Source. The description is quoted only when it is
                    // non-empty.
                    cto.Headers.Add(new SignalingHeader(IvrDiagnosticsHeaderName, String.Format("{0};Reason=\"{1}\";Description{2};Source=\"{3}\"",
                        (int)ivrReasonCode, reason,
                        string.IsNullOrEmpty(description) ? String.Empty : '\"' + description + '\"',
                        platform.Localhost)));
                }

                return Task.Factory.FromAsync<CallTerminateOptions>(
                       call.BeginTerminate,
                       call.EndTerminate,
                       cto, null);
            }

            // Reached only for a call that was already terminated.
            return s_completedTask;
        }

        /// <summary>
        /// Overloaded Decline method that inludes header 
        /// </summary>
        /// <param name="incomingCall">Incoming call for decline</param>
        /// <param name="responseCode">SIP response to send out</param>
        /// <param name="ivrReasonCode">Header to send</param>
        /// <param name="reason">Reasn for the header</param>
        /// <param name="description">Description for the header</param>
        public static void DeclineWithReason(this Call incomingCall, int responseCode, IvrReasons ivrReasonCode, string reason, string description = null)
        {
            // Unlike the other helpers this is synchronous. It declines the call at once with the
            // given SIP response code and returns nothing to await.
            var declineOptions = new CallDeclineOptions(responseCode);
            declineOptions.DiagnosticsInformation = new DiagnosticsInformation((int)ivrReasonCode, reason, description);

            incomingCall.Decline(declineOptions);
        }

        #endregion
        #region Accepting/Establish media calls

        /// <summary>
        /// Accepts an incoming call by responding with SIP 200 OK.
        /// </summary>
        public static Task<CallMessageData> AcceptAsync(this AudioVideoCall avCall)
        {
            // The call's state must still allow acceptance when Begin runs, because a Begin
            // failure throws here rather than faulting the task.
            return Task<CallMessageData>.Factory.FromAsync(avCall.BeginAccept, avCall.EndAccept, null);
        }

        #endregion

        #region Transfer calls

        /// <summary>
        /// Transfers to a URI. The overloads differ only in whether the target is a URI or an
        /// existing call to replace, and in whether transfer options are passed.
        /// </summary>
        public static Task<CallMessageData> TransferAsync(this AudioVideoCall avCall, string targetUri)
        {
            return Task<CallMessageData>.Factory.FromAsync<string>(avCall.BeginTransfer, avCall.EndTransfer, targetUri, null);
        }

        public static Task<CallMessageData> TransferAsync(this AudioVideoCall avCall, string targetUri, CallTransferOptions cto)
        {
            return Task<CallMessageData>.Factory.FromAsync<string, CallTransferOptions>(avCall.BeginTransfer, avCall.EndTransfer, targetUri, cto, null);
        }

        /// <summary>
        /// Replaces callToReplace with this call instead of sending the caller to a URI.
        /// </summary>
        public static Task<CallMessageData> TransferAsync(this AudioVideoCall avCall, AudioVideoCall callToReplace)
        {
            return Task<CallMessageData>.Factory.FromAsync<AudioVideoCall>(avCall.BeginTransfer, avCall.EndTransfer, callToReplace, null);
        }

        public static Task<CallMessageData> TransferAsync(this AudioVideoCall avCall, AudioVideoCall callToReplace, CallTransferOptions cto)
        {
            return Task<CallMessageData>.Factory.FromAsync<AudioVideoCall, CallTransferOptions>(avCall.BeginTransfer, avCall.EndTransfer, callToReplace, cto, null);
        }


        #endregion

        #region Media calls establish

        /// <summary>
        /// Sends an INVITE request to establish an incoming outbound call. The operation completes when a successful response is received or when the operation times out.
        /// </summary>
        /// <returns>A task that represents the Establish operation. The user must call EndEstablish with the status of the operation to determine whether it succeeded or failed.
        /// Metadata (typically header information) for the response received from the target of the Establish request.</returns>
        /// <exception cref="PlatformNotStartedException">Platform is not started</exception>
        /// <exception cref="InvalidEndpointOperationException">Establish request was sent after the endpoint was terminated</exception>
        /// <exception cref="EndpointTransportException">Failed to connect to the specified target</exception>
        /// <exception cref="RegistrationTimeoutException">The registration request timed out</exception>
        /// <exception cref="ServerErrorException">SIP error codes 5xx</exception>
        /// <exception cref="RequestRejectedException">SIP error codes 4xx (except 407 challenge and 423 Interval Too Brief responses)</exception>
        /// <exception cref="AuthenticationException">Nego failed during authentication</exception>
        /// <exception cref="RealTimeException">Base exception used for all exceptions thrown from the RTC platform.</exception>
        public static Task<CallMessageData> EstablishAsync(this AudioVideoCall avCall)
        {
            return Task<CallMessageData>.Factory.FromAsync(avCall.BeginEstablish, avCall.EndEstablish, null);
        }

        /// <summary>
        /// Sends an INVITE request to establish an incoming outbound call. The operation completes when a successful response is received or when the operation times out.
        /// </summary>
        /// <param name="options">An AudioVideoCallEstablishOptions object that contains optional parameters for an AudioVideoCall object Establish request.</param>
        /// <returns>A task that represents the Establish operation. The user must call EndEstablish with the status of the operation to determine whether it succeeded or failed.
        /// Metadata (typically header information) for the response received from the target of the Establish request.</returns>
        /// <exception cref="PlatformNotStartedException">Platform is not started</exception>
        /// <exception cref="InvalidEndpointOperationException">Establish request was sent after the endpoint was terminated</exception>
        /// <exception cref="EndpointTransportException">Failed to connect to the specified target</exception>
        /// <exception cref="RegistrationTimeoutException">The registration request timed out</exception>
        /// <exception cref="ServerErrorException">SIP error codes 5xx</exception>
        /// <exception cref="RequestRejectedException">SIP error codes 4xx (except 407 challenge and 423 Interval Too Brief responses)</exception>
        /// <exception cref="AuthenticationException">Nego failed during authentication</exception>
        /// <exception cref="RealTimeException">Base exception used for all exceptions thrown from the RTC platform.</exception>
        public static Task<CallMessageData> EstablishAsync(this AudioVideoCall avCall, AudioVideoCallEstablishOptions options)
        {
            return Task<CallMessageData>.Factory.FromAsync<AudioVideoCallEstablishOptions>(avCall.BeginEstablish, avCall.EndEstablish, options, null);
        }

        /// <summary>
        /// Sends an INVITE request to establish a call with a specified target. The operation completes when a successful response is received or when the operation times out.
        /// </summary>
        /// <param name="destinationUri">Dialog destination URI.</param>
        /// <param name="options">A CallEstablishOptions object that contains optional parameters for a Call establish request.</param>
        /// <returns>A task that represents the Establish operation. The user must call EndEstablish with the status of the operation to determine whether it succeeded or failed.
        /// Metadata (typically header information) for the response received from the target of the Establish request.</returns>
        /// <exception cref="PlatformNotStartedException">Platform is not started</exception>
        /// <exception cref="InvalidEndpointOperationException">Establish request was sent after the endpoint was terminated</exception>
        /// <exception cref="EndpointTransportException">Failed to connect to the specified target</exception>
        /// <exception cref="RegistrationTimeoutException">The registration request timed out</exception>
        /// <exception cref="ServerErrorException">SIP error codes 5xx</exception>
        /// <exception cref="RequestRejectedException">SIP error codes 4xx (except 407 challenge and 423 Interval Too Brief responses)</exception>
        /// <exception cref="AuthenticationException">Nego failed during authentication</exception>
        /// <exception cref="RealTimeException">Base exception used for all exceptions thrown from the RTC platform.</exception>
        public static Task<CallMessageData> EstablishAsync(this AudioVideoCall avCall, string destinationUri, CallEstablishOptions options)
        {
            return Task<CallMessageData>.Factory.FromAsync<string, CallEstablishOptions>(avCall.BeginEstablish, avCall.EndEstablish, destinationUri, options, null);
        }

        /// <summary>
        /// Cancellation terminates the call rather than cancelling the task. The returned task
        /// therefore ends with the platform's outcome for the establish, never with
        /// OperationCanceledException.
        /// </summary>
        public static async Task<CallMessageData> EstablishAsync(this AudioVideoCall avCall, string destinationUri, CallEstablishOptions options, CancellationToken cancellationToken)
        {
            // If the token is already cancelled, Register runs the callback at once, so
            // termination is requested before the INVITE is sent. Disposing the registration after
            // the await means a cancel arriving after establish has finished no longer terminates
            // the call.
            using (var ctr = cancellationToken.Register(() => avCall.TerminateAsync(IvrReasons.IvrCallCancelled, "Call establish cancel requested", null)))
                return await avCall.EstablishAsync(destinationUri, options);
        }

        /// <summary>
        /// Sends an INVITE request to establish an incoming outbound call. The operation completes when a successful response is received or when the operation times out.
        /// </summary>
        /// <param name="options">An AudioVideoCallEstablishOptions object that contains optional parameters for an AudioVideoCall object Establish request.</param>
        /// <returns>A task that represents the Establish operation. The user must call EndEstablish with the status of the operation to determine whether it succeeded or failed.
        /// Metadata (typically header information) for the response received from the target of the Establish request.</returns>
        /// <exception cref="PlatformNotStartedException">Platform is not started</exception>
        /// <exception cref="InvalidEndpointOperationException">Establish request was sent after the endpoint was terminated</exception>
        /// <exception cref="EndpointTransportException">Failed to connect to the specified target</exception>
        /// <exception cref="RegistrationTimeoutException">The registration request timed out</exception>
        /// <exception cref="ServerErrorException">SIP error codes 5xx</exception>
        /// <exception cref="RequestRejectedException">SIP error codes 4xx (except 407 challenge and 423 Interval Too Brief responses)</exception>
        /// <exception cref="AuthenticationException">Nego failed during authentication</exception>
        /// <exception cref="RealTimeException">Base exception used for all exceptions thrown from the RTC platform.</exception>
        public static Task<CallMessageData> EstablishAsync(this AudioVideoCall avCall, AudioVideoCallEstablishOptions options, CancellationToken cancellationToken)
        {
            // Same cancellation behaviour as the async overload above, built with a
            // TaskCompletionSource and a continuation instead of await.
            var tcs = new TaskCompletionSource<CallMessageData>();

            CancellationTokenRegistration ctr = cancellationToken.Register(() => avCall.TerminateAsync(IvrReasons.IvrCallCancelled, "Call establish cancel requested", null));
            avCall.EstablishAsync(options).ContinueWith(t =>
            {
                // The registration is dropped first so that a cancel arriving after completion
                // cannot terminate the call.
                ctr.Dispose();
                // The returned task finishes with the same success or failure as the establish
                // task.
                if (t.Exception != null)
                    tcs.TrySetException(t.Exception);
                else
                    tcs.TrySetResult(t.Result);
            });

            return tcs.Task;
        }
        #endregion

        #region B2BUA interface

        /// <summary>
        /// Completes when EndEstablish returns for the back-to-back call.
        /// </summary>
        public static Task EstablishAsync(this BackToBackCall b2bCall)
        {
            return Task.Factory.FromAsync(
                b2bCall.BeginEstablish,
                b2bCall.EndEstablish, null);
        }

        #endregion

        #region Media sources

        public static Task PrepareSourceAsync(this WmaFileSource wmaFileSource, MediaSourceOpenMode mode)
        {
            // The source must be prepared before it can be played. The mode is passed through to
            // BeginPrepareSource unchanged.
            return Task.Factory.FromAsync<MediaSourceOpenMode>(
                wmaFileSource.BeginPrepareSource, wmaFileSource.EndPrepareSource, mode, null);
        }

        #endregion

        #region Platform (Presence)

        public static Task SubscribeAsync(this Microsoft.Rtc.Collaboration.Presence.LocalOwnerPresence lop)
        {
            return Task.Factory.FromAsync(lop.BeginSubscribe, lop.EndSubscribe, null);
        }

        /// <summary>
        /// The PresenceCategory and PresenceCategoryWithMetaData overloads exist because
        /// BeginPublishPresence and BeginDeletePresence take either collection type. The argument's
        /// static type picks the overload.
        /// </summary>
        public static Task PublishPresenceAsync(this Microsoft.Rtc.Collaboration.Presence.LocalOwnerPresence lop, ICollection<Microsoft.Rtc.Collaboration.Presence.PresenceCategory> categoryItems)
        {
            return Task.Factory.FromAsync(lop.BeginPublishPresence, lop.EndPublishPresence, categoryItems, null);
        }

        public static Task PublishPresenceAsync(this Microsoft.Rtc.Collaboration.Presence.LocalOwnerPresence lop, ICollection<Microsoft.Rtc.Collaboration.Presence.PresenceCategoryWithMetaData> categoryItems)
        {
            return Task.Factory.FromAsync(lop.BeginPublishPresence, lop.EndPublishPresence, categoryItems, null);
        }

        public static Task DeletePresenceAsync(this Microsoft.Rtc.Collaboration.Presence.LocalOwnerPresence lop, ICollection<Microsoft.Rtc.Collaboration.Presence.PresenceCategory> categoryItems)
        {
            return Task.Factory.FromAsync(lop.BeginDeletePresence, lop.EndDeletePresence, categoryItems, null);
        }

        public static Task DeletePresenceAsync(this Microsoft.Rtc.Collaboration.Presence.LocalOwnerPresence lop, ICollection<Microsoft.Rtc.Collaboration.Presence.PresenceCategoryWithMetaData> categoryItems)
        {
            return Task.Factory.FromAsync(lop.BeginDeletePresence, lop.EndDeletePresence, categoryItems, null);
        }

        #endregion

        #region EventArgs/Notification extensions

        /// <summary>
        /// The response code is the SIP status reported back to the party that requested the
        /// transfer.
        /// </summary>
        public static Task SendTransferNotificationAsync(this CallTransferReceivedEventArgs args,
                                        int responseCode, CallTransferNotificationOptions notificationOptions)
        {
            return Task.Factory.FromAsync(args.BeginSendTransferNotification, args.EndSendTransferNotification,
                                            responseCode, notificationOptions, null);
        }

        #endregion

        #region Instant Messaging Sessions

        /// <summary>
        /// Sends an outbound message using the specified message type, to the specified session target. Includes options parameter that enables connection initialization, inclusion of signaling headers on the request, and inclusion of content on a SIP BYE request.
        /// </summary>
        /// <param name="messageType">The type of message to be sent.</param>
        /// <param name="sessionTarget">The address of the target for the outbound message.</param>
        /// <param name="options">A SendMessageOptions object that contains optional parameters for sending the message.</param>
        /// <returns>A Task that represents the asynchronous operation. The user must call EndSendMessage with the status of the operation to determine whether it succeeded or failed.
        /// A Task object whose Result property the response that was received for the message that was sent. On-wire response is sometimes available even if the request wasn't successful due to an exception.</returns>
        /// <exception cref="System.ArgumentException">If invalid message type was specified or message body is present for a message type other than MessageType.Notify.</exception>
        /// <exception cref="PlatformNotStartedException">Platform is not started</exception>
        /// <exception cref="EndpointTransportException">Failed to connect to the specified target</exception>
        /// <exception cref="RegistrationTimeoutException">The registration request timed out</exception>
        /// <exception cref="ServerErrorException">SIP error codes 5xx</exception>
        /// <exception cref="RequestRejectedException">SIP error codes 4xx (except 407 challenge and 423 Interval Too Brief responses)</exception>
        /// <exception cref="AuthenticationException">Nego failed during authentication</exception>
        /// <exception cref="RealTimeException">Base exception used for all exceptions thrown from the RTC platform.</exception>
        public static Task<SipResponseData> SendMessageAsync(this RealTimeEndpoint ep, MessageType messageType, RealTimeAddress sessionTarget, SendMessageOptions options)
        {
            return Task<SipResponseData>.Factory.FromAsync<MessageType, RealTimeAddress, SendMessageOptions>(ep.BeginSendMessage, ep.EndSendMessage, messageType, sessionTarget, options, null);
        }

        /// <summary>
        /// Sends an outbound message using the specified message type, to the specified session target. 
        /// </summary>
        /// <param name="messageType">The type of message to be sent.</param>
        /// <param name="sessionTarget">The address of the target for the outbound message.</param>
        /// <param name="contentType">ContentType for the body being sent.</param>
        /// <param name="body">The content of the message to send.</param>
        /// <returns>A Task that represents the asynchronous operation. The user must call EndSendMessage with the status of the operation to determine whether it succeeded or failed.
        /// A Task object whose Result property the response that was received for the message that was sent. On-wire response is sometimes available even if the request wasn't successful due to an exception.</returns>
        /// <exception cref="PlatformNotStartedException">Platform is not started</exception>
        /// <exception cref="EndpointTransportException">Failed to connect to the specified target</exception>
        /// <exception cref="RegistrationTimeoutException">The registration request timed out</exception>
        /// <exception cref="ServerErrorException">SIP error codes 5xx</exception>
        /// <exception cref="RequestRejectedException">SIP error codes 4xx (except 407 challenge and 423 Interval Too Brief responses)</exception>
        /// <exception cref="AuthenticationException">Nego failed during authentication</exception>
        /// <exception cref="RealTimeException">Base exception used for all exceptions thrown from the RTC platform.</exception>
        public static Task<SipResponseData> SendMessageAsync(this RealTimeEndpoint ep, MessageType messageType, RealTimeAddress sessionTarget, System.Net.Mime.ContentType contentType, byte[] body)
        {
            // BeginSendMessage here takes four arguments before the callback and state, more than
            // FromAsync's Begin-delegate overloads accept. Begin is therefore called directly and
            // FromAsync wraps the resulting IAsyncResult. Any exception from BeginSendMessage is
            // thrown from this method, not through the task.
            var ar = ep.BeginSendMessage(messageType, sessionTarget, contentType, body, null, null);
            return Task<SipResponseData>.Factory.FromAsync(ar, _ => ep.EndSendMessage(ar));
        }

        /// <summary>
        /// Sends an outbound message using the specified message type, to the specified session target. 
        /// </summary>
        /// <param name="messageType">The type of message to be sent.</param>
        /// <param name="sessionTarget">The address of the target for the outbound message.</param>
        /// <param name="contentType">ContentType for the body being sent.</param>
        /// <param name="body">The content of the message to send.</param>
        /// <param name="signalingHeaders">Collection of additional signaling headers that need to be sent</param>
        /// <returns>A Task that represents the asynchronous operation. The user must call EndSendMessage with the status of the operation to determine whether it succeeded or failed.
        /// A Task object whose Result property the response that was received for the message that was sent. On-wire response is sometimes available even if the request wasn't successful due to an exception.</returns>
        /// <exception cref="PlatformNotStartedException">Platform is not started</exception>
        /// <exception cref="EndpointTransportException">Failed to connect to the specified target</exception>
        /// <exception cref="RegistrationTimeoutException">The registration request timed out</exception>
        /// <exception cref="ServerErrorException">SIP error codes 5xx</exception>
        /// <exception cref="RequestRejectedException">SIP error codes 4xx (except 407 challenge and 423 Interval Too Brief responses)</exception>
        /// <exception cref="AuthenticationException">Nego failed during authentication</exception>
        /// <exception cref="RealTimeException">Base exception used for all exceptions thrown from the RTC platform.</exception>
        public static Task<SipResponseData> SendMessageAsync(this RealTimeEndpoint ep, MessageType messageType, RealTimeAddress sessionTarget, System.Net.Mime.ContentType contentType, byte[] body, IEnumerable<SignalingHeader> signalingHeaders)
        {
            // Same direct Begin call as the previous overload, here with five arguments because of
            // the extra signaling headers.
            var ar = ep.BeginSendMessage(messageType, sessionTarget, contentType, body, signalingHeaders, null, null);
            return Task<SipResponseData>.Factory.FromAsync(ar, _ => ep.EndSendMessage(ar));
        }

        #endregion
    }
}
