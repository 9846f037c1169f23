// Part of the UCMA stand-in (Microsoft.Rtc.Collaboration): the collaboration platform and its settings.
// Starting a server platform opens no SIP listener; a platform provisioned from a Lync/Skype server
// cannot start, as there is no such server here.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    public class ServerPlatformSettings
    {
        public ServerPlatformSettings(string userAgent, string localhost, int port, string gruu)
        {
            UserAgent = userAgent;
            Localhost = localhost;
            Port = port;
            Gruu = gruu;
            Transport = SipTransportType.Tcp;
        }

        public ServerPlatformSettings(string userAgent, string localhost, int port, string gruu, X509Certificate2 certificate)
            : this(userAgent, localhost, port, gruu)
        {
            Certificate = certificate;
            Transport = SipTransportType.Tls;
        }

        /// <summary>
        /// In this stub the issuer name and serial number are ignored, so Certificate stays null
        /// and the TLS connection manager gets no certificate. In UCMA, these two values are used
        /// to find the certificate.
        /// </summary>
        public ServerPlatformSettings(string userAgent, string localhost, int port, string gruu, string certificateIssuerName, byte[] certificateSerialNumber)
            : this(userAgent, localhost, port, gruu)
        {
            Transport = SipTransportType.Tls;
        }

        public string UserAgent { get; }
        public string Localhost { get; }
        public int Port { get; }
        public string Gruu { get; }
        public X509Certificate2 Certificate { get; }
        public SipTransportType Transport { get; }
        public IPAddress ListeningIPAddress { get; set; }
    }

    /// <summary>Settings of a platform whose configuration is provisioned from a Lync/Skype server.</summary>
    public class ProvisionedApplicationPlatformSettings
    {
        public ProvisionedApplicationPlatformSettings(string userAgent, string applicationId)
        {
            UserAgent = userAgent;
            ApplicationId = applicationId;
        }

        public string UserAgent { get; }
        public string ApplicationId { get; }
    }

    public enum TrustedDomainMode
    {
        Static,
        OnlyForOutgoing
    }

    public class TrustedDomain
    {
        public TrustedDomain(string domainName, TrustedDomainMode mode)
        {
            DomainName = domainName;
            Mode = mode;
        }

        public string DomainName { get; }
        public TrustedDomainMode Mode { get; }
    }

    public class ProvisioningFailedEventArgs : EventArgs
    {
        public ProvisioningFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class ApplicationEndpointSettingsDiscoveredEventArgs : EventArgs
    {
        public ApplicationEndpointSettingsDiscoveredEventArgs(ApplicationEndpointSettings settings)
        {
            ApplicationEndpointSettings = settings;
        }

        public ApplicationEndpointSettings ApplicationEndpointSettings { get; }
    }

    public partial class CollaborationPlatform
    {
        private readonly ServerPlatformSettings _serverSettings;
        private readonly ProvisionedApplicationPlatformSettings _provisionedSettings;
        private readonly List<TrustedDomain> _trustedDomains = new List<TrustedDomain>();
        private readonly object _sync = new object();
        private EventHandler<ApplicationEndpointSettingsDiscoveredEventArgs> _endpointSettingsHandler;

        public CollaborationPlatform(ServerPlatformSettings settings)
        {
            _serverSettings = settings ?? throw new ArgumentNullException(nameof(settings));
            Localhost = settings.Localhost;
            ApplicationUserAgent = settings.UserAgent;
            ActiveGruu = settings.Gruu;
            Transport = settings.Transport;
            ConnectionManager = settings.Transport == SipTransportType.Tls
                ? (ConnectionManager)new RealTimeServerTlsConnectionManager { Certificate = settings.Certificate }
                : new RealTimeServerTcpConnectionManager();
            _trustedDomains.Add(new TrustedDomain(Localhost, TrustedDomainMode.Static));
        }

        public CollaborationPlatform(ProvisionedApplicationPlatformSettings settings)
        {
            _provisionedSettings = settings ?? throw new ArgumentNullException(nameof(settings));
            ApplicationUserAgent = settings.UserAgent;
            Localhost = Dns.GetHostName();
            Transport = SipTransportType.Tls;
            ConnectionManager = new RealTimeServerTlsConnectionManager();
        }

        public string Localhost { get; }
        public string ApplicationUserAgent { get; }
        public string ActiveGruu { get; }
        public SipTransportType Transport { get; }
        public ConnectionManager ConnectionManager { get; }
        public bool IsStarted { get; private set; }
        public IPEndPoint ActiveListeningIPEndpoint { get; private set; }

        /// <summary>Set when the platform runs as a trusted application in a topology (never here).</summary>
        public object ApplicationTopologyData => null;

        public event EventHandler<ProvisioningFailedEventArgs> ProvisioningFailed;

        /// <summary>
        /// In this stub the handler is only stored and never invoked. UCMA calls it with the
        /// settings of each application endpoint it discovers for a provisioned platform.
        /// </summary>
        public void RegisterForApplicationEndpointSettings(EventHandler<ApplicationEndpointSettingsDiscoveredEventArgs> handler)
        {
            _endpointSettingsHandler = handler;
        }

        public IAsyncResult BeginStartup(AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(Startup, userCallback, state);
        }

        public void EndStartup(IAsyncResult result)
        {
            AsyncOperation.End(result);
        }

        private void Startup()
        {
            if (_provisionedSettings != null)
            {
                var error = new OperationFailureException(
                    $"No server to provision application '{_provisionedSettings.ApplicationId}' from");
                ProvisioningFailed?.Invoke(this, new ProvisioningFailedEventArgs(error));
                throw error;
            }

            lock (_sync)
            {
                if (IsStarted) throw new InvalidOperationException("Platform already started");
                ActiveListeningIPEndpoint = new IPEndPoint(_serverSettings.ListeningIPAddress ?? IPAddress.Any, _serverSettings.Port);
                IsStarted = true;
            }
            lock (s_started) s_started.Add(this);
        }

        public IAsyncResult BeginShutdown(AsyncCallback userCallback, object state)
        {
            return AsyncOperation.Begin(() =>
            {
                LocalEndpoint[] endpoints;
                lock (_sync)
                {
                    IsStarted = false;
                    endpoints = _endpoints.ToArray();
                }
                lock (s_started) s_started.Remove(this);
                foreach (var endpoint in endpoints)
                {
                    endpoint.TerminateLocally();
                }
            }, userCallback, state);
        }

        public void EndShutdown(IAsyncResult result)
        {
            AsyncOperation.End(result);
        }

        public ICollection<TrustedDomain> GetTrustedDomains()
        {
            lock (_sync) return _trustedDomains.ToArray();
        }

        public void AddTrustedDomain(TrustedDomain domain)
        {
            lock (_sync) _trustedDomains.Add(domain);
        }

        public bool RemoveTrustedDomain(TrustedDomain domain)
        {
            lock (_sync) return _trustedDomains.Remove(domain);
        }

        #region endpoints of this platform

        private static readonly List<CollaborationPlatform> s_started = new List<CollaborationPlatform>();

        /// <summary>The platforms started in this process: calls between their endpoints are connected.</summary>
        internal static CollaborationPlatform[] StartedPlatforms
        {
            get { lock (s_started) return s_started.ToArray(); }
        }

        private readonly List<LocalEndpoint> _endpoints = new List<LocalEndpoint>();

        internal void AddEndpoint(LocalEndpoint endpoint)
        {
            lock (_sync)
            {
                if (!IsStarted) throw new InvalidOperationException("Platform is not started");
                _endpoints.Add(endpoint);
            }
        }

        internal void RemoveEndpoint(LocalEndpoint endpoint)
        {
            lock (_sync) _endpoints.Remove(endpoint);
        }

        internal LocalEndpoint[] Endpoints
        {
            get { lock (_sync) return _endpoints.ToArray(); }
        }

        #endregion
    }
}
