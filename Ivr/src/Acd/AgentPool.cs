/*
 * Keeps one AcdAgent per SIP URI for the whole application, shared by all queues, and routes
 * presence events to those agents. Queues get agents through CreateAgentsMap or
 * CreateOrUpdateAgents, which create missing agents and reuse existing ones. Start and Stop attach
 * and detach the handlers for IvrPresence events, which forward availability and subscription
 * changes to the matching agent. When the local owner's presence subscription goes to
 * WaitingForRetry, every agent is made available and a flag is set. When that subscription becomes
 * Active again, every agent's presence is subscribed again. All access to the agent map goes
 * through _syncRoot.
 */
using System;
using System.Collections.Generic;

using Microsoft.Rtc.Collaboration.Presence;
using NLog;
using System.Linq;
using System.Threading.Tasks;
using Ivr.Common.Extensions;
using System.Collections.Concurrent;

namespace Ivr.Acd
{
    internal class AgentPool
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private Application _theApp;
        /// <summary>
        /// Guards _agentsDict; agent methods are called after the lock is released wherever the
        /// code allows.
        /// </summary>
        private object _syncRoot = new object();

        /// <summary>
        /// URIs are compared ignoring case, so "sip:A" and "sip:a" share one agent.
        /// </summary>
        private Dictionary<string, AcdAgent> _agentsDict;

        private IvrPresence _presenceManager;
        public Application IvrApplication { get { return _theApp; } }
        public IvrPresence PresenceManager { get { return _presenceManager; } }

        /// <summary>
        /// Set only on entering WaitingForRetry and cleared on the next Active state, so the
        /// resubscribe runs once per recovery.
        /// </summary>
        private bool _wasWaitingForRetry;

        //--------------------------------------------------------------------------------
        public AgentPool(Application application)
        {
            _theApp = application;
            _agentsDict = new Dictionary<string, AcdAgent>(StringComparer.OrdinalIgnoreCase);
            // Created in the constructor, but its events reach this pool only after Start is
            // called.
            _presenceManager = new IvrPresence(application, TimeSpan.FromSeconds(30));
        }

        //--------------------------------------------------------------------------------
        public void Start()
        {
            if (_presenceManager != null)
            {
                _presenceManager.PresenceNotificationReceived += RemotePresenceNotificationReceived;
                _presenceManager.SubscriptionStateChanged += RemotePresenceSubscriptionStateChanged;
                _presenceManager.LocalOwnerPresenceSubscriptionStateChange += PresenceManagerLocalOwnerPresenceSubscriptionStateChange;
            }
        }

        //--------------------------------------------------------------------------------
        public void Stop()
        {
            if (_presenceManager != null)
            {
                _presenceManager.PresenceNotificationReceived -= RemotePresenceNotificationReceived;
                _presenceManager.SubscriptionStateChanged -= RemotePresenceSubscriptionStateChanged;
                _presenceManager.LocalOwnerPresenceSubscriptionStateChange -= PresenceManagerLocalOwnerPresenceSubscriptionStateChange;
            }
        }

        //--------------------------------------------------------------------------------
        private void FakeAllAgentsPresenceAvailable()
        {
            try
            {
                // Works on a snapshot, so agent calls run without holding the pool lock; any
                // failure is logged and swallowed.
                foreach (var a in GetAgentsSnapshot())
                {
                    a.FakePresenceAvailable();
                }
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error faking presence available to all agents");
            }
        }

        //--------------------------------------------------------------------------------
        public async Task AddPresenceSubscriptionsAsync(IEnumerable<string> targets)
        {
            // Only URIs not already in the manager's target list are subscribed; a null snapshot
            // means every target is new.
            var newTargets = _presenceManager.GetTargetsSnapshot();
            IEnumerable<string> deltaTargets;

            if (newTargets != null)
            {
                // Except also drops duplicates within targets and compares URIs with the default
                // case-sensitive comparer; for example targets {a, b} with {a} subscribed leaves
                // {b}.
                deltaTargets = targets.Except(newTargets);
            }
            else
            {
                deltaTargets = targets;                
            }

            // The delta is a lazy query, evaluated here and again by AddTargetsAsync.
            if (deltaTargets.Count() == 0)
            {
                log.Debug("All new targets are already subscribed");
                return;
            }

            await _presenceManager.AddTargetsAsync(deltaTargets);
        }

        //--------------------------------------------------------------------------------
        public void RemovePresenceSubscriptions(IEnumerable<string> targets)
        {
            try
            {
                // Failures are logged rather than thrown, so callers are not stopped by a failed
                // unsubscribe.
                _presenceManager.RemoveTargets(targets);
            }
            catch (Exception ex)
            {
                log.WarnException("Error removing presence subscription targets", ex);
            }
        }

        //--------------------------------------------------------------------------------
        private void RemotePresenceNotificationReceived(object sender, RemotePresentitiesNotificationEventArgs e)
        {
            foreach (var notification in e.Notifications)
            {
                // notification.AggregatedPresenceState is null when MCU is not OCS 2012 or when PresentitySubscriptionState is not active
                if (notification.AggregatedPresenceState != null)
                {
                    // Notifications without aggregated state are skipped, so the agent keeps its
                    // last known availability.
                    UpdateAggregatedPresence(notification.PresentityUri, notification.AggregatedPresenceState);
                }
            }
        }

        //--------------------------------------------------------------------------------
        private void RemotePresenceSubscriptionStateChanged(object sender, RemoteSubscriptionStateChangedEventArgs e)
        {
            foreach (var kvp in e.SubscriptionStateChanges)
            {
                // Each change is routed by the presentity URI; URIs not in the pool are logged and
                // ignored.
                UpdatePresenceSubscriptionState(kvp.Key.Uri, kvp.Value);
            }
        }

        private void PresenceManagerLocalOwnerPresenceSubscriptionStateChange(object sender, PresenceSubscriptionStateChangedEventArgs e)
        {
            // While the owner subscription waits for retry, presence updates cannot be relied on,
            // so every agent is made available and calls can still be routed.
            if (e.State == CollaborationSubscriptionState.WaitingForRetry)
            {
                log.Warn("PresenceManager LocalOwnerPresence SubscriptionStateChange '{0}' --> '{1}'. Faking all agents presence available",
                    e.PreviousState, e.State);
                FakeAllAgentsPresenceAvailable();

                // save state for recovery
                _wasWaitingForRetry = true;
            }
            else if (e.State == CollaborationSubscriptionState.Active &&
                     _wasWaitingForRetry == true)
            {
                // was waiting for retry and recovered, resubscribe to all
                _wasWaitingForRetry = false;

                IEnumerable<string> allTargets;
                // Keys are copied under the lock so the resubscribe works on a fixed list.
                lock (_syncRoot)
                {
                    allTargets = _agentsDict.Keys.ToArray();
                }

                try
                {
                    log.Debug("Resubscribing to all ({0}) agents presence after WaitingForRetry recovery", allTargets.Count());

                    // Not awaited, since this is an event handler; the continuation only logs the
                    // outcome, and the catch covers exceptions thrown before the task is returned.
                    AddPresenceSubscriptionsAsync(allTargets).ContinueWith(t => {
                        if (t.Exception != null)
                        {
                            log.WarnException(t.Exception, "Error end resubscribing to all agents presence after WaitingForRetry recovery");
                        }
                        else
                        {
                            log.Debug("Successfully resubscribed to all agents presence after WaitingForRetry recovery");
                        }
                    });
                }
                catch (Exception ex)
                {
                    log.WarnException(ex, "Error start resubscribing to all agents presence after WaitingForRetry recovery");
                }
            }
        }

        //--------------------------------------------------------------------------------
        private AcdAgent GetOrCreateAgent(AcdAgentCreateSettings agentSettings)
        {
            // The lock is re-entrant, so CreateOrUpdateAgents can call this while it already holds
            // _syncRoot.
            lock (_syncRoot)
            {
                AcdAgent res;
                // Creates the agent only on the first request for a URI; later requests return the
                // same instance.
                if (!_agentsDict.TryGetValue(agentSettings.Uri, out res))
                {
                    log.Info("Adding agent '{0}' to pool", agentSettings.Uri);
                    res = new AcdAgent(this, agentSettings);

                    _agentsDict.Add(agentSettings.Uri, res);
                }
                // Touch runs for new and existing agents alike.
                res.Touch();

                return res;
            }
        }

        //--------------------------------------------------------------------------------
        public void CreateOrUpdateAgents(IEnumerable<AcdAgentCreateSettings> agentsSettings)
        {
            lock (_syncRoot)
            {
                foreach (var settings in agentsSettings)
                {
                    AcdAgent res;
                    // A new URI is added through GetOrCreateAgent; an existing agent is only
                    // changed when its IgnorePresence setting differs, and nothing happens
                    // otherwise.
                    if (!_agentsDict.TryGetValue(settings.Uri, out res))
                    {
                        GetOrCreateAgent(settings);
                    }
                    else if (res.IgnorePresence != settings.IgnorePresence)
                    {
                        // Need to update agent
                        log.Info("Updating existing agent '{0}' IgnorePresence value to '{1}'", settings.Uri, settings.IgnorePresence);
                        res.UpdateIgnorePresence(settings.IgnorePresence);
                    }
                }
            }
        }

        //--------------------------------------------------------------------------------
        public bool TryGetAgent(string uri, out AcdAgent agent)
        {
            lock (_syncRoot)
            {
                // Lookup only; a missing URI returns false and never creates an agent.
                return _agentsDict.TryGetValue(uri, out agent);
            }
        }

        //--------------------------------------------------------------------------------
        public Dictionary<string, AcdAgent> CreateAgentsMap(IEnumerable<AcdAgentCreateSettings> agentsSettings)
        {
            // The settings are enumerated twice, once for the capacity and once for the loop. The
            // map uses the default comparer, unlike the pool's case-insensitive one.
            Dictionary<string, AcdAgent> res = new Dictionary<string, AcdAgent>(agentsSettings.Count());
            
            foreach (var settings in agentsSettings)
            {
                // Indexer assignment keeps one entry per URI when the settings repeat a URI.
                res[settings.Uri] = GetOrCreateAgent(settings);
            }

            return res;
        }

        //--------------------------------------------------------------------------------
        public void UpdateAggregatedPresence(string sipUri, PresenceState presenceState)
        {
            AcdAgent a;
            lock (_syncRoot)
            {
                // Only the lookup holds the lock; the agent update runs outside it.
                _agentsDict.TryGetValue(sipUri, out a);
            }

            if (a != null)
            {
                // Only the Availability part of the aggregated state reaches the agent.
                a.UpdateAggregatedPresenceAvailability(presenceState.Availability, false);
            }
            else
            {
                log.Warn("Got presence notification for '{0}' but not found in pool", sipUri);
            }
        }

        //--------------------------------------------------------------------------------
        public void UpdatePresenceSubscriptionState(string sipUri, RemotePresentityStateChange presentityStateChange)
        {
            AcdAgent a;
            lock (_syncRoot)
            {
                // As with availability, the agent is found under the lock and updated outside it.
                _agentsDict.TryGetValue(sipUri, out a);
            }

            if (a != null)
            {
                a.UpdatePresenceSubscriptionState(presentityStateChange);
            }
            else
            {
                log.Warn("Got presence state change for '{0}' but not found in pool", sipUri);
            }
            
        }

        public IEnumerable<AcdAgent> GetAgentsSnapshot()
        {
            lock (_syncRoot)
            {
                // Returns an array copy, so callers can enumerate it while agents are added to the
                // pool.
                return _agentsDict.Values.ToArray();
            }
        }
    }
}
