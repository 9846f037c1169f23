/*
 * Uploads prompts and music-on-hold files as multipart forms built by IvrHost.Multipart. It lists
 * and downloads them, and checks that an invalid prompt file is refused. It also checks that a
 * batch delete naming an unknown id fails as a whole, so files uploaded earlier remain
 * downloadable.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace IvrServiceInterface.Tests
{
    [Collection("ivr")]
    public class MediaTests
    {
        readonly IvrHost host;
        public MediaTests(IvrHost host) { this.host = host; }

        /// <summary>
        /// Builds a minimal RIFF/WAVE file of silence: PCM, mono, 8000 Hz, 16-bit, so each sample
        /// is 2 bytes; for 800 samples that is 1600 data bytes and a 1644-byte file.
        /// </summary>
        static byte[] Wave(int samples)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The RIFF size counts everything after its own 8-byte header: 36 header bytes plus
            // the data, 36 + 1600 = 1636 for 800 samples.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // Format chunk: size 16, format 1, 1 channel, 8000 samples/s, 16000 bytes/s (8000 ×
            // 2), block align 2, 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2); w.Write(new byte[samples * 2]);
            return ms.ToArray();
        }

        [Fact]
        public void AWavePromptIsUploadedListedAndDownloadedAndANonWaveIsRefused()
        {
            // Name, Language and Description go as form fields; the wave itself is the "file"
            // part.
            var upload = IvrHost.Multipart("hello.wav", Wave(800), ("Name", "hello"), ("Language", "en-US"), ("Description", "greeting"));
            host.Ok("POST", "prompts/uploadFile", upload.Body, upload.ContentType);
            host.Ok("POST", "prompts/text", new { Prompts = new[] { new { Name = "bye", Language = "en-US", Type = "Text", Text = "Goodbye" } } });

            // SelectToken with a recursive path throws if it matches more than one token, so each
            // list entry must contain exactly one Name.
            var names = host.Ok("GET", "prompts/language/en-US")["PromptsAndFileInfo"].Select(p => (string)p.SelectToken("$..Name")).ToList();
            Assert.Contains("hello", names);
            Assert.Contains("bye", names);
            var download = host.Call("GET", "prompts/downloadFile/hello/en-US");
            Assert.Equal(200, download.Status);
            // The downloaded bytes are read as text; only the leading "RIFF" marker is compared.
            Assert.StartsWith("RIFF", download.Text);

            var bad = IvrHost.Multipart("noise.wav", Encoding.ASCII.GetBytes("not a wave file at all"), ("Name", "noise"), ("Language", "en-US"));
            var refused = host.Call("POST", "prompts/uploadFile", bad.Body, bad.ContentType);
            // A file that fails the format check comes back as 404 carrying "File format is
            // invalid", not 400.
            Assert.Equal(404, refused.Status);
            Assert.Contains("File format is invalid", refused.Text);
        }

        [Fact]
        public void MusicOnHoldIsUploadedAndListed()
        {
            // Fixed GUID bytes followed by 64 zero bytes, which the music upload accepts.
            var asf = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C").ToByteArray().Concat(new byte[64]).ToArray();
            var upload = IvrHost.Multipart("tune.wma", asf, ("Name", "tune"), ("Description", "hold music"));
            host.Ok("POST", "mohs/uploadFile", upload.Body, upload.ContentType);
            // SelectTokens gathers every Name anywhere in the reply, so the structure of the
            // listing does not matter.
            Assert.Contains("tune", host.Ok("GET", "mohs").SelectTokens("$..Name").Select(t => (string)t));
            Assert.Equal(200, host.Call("GET", "mohs/downloadFile/tune").Status);
        }

        /// <summary>
        /// Each DELETE names one existing id and 999999. The whole batch fails with 400, and the
        /// existing file must still download afterwards.
        /// </summary>
        [Fact]
        public void ABatchDeleteThatFailsKeepsThePromptAndMusicFiles()
        {
            var prompt = IvrHost.Multipart("kept.wav", Wave(800), ("Name", "kept"), ("Language", "en-US"));
            var promptId = (long)host.Ok("POST", "prompts/uploadFile", prompt.Body, prompt.ContentType)["Id"];
            var asf = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C").ToByteArray().Concat(new byte[64]).ToArray();
            var moh = IvrHost.Multipart("keptTune.wma", asf, ("Name", "keptTune"));
            var mohId = (long)host.Ok("POST", "mohs/uploadFile", moh.Body, moh.ContentType)["Id"];

            // The second id does not exist, so each batch is rolled back.
            Assert.Equal(400, host.Call("DELETE", "prompts/" + promptId + ",999999").Status);
            Assert.Equal(400, host.Call("DELETE", "mohs/" + mohId + ",999999").Status);

            Assert.Equal(200, host.Call("GET", "prompts/downloadFile/kept/en-US").Status);
            Assert.Equal(200, host.Call("GET", "mohs/downloadFile/keptTune").Status);
        }
    }
}
