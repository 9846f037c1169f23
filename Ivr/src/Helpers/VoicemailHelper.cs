using System;
using System.Linq;
using NLog;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;

namespace Ivr.Helpers
{
    /// <summary>
    /// Helpers for handling voicemail sessions specifically.
    /// </summary>
    static class VoicemailHelper
    {
        static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Ensures Exchange-specific handling of "voicemail" messages.
        /// Exchange needs voicemail addresses with ';opaque=app:voicemail' added.
        /// </summary>
        public static string GetVoicemailUriFromUri(this string sipUri)
        {
            SipUriParser sipUriParser;

            // Input that cannot be parsed is returned unchanged, after a warning is logged.
            if (SipUriParser.TryParse(sipUri, out sipUriParser))
            {
                // A tel: URI is returned as is, because the voicemail parameters are only added to
                // SIP URIs.
                if (sipUriParser.IsPhoneUri())
                {
                    // Should never have a tel: style URI in this case (hopefully!)
                    log.Warn("Cannot get voicemail URI from a tel URI: '{0}'", sipUri);
                    return sipUri;
                }

                // Adds the opaque app:voicemail parameter plus local-resource-path=voicememo
                // before the URI is rebuilt as a string.
                sipUriParser.OpaqueUriParameter = "app:voicemail";
                sipUriParser.AddParameter(new SipUriParameter("local-resource-path", "voicememo"));
                return sipUriParser.ToString();
            }
            else
            {
                log.Warn("Cannot parse URI: '{0}'", sipUri);
                return sipUri;
            }
        }

        /// <summary>
        /// Checks for MS Exchange voicemail and fixes the destination if so; otherwise returns
        /// null (indicating nothing to fix).
        /// </summary>
        public static string FixDestinationForVoicemail(AudioVideoCall call, CallMessageData callMessageData)
        {
            // The UserAgent string is not normally available, but is if you specify the SelfInfo as soon as the Call/AV call
            // is created.  Hence we must do this fix here off the remote endpoint.
            if (call.RemoteEndpoint != null && call.RemoteEndpoint.EndpointType == EndpointType.Server &&
                !String.IsNullOrEmpty(callMessageData.MessageData.UserAgent) &&
                callMessageData.MessageData.UserAgent.IndexOf("MSExchangeUM", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // It's MS Exchange voicemail
                return GetVoicemailUriFromUri(call.RemoteEndpoint.Participant.Uri);
            }

            // Null means no change is needed, so callers must keep the original destination when
            // they get null back. Only a server endpoint whose user agent contains "MSExchangeUM",
            // in any letter case, gets a rewritten URI.
            return null;
        }
    }
}
