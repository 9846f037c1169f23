// Stand-in for UCMA's media sources (Microsoft.Rtc.Collaboration.AudioVideo): a WMA file opened for playing.
// Preparing the source checks that the file is an ASF/WMA container and fails otherwise.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Rtc.Collaboration.AudioVideo
{
    public enum MediaSourceOpenMode
    {
        Unbuffered,
        Buffered
    }

    public abstract class MediaSource
    {
        /// <summary>How long the source plays.</summary>
        internal abstract TimeSpan Duration { get; }

        public abstract IAsyncResult BeginPrepareSource(MediaSourceOpenMode mode, AsyncCallback userCallback, object state);
        public abstract void EndPrepareSource(IAsyncResult result);
        public abstract void Close();
    }

    public class WmaFileSource : MediaSource
    {
        // The header object GUID that starts every ASF (WMA) file.
        private static readonly byte[] s_asfHeader = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C").ToByteArray();

        public WmaFileSource(string fileName)
        {
            FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
        }

        public string FileName { get; }
        public bool IsPrepared { get; private set; }

        /// <summary>Estimated from the file size at a 64 kbit/s WMA rate, at least one second.</summary>
        internal override TimeSpan Duration
        {
            get
            {
                long length = File.Exists(FileName) ? new FileInfo(FileName).Length : 0;
                return TimeSpan.FromSeconds(Math.Max(1.0, length / 8000.0));
            }
        }

        public override IAsyncResult BeginPrepareSource(MediaSourceOpenMode mode, AsyncCallback userCallback, object state)
        {
            Task task = Task.Run(() => Prepare());
            var tcs = new TaskCompletionSource<object>(state);
            task.ContinueWith(t =>
            {
                if (t.IsFaulted) tcs.SetException(t.Exception.InnerExceptions);
                else tcs.SetResult(null);
                userCallback?.Invoke(tcs.Task);
            });
            return tcs.Task;
        }

        public override void EndPrepareSource(IAsyncResult result)
        {
            ((Task)result).GetAwaiter().GetResult();
        }

        private void Prepare()
        {
            byte[] head = new byte[s_asfHeader.Length];
            using (FileStream stream = File.OpenRead(FileName))
            {
                if (stream.Read(head, 0, head.Length) != head.Length || !StructuralEquals(head, s_asfHeader))
                    throw new InvalidOperationException("Not a WMA file: " + FileName);
            }
            IsPrepared = true;
        }

        private static bool StructuralEquals(byte[] a, byte[] b)
        {
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        public override void Close()
        {
            IsPrepared = false;
        }
    }
}
