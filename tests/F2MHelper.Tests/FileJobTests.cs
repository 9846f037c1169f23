/*
 * Tests for the fax-to-mail helper's file jobs: TIFF to PDF conversion, outgoing fax records,
 * moving files, running programs, alarms and archiving. Each test works in its own folder from
 * Loopback.TempDir and checks results through the files it leaves behind. The alarm test runs a
 * local HttpListener on a port from ProgramRun.FreePort and reads the requests on a background
 * task.
 */
using System;
using System.Diagnostics;
using BitMiracle.LibTiff.Classic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using PdfSharp.Pdf.IO;
using Xunit;

namespace F2MHelper.Tests
{
    public class FileJobTests
    {
        // libgdiplus can't write multi-page TIFFs, so the fax is written with LibTiff.
        static void WriteTiff(string path, int pages)
        {
            // Each pass writes one page of 200 by 100 8-bit grey pixels as a single strip. Every
            // byte is 255, which is white under MINISBLACK. WriteDirectory ends the page so the
            // next pass starts a new one.
            using (var tif = Tiff.Open(path, "w"))
                for (int page = 0; page < pages; page++)
                {
                    tif.SetField(TiffTag.IMAGEWIDTH, 200);
                    tif.SetField(TiffTag.IMAGELENGTH, 100);
                    tif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    tif.SetField(TiffTag.BITSPERSAMPLE, 8);
                    tif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    tif.SetField(TiffTag.ROWSPERSTRIP, 100);
                    tif.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                    // The page index and the total count, for example 0 of 3, then 1 of 3, then 2
                    // of 3.
                    tif.SetField(TiffTag.PAGENUMBER, page, pages);
                    var row = Enumerable.Repeat((byte)255, 200).ToArray();
                    for (int y = 0; y < 100; y++) tif.WriteScanline(row, y);
                    tif.WriteDirectory();
                }
        }

        [Fact]
        public void MultiPageTiffBecomesPdfWithAsManyPages()
        {
            string dir = Loopback.TempDir();
            string tif = Path.Combine(dir, "fax.tif"), pdf = Path.Combine(dir, "fax.pdf");
            WriteTiff(tif, 3);

            // A three-page TIFF must give a PDF with three pages, so pages are neither merged nor
            // dropped.
            Assert.True(TiffImageSplitter.Tiff2PDF(tif, pdf));
            using (var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
                Assert.Equal(3, doc.PageCount);
        }

        /// <summary>
        /// Makes JsonFaxOut's three constructors usable here; ChangeCdr has an empty body.
        /// </summary>
        class TestFaxOut : JsonFaxOut
        {
            public TestFaxOut(string root, long id, string number) : base(root, id, number) { }
            public TestFaxOut(string filepath) : base(filepath) { }
            public TestFaxOut() { }
            public override void ChangeCdr(JsonChangedEventArgs e) { }
        }

        [Fact]
        public void OutgoingFaxRecordIsReadBackAndSavedWhereItWasRead()
        {
            string dir = Loopback.TempDir();
            // Writes a record for id 12 and number 5551234 to fax.FilePath; the copy under archive
            // is then read on its own.
            var fax = new TestFaxOut(dir, 12, "5551234");
            string copy = Path.Combine(dir, "archive", "12.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(fax.FilePath, copy);

            var read = new TestFaxOut(copy);
            Assert.Equal("5551234", read.number);
            Assert.Equal(12, read.messageId);
            // The update is saved to the copy it was read from, while the first file keeps
            // "error":0.
            read.UpdatePropValue(JsonElements.error, 138);
            Assert.Contains("\"error\":138", File.ReadAllText(copy));
            Assert.Contains("\"error\":0", File.ReadAllText(fax.FilePath));
        }

        [Fact]
        public void MovingFilesFailsWhenAnEarlierFileIsMissing()
        {
            string dir = Loopback.TempDir();
            string tif = Path.Combine(dir, "7.tif");
            File.WriteAllText(tif, "image");

            // 7.XML is listed first and does not exist, so the call must return false even though
            // 7.tif exists.
            Assert.False(Utils.MoveFiles(new[] { Path.Combine(dir, "7.XML"), tif }, Path.Combine(dir, "ready")));
        }

        [Fact]
        public void ProgramWritingMoreThanThePipeHoldsFinishes()
        {
            string script = Path.Combine(Loopback.TempDir(), "big.sh");
            // Writes 300000 bytes of x to stdout and 300000 bytes of y to stderr. A child that
            // writes more than a pipe buffer holds blocks until the reader drains it, so Run
            // returning true shows that both streams are read.
            File.WriteAllText(script, "#!/bin/sh\nhead -c 300000 /dev/zero | tr '\\0' x\nhead -c 300000 /dev/zero | tr '\\0' y >&2\n");
            // The script must be executable to be started directly.
            Process.Start("chmod", "+x " + script).WaitForExit();

            Assert.True(new RunFile(script, "", 120).Run());
        }

        class TestAlarm : AlarmBase
        {
            /// <summary>
            /// Init runs first, then FileURL points at the test's file, so the alarm writes go
            /// there.
            /// </summary>
            public TestAlarm(string file) { Init("alarm.txt"); FileURL = file; }
        }

        [Fact]
        public void AlarmIsWrittenClearedAndPostedAsJson()
        {
            string file = Path.Combine(Loopback.TempDir(), "starting.txt");
            var alarm = new TestAlarm(file);
            alarm.WriteAlarm("SMTP server is not valid");
            Assert.Equal("SMTP server is not valid", File.ReadAllText(file));
            // With no text, the alarm file is removed.
            alarm.WriteAlarm();
            Assert.False(File.Exists(file));

            string url = "http://127.0.0.1:" + ProgramRun.FreePort() + "/api/alarms/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            try
            {
                var received = Task.Run(() =>
                {
                    string first = null;
                    // Several alarms in a row each reach the server.
                    for (int i = 0; i < 3; i++)
                    {
                        var context = listener.GetContext();
                        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        context.Response.Close();
                        first = first ?? context.Request.HttpMethod + " " + context.Request.ContentType + " " + body;
                    }
                    return first;
                });
                for (int i = 0; i < 3; i++)
                    new AlarmHttpRequest(AlarmNameEnum.acVaSysActionFailedEvent, AlarmSeverityEnum.Major, AlarmTypeEnum.Event) { Text = "merge failed" }.Send(url);

                // If fewer than three requests arrive within 10 seconds, the task is still waiting
                // in GetContext and this fails.
                Assert.True(received.Wait(10000));
                Assert.StartsWith("POST application/json", received.Result);
                Assert.Contains("{\"Alarms\":[{\"Name\":\"acVaSysActionFailedEvent\"", received.Result);
                Assert.Contains("\"Text\":\"merge failed\"", received.Result);
                Assert.Contains("\"Severity\":\"Major\"", received.Result);
            }
            finally
            {
                listener.Stop();
            }
        }

        class TestArchive : ArchiveFolderBase
        {
            public TestArchive(string folder) { Init(folder); }
            /// <summary>
            /// Copies the folder with nothing done first, so the test checks the archive steps
            /// alone.
            /// </summary>
            protected override bool PreCopy(string sourceFoder, string arcFoder, object messageId, string number)
            {
                return Copy(sourceFoder, arcFoder);
            }
        }

        [Fact]
        public void FaxFolderIsArchivedAndOldArchivesAreDeleted()
        {
            string dir = Loopback.TempDir();
            string source = Path.Combine(dir, "ready", "77");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "77.tif"), "image");
            var archive = new TestArchive(Path.Combine(dir, "archive"));

            Assert.True(archive.Copy2Archive(source, 77, null));
            string archived = archive.GetArchiveFolder(77);
            Assert.True(File.Exists(Path.Combine(archived, "77.tif")));

            string old = Path.Combine(archive.Folder, "01.01.2020");
            Directory.CreateDirectory(old);
            // Both times are set 40 days back, so the folder is older than the 30 days passed to
            // Delete whichever time is read. The archive made just now must survive.
            Directory.SetCreationTime(old, DateTime.Now.AddDays(-40));
            Directory.SetLastWriteTime(old, DateTime.Now.AddDays(-40));
            archive.Delete(30);

            Assert.False(Directory.Exists(old));
            Assert.True(File.Exists(Path.Combine(archived, "77.tif")));
        }
    }
}
