/*
 * Holds the application reference and leaves the SIP platform, endpoint manager, connection
 * context, media encryption, self-transfer and start to subclasses. Static helpers build the user
 * agent string and extra SIP headers from app config. Stop shuts down the endpoint manager first
 * and then the collaboration platform, waiting up to 30 seconds for each and logging timeouts and
 * errors instead of throwing.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Authentication;
using System.Net.Sockets;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.CSharp;
using System.Threading.Tasks;
using System.Reflection;
using Ivr.Helpers;
using Ivr.Common;
using Ivr.ServiceModel.Types;
using System.Web;
using Ivr.Common.Config;
using Ivr.Common.Extensions;

namespace Ivr.Platform
{
    /// <summary>
    /// Base class for module specific platforms
    /// </summary>
    internal abstract class PlatformBase
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Client IVR source
        /// </summary>
        public const string CustomCallerUserAgentHeader = "X-SPS-IVR-CALLER-UA";

        private Application _app;
        /// <summary>
        /// Gets the reference to teh application
        /// </summary>
        public Application App => _app;

        /// <summary>
        /// Gets the collaboration platform from specific implemetation
        /// </summary>
        public abstract CollaborationPlatform CollaborationPlatform { get; }

        /// <summary>
        /// Gets the endpoint manager from specific implemetation
        /// </summary>
        public abstract EndpointMgrBase IvrEndpointMgr { get; }

        /// <summary>
        /// Gets the current connection context
        /// </summary>
        public abstract ConnectionContext GetCurrentConnectionContext();

        /// <summary>
        /// Stores the app and then requires LanguageAndVoice to be set, throwing ArgumentException
        /// otherwise.
        /// </summary>
        public PlatformBase(Application app)
        {
            _app = app;

            if (app.LanguageAndVoice == null)
            {
                throw new ArgumentException("LanguageAndVoice not initialized");
            }
        }

        /// <summary>
        /// Enforces the media encryption policy depening on call paramters
        /// </summary>
        public abstract void EnforceMediaEncryptionPolicy(AudioVideoCall avCall);
        /// <summary>
        /// Self tranfer with specific settings for each platform type
        /// </summary>
        public abstract Task SelfTransferAsync(AudioVideoCall avCallToSelfTransfer, CallTransferOptions cto);

        /// <summary>
        /// Phone regex for normalization
        /// </summary>
        public static Regex PhoneRegex = new Regex("^\\+?\\d+$", RegexOptions.Compiled);

        public static string GetUserAgent()
        {
            var uaName = AppConfig.Instance.SystemRestrictedConfig.userAgent;
            var uaVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            return $"{uaName}({uaVersion})".Replace(" ", string.Empty);
        }

        /// <summary>
        /// Reads extraHeaders in query-string form, e.g. "X-A=1&amp;X-B=two", with values
        /// URL-decoded. It returns null when the setting is empty, but an empty list when nothing
        /// valid is parsed.
        /// </summary>
        public static IEnumerable<SignalingHeader> GetExtraHeaders()
        {
            var extraHeaders = AppConfig.Instance.SystemConfig.extraHeaders;

            if (string.IsNullOrEmpty(extraHeaders))
            {
                return null;
            }

            var signalingHeaders = new List<SignalingHeader>();
            try
            {
                var nvc = HttpUtility.ParseQueryString(extraHeaders);
                // A repeated name comes back once with its values comma-joined, so "X-A=1&X-A=2"
                // gives one header X-A with value "1,2".
                foreach (string headerName in nvc)
                {
                    var headerValue = nvc[headerName];

                    // Skips a token with no '=' (null name) and a name with an empty value.
                    if (!string.IsNullOrEmpty(headerName) && !string.IsNullOrEmpty(headerValue))
                    {
                        signalingHeaders.Add(new SignalingHeader(headerName, headerValue));
                    }
                }
            }
            catch (Exception x)
            {
                // Headers added before the failure are still returned.
                log.WarnException($"Failed to create extra headers from '{extraHeaders}'", x);                
            }

            return signalingHeaders;
        }

        /// <summary>
        /// Stops the endpoint manager and shuts down the collaboration platform,
        /// waiting a limited time for each
        /// </summary>
        public virtual void Stop()
        {
            // Applied separately to each stage, so Stop can block for about 60 seconds in total.
            var timeoutDelay = TimeSpan.FromSeconds(30);

            var endpointMgr = IvrEndpointMgr;
            if (endpointMgr != null)
            {
                try
                {
                    // A faulted stop task makes Wait throw an AggregateException, which the catch
                    // below logs. A timeout is only logged, and platform shutdown still runs.
                    if (!endpointMgr.StopAsync().Wait(timeoutDelay))
                    {
                        log.Error("endpointMgr stop timeout");
                    }
                }
                catch (Exception e)
                {
                    log.WarnException("endpointMgr stop error", e);
                }
            }

            var platform = CollaborationPlatform;
            if (platform != null)
            {
                try
                {
                    log.Info("Starting platform shutdown");
                    // On timeout the method just logs and returns, and the shutdown task is left
                    // running.
                    var shutdownTask = platform.ShutdownAsync();
                    if (shutdownTask.Wait(timeoutDelay))
                    {
                        log.Info("Platform shutdown completed");
                    }
                    else
                    {
                        log.Error("Timeout waiting for platform shutdown. Exiting");
                    }
                }
                catch (Exception x)
                {
                    log.WarnException("Platform shutdown error", x);
                }
            }
        }

        /// <summary>
        /// Starts the platform
        /// </summary>
        public abstract Task StartAsync();
    }
}
