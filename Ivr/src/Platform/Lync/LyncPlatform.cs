/*
 * Starts the UCMA collaboration platform and keeps the IVR's endpoints in step with the database.
 * LyncPlatform first tries auto-provisioning; if that fails, it rebuilds the platform from
 * settings saved in platform.json and starts the endpoint manager itself, whereas in auto mode the
 * manager is created by the first application endpoint discovery callback. LyncEndpointMgr starts
 * the application endpoint, creates one call-receive endpoint per database row, and re-syncs that
 * set whenever the database reports a change. After an auto-provisioned application endpoint is
 * established, its settings are written to the JSON file so a later startup can fall back on them.
 * UserEndpointSettinngsEnumerator supplies ordered connection candidates for a single user
 * endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ivr.Common.Config;
using Ivr.DbServices;
using Ivr.Helpers;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using NLog;

namespace Ivr.Platform.Lync
{
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using Ivr.Common.Extensions;
    using License;
    using ServiceStack.Text;

    /// <summary>
    /// Lazily yields connection candidates for one user endpoint. Because
    /// GetNextUserEndpointSettings is an iterator, each fallback (and its debug log) is produced
    /// only when the caller asks for the next item, and enumerating again restarts from the first
    /// candidate.
    /// </summary>
    internal class UserEndpointSettinngsEnumerator
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly LyncCallReceiveEndpoint _ivrEndpoint;
        /// <summary>
        /// Enumerated in exactly the order given; no sorting is done here despite the name.
        /// </summary>
        private readonly IEnumerable<SrvRecordCacheEntry> _sortedDnsSrv;

        public LyncCallReceiveEndpoint IvrEndpoint { get { return _ivrEndpoint; } }
        public IEnumerable<SrvRecordCacheEntry> SortedDnsSrv { get { return _sortedDnsSrv; } }

        public UserEndpointSettinngsEnumerator(LyncCallReceiveEndpoint ivrEndpoint,
            IEnumerable<SrvRecordCacheEntry> sortedDnsSrv)
        {
            _ivrEndpoint = ivrEndpoint;
            _sortedDnsSrv = sortedDnsSrv;
        }

        /// <summary>
        /// Parses "host:port" by splitting on ':' and requires exactly two parts, e.g.
        /// "pool01:5061" gives host "pool01" and port 5061. A bare "pool01" (one part) or a value
        /// with extra colons such as an IPv6 literal (three or more parts) returns null, as does a
        /// non-numeric port. The port range is not checked, so "pool01:-1" is accepted.
        /// </summary>
        private static UserEndpointSettings InitFomHostPort(string uri, string hostPort)
        {
            var split = hostPort.Split(new[] { ':' });
            if (split.Length != 2) {
                log.Warn("Failed to parse host:port from '{0}'", hostPort);
                return null;
            }

            int port;
            if (!int.TryParse(split[1], out port)) {
                log.Warn("Failed to parse port from '{0}'", split[1]);
                return null;
            }

            return new UserEndpointSettings(uri, split[0], port);
        }
        
        /// <summary>
        /// Candidate order is: URI-only settings, DB primary pool, DB backup pool, then every DNS
        /// SRV entry. A null or empty pool is skipped silently; a malformed one is skipped after
        /// InitFomHostPort has logged a warning.
        /// </summary>
        public IEnumerable<UserEndpointSettings> GetNextUserEndpointSettings()
        {
            var uri = _ivrEndpoint.OwnerUri;

            // Default parameters from auto discovery
            log.Debug("Trying to init UserEndpoint '{0}' with auto discovery settings", uri);
            // Always yielded first, even when DB pools are configured.
            yield return new UserEndpointSettings(uri);

            UserEndpointSettings temp;

            // Db primary pool
            var hostPort = _ivrEndpoint.DbPrimaryPool;
            if (!string.IsNullOrEmpty(hostPort)) {
                temp = InitFomHostPort(uri, hostPort);
                if (temp != null) {
                    log.Debug("Trying to init UserEndpoint '{0}' with DB primary pool settings: '{1}'", uri, hostPort);
                    yield return temp;
                }
            }

            // Db backup pool
            hostPort = _ivrEndpoint.DbBackupPool;  
            if (!string.IsNullOrEmpty(hostPort)) {
                temp = InitFomHostPort(uri, hostPort);
                if (temp != null) {
                    log.Debug("Trying to init UserEndpoint '{0}' with DB backup pool settings: '{1}'", uri, hostPort);
                    yield return temp;
                }
            }

            // DNS SRV lookup
            foreach (var cacheEntry in _sortedDnsSrv) {
                log.Debug("Trying to init UserEndpoint '{0}' DNS SRV result: '{1}'", uri, cacheEntry.SrvRecord.ToString());
                // SRV entries are not filtered, so a target already tried as a DB pool can be
                // yielded again.
                temp = new UserEndpointSettings(uri, cacheEntry.SrvRecord.Target, cacheEntry.SrvRecord.Port);
                yield return temp;
            }
        }
    }
    
    /// <summary>
    /// Owns the call-receive endpoints, keyed by SIP URI, plus the system application endpoint.
    /// _syncRoot guards every access to the dictionary. Endpoint starts and stops are fired without
    /// waiting, so the dictionary reflects what was requested, not what has finished.
    /// </summary>
    class LyncEndpointMgr : EndpointMgrBase
    {
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Lookups ignore case, so "sip:A" and "sip:a" are the same key.
        /// </summary>
        private readonly Dictionary<string, LyncCallReceiveEndpoint> _callReceiveEndpointDict;
        private readonly ApplicationEndpointSettings _appEndpointSettings;
        private readonly LyncPlatform _lyncPlatform;
        private readonly static Logger log = LogManager.GetCurrentClassLogger();

        public LyncEndpointMgr(LyncPlatform platform, ApplicationEndpointSettings appEndpointSettings)
            : base(platform)
        {
            _lyncPlatform = platform;
            _appEndpointSettings = appEndpointSettings;
            _callReceiveEndpointDict = new Dictionary<string, LyncCallReceiveEndpoint>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Database endpoints are created before the application endpoint starts. The Established
        /// handler is attached before StartAsync so an event raised during start still reaches it.
        /// _systemAppEndpoint is assigned only once the start completes.
        /// </summary>
        public override async Task StartAsync()
        {
            InitCallReceiveEndpoints();

            var appEndpoint = new LyncAppEndpoint(this, _appEndpointSettings);
            appEndpoint.ApplicationEndpointEstablished += LyncAppEndpointEstablished;
            await appEndpoint.StartAsync();
           
            _systemAppEndpoint = appEndpoint;
        }

        /// <summary>
        /// Waits for every call-receive endpoint to stop, then begins stopping the system endpoint
        /// without awaiting it. The continuation runs even if some stops failed, so the returned
        /// task does not carry those failures.
        /// </summary>
        public override Task StopAsync()
        {
            return Task
                .WhenAll(GetCallReceiveEndpoints().Select(ep => ep.StopAsync()))
                .ContinueWith((t) => {
                    var ignored = t.Exception;      // observe the exception so it is not left unobserved

                    _systemAppEndpoint.StopAsync();
                });
        }

        public override CallReceiveEndpointBase[] GetCallReceiveEndpoints()
        {
            lock (_syncRoot) {
                // Copies the values under the lock so callers can iterate without holding it.
                return _callReceiveEndpointDict.Values.ToArray();
            }
        }

        public override AppEndpointBase GetSystemAppEndpoint()
        {
            return _systemAppEndpoint;
        }

        public void InitCallReceiveEndpoints()
        {
            // The handler is attached before the first sync, so a database change raised after
            // this point triggers another reconciliation.
            _platform.App.DbContext.IvrUserEndpointDbStateChanged += IvrUserEndpointDbStateChanged;
            AddRemoveUserEndpoints();
        }
        
        private void IvrUserEndpointDbStateChanged(object sender, EventArgs e)
        {
            AddRemoveUserEndpoints();
        }

        /// <summary>
        /// Reconciles the dictionary with the database rows by SIP URI. The previous keys are
        /// copied under the lock. A read failure is logged and rethrown, which also happens when
        /// this runs from the change event. The add and remove sets are lazy queries, re-evaluated
        /// by every Count() and foreach, but they stay stable because prevEndpointsUri is an array
        /// snapshot.
        /// </summary>
        private void AddRemoveUserEndpoints()
        {
            var dbContext = _platform.App.DbContext;

            IEnumerable<string> prevEndpointsUri;
            lock (_syncRoot) {
                prevEndpointsUri = _callReceiveEndpointDict.Keys.ToArray();
            }
            
            IEnumerable<ServiceModel.Types.IvrUserEndpoint> newEvEndpoints;
            try {
                newEvEndpoints = dbContext.GetAllIvrUserEndpoints();
                if (newEvEndpoints == null) {
                    // Turns a null result into an exception so it takes the same log-and-rethrow
                    // path as a read failure.
                    throw new ArgumentNullException("Null GetAllIvrUserEndpoints() result");
                }
            } catch (Exception ex) {
                log.WarnException(ex, "Error getting/initializing IVR endpoints from DB");
                throw;
            }

            // An empty result is not an error: processing continues, and every existing endpoint
            // ends up in the remove set.
            if (newEvEndpoints.Count() == 0) {
                log.Warn("Empty IvrEndpoints read from database. You should add new IvrEndpoints for each IVR");
            }

            // Example: previous keys {a, b}, DB rows {b, c} gives add {c} and remove {a}. An
            // existing URI keeps its endpoint even if its pool values changed in the database.
            var addNewUris = newEvEndpoints.Where(e => !prevEndpointsUri.Contains(e.SipUri));
            var removeOldUris = prevEndpointsUri.Except(newEvEndpoints.Select(e => e.SipUri));
            
            if (addNewUris.Count() > 0) {
                log.Info("Creating {0} new UserEndpoints", addNewUris.Count());

                foreach (var config in addNewUris) {
                    var uri = config.SipUri;
                    try {
                        var ep = new LyncCallReceiveEndpoint(this, uri, config.PrimaryPool, config.BackupPool);
                        lock (_syncRoot) {
                            // A SIP URI that appears twice in the DB rows makes Add throw for the
                            // second row. The catch below logs it, and the first endpoint stays.
                            _callReceiveEndpointDict.Add(uri, ep);                       // track the endpoint
                        }
                        log.Info("Starting UserEndpoint '{0}'", uri);
                        // Start failures are not observed here and must be handled inside the
                        // endpoint.
                        ep.StartAsync();                    // but don't wait for it
                    } catch (Exception ex) {
                        log.WarnException(ex, "Error starting user endpoint '{0}'", uri);
                    }
                }
            }
            
            if (removeOldUris.Count() > 0) {
                log.Info("Terminating {0} UserEndpoints due to DB change", removeOldUris.Count());
                foreach (var uri in removeOldUris) {
                    try {
                        lock (_syncRoot) {
                            LyncCallReceiveEndpoint ep;
                            // The key can be missing if another reconciliation removed it after
                            // the snapshot was taken; this is only logged.
                            if (!_callReceiveEndpointDict.TryGetValue(uri, out ep)) {
                                log.Warn("DB request to remove non-existing IvrUserEndpoint '{0}'", uri);
                            } else {
                                _callReceiveEndpointDict.Remove(uri);
                                // Removed from the dictionary before its stop completes, so
                                // GetCallReceiveEndpoints stops listing it immediately.
                                ep.StopAsync();     // but don't wait for it
                            }
                        }
                    } catch (Exception ex) {
                        log.WarnException(ex, "Error terminating user endpoint '{0}'", uri);
                    }
                }
            }
        }
        
        // Save the application endpoint settings for future startup
        void LyncAppEndpointEstablished(object sender, EventArgs e)
        {
            var lyncAppEndpoint = sender as LyncAppEndpoint;
            // Settings are saved only after an auto-provisioned start, so the file always comes
            // from a real discovery. SaveSettings catches its own exceptions, so this catch is
            // reached only by failures outside that method.
            if (!_lyncPlatform.IsManualPlatformStartup) {
                try {
                    ManualSettingsSerializer.SaveSettings(lyncAppEndpoint);
                } catch (Exception ex) {
                    log.WarnException("Error saving manual settings file", ex);
                }
            }
        }
    }

    /// <summary>
    /// Holds the active CollaborationPlatform and the endpoint manager. _isManualPlatformStartup
    /// decides both whether discovery is registered and whether settings get saved.
    /// </summary>
    class LyncPlatform : PlatformBase
    {
        private readonly static Logger log = LogManager.GetCurrentClassLogger();
        private CollaborationPlatform _collaborationPlatform;
        private LyncEndpointMgr _lyncEndpointMgr;
        /// <summary>
        /// Updated only through Interlocked, so exactly one discovery callback sees the count 1.
        /// </summary>
        private int _endpoints_discovered;
        private bool _isManualPlatformStartup;
        private bool _isStarted;
        
        public LyncPlatform(Application app)
            : base(app)
        {
        }

        public override CollaborationPlatform CollaborationPlatform { get { return _collaborationPlatform; } }
        public override EndpointMgrBase IvrEndpointMgr { get { return _lyncEndpointMgr; } }
        public bool IsManualPlatformStartup { get { return _isManualPlatformStartup; } }
        public bool IsStarted { get { return _isStarted; } }

        /// <summary>
        /// Stage one builds a provisioned platform and starts it. On failure, stage two reads the
        /// saved settings and starts a server platform from them. A failure to read the file or to
        /// start manually is rethrown, and the outer catch logs it as fatal and rethrows again.
        /// </summary>
        public override async Task StartAsync()
        {
            var appId = AppConfig.Instance.SystemRestrictedConfig.applicationId;
            log.Debug("Starting UCMA platform with ApplicationId: {0}", appId);
            try {
                // Initialize platform for provisioning
                var collaborationPlatform =
                    new CollaborationPlatform(new ProvisionedApplicationPlatformSettings(GetUserAgent(),
                                                                                         appId));
                // Replaces _collaborationPlatform, which is why the next line starts the field
                // rather than the local variable.
                await InitializePlatform(collaborationPlatform);

                // Try to start using automatic provisioning
                try {
                    await _collaborationPlatform.StartupAsync();
                    _isStarted = true;
                    // In this path the endpoint manager is created later, by
                    // ApplicationEndpointSettingsDiscovered.
                    return;
                } catch (Exception e) {
                    // Do not give up - lets see we can recover using saved manual settings
                    log.ErrorException("Cannot initialize auto-provisioned platform", e);
                }

                log.Warn("Trying to initialize platform manually using saved settings");
                ManualSettingsDto manualSetting;

                // Try to read the application endpoint manual settings from file
                try {
                    // A missing or unreadable file ends startup here.
                    manualSetting = ManualSettingsSerializer.ReadSetting();
                } catch (Exception e) {
                    log.ErrorException("Failed to read manual platform settings", e);
                    throw;
                }

                // Initialize platform for manual start
                try {
                    // Must be set before InitializePlatform so that discovery is not registered
                    // for the manual platform and the restored settings are not saved back.
                    _isManualPlatformStartup = true;    // this information will be used later when initializing application endpoint
                    collaborationPlatform =
                        new CollaborationPlatform(new ServerPlatformSettings(manualSetting.ApplicationUserAgent,
                                                                             manualSetting.LocalHost,
                                                                             manualSetting.ListeningPort,
                                                                             manualSetting.Gruu,
                                                                             manualSetting.LocalCertificateIssuerName,
                                                                             manualSetting.LocalCertificateSerialNumber));
                    // Start platform using saved manual settings
                    await InitializePlatform(collaborationPlatform);
                    await _collaborationPlatform.StartupAsync();
                    _isStarted = true;

                    // Call initialize application endpoint with restored setting from file
                    log.Info("Simulating discovery of application endpoint '{0}'",
                        manualSetting.ApplicationEndpointOwnerUri);
                    // Only the owner URI and proxy are used; the saved phone URI and display name
                    // are not needed here.
                    var appSettings = new ApplicationEndpointSettings(manualSetting.ApplicationEndpointOwnerUri,
                        manualSetting.ApplicationEndpointProxyHost,
                        manualSetting.ApplicationEndpointProxyPort);
                    // Called directly because no discovery callback is registered in manual mode.
                    InitLyncEndpointMgr(appSettings);
                } catch (Exception e) {
                    log.FatalException("Failed to start platform manually as well. Aborting...", e);
                    throw;
                }
            } catch (Exception e) {
                log.FatalException("No way to start platform", e);
                throw;
            }
        }

        /**
         * Dispose platform if needed and initialize platform event handlers
         */
        private async Task InitializePlatform(CollaborationPlatform collaborationPlatform)
        {
            // Unhooks and shuts down the previous (failed) platform before swapping. A shutdown
            // error is logged and swallowed so the replacement still goes ahead.
            if (_collaborationPlatform != null) {
                _collaborationPlatform.ProvisioningFailed -= PlatformProvisioningFailed;
                try {
                    await _collaborationPlatform.ShutdownAsync();
                } catch (Exception e) {
                    log.ErrorException("Failed to shutdown the failed platform?!", e);
                }
            }

            _collaborationPlatform = collaborationPlatform;
            _collaborationPlatform.ProvisioningFailed += PlatformProvisioningFailed;
            // Discovery is registered only in auto mode.
            if (!_isManualPlatformStartup) {
                _collaborationPlatform.RegisterForApplicationEndpointSettings(ApplicationEndpointSettingsDiscovered);
            }
        }

        // Discover the IVR application endpoint settings. Only one such endpoint is expected to be registered.
        // If this is not the case, we'll raise a warning and use the first endpoint.
        private void ApplicationEndpointSettingsDiscovered(object sender, ApplicationEndpointSettingsDiscoveredEventArgs e)
        {
            // Discovery callbacks may run concurrently; the atomic increment gives each one a
            // distinct count.
            var nEndpointsDiscovered = Interlocked.Increment(ref _endpoints_discovered);

            // Example: three discoveries get counts 1, 2 and 3, and only the one with count 1
            // creates the endpoint manager.
            if (nEndpointsDiscovered == 1) {
                log.Info("Discovered new application endpoint (total: {0}):\n '{1}', '{2}', '{3}' (host:{4}:{5})", 
                    nEndpointsDiscovered,
                    e.ApplicationEndpointSettings.OwnerUri,
                    e.ApplicationEndpointSettings.OwnerPhoneUri,
                    e.ApplicationEndpointSettings.OwnerDisplayName,
                    e.ApplicationEndpointSettings.ProxyHost,
                    e.ApplicationEndpointSettings.ProxyPort);
                InitLyncEndpointMgr(e.ApplicationEndpointSettings);
            } else {
                log.Warn("Discovered *another* application endpoint (total: {0}):\n '{1}'). This endpoint will be ignored.\nDelete all application endpoints except one to remove this warning. Is this an old application?\nIf these endpoints were previously used for incoming calls then you should create new Lync users and associate the IVR with them", 
                    nEndpointsDiscovered,
                    e.ApplicationEndpointSettings.OwnerUri);
            }
        }

        // Once the application endpoints settings are discovered we'll fire off the LyncEndpointMgr
        private void InitLyncEndpointMgr(ApplicationEndpointSettings appEndpointSettings)
        {
            // StartAsync is not awaited; its faults are only logged by the continuation. The catch
            // sees only exceptions thrown before a task is returned, such as from the constructor.
            try {
                _lyncEndpointMgr = new LyncEndpointMgr(this, appEndpointSettings);
                _lyncEndpointMgr.StartAsync()
                    .ContinueWith(t => {
                        if (t.Exception != null) {
                            log.ErrorException(t.Exception, "Error initializing Lync endpoint manager");
                        }
                    });
            } catch (Exception e) {
                log.ErrorException(e, "Error start initializing Lync endpoint manager");
                throw;
            }
        }
 
        private void PlatformProvisioningFailed(object sender, ProvisioningFailedEventArgs e)
        {
            log.WarnException("Platform ProvisioningFailed", e.Exception);
        }

        public override Microsoft.Rtc.Signaling.ConnectionContext GetCurrentConnectionContext()
        {
            return null;
        }

        public override void EnforceMediaEncryptionPolicy(AudioVideoCall avCall)
        {
        }
        
        public override Task SelfTransferAsync(AudioVideoCall avCallToSelfTransfer, CallTransferOptions cto)
        {
            // Transfers the call onto itself using the given options.
            return avCallToSelfTransfer.TransferAsync(avCallToSelfTransfer, cto);
        }
    }

    /**
     * Data transfer object used for serializing / reading the manual-provisioning settings from file
     */
    class ManualSettingsDto
    {
        /// <summary>
        /// Property names become the JSON keys written by SaveSettings and read by ReadSetting, so
        /// renaming one breaks reading files saved before the rename.
        /// </summary>
        public string ApplicationUserAgent { get; set; }
        public string LocalHost { get; set; }
        public int ListeningPort { get; set; }
        public string Gruu { get; set; }

        public string LocalCertificateIssuerName { get; set; }
        public byte[] LocalCertificateSerialNumber { get; set; }

        public string ApplicationEndpointOwnerUri { get; set; }
        public string ApplicationEndpointPhoneUri { get; set; }
        public string ApplicationEndpointDisplayName { get; set; }
        public string ApplicationEndpointProxyHost { get; set; }
        public int ApplicationEndpointProxyPort { get; set; }
    }

    /**
     * Helper class for serializing / reading manual-provisioning settings from file
     */
    class ManualSettingsSerializer
    {
        // We'll save the settings to a json file in the local dir
        public const string SettingsFilename = "platform.json";
        /// <summary>
        /// The file name is relative, so it resolves against the process's current directory.
        /// </summary>
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Gathers platform, TLS connection manager and application endpoint values into a
        /// ManualSettingsDto. It requires a RealTimeServerTlsConnectionManager and a non-null
        /// application endpoint. Every failure, including these checks, is logged as a warning and
        /// never rethrown.
        /// </summary>
        public static void SaveSettings(LyncAppEndpoint appEndpoint)
        {
            try {
                var collaborationPlatform = appEndpoint.EndpointMgr.Platform.CollaborationPlatform;
                var connectionManager = collaborationPlatform.ConnectionManager as RealTimeServerTlsConnectionManager;

                if (connectionManager == null) {
                    throw new ArgumentException("Unexpected connection manager");
                }
                var appEndpointSetting = appEndpoint.GetApplicationEndpoint();
                if (appEndpointSetting == null) {
                    throw new ArgumentException("null ApplicationEndpoint");
                }
                var settings = new ManualSettingsDto {
                    ApplicationUserAgent = collaborationPlatform.ApplicationUserAgent,
                    LocalHost = collaborationPlatform.Localhost,
                    ListeningPort = collaborationPlatform.ActiveListeningIPEndpoint.Port,
                    Gruu = collaborationPlatform.ActiveGruu,

                    LocalCertificateIssuerName = connectionManager.LocalCertificateIssuerName,
                    LocalCertificateSerialNumber = connectionManager.GetLocalCertificateSerialNumber(),

                    ApplicationEndpointOwnerUri = appEndpointSetting.OwnerUri,
                    ApplicationEndpointPhoneUri = appEndpointSetting.OwnerPhoneUri,
                    ApplicationEndpointDisplayName = appEndpointSetting.OwnerDisplayName,
                    ApplicationEndpointProxyHost = appEndpoint.Settings.ProxyHost,
                    ApplicationEndpointProxyPort = appEndpoint.Settings.ProxyPort
                };

                // Overwrites any existing file.
                File.WriteAllText(SettingsFilename, settings.ToJson());
                log.Debug("Successfully saved platform settings to file '{0}'", SettingsFilename);
            } catch (Exception e) {
                log.WarnException("Failed to save manual platform setting", e);
            }
        }

        /// <summary>
        /// Has no catch: a missing file or I/O error propagates to LyncPlatform.StartAsync, where
        /// it stops the manual fallback.
        /// </summary>
        public static ManualSettingsDto ReadSetting()
        {
            var fileContent = File.ReadAllText(SettingsFilename);
            return fileContent.FromJson<ManualSettingsDto>();
        }
    }
}
