// Part of the UCMA stand-in (Microsoft.Rtc.Collaboration.AudioVideo): the media devices attached to a flow:
// tone controller (DTMF), player, recorder and the speech connectors. A player plays its source for the
// source's length and then completes; a recorder writes a WMA file holding silence (no audio arrives here).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace Microsoft.Rtc.Collaboration.AudioVideo
{
    /// <summary>DTMF tones with their RFC 2833 event numbers.</summary>
    public enum ToneId
    {
        Dtmf0 = 0,
        Dtmf1 = 1,
        Dtmf2 = 2,
        Dtmf3 = 3,
        Dtmf4 = 4,
        Dtmf5 = 5,
        Dtmf6 = 6,
        Dtmf7 = 7,
        Dtmf8 = 8,
        Dtmf9 = 9,
        DtmfStar = 10,
        Star = 10,
        DtmfPound = 11,
        Pound = 11,
        DtmfA = 12,
        DtmfB = 13,
        DtmfC = 14,
        DtmfD = 15
    }

    public class ToneControllerEventArgs : EventArgs
    {
        internal ToneControllerEventArgs(int tone)
        {
            Tone = tone;
        }

        public int Tone { get; }
    }

    public class ToneController
    {
        public AudioVideoFlow AudioVideoFlow { get; private set; }

        public event EventHandler<ToneControllerEventArgs> ToneReceived;

        public void AttachFlow(AudioVideoFlow flow)
        {
            if (AudioVideoFlow != null) throw new InvalidOperationException("A flow is already attached");
            AudioVideoFlow = flow;
            flow.ToneController = this;
        }

        public void DetachFlow()
        {
            var flow = AudioVideoFlow;
            if (flow != null && flow.ToneController == this) flow.ToneController = null;
            AudioVideoFlow = null;
        }

        public void Send(ToneId tone)
        {
            Send((int)tone);
        }

        public void Send(int tone)
        {
            var flow = AudioVideoFlow ?? throw new InvalidOperationException("No flow attached");
            flow.SendTone(tone);
        }

        internal void RaiseToneReceived(int tone)
        {
            ToneReceived?.Invoke(this, new ToneControllerEventArgs(tone));
        }
    }

    public enum PlayerState
    {
        Stopped,
        Started,
        Paused
    }

    public enum PlayerMode
    {
        Automatic,
        Manual
    }

    public enum PlayerStateTransitionReason
    {
        None,
        StartPlaying,
        StoppedByUser,
        PlayCompleted,
        SourceRemoved
    }

    public class PlayerStateChangedEventArgs : EventArgs
    {
        internal PlayerStateChangedEventArgs(PlayerState previousState, PlayerState state, PlayerStateTransitionReason reason)
        {
            PreviousState = previousState;
            State = state;
            TransitionReason = reason;
        }

        public PlayerState PreviousState { get; }
        public PlayerState State { get; }
        public PlayerStateTransitionReason TransitionReason { get; }
    }

    public class Player
    {
        private static readonly List<Player> s_players = new List<Player>();
        private readonly object _sync = new object();
        private readonly List<AudioVideoFlow> _flows = new List<AudioVideoFlow>();
        private PlayerState _state = PlayerState.Stopped;
        private Timer _playTimer;
        private int _playId;

        public MediaSource Source { get; private set; }
        /// <summary>
        /// Mode is stored, but nothing here reads it, so Start behaves the same in both modes; in
        /// UCMA, automatic mode starts and stops playing along with the state of the attached
        /// flows.
        /// </summary>
        public PlayerMode Mode { get; private set; } = PlayerMode.Automatic;
        public PlayerState State { get { lock (_sync) return _state; } }

        public Collection<AudioVideoFlow> AudioVideoFlows
        {
            get { lock (_sync) return new Collection<AudioVideoFlow>(_flows.ToList()); }
        }

        public event EventHandler<PlayerStateChangedEventArgs> StateChanged;

        internal static Player AttachedTo(AudioVideoFlow flow)
        {
            lock (s_players) return s_players.FirstOrDefault(p => p.AudioVideoFlows.Contains(flow));
        }

        public void AttachFlow(AudioVideoFlow flow)
        {
            if (flow.State == MediaFlowState.Terminated) throw new InvalidOperationException("Flow is terminated");
            lock (_sync) if (!_flows.Contains(flow)) _flows.Add(flow);
            lock (s_players) if (!s_players.Contains(this)) s_players.Add(this);
        }

        public void DetachFlow(AudioVideoFlow flow)
        {
            bool empty;
            lock (_sync)
            {
                _flows.Remove(flow);
                empty = _flows.Count == 0;
            }
            if (empty) lock (s_players) s_players.Remove(this);
        }

        public void SetMode(PlayerMode mode)
        {
            Mode = mode;
        }

        public void SetSource(MediaSource source)
        {
            Source = source ?? throw new ArgumentNullException(nameof(source));
        }

        public void RemoveSource()
        {
            Source = null;
            SetState(PlayerState.Stopped, PlayerStateTransitionReason.SourceRemoved);
        }

        /// <summary>Plays the source from its start; it completes after the source's length.</summary>
        public void Start()
        {
            var source = Source ?? throw new InvalidOperationException("No source set");
            int playId = Interlocked.Increment(ref _playId);
            SetState(PlayerState.Started, PlayerStateTransitionReason.StartPlaying);
            var timer = new Timer(_ =>
            {
                if (_playId == playId) SetState(PlayerState.Stopped, PlayerStateTransitionReason.PlayCompleted);
            });
            Interlocked.Exchange(ref _playTimer, timer)?.Dispose();
            // No audio is sent here. The timer only moves the player to Stopped with PlayCompleted
            // once the source's Duration has passed, so a source 5 seconds long completes 5
            // seconds after Start. A later Start or Stop raises _playId, which keeps an older
            // timer from firing a stale PlayCompleted.
            timer.Change(source.Duration, Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            Interlocked.Increment(ref _playId);
            Interlocked.Exchange(ref _playTimer, null)?.Dispose();
            SetState(PlayerState.Stopped, PlayerStateTransitionReason.StoppedByUser);
        }

        private void SetState(PlayerState state, PlayerStateTransitionReason reason)
        {
            PlayerState previous;
            lock (_sync)
            {
                previous = _state;
                if (previous == state) return;
                _state = state;
            }
            StateChanged?.Invoke(this, new PlayerStateChangedEventArgs(previous, state, reason));
        }
    }

    public enum WmaEncodingFormat
    {
        Pcm8Khz,
        Pcm16Khz,
        Wma48Kbps
    }

    public abstract class MediaSink
    {
        internal abstract void Open();
        internal abstract void Close();
    }

    /// <summary>A WMA file the recorder writes. Here it holds the ASF header of an empty (silent) recording.</summary>
    public class WmaFileSink : MediaSink
    {
        private static readonly byte[] s_asfHeader = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C").ToByteArray();
        private FileStream _stream;

        public WmaFileSink(string fileName)
        {
            FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
        }

        public string FileName { get; }
        /// <summary>
        /// Nothing in this stub reads EncodingFormat, so the file content is the same in every
        /// format, whereas UCMA encodes the recording in the chosen format.
        /// </summary>
        public WmaEncodingFormat EncodingFormat { get; set; } = WmaEncodingFormat.Pcm16Khz;

        internal override void Open()
        {
            if (_stream != null) return;
            _stream = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            // Only the bytes of s_asfHeader are written and no audio follows, unlike UCMA, which
            // writes the audio received on the flow into the file.
            _stream.Write(s_asfHeader, 0, s_asfHeader.Length);
            _stream.Flush();
        }

        internal override void Close()
        {
            Interlocked.Exchange(ref _stream, null)?.Dispose();
        }
    }

    public enum RecorderState
    {
        Stopped,
        Started,
        Paused
    }

    public class RecorderStateChangedEventArgs : EventArgs
    {
        internal RecorderStateChangedEventArgs(RecorderState previousState, RecorderState state)
        {
            PreviousState = previousState;
            State = state;
        }

        public RecorderState PreviousState { get; }
        public RecorderState State { get; }
    }

    public class Recorder
    {
        private readonly object _sync = new object();
        private RecorderState _state = RecorderState.Stopped;
        private MediaSink _sink;

        public AudioVideoFlow AudioVideoFlow { get; private set; }
        public RecorderState State { get { lock (_sync) return _state; } }

        public event EventHandler<RecorderStateChangedEventArgs> StateChanged;

        public void AttachFlow(AudioVideoFlow flow)
        {
            AudioVideoFlow = flow;
            flow.Recorder = this;
            flow.StateChanged += FlowStateChanged;
        }

        public void DetachFlow()
        {
            var flow = AudioVideoFlow;
            if (flow == null) return;
            flow.StateChanged -= FlowStateChanged;
            if (flow.Recorder == this) flow.Recorder = null;
            AudioVideoFlow = null;
            Stop();
        }

        private void FlowStateChanged(object sender, MediaFlowStateChangedEventArgs e)
        {
            if (e.State == MediaFlowState.Terminated) Stop();
            else if (e.State == MediaFlowState.Active) Record();
        }

        public void SetSink(MediaSink sink)
        {
            _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        }

        public void RemoveSink()
        {
            Stop();
            _sink = null;
        }

        /// <summary>Starts at once; the sink is written from when the attached flow is active.</summary>
        public void Start()
        {
            if (_sink == null) throw new InvalidOperationException("No sink set");
            if (State == RecorderState.Started) throw new InvalidOperationException("Recorder is already started");
            SetState(RecorderState.Started);
            Record();
        }

        private void Record()
        {
            lock (_sync) if (_state == RecorderState.Started && AudioVideoFlow?.State == MediaFlowState.Active) _sink?.Open();
        }

        public void Stop()
        {
            _sink?.Close();
            SetState(RecorderState.Stopped);
        }

        private void SetState(RecorderState state)
        {
            RecorderState previous;
            lock (_sync)
            {
                previous = _state;
                if (previous == state) return;
                _state = state;
            }
            StateChanged?.Invoke(this, new RecorderStateChangedEventArgs(previous, state));
        }
    }

    /// <summary>Carries synthesized speech onto a flow: what is written to <see cref="Stream"/> is played to the far end.</summary>
    public class SpeechSynthesisConnector : IDisposable
    {
        public AudioVideoFlow AudioVideoFlow { get; private set; }
        public AudioFormat AudioFormat => AudioFormat.Pcm16k16bitMono;
        /// <summary>
        /// Stream.Null discards everything written to it, so no speech reaches the far end, unlike
        /// UCMA, where audio written to this stream is played on the flow.
        /// </summary>
        public Stream Stream { get; } = Stream.Null;
        public bool IsActive { get; private set; }

        public void AttachFlow(AudioVideoFlow flow)
        {
            AudioVideoFlow = flow;
            flow.SpeechSynthesisConnector = this;
        }

        public void DetachFlow()
        {
            if (AudioVideoFlow != null && AudioVideoFlow.SpeechSynthesisConnector == this) AudioVideoFlow.SpeechSynthesisConnector = null;
            AudioVideoFlow = null;
        }

        public void Start()
        {
            if (AudioVideoFlow == null) throw new InvalidOperationException("No flow attached");
            IsActive = true;
        }

        public void Stop()
        {
            IsActive = false;
        }

        public void Dispose()
        {
            Stop();
            DetachFlow();
        }
    }

    /// <summary>The audio received on a flow, as a stream for a speech recognizer. No audio arrives here: it reads as silence.</summary>
    public class SpeechRecognitionStream : Stream
    {
        internal SpeechRecognitionStream(AudioFormat format)
        {
            AudioFormat = format;
        }

        public AudioFormat AudioFormat { get; }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => 0; set => throw new NotSupportedException(); }
        public override void Flush() { }
        /// <summary>
        /// Every read fills the requested range with zeros and returns count at once, so the stream
        /// never reaches its end and never waits; UCMA's stream returns the audio received on the
        /// flow.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            Array.Clear(buffer, offset, count);
            return count;
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    public class SpeechRecognitionConnector : IDisposable
    {
        private SpeechRecognitionStream _stream;

        public AudioVideoFlow AudioVideoFlow { get; private set; }

        public void AttachFlow(AudioVideoFlow flow)
        {
            AudioVideoFlow = flow;
            flow.SpeechRecognitionConnector = this;
        }

        public void DetachFlow()
        {
            if (AudioVideoFlow != null && AudioVideoFlow.SpeechRecognitionConnector == this) AudioVideoFlow.SpeechRecognitionConnector = null;
            AudioVideoFlow = null;
        }

        public SpeechRecognitionStream Start()
        {
            if (AudioVideoFlow == null) throw new InvalidOperationException("No flow attached");
            _stream = new SpeechRecognitionStream(AudioFormat.Pcm16k16bitMono);
            return _stream;
        }

        public void Stop()
        {
            _stream?.Dispose();
            _stream = null;
        }

        public void Dispose()
        {
            Stop();
            DetachFlow();
        }
    }
}
