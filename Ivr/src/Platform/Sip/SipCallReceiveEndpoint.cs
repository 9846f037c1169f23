/*
 * Receives incoming audio/video calls on the shared SIP application endpoint and supplies the
 * SIP-specific address handling that the base receive endpoint relies on. StartAsync hands the
 * application endpoint to the base class and subscribes to incoming calls. Each received call has
 * the platform's media encryption policy attached before the base class handles it. The call's To
 * URI is expanded into equivalent forms to look up its IVR, and destinations are rewritten into
 * SIP URIs using either the caller's URI or the current proxy connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using NLog;
using Ivr.Common.Extensions;
using Ivr.DbServices;
using Ivr.ServiceModel.Types;
using Ivr.Platform.Sip;

namespace Ivr.Platform.Sip
{
    class SipCallReceiveEndpoint : CallReceiveEndpointBase
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private ApplicationEndpoint _appEndpoint;
        private SipPlatform _platform;

        public ApplicationEndpoint AppEndpoint
        {
            get { return _appEndpoint; }
        }

        public SipCallReceiveEndpoint(SipEndpointMgr endpointMgr, ApplicationEndpoint appEndpoint)
            : base(endpointMgr, appEndpoint.OwnerUri)
        {
            _appEndpoint = appEndpoint;
            _platform = endpointMgr.SipPlatform;
        }

        public override Task StartAsync()
        {
            // The base class's endpoint field must be set before calls arrive, since the base
            // handling works through it.
            _endpoint = _appEndpoint;
            _appEndpoint.RegisterForIncomingCall<AudioVideoCall>(SipAvCallReceived);
            return Task.FromResult(true);
        }

        public override Task StopAsync()
        {
            _appEndpoint.UnregisterForIncomingCall<AudioVideoCall>(SipAvCallReceived);
            return Task.FromResult(true);
        }

        private void SipAvCallReceived(object sender, CallReceivedEventArgs<AudioVideoCall> e)
        {
            // The encryption handlers must be hooked before the base class touches the call, so
            // the media flow is configured with the policy when it is requested.
            _platform.EnforceMediaEncryptionPolicy(e.Call);
            AvCallReceived(sender, e);
        }

        /// <summary>
        /// Yields every form of a received URI under which an IVR may be stored. A "tel:" URI is
        /// returned as is; a SIP phone URI, or one whose user part matches PhoneRegex, becomes
        /// "tel:" plus the user; any other URI yields itself and then "sip:" plus user@host with
        /// parameters dropped, so "sip:sales@host;transport=tls" gives that URI and
        /// "sip:sales@host". Being an iterator, the empty-user exception is raised only when the
        /// sequence is enumerated, not at the call.
        /// </summary>
        private static IEnumerable<string> GetUriVariations(string uri)
        {
            if (uri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            {
                yield return uri;
                yield break;
            }

            var parser = new SipUriParser(uri);
            var user = parser.User;
            if (String.IsNullOrEmpty(user))
            {
                throw new ArgumentException(String.Format("Unexpected null/empty user for URI '{0}'", uri));
            }

            if (parser.IsPhoneUri())
            {
                yield return "tel:" + user;
            }
            else if (PlatformBase.PhoneRegex.IsMatch(user))
            {
                yield return "tel:" + user;
            }
            else
            {
                yield return uri;
                yield return "sip:" + parser.UserAtHost;
            }
        }

        public override Ivr.ServiceModel.Types.TableIvr GetDbIvr(AvCallReceiveSession session)
        {
            // Routing uses the To header of the incoming request, meaning the address the caller
            // dialled.
            var route = session.CallArgs.RequestData.ToHeader.Uri;
            var vars = GetUriVariations(route);
            var ivr = DbContext.GetIvrSipTrunk(vars);
            // A miss returns null to the caller after logging all the URI forms that were tried.
            if (ivr == null)
            {
                log.Warn("Failed to find IVR for received 'To' URI: '{0}' using '{1}'", route,
                    String.Join(", ", vars));
            }
            return ivr;
        }

        public override void ImpersonateIncomingCall(AvCallReceiveSession session, string displayName)
        {
            var uri = session.CallArgs.RequestData.ToHeader.Uri;
            try
            {
                // The To URI is resolved against the endpoint's default domain, so the
                // conversation presents itself as the address that was called. Any failure is
                // logged and the call continues without impersonation.
                var toAddress = new RealTimeAddress(uri, _appEndpoint.DefaultDomain, null);
                session.InCall.Conversation.Impersonate(toAddress.Uri, null, displayName);
            }
            catch (Exception ex)
            {
                log.WarnException(ex, string.Format("Error impersonating incoming SIP call as '{0}'", uri));
            }
        }

        /// <summary>
        /// A destination matching PhoneRegex is left unchanged when the caller's From URI is itself
        /// a phone URI; otherwise it becomes the caller's URI with only its user part replaced, so
        /// the caller's host and other URI parts are kept. Destinations not matching PhoneRegex
        /// pass through untouched.
        /// </summary>
        public override string FixDestUri(string dest, string callerFromUri)
        {
            if (PlatformBase.PhoneRegex.IsMatch(dest))
            {
                var parser = new SipUriParser(callerFromUri);
                if (parser.IsPhoneUri())
                {
                    return dest;
                }
                else
                {
                    parser.User = dest;
                    string newDest = parser.ToString();
                    log.Debug("Changed destination '{0}' to '{1}'", dest, newDest);
                    return newDest;
                }
            }
            else
            {
                return dest;
            }
        }

        public override string ConvertDestinationToSipUri(string dest)
        {
            if (dest.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            {
                return dest;
            }

            // Non-SIP destinations are routed through the proxy currently chosen by the platform,
            // so a connection context is required.
            var connCtx = _platform.GetCurrentConnectionContext();
            if (connCtx == null)
            {
                throw new InvalidOperationException("Unexpected null SIP connection context");
            }

            string phoneNumber;
            if (dest.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            {
                // Strips the four-character "tel:" prefix, so "tel:+1234" yields "+1234", which
                // then becomes the user of a SIP URI at the current proxy's host and port.
                phoneNumber = dest.Substring(4);
            }
            else
            {
                phoneNumber = dest;
            }

            return new SipUriParser("sip", phoneNumber, connCtx.Host, connCtx.Port).ToString();
        }

        public override string NormalizeDestination(string destination)
        {
            // The destination is always returned unchanged; the warning tells the operator to turn
            // off the named setting.
            log.Warn("SIP platform cannot normalize phone numbers. Disable '{0}'", "NormalizePhoneNumbers");
            return destination;
        }
    }
}
