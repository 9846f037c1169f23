using Ivr.Helpers;
using Ivr.Common.Extensions;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using System;
using System.Threading.Tasks;

namespace Ivr.Platform
{
    /// <summary>
    /// Play ringtone or ring-before-transfer or holding music on AudioVideoFlow.
    /// It handles multiple calls in rountd-robin way - playback is auto restarted when is ended
    /// if there is at leas one flow attached to it
    /// </summary>
    internal class MusicOnHoldPlayer
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// WMA file to play
        /// </summary>
        private string _wmaMusicFile;

        /// <summary>
        /// UC player 
        /// </summary>
        private Player _player;

        private object _syncRoot;

        /// <summary>
        /// Gets the play music file name in WMA format
        /// </summary>        
        public string WmaMusicFile => _wmaMusicFile;

        private Task _prepareMediaSourceTask;
        private DateTime _lastStartPlayTime;

        /// <summary>
        /// Gets the last start play time
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public DateTime LastStartPlayTime => _lastStartPlayTime;

        /// <summary>
        /// Gets the number of active flows
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int NumActiveFlows => _player.AudioVideoFlows.Count;

        /// <summary>
        /// Gets the flag if music is prepared
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsPrepared => _isPrepared;

        /// <summary>
        /// Constructor from wma file
        /// </summary>
        /// <param name="wmaMusicFile">Wma file name. If path is not specified then EXE dir is assumed</param>
        public MusicOnHoldPlayer(string wmaMusicFile)
        {
            _syncRoot = new object();
            _wmaMusicFile = wmaMusicFile;
            _player = new Player();
            _player.SetMode(PlayerMode.Automatic);

            _player.StateChanged += _player_StateChanged;
        }
        /// <summary>
        /// Safe start  player also ignoring exceptions
        /// </summary>
        private void SafeStartPlayer()
        {
            // The lock and the state test keep the restart handler and new attaches from starting
            // the player twice. Errors are only logged because callers are event handlers and
            // continuations.
            lock (_syncRoot)
            {
                if (_player.State != PlayerState.Started)
                {
                    try
                    {
                        _player.Start();
                    }
                    catch (Exception e)
                    {
                        log.WarnException("Error starting MOH player", e);
                    }
                }
            }
        }

        /// <summary>
        /// Play finished - let's restart it
        /// </summary>
        private void _player_StateChanged(object sender, PlayerStateChangedEventArgs e)
        {
            // Restarting on PlayCompleted makes the file loop for as long as the player is in use.
            if (e.TransitionReason == PlayerStateTransitionReason.PlayCompleted)
            {
                SafeStartPlayer();
            }
        }

        private bool _isPrepared;

        /// <summary>
        /// Start play file on given AVFlow
        /// </summary>
        public Task StartPlayAsync(AudioVideoFlow flow)
        {
            lock (_syncRoot)
            {
                // The source is prepared once per player and its task is reused by every later
                // call. A failed preparation stays cached as a faulted task, so every later call
                // fails the same way.
                if (_prepareMediaSourceTask == null)
                {
                    try
                    {
                        var source = new WmaFileSource(_wmaMusicFile);
                        _player.SetSource(source);

                        _prepareMediaSourceTask = source.PrepareSourceAsync(MediaSourceOpenMode.Buffered);
                    }
                    catch (Exception e)
                    {
                        log.WarnException(e, "Error starting MOH media prepare task. File: '{0}'", _wmaMusicFile);
                        // A synchronous failure is turned into a faulted task so callers see only
                        // one failure path.
                        var tcsError = new TaskCompletionSource<bool>();
                        tcsError.SetException(e);
                        _prepareMediaSourceTask = tcsError.Task;
                    }
                }
            }

            var tcs = new TaskCompletionSource<bool>();

            // ExecuteSynchronously runs this on the thread that finishes preparation, or inline on
            // the calling thread if preparation has already finished.
            _prepareMediaSourceTask.ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    log.WarnException(t.Exception, "MOH media prepare task error. File: '{0}'", _wmaMusicFile);

                    // t.Exception is an AggregateException, so the returned task holds it nested
                    // inside another AggregateException.
                    tcs.TrySetException(t.Exception);
                    return;
                }

                _isPrepared = true;
                _lastStartPlayTime = DateTime.Now;
                try
                {
                    // monitor attch state
                    flow.StateChanged += Flow_StateChanged;
                    if (flow.State == MediaFlowState.Terminated)
                    {
                        flow.StateChanged -= Flow_StateChanged;
                        throw new InvalidOperationException("Cannot attach player to terminated flow");
                    }

                    _player.AttachFlow(flow);

                    // to ensure play at least once
                    SafeStartPlayer();

                    tcs.TrySetResult(true);
                }
                catch (Exception e)
                {
                    log.WarnException("Error attaching MOH media flow", e);
                    tcs.TrySetException(e);
                }

            }, TaskContinuationOptions.ExecuteSynchronously);

            return tcs.Task;
        }

        private void Flow_StateChanged(object sender, MediaFlowStateChangedEventArgs e)
        {
            // Detaching here keeps terminated calls from staying attached to the shared player.
            if (e.State == MediaFlowState.Terminated)
            {
                var flow = sender as AudioVideoFlow;
                flow.StateChanged -= Flow_StateChanged;

                _player.DetachFlow(flow);
            }
        }

        /// <summary>
        /// Stopp play on specified flow
        /// </summary>
        public void StopPlay(AudioVideoFlow flow)
        {
            // Unsubscribe first so a termination arriving during the detach does not detach the
            // flow a second time.
            flow.StateChanged -= Flow_StateChanged;
            _player.DetachFlow(flow);
        }

        /// <summary>
        /// Terminate player
        /// </summary>
        public void Terminate()
        {
            // In case of ucSDK player there is a specific sequence to destroy player 
            // - the last attached flow is detached automatically so we have to detach all flows
            // - remove source
            // - close old source , stop player and unsubscribe OnStateChanged
            // - no dispose to player can be called

            // detach all flows
            foreach (var flow in _player.AudioVideoFlows)
            {
                _player.DetachFlow(flow);
            }

            // detach source
            var source = _player.Source;
            if (source != null)
            {
                _player.RemoveSource();
                source.Close();
            }

            _player.Stop();

            _player.StateChanged -= _player_StateChanged;
        }
    }
}
