/*
 * Builds and keeps one SipPlatform per SIP interface stored in the database, keyed by interface
 * Id. Each platform is wired to the primary proxy and optional backup proxy that its interface
 * refers to. StartAsync subscribes to the database change event, reads and validates all SIP trunk
 * tables, and then starts a platform for every interface. On each change event the tables are read
 * and validated again. Proxy updates are then pushed to running platforms before interfaces are
 * deleted, replaced or added. The platform dictionary is guarded by _syncRoot, but platforms are
 * started and stopped outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ivr.Common.Extensions;
using Ivr.DbServices;
using Ivr.ServiceInterface;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Signaling;
using NLog;

namespace Ivr.Platform.Sip
{
    internal class SipPlatformManager
    {
        private readonly object _syncRoot = new object();

        private Application _app;
        /// <summary>
        /// Replaced on every change event after validation; HandleProxyChange and interface
        /// additions take proxy data from it.
        /// </summary>
        private IvrSipTrunkResponse _sipSettings; // Retrieved from DB
        /// <summary>
        /// Keyed by SipInterface.Id; adding, removing and snapshotting happen under _syncRoot.
        /// </summary>
        private Dictionary<long, SipPlatform> _sipPlatforms;

        private static Logger log = LogManager.GetCurrentClassLogger();

        public Application App
        {
            get { return _app; }
        }

        public IvrSipTrunkResponse DbSipSettings
        {
            get { return _sipSettings; }
        }

        public SipPlatformManager(Application app)
        {
            _app = app;
            _sipPlatforms = new Dictionary<long, SipPlatform>();
        }

        public int SipPlatformsCount
        {
            get { return _sipPlatforms.Count; }
        }

        /// <summary>
        /// Returns a copy made under the lock, so callers can iterate and stop platforms without
        /// holding _syncRoot while the dictionary changes.
        /// </summary>
        public SipPlatform[] GetSipPlatforms()
        {
            lock (_syncRoot)
            {
                return _sipPlatforms.Values.ToArray();
            }
        }

        /// <summary>
        /// Returns null when no proxy has the interface's PrimaryProxyId; ReadAndVerifyFromDb
        /// rejects that case.
        /// </summary>
        private static ProxySipTrunk GetPrimaryProxySettings(SipInterface sipInterfaceSettings, IEnumerable<ProxySipTrunk> allProxies)
        {
            return allProxies.FirstOrDefault(p => p.Id == sipInterfaceSettings.PrimaryProxyId);
        }

        /// <summary>
        /// A missing backup yields null, which this class accepts everywhere and passes on to
        /// SipPlatform as it is.
        /// </summary>
        private static ProxySipTrunk GetBackupProxySettings(SipInterface sipInterfaceSettings, IEnumerable<ProxySipTrunk> allProxies)
        {
            return allProxies.FirstOrDefault(p => p.Id == sipInterfaceSettings.BackupProxyId);
        }

        /// <summary>
        /// Loads all SIP trunk tables and throws instead of returning bad data. It rejects a null
        /// result, interfaces with no proxies at all, an interface entry without settings, or an
        /// interface whose primary proxy id matches no proxy. Every proxy address and port is
        /// checked as well. It does not assign _sipSettings; callers do.
        /// </summary>
        private IvrSipTrunkResponse ReadAndVerifyFromDb()
        {
            IvrSipTrunkResponse sipSettingsFromDb;
            try
            {
                // Database errors are logged here and rethrown unchanged.
                sipSettingsFromDb = _app.DbContext.GetAllIvrSipTrunkTables();
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Failed to get DB GetAllIvrSipTrunkTables");
                throw;
            }

            if (sipSettingsFromDb == null)
            {
                throw new ArgumentNullException("GetAllIvrSipTrunkTables()");
            }

            // A null or empty interface list skips the interface checks, so proxies without any
            // interfaces are accepted.
            if (sipSettingsFromDb.SipInterfaces != null && sipSettingsFromDb.SipInterfaces.Count > 0)
            {
                if (sipSettingsFromDb.ProxySipTrunks == null || sipSettingsFromDb.ProxySipTrunks.Count == 0)
                {
                    throw new ArgumentException("No proxies for SIP interfaces");
                }

                foreach (SipInterfaceAndCert sipInterfaceAndCert in sipSettingsFromDb.SipInterfaces)
                {
                    if (sipInterfaceAndCert.SipInterface == null)
                    {
                        throw new ArgumentNullException("SipInterface");
                    }

                    if (GetPrimaryProxySettings(sipInterfaceAndCert.SipInterface, sipSettingsFromDb.ProxySipTrunks) == null)
                    {
                        throw new ArgumentNullException(string.Format("No primary proxy for SIP interface '{0}'", sipInterfaceAndCert.SipInterface.Name));
                    }

                    GetBackupProxySettings(sipInterfaceAndCert.SipInterface, sipSettingsFromDb.ProxySipTrunks);
                }
            }

            if (sipSettingsFromDb.ProxySipTrunks != null)
            {
                foreach (ProxySipTrunk proxy in sipSettingsFromDb.ProxySipTrunks)
                {
                    try
                    {
                        // Constructing a ConnectionContext is the check: an address or port it
                        // rejects throws, and that aborts the whole read.
                        new ConnectionContext(proxy.ProxyAddress, proxy.ProxyPort);
                    }
                    catch (Exception ex)
                    {
                        log.WarnException(ex, "Failed to verify proxy '{0}'", proxy.Name);
                        throw;
                    }
                }
            }

            return sipSettingsFromDb;
        }

        /// <summary>
        /// The change event is subscribed first, then settings are read, and interfaces start only
        /// after a successful read. If any interface fails, this throws, and the platforms started
        /// before it stay registered.
        /// </summary>
        public async Task StartAsync()
        {
            _app.DbContext.SipTrunkDbChanged += SipDbSettingsChanged;

            // We want to know that DB access works before starting the platform
            //
            try
            {
                _sipSettings = ReadAndVerifyFromDb();
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Failed to get or verify DB GetAllIvrSipTrunkTables");
                throw;
            }

            if (_sipSettings != null)
            {
                log.Debug("Starting SIP interfaces...");

                await AddSipInterfacesAsync(_sipSettings.SipInterfaces, _sipSettings.ProxySipTrunks);

                if (_sipPlatforms.Count == 0)
                {
                    log.Info("No SIP interfaces defined in DB");
                }
                else
                {
                    log.Info("Successfully initialized {0} SIP interfaces", _sipPlatforms.Count);
                }
            }
        }

        /// <summary>
        /// Re-reads the complete tables before applying the event, so _sipSettings already holds
        /// the new proxies when HandleProxyChange and AddSipInterfacesAsync use it. A failed read
        /// is rethrown to the code raising the event, and nothing is applied.
        /// </summary>
        private void SipDbSettingsChanged(object sender, SipTrunkDbChangeEventArgs e)
        {
            log.Debug("Got SipDbSettingsChanged event");

            try
            {
                _sipSettings = ReadAndVerifyFromDb();
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Failed to get or verify DB GetAllIvrSipTrunkTables");
                throw;
            }

            // Changes are applied in the background: the handler returns without waiting, and the
            // continuation only logs the outcome.
            HandleSipDbChangesAsync(e).ContinueWith(t =>
            {
                if  (t.Exception != null)
                {
                    log.WarnException(t.Exception, "Error handling DB SIP changed event");
                    return;
                }

                log.Info("DB SIP changed event handling completed OK");
            });
        }

        /// <summary>
        /// Proxy changes are applied before interface changes, and a failure in one step is logged
        /// without skipping the other.
        /// </summary>
        private async Task HandleSipDbChangesAsync(SipTrunkDbChangeEventArgs e)
        {
            // First handle changes to proxies
            //
            try
            {
                HandleProxyChange(e);
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error handling DB proxy change");
            }

            // Next handle actual SIP interfaces Add/Update/Delete
            //
            try
            {
                await HandleSipInterfaceChangedAsync(e);
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error handling DB SIP interface changed event");
            }
        }

        /// <summary>
        /// For each running platform, looks up its primary and backup ids among the proxies carried
        /// by the event. If at least one matches, the other is filled in from the reloaded
        /// _sipSettings, so UpdateProxies gets both. Example: with primary id 5 and backup id 7, an
        /// event carrying only proxy 7 takes the primary from _sipSettings and the backup from the
        /// event. Platforms with no matching proxy are left untouched.
        /// </summary>
        private void HandleProxyChange(SipTrunkDbChangeEventArgs e)
        {
            if (e.ProxySipTrunks != null && e.ProxySipTrunks.DataObjects != null && e.ProxySipTrunks.DataObjects.Count > 0)
            {
                // Update SIP interface related proxy settings
                //
                foreach (SipPlatform sipPlatform in GetSipPlatforms())
                {
                    SipInterface platformSettings = sipPlatform.SipInterfaceSettingAndCert.SipInterface;

                    ProxySipTrunk primaryProxy = e.ProxySipTrunks.DataObjects.FirstOrDefault(p => p.Id == platformSettings.PrimaryProxyId);
                    ProxySipTrunk backupProxy = e.ProxySipTrunks.DataObjects.FirstOrDefault(p => p.Id == platformSettings.BackupProxyId);

                    if (primaryProxy != null || backupProxy != null)
                    {
                        if (primaryProxy == null)
                        {
                            primaryProxy = GetPrimaryProxySettings(platformSettings, _sipSettings.ProxySipTrunks);
                        }

                        if (backupProxy == null)
                        {
                            backupProxy = GetBackupProxySettings(platformSettings, _sipSettings.ProxySipTrunks);
                        }

                        sipPlatform.UpdateProxies(primaryProxy, backupProxy);
                    }
                }
            }
        }

        /// <summary>
        /// Delete removes the ids in DeletetedIds, Post only adds, and Put removes the listed
        /// interfaces and then adds them again. Any other change type throws, and
        /// HandleSipDbChangesAsync logs it.
        /// </summary>
        private async Task HandleSipInterfaceChangedAsync(SipTrunkDbChangeEventArgs e)
        {
            if (e.SipTrunkChangeType == EChangeType.Delete)
            {
                if (e.SipInterfaces != null && e.SipInterfaces.DeletetedIds != null)
                {
                    DeleteSipInterfaces(e.SipInterfaces.DeletetedIds);
                }
            }
            else if (e.SipTrunkChangeType == EChangeType.Put || e.SipTrunkChangeType == EChangeType.Post)
            {
                // Delete updated interfaces first and then add them again, to avoid overlap
                //
                if (e.SipTrunkChangeType == EChangeType.Put && e.SipInterfaces != null && e.SipInterfaces.DataObjects != null)
                {
                    // Removing first also keeps the dictionary Add in AddSipInterfacesAsync from
                    // failing on an Id that is already present.
                    DeleteSipInterfaces(e.SipInterfaces.DataObjects.Select(i => i.SipInterface.Id));
                }

                if (e.SipInterfaces != null && e.SipInterfaces.DataObjects != null)
                {
                    await AddSipInterfacesAsync(e.SipInterfaces.DataObjects, _sipSettings.ProxySipTrunks);
                }
            }
            else
            {
                throw new ArgumentException(string.Format("Illegal SipTrunkChangeType: '{0}'", e.SipTrunkChangeType));
            }
        }

        /// <summary>
        /// Starts platforms one at a time in list order. The first failure is rethrown and the
        /// remaining entries are skipped, while platforms already registered keep running. A null
        /// list does nothing.
        /// </summary>
        private async Task AddSipInterfacesAsync(IEnumerable<SipInterfaceAndCert> sipInterfacesToAdd, IEnumerable<ProxySipTrunk> allProxies)
        {
            if (sipInterfacesToAdd == null)
            {
                return;
            }

            foreach (SipInterfaceAndCert sipSettings in sipInterfacesToAdd)
            {
                SipPlatform sipPlatform = null;
                bool registered = false;
                try
                {
                    ProxySipTrunk primaryProxy = GetPrimaryProxySettings(sipSettings.SipInterface, allProxies);
                    ProxySipTrunk backupProxy = GetBackupProxySettings(sipSettings.SipInterface, allProxies);

                    sipPlatform = new SipPlatform(this, sipSettings, primaryProxy, backupProxy);
                    // Started before taking the lock because an await cannot occur inside a lock
                    // block.
                    await sipPlatform.StartAsync();

                    lock (_syncRoot)
                    {
                        // Dictionary.Add throws on a duplicate Id; the catch then stops the
                        // platform just started, since it never became reachable through the
                        // dictionary.
                        _sipPlatforms.Add(sipSettings.SipInterface.Id, sipPlatform);
                        registered = true;
                    }

                    log.Info("Successfully initialized SIP platform ID {0}, '{1}'", sipSettings.SipInterface.Id, sipSettings.SipInterface.Name);
                }
                catch (Exception ex)
                {
                    // The registered flag marks ownership: once in the dictionary, a platform is
                    // stopped through DeleteSipInterfaces or Stop, not here.
                    if (sipPlatform != null && !registered)
                    {
                        sipPlatform.Stop();
                    }

                    log.WarnException(ex, "Error starting SIP platform ID {0}", sipSettings.SipInterface.Id);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns how many of the given ids were found and removed; unknown ids are logged and
        /// skipped. Each platform leaves the dictionary under the lock and is stopped afterwards,
        /// outside it.
        /// </summary>
        private int DeleteSipInterfaces(IEnumerable<long> sipInterfaceIdsToRemove)
        {
            int numberRemoved = 0;
            if (sipInterfaceIdsToRemove != null)
            {
                foreach (long removableId in sipInterfaceIdsToRemove)
                {
                    SipPlatform platform = null;

                    lock (_syncRoot)
                    {
                        if (_sipPlatforms.TryGetValue(removableId, out platform))
                        {
                            if (_sipPlatforms.Remove(removableId))
                            {
                                numberRemoved++;
                            }
                        }
                        else
                        {
                            log.Warn("SIP ID {0} to remove was not found", removableId);
                        }
                    }

                    if (platform != null)
                    {
                        platform.Stop();
                    }
                }
            }

            return numberRemoved;
        }

        /// <summary>
        /// Stops every platform from a snapshot; the dictionary keeps its entries.
        /// </summary>
        public void Stop()
        {
            foreach (SipPlatform platform in GetSipPlatforms())
            {
                platform.Stop();
            }
        }
    }
}
