/*
 * Runs one SIP interface of the IVR on a collaboration platform, including its listening address,
 * TLS, trusted proxy domains, outbound proxy failover and media encryption. The constructor
 * validates the interface settings, maps the configured encryption mode to the platform's policy
 * and creates the proxy HA manager. StartAsync must follow a fixed order: the collaboration
 * platform is created, given its trusted domains and started; then the endpoint manager, which
 * reads the platform's listening port; and finally the proxy HA manager, which needs the
 * established application endpoint. Calls receive the encryption policy through flow configuration
 * events that stay attached until the call terminates. Proxy changes at run time swap the HA
 * manager's settings and rebuild the trusted domain list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using NLog;
using Ivr.Common.Extensions;
using Ivr.DbServices;
using Ivr.Helpers;
using Ivr.ServiceModel.Types;
using Ivr.Platform.Sip;

namespace Ivr.Platform.Sip
{
    class SipPlatform : PlatformBase
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private SipPlatformManager _sipPlatformManager;
        private CollaborationPlatform _collaborationPlatform;
        private SipEndpointMgr _sipEndpointMgr;
        private SipInterfaceAndCert _sipInterfaceSettingAndCert;
        private ProxyHaManager _proxyHaManager;
        /// <summary>
        /// Encryption policy applied to every audio/video flow configured through
        /// EnforceMediaEncryptionPolicy.
        /// </summary>
        private MediaEncryption _sipMediaEncryption;

        public SipPlatformManager SipPlatformManager
        {
            get { return _sipPlatformManager; }
        }

        public SipInterfaceAndCert SipInterfaceSettingAndCert
        {
            get { return _sipInterfaceSettingAndCert; }
        }

        public override CollaborationPlatform CollaborationPlatform
        {
            get { return _collaborationPlatform; }
        }

        public override EndpointMgrBase IvrEndpointMgr
        {
            get { return _sipEndpointMgr; }
        }

        public ProxyHaManager ProxyHaManager
        {
            get { return _proxyHaManager; }
        }

        public SipPlatform(SipPlatformManager sipPlatformManager,
            SipInterfaceAndCert sipInterfaceSettingAndCert,
            ProxySipTrunk primaryProxySettings,
            ProxySipTrunk backupProxySettings)
            : base(sipPlatformManager.App)
        {
            // A missing interface or missing interface settings is rejected up front; a backup
            // proxy may be null, but a primary is required.
            if (sipInterfaceSettingAndCert == null || sipInterfaceSettingAndCert.SipInterface == null)
            {
                throw new ArgumentNullException("sipInterfaceSettingAndCert");
            }
            if (primaryProxySettings == null)
            {
                throw new ArgumentException("primaryProxy");
            }

            this._sipPlatformManager = sipPlatformManager;
            this._sipInterfaceSettingAndCert = sipInterfaceSettingAndCert;

            // Maps the configured mode one to one: NotSupported to DoNotSupport, Required to
            // Required, Supported to Support; any other value fails construction.
            switch (sipInterfaceSettingAndCert.SipInterface.MediaEncryption)
            {
                case EMediaEncryption.NotSupported:
                    _sipMediaEncryption = MediaEncryption.DoNotSupport;
                    break;
                case EMediaEncryption.Required:
                    _sipMediaEncryption = MediaEncryption.Required;
                    break;
                case EMediaEncryption.Supported:
                    _sipMediaEncryption = MediaEncryption.Support;
                    break;
                default:
                    throw new ArgumentException(
                        string.Format("Unsupported MediaEncryption value: '{0}'",
                            sipInterfaceSettingAndCert.SipInterface.MediaEncryption));
            }

            this._proxyHaManager = new ProxyHaManager(this.App.TimerWheel, primaryProxySettings, backupProxySettings);
        }

        public async override Task StartAsync()
        {
            SipInterface sipInterfaceSettings = _sipInterfaceSettingAndCert.SipInterface;
            // A disabled interface returns without creating the platform or endpoints, so
            // CollaborationPlatform and IvrEndpointMgr stay null.
            if (!sipInterfaceSettings.IsEnabled)
            {
                log.Info("SIP interface '{0}' is disabled. Not starting", sipInterfaceSettings.Name);
                return;
            }

            #region Collaboration platform initialization

            string fqdn;
            try
            {
                fqdn = Dns.GetHostEntry(Dns.GetHostName()).HostName;
            }
            catch (Exception ex)
            {
                log.WarnException("Error getting server FQDN", ex);
                throw;
            }

            var cert = _sipInterfaceSettingAndCert.Certificate;
            ServerPlatformSettings collaborationPlatformSettings;
            // With a certificate the platform is built for TLS; without one it runs over TCP, as
            // the log line below reports.
            if (cert != null)
            {
                collaborationPlatformSettings =
                    new ServerPlatformSettings(PlatformBase.GetUserAgent(), fqdn, sipInterfaceSettings.ListeningPort, null, cert);
                log.Info("SIP interface will use TLS with certificate:\n'{0}'", cert.ToString());
            }
            else
            {
                collaborationPlatformSettings =
                    new ServerPlatformSettings(PlatformBase.GetUserAgent(), fqdn, sipInterfaceSettings.ListeningPort, null);
            }

            // The secondary address is only meaningful alongside a primary, so a secondary without
            // a primary is treated as a configuration error.
            if (String.IsNullOrEmpty(sipInterfaceSettings.ListeningIpAddressA) && !String.IsNullOrEmpty(sipInterfaceSettings.ListeningIpAddressB))
            {
                throw new ArgumentException("Cannot set a secondary SIP listening address with empty primary");
            }

            if (!String.IsNullOrEmpty(sipInterfaceSettings.ListeningIpAddressA))
            {
                // The primary address must be an IPv4 address assigned to this machine, or startup
                // fails here.
                var listeningIpA = ParseMyIp4Address(sipInterfaceSettings.ListeningIpAddressA);
                collaborationPlatformSettings.ListeningIPAddress = listeningIpA;
            }
            if (!String.IsNullOrEmpty(sipInterfaceSettings.ListeningIpAddressB))
            {
                log.Error("SecondaryListeningIPAddress is not supported. Ignoring");
            }

            try
            {
                log.Info("Trying to initialize SIP interface '{0}' on port {1}, transport: '{2}'", sipInterfaceSettings.Name, sipInterfaceSettings.ListeningPort, cert == null ? "TCP" : "TLS");
                _collaborationPlatform = new CollaborationPlatform(collaborationPlatformSettings);

                // Trusted domains are set from the proxies' addresses after the platform object
                // exists but before StartupAsync, so the configured proxies are trusted from the
                // moment the platform starts.
                var proxyAddresses = _proxyHaManager.GetProxiesSnapshot().Select(p => p.Value.Address);
                SetTrustedDomains(proxyAddresses);

                await _collaborationPlatform.StartupAsync();
                log.Info("SIP interface '{0}' initialized OK", sipInterfaceSettings.Name);
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Failed to start SIP interface platform");
                throw;
            }

            #endregion

            #region Endpoint Mgr and App endpoint

            try
            {
                // Must come after the platform has started, because the application endpoint
                // builds its URI from the platform's active listening port.
                _sipEndpointMgr = new SipEndpointMgr(this);
                await _sipEndpointMgr.StartAsync();
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error starting SIP endpoint manager");
                throw;
            }

            var sipAppEndpoint = _sipEndpointMgr.GetSystemAppEndpoint().GetApplicationEndpoint();

            #endregion

            #region Outbound proxy

            try
            {
                // Needs the established application endpoint, so it starts only after the endpoint
                // manager has finished.
                _proxyHaManager.Start(sipAppEndpoint);
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error starting proxy HA manager");
                throw;
            }

            #endregion

            log.Info("Initialized SIP interface platform '{0}' listening on '{1}'", sipInterfaceSettings.Name, _collaborationPlatform.ActiveListeningIPEndpoint.ToString());
        }

        private void SetTrustedDomains(IEnumerable<string> proxyAddresses)
        {
            if (proxyAddresses == null || proxyAddresses.Count() == 0)
                throw new ArgumentException("Null/empty proxyAddresses");
            if (_collaborationPlatform == null)
                throw new ArgumentNullException("_collaborationPlatform");

            var curTrustedDomains = _collaborationPlatform.GetTrustedDomains();
            if (curTrustedDomains != null)
            {
                foreach (var td in curTrustedDomains)
                {
                    if (!td.DomainName.Equals(_collaborationPlatform.Localhost, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!_collaborationPlatform.RemoveTrustedDomain(td))
                        {
                            log.Warn("Failed to remove trusted domain '{0}'??", td.DomainName);
                        }
                    }
                }
            }

            foreach (var td in proxyAddresses)
            {
                if (String.IsNullOrEmpty(td))
                    throw new ArgumentException("Null/empty proxy address");
                UriHostNameType tdtype = Uri.CheckHostName(td);
                _collaborationPlatform.AddTrustedDomain(new TrustedDomain(td, TrustedDomainMode.Static));
                if (_sipInterfaceSettingAndCert.SipInterface.IsSecure)
                {
                    if (tdtype == UriHostNameType.Dns)
                    {
                        log.Info(
                        "Added trusted domain '{0}'. Make sure it is assigned a certificate with same subject",
                        td);
                    }
                    else
                    {
                        log.Warn("Added trusted domain '{0}' that is not a DNS name. You should probably change the proxy address to a FQDN and assign it a certificate with same subject name", td);
                    }
                }
                else
                {
                    log.Info("Added trusted domain '{0}'", td);
                }
            }
        }

        public override void Stop()
        {
            // The proxy HA manager is stopped before the base class shuts the rest down.
            _proxyHaManager.Stop();
            base.Stop();
        }

        public override ConnectionContext GetCurrentConnectionContext()
        {
            return _proxyHaManager.CurrentConnectionContext;
        }

        public override void EnforceMediaEncryptionPolicy(AudioVideoCall avCall)
        {
            RegisterMediaEncryptionEvents(avCall, true);
        }

        private static IPAddress ParseMyIp4Address(string addressStr)
        {
            if (String.IsNullOrEmpty(addressStr)) throw new ArgumentException("empty/null IP address");
            IPAddress addr;
            if (!IPAddress.TryParse(addressStr, out addr)) throw new ArgumentException("Invalid IP address", addressStr);

            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var nic in nics)
            {
                IPInterfaceProperties intProps = nic.GetIPProperties();
                if (intProps != null)
                {
                    UnicastIPAddressInformationCollection addresses = intProps.UnicastAddresses;
                    if (addresses != null)
                    {
                        foreach (UnicastIPAddressInformation address in addresses)
                        {
                            if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                if (addr.Equals(address.Address))
                                {
                                    return addr;
                                }
                            }
                        }
                    }
                }
            }
            throw new ArgumentException(string.Format("IP address '{0}' not found on this machine", addressStr));
        }

        /// <summary>
        /// Changes the HA manager's proxies first, then trusts the primary's address and the
        /// backup's when present. Errors are logged and not rethrown, so the caller is not told the
        /// update failed.
        /// </summary>
        public void UpdateProxies(ProxySipTrunk primaryProxySettings, ProxySipTrunk backupProxySettings)
        {
            try
            {
                _proxyHaManager.Change(primaryProxySettings, backupProxySettings);

                List<string> proxyList = new List<string>();
                proxyList.Add(primaryProxySettings.ProxyAddress);
                if (backupProxySettings != null)
                {
                    proxyList.Add(backupProxySettings.ProxyAddress);
                }
                SetTrustedDomains(proxyList);
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error changing proxy settings");
            }
        }

        private void RegisterMediaEncryptionEvents(AudioVideoCall avCall, bool on)
        {
            if (on)
            {
                avCall.AudioVideoFlowConfigurationRequested += AudioVideoFlowConfigurationRequested;
                avCall.StateChanged += AvCallStateChanged;
            }
            else
            {
                avCall.AudioVideoFlowConfigurationRequested -= AudioVideoFlowConfigurationRequested;
                avCall.StateChanged -= AvCallStateChanged;
            }
        }

        /// <summary>
        /// Terminated is the last call state, so the encryption handlers are removed to release the
        /// call.
        /// </summary>
        private void AvCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                var avCall = sender as AudioVideoCall;
                RegisterMediaEncryptionEvents(avCall, false);
            }
        }

        /// <summary>
        /// Initializing the flow from a template of itself keeps its existing settings and
        /// overrides only the encryption policy with the configured one.
        /// </summary>
        private void AudioVideoFlowConfigurationRequested(object sender, AudioVideoFlowConfigurationRequestedEventArgs e)
        {
            AudioVideoFlow flow = e.Flow;
            AudioVideoFlowTemplate template = new AudioVideoFlowTemplate(flow);
            template.EncryptionPolicy = _sipMediaEncryption;
            flow.Initialize(template);
        }

        /// <summary>
        /// Transfers a call back to this endpoint's own URI, marking the request with a
        /// self-transfer header. The target URI carries a REPLACES header naming the current dialog
        /// by call ID and tags; for CallId "abc", RemoteTag "r1" and LocalTag "l1" its value is
        /// "abc;from-tag=r1;to-tag=l1".
        /// </summary>
        public override Task SelfTransferAsync(AudioVideoCall avCallToSelfTransfer, CallTransferOptions cto)
        {
            var localEndpoint = avCallToSelfTransfer.Conversation.Endpoint.EndpointUri;
            cto.Headers.Add(new SignalingHeader("X-IVR-SELF-TRANSFER", "true"));

            var parser = new SipUriParser(localEndpoint);
            if (String.IsNullOrEmpty(parser.User))
            {
                // A user part is filled in when the endpoint URI has none, so the URI passed to
                // the transfer always includes one.
                parser.User = "dummy";
            }
            var replaceValue = new StringBuilder(avCallToSelfTransfer.CallId);
            replaceValue.Append(";from-tag=");
            replaceValue.Append(avCallToSelfTransfer.RemoteTag);
            replaceValue.Append(";to-tag=");
            replaceValue.Append(avCallToSelfTransfer.LocalTag);
            parser.AddHeader(new SignalingHeader("REPLACES", replaceValue.ToString()));

            return avCallToSelfTransfer.TransferAsync(parser.ToString(), cto);
        }
    }
}
