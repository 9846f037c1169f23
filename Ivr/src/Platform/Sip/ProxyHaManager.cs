using Ivr.Helpers;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ivr.Common.Config;
using Ivr.Common.Extensions;

namespace Ivr.Platform.Sip
{
    /// <summary>
    /// Holds specific proxy info such as settings statistics
    /// </summary>
    internal class ProxyInfo
    {
        private ProxySipTrunk _proxySettings;

        private ProxyState _state;
        private int _msgsSent;
        private int _repliesOk;
        private int _repliesErr;
        private DateTime? _startAlive;
        private DateTime? _lastAlive;
        private DateTime? _startDead;
        private DateTime? _lastDead;
        private ConnectionContext _connectionContext;
        private RealTimeAddress _checkUri;

        /// <summary>
        /// Name
        /// </summary>
        public string Name => _proxySettings.Name;

        /// <summary>
        /// Address
        /// </summary>
        public string Address => _proxySettings.ProxyAddress;

        /// <summary>
        /// Port
        /// </summary>
        public int Port => _proxySettings.ProxyPort;


        /// <summary>
        /// Switch proxies if resurce specified in this check path is not OK
        /// </summary>
        public RealTimeAddress CheckUri => _checkUri;

        /// <summary>
        /// Current proxy state
        /// </summary>
        public ProxyState State => _state;

        /// <summary>
        /// Total check messages sent to proxy
        /// </summary>
        public int MsgsSent => _msgsSent;

        /// <summary>
        /// Number of check succecssful messages received
        /// </summary>
        public int RepliesOk => _repliesOk;

        /// <summary>
        /// Number of check failed messages received
        /// </summary>
        public int RepliesErr => _repliesErr;

        /// <summary>
        /// Last success alive message
        /// </summary>
        public DateTime? LastAlive => _lastAlive;

        /// <summary>
        /// Last fail alive message
        /// </summary>
        public DateTime? LastDead => _lastDead;

        /// <summary>
        /// Curation of continues interval for alive state
        /// </summary>
        public TimeSpan AliveDuration => GetDuration(_startAlive, _lastAlive);

        /// <summary>
        /// Curation of continues interval for dead state
        /// </summary>
        public TimeSpan DeadDuration => GetDuration(_startDead, _lastDead);

        /// <summary>
        /// Gets the connection context for sending messages
        /// </summary>
        public ConnectionContext ConnectionContext => _connectionContext;

        /// <summary>
        /// Proxy state changed event - like new live from normal or vise-versa
        /// </summary>
        public event EventHandler<StateChangedEventArgs<ProxyState>> ProxyStateChanged;

        /// <summary>
        /// Constructor from trunk
        /// </summary>
        /// <param name="proxySetting"></param>
        public ProxyInfo(ProxySipTrunk proxySetting)
        {
            _proxySettings = proxySetting;
            // The state starts as Unknown, so the first Update always counts as a change. It
            // raises ProxyStateChanged and resets the start time of the new state.
            _startDead = DateTime.Now;
            _state = ProxyState.Unknown;
            _connectionContext = new ConnectionContext(proxySetting.ProxyAddress, proxySetting.ProxyPort);
            _checkUri = !string.IsNullOrEmpty(proxySetting.CheckUri) ? new RealTimeAddress(proxySetting.CheckUri) : new RealTimeAddress("sip:" + proxySetting.ProxyAddress);
        }

        /// <summary>
        /// Update the proxy state
        /// </summary>
        /// <param name="replyOk">The check result - OK or not</param>
        public void Update(bool replyOk)
        {
            var oldState = _state;

            ProxyState newState;
            _state = newState = replyOk ? ProxyState.Up : ProxyState.Down;

            bool stateChanged = oldState != newState;

            // One count per result, so MsgsSent always equals RepliesOk + RepliesErr.
            _msgsSent++;

            var timestamp = DateTime.Now;

            if (newState == ProxyState.Up)
            {
                _repliesOk++;

                // A transition resets both start and last time, while repeated results only move
                // the last time. Up replies at 10:00:00, 10:00:30 and 10:01:00 give an
                // AliveDuration of 60 s. The other state keeps the duration of its last finished
                // run.
                if (stateChanged)
                {
                    _startAlive = _lastAlive = timestamp;
                }
                else
                {
                    _lastAlive = timestamp;
                }
            }
            else
            {
                _repliesErr++;

                if (stateChanged)
                {
                    _startDead = _lastDead = timestamp;
                }
                else
                {
                    _lastDead = timestamp;
                }
            }

            if (oldState != newState)
            {
                ProxyStateChanged?.Invoke(this, new StateChangedEventArgs<ProxyState>(oldState, newState));
            }
        }

        private TimeSpan GetDuration(DateTime? start, DateTime? last)
        {
            // Zero until the state has been seen once. DeadDuration has a start time from
            // construction but no last time until the first failed check.
            if (!start.HasValue || !last.HasValue)
            {
                return TimeSpan.Zero;
            }

            return last.Value - start.Value;
        }
    }

    /// <summary>
    /// SIP proxy manager - checks the proxy via OPTIONS messages - and raises the event
    /// when current active server changed for primary to backup or vice versa
    /// </summary>
    internal class ProxyHaManager
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read once on first use of the type and shared by all instances. A later config change,
        /// such as 30 to 60 seconds, is picked up after the next check and rebuilds the timer.
        /// </summary>
        private static TimeSpan s_proxyCheckPeriod = TimeSpan.FromSeconds(AppConfig.Instance.SystemConfig.sipProxyCheckSeconds);

        /// <summary>
        /// Local endpoint user to send KEEP-ALIVE message 
        /// </summary>
        private LocalEndpoint _endpoint;

        private object _syncRoot = new object();

        /// <summary>
        /// Timewheel - used to check proxy via timer
        /// </summary>
        private TimerWheel _timeWheel;

        /// <summary>
        /// List of proxies - primary and optionally backup
        /// </summary>
        private Dictionary<ProxyType, ProxyInfo> _proxies;

        /// <summary>
        /// Current proxy - primary or backup
        /// </summary>
        private ProxyType _currentProxy;

        /// <summary>
        /// Timer to run PING-s on proxy
        /// </summary>
        private TimerItem _timer;

        /// <summary>
        /// Current connection context after check for backup
        /// </summary>
        private ConnectionContext _currentConnectionContext;

        /// <summary>
        /// Get the reference to teh time wheel
        /// </summary>
        public TimerWheel TimerWheel => _timeWheel;

        /// <summary>
        /// Gets the current proxy cheack period after applying app config
        /// </summary>
        public static TimeSpan ProxyCheckPeriod => s_proxyCheckPeriod;

        /// <summary>
        /// Event raised when alive proxy changed - from primary to beackup or vise-versa
        /// </summary>
        public event EventHandler<StateChangedEventArgs<ProxyType>> LiveProxyChanged;

        /// <summary>
        /// Gets the current connection context for sending 
        /// </summary>
        public ConnectionContext CurrentConnectionContext => _currentConnectionContext;

        /// <summary>
        /// Gets the current active
        /// </summary>
        public ProxyType CurrentProxy => _currentProxy;

        /// <param name="timerWheel">Time wheel to run timer independnetly</param>
        /// <param name="primaryProxySettings">Settings for primary proxy - mandaotry</param>
        /// <param name="backupProxySettings">Settings for backup proxy - optional</param>
        public ProxyHaManager(
            TimerWheel timerWheel,
            ProxySipTrunk primaryProxySettings,
            ProxySipTrunk backupProxySettings)
        {
            if (timerWheel == null)
            {
                throw new ArgumentNullException(nameof(timerWheel));
            }            

            if (primaryProxySettings == null)
            {
                throw new ArgumentNullException("primaryProxy");
            }

            _proxies = new Dictionary<ProxyType, ProxyInfo>();
            _timeWheel = timerWheel;
            InitProxyInfo(primaryProxySettings, backupProxySettings);

            // A zero period leaves _timer null and disables periodic checks. Start still runs one
            // check when a backup exists.
            if (s_proxyCheckPeriod != TimeSpan.Zero)
            {
                _timer = new TimerItem(_timeWheel, s_proxyCheckPeriod);
            }
            else
            {
                log.Info("Proxy HA check is disabled because check period is zero");
            }
        }

        /// <summary>
        /// Start - 
        /// subscribe to endpoint change and perform start operations on it
        /// </summary>
        /// <param name="endpoint"></param>
        public void Start(LocalEndpoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException(nameof(endpoint));
            }
            
            // Subscribe before testing the state, so a termination right after the test is still
            // seen. The throw path removes the subscription again.
            endpoint.StateChanged += EndpointStateChanged;
            if (endpoint.State == LocalEndpointState.Terminated)
            {
                endpoint.StateChanged -= EndpointStateChanged;
                throw new InvalidOperationException("endpoint is already terminated");
            }

            _endpoint = endpoint;

            // With only a primary there is nothing to fail over to. No check runs, and
            // CurrentProxy stays Primary.
            if (_proxies.ContainsKey(ProxyType.Backup))
            {
                try
                {
                    // The handler is attached here, but the timer is started only at the end of
                    // each CheckProxiesAsync.
                    if (_timer != null)
                    {
                        // first start
                        _timer.Expired += TimerExpired;
                    }

                    // check now 
                    CheckProxiesAsync()
                    .ContinueWith(t =>
                    {
                        if (t.Exception != null)
                        {
                            log.WarnException(t.Exception, "Error checking proxies");
                        }
                    });
                }
                catch (Exception e)
                {
                    log.WarnException(e, "Error starting proxies check. Not restarting timer");
                }
            }
        }

        /// <summary>
        /// Stops all internal activity
        /// </summary>
        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Expired -= TimerExpired;
            }

            lock (_syncRoot)
            {
                foreach (var proxy in _proxies.Values)
                {
                    proxy.ProxyStateChanged -= ProxyStateChanged;
                }
            }

            if (_endpoint != null)
            {
                _endpoint.StateChanged -= EndpointStateChanged;
            }
        }

        /// <summary>
        /// Change settings - check cgain;
        /// </summary>        
        /// <param name="primaryProxySettings">Settings for primary proxy - mandaotry</param>
        /// <param name="backupProxySettings">Settings for backup proxy - optional</param>
        public void Change(ProxySipTrunk primaryProxySettings, ProxySipTrunk backupProxySettings)
        {
            if (primaryProxySettings == null)
            {
                throw new ArgumentNullException("primaryProxy");
            }

            if(_endpoint == null)
            {
                throw new InvalidOperationException("Cannot change SIP proxy HA. Endpoint is null");
            }

            // Stop removes the handlers from the old ProxyInfo objects before they are replaced.
            // Start then checks again with the stored endpoint, so Start must have succeeded once
            // before Change.
            Stop();

            _proxies = new Dictionary<ProxyType, ProxyInfo>();
            InitProxyInfo(primaryProxySettings, backupProxySettings);
            Start(_endpoint);
        }

        private void InitProxyInfo(ProxySipTrunk primaryProxySettings, ProxySipTrunk backupProxySettings)
        {
            if (primaryProxySettings == null)
            {
                throw new ArgumentNullException("primaryProxy");
            }

            // default is primary
            var proxyInfo = new ProxyInfo(primaryProxySettings);
            proxyInfo.ProxyStateChanged += ProxyStateChanged;
            _proxies.Add(ProxyType.Primary, proxyInfo);
            // Primary is the current context before any check has run, so messages can be sent
            // right away.
            _currentConnectionContext = proxyInfo.ConnectionContext;

            if (backupProxySettings != null)
            {
                proxyInfo = new ProxyInfo(backupProxySettings);
                proxyInfo.ProxyStateChanged += ProxyStateChanged;
                _proxies.Add(ProxyType.Backup, proxyInfo);
            }

            // Every Change resets the current proxy to primary without raising LiveProxyChanged.
            _currentProxy = ProxyType.Primary;
        }

        /// <summary>
        /// Gets the current proxies
        /// </summary>
        public Dictionary<ProxyType, ProxyInfo> GetProxiesSnapshot()
        {
            // A shallow copy. A later Change does not alter it, but the ProxyInfo objects are
            // shared and keep updating.
            return new Dictionary<ProxyType, ProxyInfo>(_proxies);
        }

        private void ProxyStateChanged(object sender, StateChangedEventArgs<ProxyState> e)
        {
            var proxyInfo = sender as ProxyInfo;
            var logLevel = e.State == ProxyState.Up ? NLog.LogLevel.Info : NLog.LogLevel.Warn;
            log.Log(logLevel, "Proxy '{0}' state changed '{1}' --> '{2}'", proxyInfo.Name, e.PreviousState, e.State);
        }

        private void EndpointStateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            if (e.State == LocalEndpointState.Terminated)
            {
                Stop();
                (sender as LocalEndpoint).StateChanged -= EndpointStateChanged;
            }
        }

        private void TimerExpired(object sender, EventArgs e)
        {
            try
            {
                CheckProxiesAsync()
                .ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        log.WarnException(t.Exception, "Error checking proxies");
                    }
                });
            }
            catch (Exception x)
            {
                log.WarnException(x, "Error starting proxies check. Not restarting timer");                
            }
        }

        private void UpdateStateAndRaiseEvent(ProxyType aliveProxy)
        {
            var oldProxy = _currentProxy;
            // No event when the winner is already current, so listeners see only real switches.
            if (oldProxy == aliveProxy)
            {
                return;
            }

            _currentProxy = aliveProxy;

            // synchronize context usage
            lock (_syncRoot)
            {
                ProxyInfo info;
                if (_proxies.TryGetValue(aliveProxy, out info))
                {
                    _currentConnectionContext = info.ConnectionContext;
                }
                else
                {
                    log.Error("Live proxy '{0}' not found?!", aliveProxy);
                }
            }

            log.Info("Current proxy changed '{0}' --> '{1}'", oldProxy, aliveProxy);            
            LiveProxyChanged?.Invoke(this, new StateChangedEventArgs<ProxyType>(oldProxy, aliveProxy));
        }

        private async Task CheckProxiesAsync()
        {
            // 1. lets check primary
            var primaryToCheck = ProxyType.Primary;
            // Primary is always tried first and wins whenever it answers, so traffic returns from
            // backup as soon as primary recovers. If both fail, the current proxy is kept. Backup
            // is probed only when primary fails, so its counters change only then.
            if (await CheckProxyAsync(primaryToCheck))
            {
                UpdateStateAndRaiseEvent(primaryToCheck);
            }
            else
            {
                // primary is down let's try to check backup
                var backupToCheck = ProxyType.Backup;
                if (await CheckProxyAsync(backupToCheck))
                {
                    UpdateStateAndRaiseEvent(backupToCheck);
                }
            }

            // 2. let's sync app config
            var appCheckPeriod = TimeSpan.FromSeconds(AppConfig.Instance.SystemConfig.sipProxyCheckSeconds);
            // The timer is started only here, after the checks finish. A faulted check never gets
            // here, which ends periodic checks until Start or Change runs.
            if (_timer != null && s_proxyCheckPeriod == appCheckPeriod)
            {
                _timer.Start();
            }
            else
            {
                log.Info("Changing proxy HA check period '{0}' --> '{1}'", s_proxyCheckPeriod, appCheckPeriod);
                s_proxyCheckPeriod = appCheckPeriod;
                // A new period of zero leaves any old timer unstarted, which ends periodic checks.
                if (s_proxyCheckPeriod != TimeSpan.Zero)
                {
                    if (_timer != null)
                    {
                        _timer.Stop();
                        _timer.Expired -= TimerExpired;
                    }

                    _timer = new TimerItem(_timeWheel, s_proxyCheckPeriod);
                    _timer.Expired += TimerExpired;
                    _timer.Start();
                }
                else
                {
                    log.Info("Proxy HA check is disabled because check period is zero");
                }
            }
        }

        private async Task<bool> CheckProxyAsync(ProxyType proxyType)
        {
            if(_endpoint == null)
            {
                throw new InvalidOperationException("Cannot check proxy. Endpoint is null");
            }

            ProxyInfo proxy;
            lock (_syncRoot)
            {
                // Throws for Backup when none is configured. Checks run only after Start has seen
                // a backup.
                if (!_proxies.TryGetValue(proxyType, out proxy))
                {
                    throw new InvalidOperationException($"Proxy '{proxyType}' not found?");
                }
            }          

            SendMessageOptions sendMessageOptions = new SendMessageOptions()
            {
                ConnectionContext = proxy.ConnectionContext
            };

            bool success = false;
            try
            {
                // Any exception from the OPTIONS send counts as down, and the exception is
                // discarded.
                await _endpoint.InnerEndpoint.SendMessageAsync(MessageType.Options, proxy.CheckUri, sendMessageOptions);

                success = true;
            }
            catch
            {
            }

            // Every check updates the counters, whatever the result, and may raise
            // ProxyStateChanged.
            proxy.Update(success);

            return success;
        }
    }    
}
