/*
 * Exercises the mail-to-fax service end to end: each test builds its own M2FRun, delivers mail
 * into the fax account and then waits on what the service leaves behind. It checks the mails the
 * test SMTP server received, the files in the converter's ORIG folder and the fax sender's
 * folders, the web admin's call records and the archive. Tests run one at a time because of the
 * assembly-wide setting, and no state is shared between them.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace M2FHM.Tests
{
    public class MailToFaxTests
    {
        /// <summary>
        /// Display name plus address; the cover page test expects only the display name on its From
        /// line.
        /// </summary>
        const string Alice = "Alice Example <alice@example.com>";

        /// <summary>The number of pages (image directories) of a little-endian TIFF file.</summary>
        static int TiffPages(string file)
        {
            // Follows the TIFF chain of image directories: bytes 4–7 hold the first directory's
            // offset, and each directory holds a 2-byte entry count, 12 bytes per entry, then the
            // next offset. For example, a directory at 8 with 10 entries has its next offset at
            // 8+2+120=130, and a zero offset ends the chain.
            byte[] data = File.ReadAllBytes(file);
            int pages = 0;
            // BitConverter reads in host byte order, so this matches little-endian files only on
            // little-endian hosts.
            for (long offset = BitConverter.ToUInt32(data, 4); offset != 0; pages++)
                offset = BitConverter.ToUInt32(data, (int)offset + 2 + 12 * BitConverter.ToUInt16(data, (int)offset));
            return pages;
        }

        [Fact]
        public void MailIsValidatedRecordedAndARefusedSenderIsAnswered()
        {
            using (var run = new M2FRun(false))
            {
                // The first sender is expected to be refused and answered with a Failed mail, and
                // the second to pass validation.
                run.Deliver("Mallory <mallory@example.com>", "035550002@fax.local", "Not allowed", "Please fax.", run.Attachment("note.txt"));
                run.Deliver(Alice, "035550001@fax.local", "Order 4711", "Please fax.", run.Attachment("order.txt"));

                M2FRun.WaitFor(() => run.MailTo("mallory@example.com") != null, 60);
                Assert.Contains("Failed", run.MailTo("mallory@example.com"));
                // Only Alice's mail should reach the converter, so Single also proves the refused
                // mail was not handed over.
                M2FRun.WaitFor(() => Directory.GetFiles(Path.Combine(run.Root, "Neevia/ORIG"), "*.eml").Length > 0, 90);
                string handed = Directory.GetFiles(Path.Combine(run.Root, "Neevia/ORIG"), "*.eml").Single();
                Assert.Contains("alice@example.com", File.ReadAllText(handed));
                // The handed file's name is the job id that appears in the call record.
                Assert.Contains("jobid=" + Path.GetFileNameWithoutExtension(handed) + "&", run.Cdr);
                // An accepted mail gets no reply here because no fax result exists yet.
                Assert.Null(run.MailTo("alice@example.com"));
            }
        }

        [Fact]
        public void BodyAndTwoAttachmentsBecomeOneFaxWithACoverPage()
        {
            using (var run = new M2FRun(false))
            {
                run.Deliver(Alice, "035550001@fax.local", "Order 4711", "Please fax.", run.Attachment("logo.png"), run.Attachment("order.txt"));

                string image = Path.Combine(run.FaxSenderFolder, "1_035550001.tif");
                // The single kick shows the fax is in place, so the TIFF can be read.
                M2FRun.WaitFor(() => run.FaxSenderRequests.Count == 1, 90);
                // cover page, body, logo.png, order.txt
                Assert.Equal(4, TiffPages(image));
                string orig = Path.Combine(run.Root, "Neevia/ORIG");
                M2FRun.WaitFor(() => Directory.GetFiles(orig, "*_coverpage.htm").Length == 1, 30);
                string cover = File.ReadAllText(Directory.GetFiles(orig, "*_coverpage.htm").Single());
                Assert.Contains("<td>To:</td><td>035550001</td>", cover);
                Assert.Contains("<td>From:</td><td>Alice Example</td>", cover);
            }
        }

        [Fact]
        public void AnAttachmentTheConverterRefusesFailsTheMailNamingTheFile()
        {
            using (var run = new M2FRun(false))
            {
                string pdf = Path.Combine(run.Root, "contract.pdf");
                // A PDF header with no content, which the converter is expected to refuse.
                File.WriteAllText(pdf, "%PDF-1.4\n");
                run.Deliver(Alice, "035550001@fax.local", "Contract", "Please fax.", pdf);

                M2FRun.WaitFor(() => run.MailTo("alice@example.com") != null, 90);
                string failure = run.MailTo("alice@example.com");
                Assert.Contains("The converter could not convert the e-mail.", failure);
                Assert.Contains("contract.pdf).", failure);
                // A failed conversion must leave nothing for the fax sender.
                Assert.Empty(Directory.GetFiles(run.FaxSenderFolder));
            }
        }

        [Fact]
        public void EachNumberGetsItsFaxInTheFaxSenderFolderAndTheSenderIsKicked()
        {
            using (var run = new M2FRun(false))
            {
                // Two recipients in one To header are expected to yield one fax each.
                run.Deliver(Alice, "035550001@fax.local, 035550003@fax.local", "Order 4711", "Please fax.", run.Attachment("order.txt"));

                // Waits for both TIFFs and two kicks, one per fax.
                M2FRun.WaitFor(() => Directory.GetFiles(run.FaxSenderFolder, "*.tif").Length == 2 && run.FaxSenderRequests.Count == 2, 90);
                var xml = XDocument.Load(Path.Combine(run.FaxSenderFolder, "1_035550003.xml"));
                Assert.Equal("035550003", xml.Root.Element("callednum").Value);
                Assert.True(File.Exists(Path.Combine(run.FaxSenderFolder, "1_035550001.tif")));
                Assert.All(run.FaxSenderRequests, r => Assert.Equal("?method=faxsendstart", r));
            }
        }

        [Fact]
        public void SentAndFailedFaxesAreReportedToTheSenderAndRecordedThenTheMailIsDeleted()
        {
            using (var run = new M2FRun(true))
            {
                run.Deliver(Alice, "035550001@fax.local, 035550009@fax.local", "Order 4711", "Please fax.", run.Attachment("order.txt"));

                // The report mail is expected only after both results are known.
                M2FRun.WaitFor(() => run.MailTo("alice@example.com") != null, 120);
                // quoted-printable soft line breaks removed
                string result = run.MailTo("alice@example.com").Replace("=\r\n", "");
                Assert.Contains("alice@example.com_035550001_1.tiff", result);
                Assert.Contains("035550001</td><td>Sent</td>", result);
                // the fax sender's failure code, from requestState
                Assert.Contains("035550009</td><td>5</td>", result);
                // each fax's final result
                Assert.Contains("att_callednumber=035550001&CallerID=035550001&att_faxresult=200&att_faxerror=Sent", run.Cdr);
                Assert.Contains("att_callednumber=035550009&CallerID=035550009&att_faxresult=5&", run.Cdr);
                // The delivered mail is expected to leave the inbox once both faxes are finished.
                M2FRun.WaitFor(() => Directory.GetFiles(run.Inbox).Length == 0, 60);
                // the archived XML of the failed fax keeps its result
                string archive = Path.Combine(run.Root, "ARCHIVE/M2F");
                // Archiving may come after the deletion, so it is polled as well; the failure code
                // shows up as an error element.
                M2FRun.WaitFor(() => Directory.GetFiles(archive, "1_035550009.xml", SearchOption.AllDirectories)
                    .Any(f => File.ReadAllText(f).Contains("<error>5</error>")), 30);
            }
        }
    }
}
