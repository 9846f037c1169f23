/*
 * Shares music-on-hold players among callers, keeping at most ten of them, keyed by the music file
 * path resolved from a database name. Repeat requests for the same file get the same player. When
 * the cache is full, the idle player whose playback started longest ago is terminated and
 * replaced. One private lock guards all dictionary access, and a player leaves the cache only
 * through StopAndRemovePlayer.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ivr.Platform
{
    internal class MusicOnHoldManager
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private const int s_maxMohPlayers = 10;


        private Application _app;
        /// <summary>
        /// Keyed by resolved file path with a case-insensitive comparer, so database names that
        /// resolve to paths differing only in case share one player.
        /// </summary>
        private Dictionary<string, MusicOnHoldPlayer> _mohDict;
        private DbServices.Context _dbContext;

        public Application App { get { return _app; } }
        private object _syncRoot = new object();

        public MusicOnHoldManager(Application app)
        {
            _app = app;
            _mohDict = new Dictionary<string, MusicOnHoldPlayer>(StringComparer.OrdinalIgnoreCase);
            _dbContext = app.DbContext;
        }

        /// <summary>
        /// Resolves the name through the database before taking the lock, so the lock is not held
        /// during the lookup; a lookup failure surfaces as InvalidOperationException wrapping the
        /// original error. If all ten players are busy or have never started playing, the method
        /// throws InvalidOperationException and creates nothing.
        /// </summary>
        public MusicOnHoldPlayer GetOrCreateMusicOnHoldPlayer(string musicDbFileName)
        {
            string musicFile;
            try
            {
                musicFile = _dbContext.GetMohPath(musicDbFileName);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("Error getting MOH file name from DB name '{0}'", musicDbFileName), ex);
            }

            lock (_syncRoot)
            {
                MusicOnHoldPlayer player;
                if (_mohDict.TryGetValue(musicFile, out player))
                {
                    log.Debug("Found ready MOH player for '{0}'", musicFile);
                    return player;
                }
                else
                {
                    if (_mohDict.Count < s_maxMohPlayers)
                    {
                        player = new MusicOnHoldPlayer(musicFile);
                        _mohDict.Add(musicFile, player);
                        log.Debug("Created and added new MOH player for '{0}'. Total players: {1}", musicFile, _mohDict.Count);
                        return player;
                    }
                    else
                    {
                        log.Info("MOH dict is at max limit of {0}", _mohDict.Count);
                        // We have to delete some idle (if any) player..
                        DateTime lastAccess = DateTime.MaxValue;
                        // Example: if player A started playing five minutes ago, player B an hour
                        // ago but has one active flow, and player C has never played, only A
                        // qualifies and is evicted.
                        string lastKey = null;
                        MusicOnHoldPlayer lastPlayer = null;
                        // Picks the idle player (no active flows) with the earliest
                        // LastStartPlayTime. Ties keep the first one enumerated. Players with
                        // active flows, or that have not started playing yet, are never evicted.
                        foreach (KeyValuePair<string, MusicOnHoldPlayer> kvp in _mohDict)
                        {
                            if (kvp.Value.NumActiveFlows == 0 && kvp.Value.LastStartPlayTime != DateTime.MinValue && kvp.Value.LastStartPlayTime < lastAccess)
                            {
                                lastKey = kvp.Key;
                                lastPlayer = kvp.Value;
                                lastAccess = kvp.Value.LastStartPlayTime;
                            }
                        }

                        // If we found an idle player..
                        if (lastKey != null)
                        {
                            // Called while the lock is already held; C# monitor locks are
                            // reentrant, so the nested lock inside StopAndRemovePlayer does not
                            // block.
                            StopAndRemovePlayer(lastPlayer);

                            player = new MusicOnHoldPlayer(musicFile);
                            _mohDict.Add(musicFile, player);
                            log.Info("MOH dict deleted oldest idle player '{0}', last play: {1}, added new player: {2}", lastKey, lastPlayer.LastStartPlayTime, musicFile);
                            return player;
                        }
                        else
                        {
                            try
                            {
                                // Thrown and caught locally only so the exception is logged before
                                // being rethrown to the caller unchanged.
                                throw new InvalidOperationException(string.Format("MOH dict is full of {0} active players", _mohDict.Count));
                            }
                            catch (Exception ex)
                            {
                                log.WarnException("No available MOH to terminate", ex);
                                throw;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Terminates the player outside the lock, then removes the entry stored under the player's
        /// WmaMusicFile; a missing entry only logs a warning.
        /// </summary>
        public void StopAndRemovePlayer(MusicOnHoldPlayer player)
        {
            log.Info("Stopping and terminating MOH player for '{0}'", player.WmaMusicFile);
            player.Terminate();
            lock (_syncRoot)
            {
                if (!_mohDict.Remove(player.WmaMusicFile))
                {
                    log.Warn("Couldn't find MOH player for '{0}' in dict", player.WmaMusicFile);
                }
            }
        }
    }
}
